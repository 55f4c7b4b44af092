// Stand-in (not the real Ralmetor service): the Ralmetor API, the node gateway and a CONNECT proxy,
// on loopback, for runs and tests of the node on this machine. Settings: appsettings.json or --Stub:Name=value.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Ralmetor.Core.Api;
using Ralmetor.Core.Protocol;
using Ralmetor.Stubs;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>() ?? new StubSettings();
var state = new StubState(settings, AppContext.BaseDirectory);
var listen = IPAddress.Parse(settings.ListenAddress);

builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(listen, settings.ApiPort);
    k.Listen(listen, settings.GatewayPort, l =>
    {
        l.Protocols = HttpProtocols.Http2;
        l.UseHttps(https =>
        {
            https.ServerCertificate = state.Ca.ServerCertificate(settings.TunnelHost);
            https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            https.ClientCertificateValidation = (_, _, _) => true; // checked per call against the stub CA
        });
    });
});
builder.Services.AddSingleton(state);
builder.Services.AddGrpc();
builder.Services.AddHostedService<ProxyServer>();

var app = builder.Build();
app.MapGrpcService<GatewayService>();

static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = code, message }, statusCode: status);

app.MapPost("/v1/auth/login", (LoginRequest req) =>
{
    var code = state.CheckLogin(req.Email, req.Password, req.Otp, out var account);
    return code switch
    {
        null => Results.Json(Token(account!)),
        "otp_required" => Error(401, code, "Zwei-Faktor-Code erforderlich."),
        "otp_invalid" => Error(401, code, "Der Zwei-Faktor-Code ist nicht gültig."),
        _ => Error(401, code, "E-Mail-Adresse oder Passwort ist falsch."),
    };
});

LoginResult Token(StubAccount account)
{
    var (token, expires) = state.IssueToken(account.Email);
    return new LoginResult { AccessToken = token, ExpiresAt = expires, EmailVerified = account.EmailVerified };
}

app.MapGet("/v1/consent", () => new ConsentInfo
{
    Text = state.ConsentText,
    TermsVersion = settings.TermsVersion,
    Sha256 = state.ConsentSha256,
    DefaultLimits = new(),
});

app.MapPost("/v1/nodes", (HttpRequest http, RegisterRequest req) =>
{
    var owner = state.Owner(http.Headers.Authorization);
    if (owner is null) return Error(401, "unauthorized", "Bitte melden Sie sich erneut an.");
    var c = req.Consent;
    if (!c.Accepted || !c.BandwidthAcknowledged || !c.AuthorizedForConnection
        || c.TermsVersion != settings.TermsVersion || c.ConsentTextSha256 != state.ConsentSha256)
    {
        return Error(400, "consent_required", "Ausdrückliche Zustimmung zu den aktuellen Bedingungen erforderlich.");
    }
    var problems = req.Limits.Validate();
    if (problems.Count > 0) return Error(400, "invalid_limits", string.Join(" ", problems));

    var node = new StubNode
    {
        NodeId = "node_" + Guid.NewGuid().ToString("N"),
        DisplayId = "RN-" + Random.Shared.Next(100000, 999999),
        Owner = owner,
        DeviceName = req.DeviceName,
        Limits = req.Limits,
    };
    string cert;
    try { cert = state.Ca.SignCsr(req.CsrPem, node.NodeId, TimeSpan.FromDays(settings.CertLifetimeDays)); }
    catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException)
    {
        return Error(400, "invalid_csr", "Ungültige Zertifikatsanfrage.");
    }
    state.Save(node);
    app.Logger.LogInformation("registered node {Node} ({Device}) for {Owner}", node.DisplayId, node.DeviceName, owner);
    return Results.Json(new RegisterResult
    {
        NodeId = node.NodeId,
        DisplayId = node.DisplayId,
        TunnelAddress = $"{settings.TunnelHost}:{settings.GatewayPort}",
        CertificatePem = cert,
        CaPem = state.Ca.CaPem,
        Limits = node.Limits,
    });
});

app.MapDelete("/v1/nodes/{id}", (HttpRequest http, string id) =>
{
    var owner = state.Owner(http.Headers.Authorization);
    if (owner is null) return Error(401, "unauthorized", "Bitte melden Sie sich erneut an.");
    if (state.Node(id) is not { } node || node.Owner != owner) return Error(404, "not_found", "Gerät nicht gefunden.");
    state.Remove(id);
    if (state.Sessions.TryGetValue(id, out var session)) session.Cancel.Cancel();
    app.Logger.LogInformation("deleted node {Node}", node.DisplayId);
    return Results.NoContent();
});

// The operator's action: revoke a node's certificate and tell the node.
app.MapPost("/v1/nodes/{id}/revoke", async (string id) =>
{
    if (state.Node(id) is not { } node) return Error(404, "not_found", "Gerät nicht gefunden.");
    node.Revoked = true;
    node.SharingEnabled = false;
    state.Save(node);
    if (state.Sessions.TryGetValue(id, out var session))
    {
        try { await session.SendAsync(new GatewayMessage { Revoked = new Revoked { Reason = "vom Betreiber widerrufen" } }); }
        finally { await session.Cancel.CancelAsync(); }
    }
    app.Logger.LogInformation("revoked node {Node}", node.DisplayId);
    return Results.NoContent();
});

app.Run();
