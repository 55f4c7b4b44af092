/*
 * A plain snapshot of the node that IpcServer serializes for get_status and App.RefreshStatusAsync
 * reads back, both with IpcProtocol.Json; the snake_case names are the wire format between service
 * and app, so both sides must use the same ones. The initializers supply values for fields a reply
 * omits.
 */
using System.Text.Json.Serialization;
using Ralmetor.Core.Model;

namespace Ralmetor.Core.Agent;

/// <summary>Snapshot of the node for the tray UI (<see cref="NodeAgent.Status"/>, IPC <c>get_status</c>).</summary>
public sealed class NodeStatus
{
    [JsonPropertyName("registered")] public bool Registered { get; set; }
    [JsonPropertyName("revoked")] public bool Revoked { get; set; }
    /// <summary>
    /// Starts as "OFFLINE"; Texts.State turns these codes into display text.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "OFFLINE";
    [JsonPropertyName("state_reason")] public string? StateReason { get; set; }
    [JsonPropertyName("tunnel_connected")] public bool TunnelConnected { get; set; }
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; }
    [JsonPropertyName("in_use")] public bool InUse { get; set; }
    [JsonPropertyName("node_id")] public string? NodeId { get; set; }
    [JsonPropertyName("display_id")] public string? DisplayId { get; set; }
    [JsonPropertyName("country")] public string? Country { get; set; }
    [JsonPropertyName("public_ip")] public string? PublicIp { get; set; }
    /// <summary>
    /// Rates are doubles in bytes per second, while MonthBytes and MonthLimitBytes are whole byte
    /// counts.
    /// </summary>
    [JsonPropertyName("upload_bytes_per_sec")] public double UploadBytesPerSec { get; set; }
    [JsonPropertyName("download_bytes_per_sec")] public double DownloadBytesPerSec { get; set; }
    [JsonPropertyName("month_bytes")] public long MonthBytes { get; set; }
    [JsonPropertyName("month_limit_bytes")] public long MonthLimitBytes { get; set; }
    [JsonPropertyName("active_connections")] public int ActiveConnections { get; set; }
    /// <summary>
    /// Whole seconds, the unit Texts.Duration takes.
    /// </summary>
    [JsonPropertyName("uptime_seconds")] public long UptimeSeconds { get; set; }
    [JsonPropertyName("stopped")] public bool Stopped { get; set; }
    [JsonPropertyName("account_email")] public string? AccountEmail { get; set; }
    [JsonPropertyName("api_url")] public string? ApiUrl { get; set; }
    [JsonPropertyName("last_error")] public string? LastError { get; set; }
    [JsonPropertyName("notifications")] public bool Notifications { get; set; }
    /// <summary>
    /// Not null when the JSON lacks the field.
    /// </summary>
    [JsonPropertyName("limits")] public NodeLimits Limits { get; set; } = new();
    [JsonPropertyName("client_version")] public string ClientVersion { get; set; } = "";
}
