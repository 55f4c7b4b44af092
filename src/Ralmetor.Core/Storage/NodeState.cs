/*
 * Mutable record of a node's locally kept state, mapped to JSON with snake_case names through
 * System.Text.Json attributes. Properties missing from the JSON keep their initial values: unset
 * strings stay null, Notifications stays true, and ApiUrl keeps a built-in default. Whether the
 * node counts as registered is computed from the stored fields rather than stored itself.
 */
using System.Text.Json.Serialization;
using Ralmetor.Core.Model;

namespace Ralmetor.Core.Storage;

public sealed class NodeState
{
    [JsonPropertyName("node_id")] public string? NodeId { get; set; }
    [JsonPropertyName("display_id")] public string? DisplayId { get; set; }
    [JsonPropertyName("tunnel_address")] public string? TunnelAddress { get; set; }

    /// <summary>
    /// This default API base URL is used whenever the stored state has none.
    /// </summary>
    [JsonPropertyName("api_url")] public string ApiUrl { get; set; } = "https://api.nodegateway.example";

    [JsonPropertyName("account_email")] public string? AccountEmail { get; set; }
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; }
    [JsonPropertyName("country")] public string? Country { get; set; }
    [JsonPropertyName("public_ip")] public string? PublicIp { get; set; }
    [JsonPropertyName("month_bytes")] public long MonthBytes { get; set; }
    /// <summary>
    /// Limits starts as a fresh NodeLimits, so it is not null after construction.
    /// </summary>
    [JsonPropertyName("limits")] public NodeLimits Limits { get; set; } = new();
    [JsonPropertyName("revoked")] public bool Revoked { get; set; }
    [JsonPropertyName("registered_at")] public DateTimeOffset? RegisteredAt { get; set; }
    /// <summary>
    /// Notifications default to on, unlike SharingEnabled, Revoked and Stopped, which default to
    /// false.
    /// </summary>
    [JsonPropertyName("notifications")] public bool Notifications { get; set; } = true;
    [JsonPropertyName("stopped")] public bool Stopped { get; set; }

    /// <summary>
    /// This value is excluded from JSON and recomputed on each read. It requires a non-empty NodeId
    /// and no revocation, so a revoked node with a stored id counts as unregistered.
    /// </summary>
    [JsonIgnore]
    public bool IsRegistered => !string.IsNullOrEmpty(NodeId) && !Revoked;
}
