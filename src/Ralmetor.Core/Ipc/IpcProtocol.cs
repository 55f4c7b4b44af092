/*
 * Carries messages over the named pipe between the tray UI and the service. A request holds a type
 * string and an optional JSON payload. A response holds a success flag, an optional error and
 * optional data. Both sides must read payloads with the shared Json options used to write them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Ralmetor.Core.Api;
using Ralmetor.Core.Model;

namespace Ralmetor.Core.Ipc;

/// <summary>
/// Local IPC between the tray UI and the service (named pipe).
/// </summary>
public static class IpcProtocol
{
    public const string PipeName = "RalmetorNode";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static IpcRequest Request(string type, object? payload) => new()
    {
        Type = type,
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), Json),
    };
}

public sealed class IpcRequest
{
    public string Type { get; set; } = "";
    public JsonElement? Payload { get; set; }
}

public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }
}

public sealed class RegisterCommand
{
    public string ApiUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public NodeLimits Limits { get; set; } = new();
    public ConsentPayload Consent { get; set; } = new();
}

public sealed class UnregisterCommand
{
    public string? AccessToken { get; set; }
}

public sealed class PreferencesCommand
{
    public bool Notifications { get; set; } = true;
}
