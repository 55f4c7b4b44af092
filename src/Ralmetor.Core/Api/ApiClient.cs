/*
 * Calls the account API over HTTP: each public method names a verb, a relative route and
 * optionally a bearer token and body, and SendAsync does the exchange, turning a non-success
 * status into an ApiException and a JSON answer into the requested type. The request and result
 * classes below carry the snake_case field names of that JSON; RegisterRequest nests the limits
 * and a ConsentPayload, and RegisterResult returns the node's identifiers, certificates and tunnel
 * address.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralmetor.Core.Model;

namespace Ralmetor.Core.Api;

/// <summary>
/// Client of the Ralmetor API: sign-in, consent text, registration and removal of nodes.
/// Routes: POST /v1/auth/login, GET /v1/consent, POST /v1/nodes, DELETE /v1/nodes/{id}.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// The trailing slash matters: relative routes such as v1/nodes are resolved against the base,
    /// and without it a base path's last segment would be replaced instead of extended.
    /// </summary>
    public static HttpClient CreateHttp(string apiUrl) => new()
    {
        BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Sent without a token; otp stays null when no one-time code is given.
    /// </summary>
    public Task<LoginResult> LoginAsync(string email, string password, string? otp, CancellationToken ct = default) =>
        SendAsync<LoginResult>(HttpMethod.Post, "v1/auth/login", null,
            new LoginRequest { Email = email, Password = password, Otp = otp }, ct);

    public Task<ConsentInfo> GetConsentAsync(CancellationToken ct = default) =>
        SendAsync<ConsentInfo>(HttpMethod.Get, "v1/consent", null, null, ct);

    public Task<RegisterResult> RegisterNodeAsync(string accessToken, RegisterRequest request, CancellationToken ct = default) =>
        SendAsync<RegisterResult>(HttpMethod.Post, "v1/nodes", accessToken, request, ct);

    public Task DeleteNodeAsync(string accessToken, string nodeId, CancellationToken ct = default) =>
        SendAsync<JsonElement?>(HttpMethod.Delete, "v1/nodes/" + Uri.EscapeDataString(nodeId), accessToken, null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? accessToken, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (accessToken is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Serializes with the body's runtime type, so a body passed as object keeps all its
        // properties.
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType());
        using var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check so an error answer can be parsed too.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            ApiError? err = null;
            try { err = JsonSerializer.Deserialize<ApiError>(text); } catch (JsonException) { }
            // Example: a 404 with an empty or non-JSON body gives code http_404 and a message
            // built from the status and reason phrase; a JSON error body supplies its own code and
            // message.
            throw new ApiException(err?.Error ?? "http_" + (int)resp.StatusCode,
                err?.Message ?? $"Serverfehler {(int)resp.StatusCode} ({resp.ReasonPhrase})");
        }
        // A blank success body yields default; otherwise default serializer options apply, so
        // names map only through the JsonPropertyName attributes.
        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text)!;
    }

    private sealed class ApiError
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}

/// <summary>An error answered by the API: <see cref="Code"/> is its machine-readable code.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The API's error code, apart from the display message; http_ plus the status number when the
    /// body had none.
    /// </summary>
    public string Code { get; }

    public ApiException(string code, string message) : base(message) => Code = code;
}

public sealed class LoginRequest
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("otp")] public string? Otp { get; set; }
}

public sealed class LoginResult
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
    [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
}

public sealed class ConsentInfo
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("terms_version")] public string TermsVersion { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("default_limits")] public NodeLimits DefaultLimits { get; set; } = new();
}

public sealed class ConsentPayload
{
    [JsonPropertyName("accepted")] public bool Accepted { get; set; }
    [JsonPropertyName("bandwidth_acknowledged")] public bool BandwidthAcknowledged { get; set; }
    [JsonPropertyName("authorized_for_connection")] public bool AuthorizedForConnection { get; set; }
    [JsonPropertyName("terms_version")] public string TermsVersion { get; set; } = "";
    [JsonPropertyName("consent_text_sha256")] public string ConsentTextSha256 { get; set; } = "";
}

public sealed class RegisterRequest
{
    [JsonPropertyName("csr_pem")] public string CsrPem { get; set; } = "";
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("os_version")] public string OsVersion { get; set; } = "";
    [JsonPropertyName("client_version")] public string ClientVersion { get; set; } = "";
    [JsonPropertyName("limits")] public NodeLimits Limits { get; set; } = new();
    [JsonPropertyName("consent")] public ConsentPayload Consent { get; set; } = new();
}

public sealed class RegisterResult
{
    [JsonPropertyName("node_id")] public string NodeId { get; set; } = "";
    [JsonPropertyName("display_id")] public string DisplayId { get; set; } = "";
    [JsonPropertyName("tunnel_address")] public string TunnelAddress { get; set; } = "";
    [JsonPropertyName("certificate_pem")] public string CertificatePem { get; set; } = "";
    [JsonPropertyName("ca_pem")] public string CaPem { get; set; } = "";
    [JsonPropertyName("limits")] public NodeLimits Limits { get; set; } = new();
}
