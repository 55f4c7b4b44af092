/*
 * Holds the request type strings that callers pass as the type argument of SendAsync, one constant
 * per kind of request sent to a running node.
 */
namespace Ralmetor.Core.Ipc;

/// <summary>Request types understood by a running node.</summary>
public static class IpcTypes
{
    public const string GetStatus = "get_status";
    public const string Register = "register";
    public const string SetSharing = "set_sharing";
    public const string UpdateLimits = "update_limits";
    public const string Unregister = "unregister";
    public const string SetPreferences = "set_preferences";
    public const string Stop = "stop";
}
