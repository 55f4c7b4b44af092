/*
 * Runs a node end to end: each test sends commands to it, then checks the node's status and the
 * stub's nodes.json, which StubNodeAsync reads back by node id. Most tests register a fresh node
 * with the shared stub fx.Main. Tests that need other ping or certificate settings start their own
 * stub through the fixture. Tunnel state, the sharing flag and limits reach the stub only after a
 * delay, so tests wait with WaitForAsync on the node status or StubFixture.Until on the stub's
 * file rather than asserting at once. Forwarding goes through the stub's CONNECT proxy to a local
 * TCP listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ralmetor.Core.Api;
using Ralmetor.Core.Ipc;
using Ralmetor.Core.Model;
using Ralmetor.Core.Security;
using Xunit;
using Node = Ralmetor.Core.Tests.StubFixture.Node;

namespace Ralmetor.Core.Tests;

/// <summary>The node jobs, each from a request on the pipe to the service, against the stand-ins in stubs/.</summary>
[Collection(NodeCollection.Name)]
public sealed class NodeJobTests(StubFixture fx)
{
    /// <summary>
    /// Reads nodes.json afresh on every call and returns the entry with the matching node_id. With
    /// no match, FirstOrDefault gives a default JsonElement, whose ValueKind is Undefined; the
    /// unregister test relies on this.
    /// </summary>
    private static async Task<JsonElement> StubNodeAsync(StubFixture.Stub stub, string id) =>
        JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(stub.DataDir, "nodes.json"))).RootElement
            .EnumerateArray().FirstOrDefault(n => n.GetProperty("node_id").GetString() == id);

    [Fact]
    public async Task Register_brings_the_tunnel_up()
    {
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        // A new registration leaves sharing off, so the node settles in PAUSED rather than
        // AVAILABLE.
        await node.WaitForAsync(s => s.State == "PAUSED");
        var status = await node.StatusAsync();
        Assert.True(status.Registered);
        Assert.Equal("DE", status.Country);
        Assert.StartsWith("RN-", status.DisplayId);
        Assert.Equal("127.0.0.1", status.PublicIp);
        // An Object kind means the stub kept the node under the id the node reports; an unknown id
        // would give Undefined.
        Assert.Equal(JsonValueKind.Object, (await StubNodeAsync(fx.Main, status.NodeId!)).ValueKind);
    }

    [Fact]
    public async Task The_tunnel_stays_up_across_pings()
    {
        // With a ping every second, about five pings fall inside the 5 s wait. An uptime of at
        // least 4 s therefore shows that one session lasted through them and was not restarted.
        var stub = await fx.StartStubAsync(365, pingSeconds: 1);   // ends a session whose last Ping went unanswered
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(stub);
        await Task.Delay(5000);
        Assert.True((await node.StatusAsync()).UptimeSeconds >= 4);
    }

    /// <summary>
    /// Does the CONNECT handshake by hand and sends the payload only after a 200. It then reads to
    /// the end of the stream. On a 502 the proxy closes the connection after the error body; on a
    /// 200 it shuts down its send side once the node's stream ends. The status returned is the
    /// second space-separated token of the reply's first line.
    /// </summary>
    private async Task<(string Status, string Body)> ConnectAsync(string target, string send)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, fx.Main.ProxyPort);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n\r\n"));
        var head = new StringBuilder();
        int b;
        while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0) head.Append((char)b);
        if (head.ToString().Contains(" 200 "))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(send));
        }
        var body = await new StreamReader(stream).ReadToEndAsync();
        return (head.ToString().Split(' ')[1], body);
    }

    [Fact]
    public async Task Forwarding_relays_bytes_both_ways_under_the_local_limits_and_rules()
    {
        var sent = new string('x', 32 * 1024 + 20_000);   // one token bucket burst plus 2.5 s at 64 kbit/s
        var target = new TcpListener(IPAddress.Parse("127.0.0.77"), 80);
        target.Start();
        var watch = new System.Diagnostics.Stopwatch();
        var uploaded = TimeSpan.Zero;
        var echo = Task.Run(async () =>
        {
            using var c = await target.AcceptTcpClientAsync();
            var buf = new byte[sent.Length];
            await c.GetStream().ReadExactlyAsync(buf);   // all of the upload first, then the download
            // Marks when the whole upload has arrived. The time before this mark is the upload and
            // the time after it is the download.
            uploaded = watch.Elapsed;
            await c.GetStream().WriteAsync(buf);
        });
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        // The stub proxy only picks a session whose node has sharing enabled, so sharing must be
        // on and AVAILABLE reached before any CONNECT.
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Ok);
        await node.WaitForAsync(s => s.State == "AVAILABLE");
        Assert.True((await node.Ipc.SendAsync(IpcTypes.UpdateLimits, new NodeLimits { MaxUploadKbps = 64, MaxDownloadKbps = 64 })).Ok);

        watch.Start();
        // The echo writes nothing until it has read the whole upload, so the body equals sent only
        // if every byte crossed the tunnel in both directions.
        Assert.Equal(("200", sent), await ConnectAsync("127.0.0.77:80", sent));
        // 64 kbit/s is 8000 bytes per second, so the 20 000 bytes beyond the 32 KiB burst take at
        // least 20 000 / 8000 = 2.5 s. Both the upload and the download that follows it must take
        // at least that long.
        var least = TimeSpan.FromSeconds(20_000 / 8000.0);
        Assert.True(uploaded >= least && watch.Elapsed - uploaded >= least, $"up {uploaded}, down {watch.Elapsed - uploaded}");
        await echo;
        target.Stop();
        // The node refuses a private-range destination, and the proxy returns the node's error
        // text as the body of the 502.
        Assert.Equal(("502", "address not publicly routable"), await ConnectAsync("192.168.0.1:80", ""));

        // The only window is 08:00 to 09:00 UTC on the weekday two days ahead, so it cannot
        // include the current time at any hour, and the schedule is closed now.
        var tomorrowButOne = (int)DateTime.UtcNow.AddDays(2).DayOfWeek;
        var closed = new NodeSchedule { Enabled = true, Timezone = "UTC", Windows = { new ScheduleWindowModel { Start = "08:00", End = "09:00", Weekdays = { tomorrowButOne } } } };
        Assert.True((await node.Ipc.SendAsync(IpcTypes.UpdateLimits, new NodeLimits { Schedule = closed })).Ok);
        Assert.Equal(("502", "outside operating hours"), await ConnectAsync("127.0.0.77:80", ""));

        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = false })).Ok);
        await node.WaitForAsync(s => s.State == "PAUSED");
        // Traffic is counted in both directions, so one full echo of sent adds at least twice its
        // length.
        Assert.True((await node.StatusAsync()).MonthBytes >= 2 * sent.Length);
    }

    [Fact]
    public async Task Set_sharing_is_confirmed_by_the_gateway_and_kept_while_offline()
    {
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Ok);
        await node.WaitForAsync(s => s.State == "AVAILABLE" && s.SharingEnabled);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = false })).Ok);
        await node.WaitForAsync(s => s.State == "PAUSED" && !s.SharingEnabled);
        var id = (await node.StatusAsync()).NodeId!;
        // A false sharing_enabled in the stub's file shows that the gateway, and not only the
        // node, recorded the pause.
        Assert.False((await StubNodeAsync(fx.Main, id)).GetProperty("sharing_enabled").GetBoolean());

        // While stopped there is no tunnel: enabling restarts the node and sends the flag once connected.
        Assert.True((await node.Ipc.SendAsync(IpcTypes.Stop)).Ok);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Ok);
        // !s.Stopped shows that enabling sharing also cleared the stopped flag set by Stop.
        await node.WaitForAsync(s => s.State == "AVAILABLE" && s.SharingEnabled && !s.Stopped);
        Assert.True((await StubNodeAsync(fx.Main, id)).GetProperty("sharing_enabled").GetBoolean());
    }

    [Fact]
    public async Task Update_limits_reaches_the_gateway()
    {
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        var limits = new NodeLimits { MaxUploadKbps = 777, MaxConcurrentConns = 2 };
        Assert.True((await node.Ipc.SendAsync(IpcTypes.UpdateLimits, limits)).Ok);
        var id = (await node.StatusAsync()).NodeId!;
        // The stub's file changes only after the node's update has come over the tunnel, so the
        // test waits for it instead of reading it once.
        await StubFixture.Until(async () =>
            (await StubNodeAsync(fx.Main, id)).GetProperty("limits").GetProperty("max_upload_kbps").GetInt32() == 777);
        await node.WaitForAsync(s => s.Limits.MaxConcurrentConns == 2);   // the connect-time StateUpdate may land after the local change

        // A change made while the tunnel is down reaches the gateway when it is up again.
        Assert.True((await node.Ipc.SendAsync(IpcTypes.Stop)).Ok);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.UpdateLimits, new NodeLimits { MaxUploadKbps = 555 })).Ok);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Ok);
        // 555 can only reach the stub's file after the tunnel is back up, because it was set while
        // the node was stopped.
        await StubFixture.Until(async () =>
            (await StubNodeAsync(fx.Main, id)).GetProperty("limits").GetProperty("max_upload_kbps").GetInt32() == 555);
        await node.WaitForAsync(s => s.TunnelConnected && s.Limits.MaxUploadKbps == 555);
    }

    [Fact]
    public async Task Set_preferences_is_kept()
    {
        await using var node = await Node.StartAsync();
        // This needs no registration. Checking both the stored state and the status catches a
        // preference kept only in memory or only on disk.
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetPreferences, new PreferencesCommand { Notifications = false })).Ok);
        Assert.False(node.Store.LoadState().Notifications);
        Assert.False((await node.StatusAsync()).Notifications);
    }

    [Fact]
    public async Task Stop_pauses_sharing_at_the_gateway_and_goes_offline()
    {
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        Assert.True((await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Ok);
        await node.WaitForAsync(s => s.State == "AVAILABLE");
        Assert.True((await node.Ipc.SendAsync(IpcTypes.Stop)).Ok);
        // Stop must have taken effect by the time it answers, so the status read straight after it
        // must already show OFFLINE and no tunnel. The stub's sharing flag changes later and is
        // only waited for.
        var status = await node.StatusAsync();
        Assert.True(status.Stopped);
        Assert.Equal("OFFLINE", status.State);
        Assert.False(status.TunnelConnected);
        await StubFixture.Until(async () => !(await StubNodeAsync(fx.Main, status.NodeId!)).GetProperty("sharing_enabled").GetBoolean());
    }

    [Fact]
    public async Task Unregister_deletes_the_node_and_wipes_its_identity()
    {
        await using var node = await Node.StartAsync();
        var token = await node.RegisterAsync(fx.Main);
        var id = (await node.StatusAsync()).NodeId!;
        // The registration token is passed on because the stub's DELETE /v1/nodes/{id} returns 404
        // unless the token's owner owns the node.
        Assert.True((await node.Ipc.SendAsync(IpcTypes.Unregister, new UnregisterCommand { AccessToken = token })).Ok);
        Assert.False((await node.StatusAsync()).Registered);
        Assert.Equal(JsonValueKind.Undefined, (await StubNodeAsync(fx.Main, id)).ValueKind);
        // Unregistering must wipe the key, the certificates and node.json, not only the registered
        // flag.
        Assert.Null(node.Store.LoadKey());
        Assert.Null(node.Store.LoadCertificates());
        Assert.False(File.Exists(Path.Combine(node.DataDir, "node.json")));
    }

    [Fact]
    public async Task Revocation_by_the_operator_marks_the_node_revoked()
    {
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(fx.Main);
        var id = (await node.StatusAsync()).NodeId!;
        using var http = new HttpClient();
        (await http.PostAsync($"{fx.Main.ApiUrl}/v1/nodes/{id}/revoke", null)).EnsureSuccessStatusCode();
        await node.WaitForAsync(s => s.State == "REVOKED");
        Assert.True(node.Store.LoadState().Revoked);
        // The stub sends the reason vom Betreiber widerrufen, and the node reports it after its
        // own prefix.
        Assert.Equal("Gerät widerrufen: vom Betreiber widerrufen", (await node.StatusAsync()).LastError);
    }

    [Fact]
    public async Task A_short_lived_certificate_is_renewed_at_connect()
    {
        var stub = await fx.StartStubAsync(certLifetimeDays: 2);
        await using var node = await Node.StartAsync();
        await node.RegisterAsync(stub);
        // A 2-day certificate from registration can never have a NotAfter more than 300 days
        // ahead, so this wait ends only once the node has stored a different certificate.
        await StubFixture.Until(() => Task.FromResult(
            Identity.NotAfter(node.Store.LoadCertificates()!.Value.CertificatePem) > DateTimeOffset.UtcNow.AddDays(300)));
        // The tunnel must still come up with the renewed certificate.
        await node.WaitForAsync(s => s.TunnelConnected);
    }

    [Fact]
    public async Task Bad_requests_are_answered_with_errors()
    {
        await using var node = await Node.StartAsync();
        // The error for an unknown request type must contain unbekannt; the match ignores case.
        Assert.Contains("unbekannt", (await node.Ipc.SendAsync("reboot")).Error, StringComparison.OrdinalIgnoreCase);
        Assert.False((await node.Ipc.SendAsync(IpcTypes.SetSharing)).Ok);
        // Accepted alone is not enough; the node refuses before registering and asks for explicit
        // agreement.
        Assert.Equal("Ausdrückliche Zustimmung erforderlich.",
            (await node.Ipc.SendAsync(IpcTypes.Register, new RegisterCommand { Consent = new ConsentPayload { Accepted = true } })).Error);
        // An upload limit of 10 kbps is refused by the node, while the 64 used in the forwarding
        // test is accepted.
        Assert.StartsWith("Upload-Limit", (await node.Ipc.SendAsync(IpcTypes.UpdateLimits, new NodeLimits { MaxUploadKbps = 10 })).Error);
        // Even with a valid payload, sharing needs a registered node.
        Assert.Equal("Gerät ist nicht registriert.", (await node.Ipc.SendAsync(IpcTypes.SetSharing, new { Enabled = true })).Error);
    }

    [Fact]
    public async Task Api_errors_carry_the_api_code()
    {
        var api = StubFixture.Api(fx.Main);
        // Returns the Code of the ApiException that the call must throw; any other outcome fails
        // the assertion.
        async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Code;
        // The first account needs a second factor, so a login without a code must fail with
        // otp_required. The second account logs in without a code and must report a verified
        // e-mail.
        Assert.Equal("otp_required", await Code(() => api.LoginAsync("ben@example.de", "node-test-2", null)));
        Assert.True((await api.LoginAsync("anna@example.de", "node-test-1", null)).EmailVerified);
    }
}
