/*
 * Runs one sharing node from its persisted state. Once the node is registered and not stopped, a
 * background loop keeps a mutually authenticated gRPC channel open. On that channel it sends a
 * Hello on a duplex control stream, heartbeats every 15 s and reacts to gateway messages. Each
 * Open message spawns a task that checks local limits, vets and dials the target, and pumps bytes
 * over its own Connect stream, with token-bucket throttling and monthly byte counting. Shared
 * fields are guarded by _lock and persisted through NodeStore after changes. Operator changes made
 * while offline are queued and sent after the next Welcome.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Ralmetor.Core.Api;
using Ralmetor.Core.Ipc;
using Ralmetor.Core.Model;
using Ralmetor.Core.Net;
using Ralmetor.Core.Protocol;
using Ralmetor.Core.Security;
using Ralmetor.Core.Storage;

namespace Ralmetor.Core.Agent;

/// <summary>
/// Orchestrates one Ralmetor Node device: registration, the outbound-only gRPC tunnel,
/// per-connection forwarding and local limit enforcement.
/// </summary>
public sealed class NodeAgent : IAsyncDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Serializes writes on the control request stream. The heartbeat loop, the message handler and
    /// operator calls can all write concurrently, and a gRPC stream accepts only one pending write
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _controlWrite = new(1, 1);
    /// <summary>
    /// Maps each gateway connection id to that connection's cancellation source. Its count feeds
    /// the concurrency limit, status and heartbeats. Close messages and CloseAllConnections cancel
    /// through it, while entries are removed only by the owning HandleOpenAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _conns = new();
    /// <summary>
    /// _rx counts bytes read from targets and _tx counts bytes written to them. SampleLoopAsync
    /// turns both into per-second rates.
    /// </summary>
    private readonly RateMeter _rx = new();
    private readonly RateMeter _tx = new();
    private readonly SystemLoad _load = new();
    private readonly NodeStore _store;
    private readonly ILogger _log;
    private readonly Func<string, HttpClient> _httpFactory;

    private NodeState _state;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private AsyncDuplexStreamingCall<NodeMessage, GatewayMessage>? _control;
    /// <summary>
    /// Throttle the master-to-target (_upload) and target-to-master (_download) directions. Rates
    /// come from the current limits through ApplyBandwidth.
    /// </summary>
    private readonly TokenBucket _upload;
    private readonly TokenBucket _download;
    private double _rxRate, _txRate;
    /// <summary>
    /// The state string the gateway last reported. Status exposes it only while the tunnel is
    /// connected.
    /// </summary>
    private string _gwState = "OFFLINE";
    private string? _gwReason;
    /// <summary>
    /// The server's sharing flag. Sharing counts as available only when both this flag and the
    /// local flag are true.
    /// </summary>
    private bool _serverSharing;
    private bool _connected;
    private DateTimeOffset? _connectedSince;
    private string? _lastError;
    /// <summary>
    /// Operator changes made while no control stream was usable. HandleGatewayMessageAsync sends
    /// them after the next Welcome.
    /// </summary>
    private bool? _pendingSharing;
    private NodeLimits? _pendingLimits;
    private Task? _sampleLoop;

    /// <summary>Version of this client build; reported to the master for update checks.</summary>
    public static string ClientVersion =>
        typeof(NodeAgent).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Raised for user-visible notifications (revocation, sharing-pause reasons).
    /// </summary>
    public event Action<string, string>? Notification;

    public NodeAgent(NodeStore store, ILogger logger, Func<string, HttpClient>? httpFactory = null)
    {
        _store = store;
        _log = logger;
        // Without an injected factory, registration and unregistration use ApiClient.CreateHttp to
        // build the HTTP client for a given API URL.
        _httpFactory = httpFactory ?? ApiClient.CreateHttp;
        _state = store.LoadState();
        // The buckets start at the persisted limits, so throttling applies even before the gateway
        // sends limits.
        _upload = new TokenBucket(TokenBucket.KbpsToBytes(_state.Limits.MaxUploadKbps));
        _download = new TokenBucket(TokenBucket.KbpsToBytes(_state.Limits.MaxDownloadKbps));
    }

    public NodeStatus Status()
    {
        // Status is derived in order. Unregistered gives REVOKED or OFFLINE, stopped gives
        // OFFLINE, and a live tunnel gives the gateway's state. Otherwise it is CONNECTING while
        // the run task is still alive. For example, a registered node waiting out a reconnect
        // delay reports CONNECTING.
        lock (_lock)
        {
            // The count is read once so that InUse and ActiveConnections agree within one
            // snapshot.
            var conns = _conns.Count;
            string state;
            if (!_state.IsRegistered)
                state = _state.Revoked ? "REVOKED" : "OFFLINE";
            else if (_state.Stopped)
                state = "OFFLINE";
            else if (_connected)
                state = _gwState;
            else
                state = _runTask is { IsCompleted: false } ? "CONNECTING" : "OFFLINE";

            return new NodeStatus
            {
                Registered = _state.IsRegistered,
                Revoked = _state.Revoked,
                State = state,
                StateReason = _connected ? _gwReason : null,
                TunnelConnected = _connected,
                SharingEnabled = _state.SharingEnabled && _serverSharing,
                InUse = conns > 0,
                NodeId = _state.NodeId,
                DisplayId = _state.DisplayId,
                Country = _state.Country,
                PublicIp = _state.PublicIp,
                UploadBytesPerSec = _txRate,
                DownloadBytesPerSec = _rxRate,
                MonthBytes = _state.MonthBytes,
                MonthLimitBytes = _state.Limits.MonthlyLimitBytes,
                ActiveConnections = conns,
                UptimeSeconds = _connectedSince is { } since
                    ? (long)(DateTimeOffset.UtcNow - since).TotalSeconds : 0,
                Stopped = _state.Stopped,
                AccountEmail = _state.AccountEmail,
                ApiUrl = _state.ApiUrl,
                LastError = _lastError,
                Notifications = _state.Notifications,
                Limits = _state.Limits,
                ClientVersion = ClientVersion,
            };
        }
    }

    private void Save()
    {
        // Persists under the lock so that no other locked mutation, such as AddMonth, changes the
        // state mid-write.
        lock (_lock) _store.SaveState(_state);
    }

    public void Start()
    {
        lock (_lock)
        {
            // Start is idempotent. It does nothing while the node is unregistered or stopped, or
            // while an earlier run task has not completed.
            if (!_state.IsRegistered || _state.Stopped || _runTask is { IsCompleted: false }) return;
            _runCts = new CancellationTokenSource();
            var ct = _runCts.Token;
            _runTask = Task.Run(() => RunLoopAsync(ct), ct);
            // The rate sampler starts only on the first Start and keeps running for the agent's
            // lifetime; it is never cancelled.
            _sampleLoop ??= Task.Run(SampleLoopAsync);
        }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? task;
        // Taking and clearing _runCts under the lock means a second concurrent StopAsync only
        // closes connections and returns.
        lock (_lock) { cts = _runCts; task = _runTask; _runCts = null; }
        // Forwarded connections are cancelled before the run loop, so no pumps keep running while
        // the tunnel shuts down.
        CloseAllConnections();
        if (cts is null) return;
        await cts.CancelAsync();
        // Waits at most 10 s for the run loop to end. Any exception, including the wait's own
        // timeout, is ignored.
        if (task is not null) try { await task.WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (Exception) { /* ignore */ }
        cts.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task SampleLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Converts the byte counters into rates once a second. Status and heartbeats read these
        // fields without locking.
        while (await timer.WaitForNextTickAsync())
        {
            _rxRate = _rx.Sample();
            _txRate = _tx.Sample();
            // When the agent is stopped and disconnected, rates are forced to zero so stale values
            // are not shown.
            if (_runCts is null && !_connected) _rxRate = _txRate = 0;
        }
    }

    /// <summary>
    /// Keeps the outbound tunnel alive; self-heals across network changes, NAT timeouts and
    /// master restarts with jittered exponential backoff.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Backoff starts at 1 s and doubles after each failed attempt.
        var backoff = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            var started = Stopwatch.StartNew();
            try
            {
                await RunTunnelAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it. Other
                // OperationCanceledExceptions fall through to the generic handler and trigger a
                // retry.
                break;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.PermissionDenied)
            {
                // The gateway refusing the device certificate is treated as revocation: the state
                // is persisted as revoked and the loop ends for good.
                _log.LogWarning("gateway rejected the device certificate: {Detail}", ex.Status.Detail);
                MarkRevoked("Zertifikat vom Server widerrufen");
                break;
            }
            catch (Exception ex)
            {
                // Keeps a readable error for Status. Gateway errors show their status code and
                // detail.
                _lastError = ex is RpcException r ? $"{r.StatusCode}: {r.Status.Detail}" : ex.Message;
                _log.LogWarning("tunnel error: {Error}", _lastError);
            }
            finally
            {
                // Runs after every attempt, whatever its outcome. Without it Status would keep
                // reporting a live tunnel and forwarded connections would linger on a dead
                // channel.
                lock (_lock) { _connected = false; _connectedSince = null; }
                CloseAllConnections();
            }

            // A Revoked message from the gateway also sets this flag, so the loop stops instead of
            // reconnecting.
            if (_state.Revoked) break;

            // A session that lasted over a minute counts as healthy, so the next retry starts
            // again from 1 s.
            if (started.Elapsed > TimeSpan.FromMinutes(1)) backoff = TimeSpan.FromSeconds(1);
            // Adds up to half the backoff as random jitter. For example, a 4 s backoff draws
            // Next(0, 2001) ms, giving a delay between 4 s and 6 s.
            var delay = backoff + TimeSpan.FromMilliseconds(Random.Shared.Next(0, (int)(backoff.TotalMilliseconds / 2) + 1));
            _log.LogInformation("reconnecting in {Delay}", delay);
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
            // The sequence is 1, 2, 4, 8, 16, 32 and then 60 s, capped there.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
        }
    }

    private GrpcChannel CreateChannel()
    {
        // A missing key or certificate throws here. The run loop's generic handler catches it and
        // keeps retrying with backoff.
        var key = _store.LoadKey() ?? throw new InvalidOperationException("device key missing – please register again");
        var certs = _store.LoadCertificates() ?? throw new InvalidOperationException("device certificate missing – please register again");
        var client = Identity.LoadClientCertificate(certs.CertificatePem, key);

        // The handler presents the device certificate and validates the server against the pinned
        // CA. Keepalive pings every 30 s, even when idle, surface dead NAT mappings within the 15
        // s ping timeout so the run loop reconnects. An infinite idle timeout keeps the long-lived
        // connection pooled, and multiple HTTP/2 connections let many Connect streams exceed one
        // connection's stream limit.
        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = [client],
                RemoteCertificateValidationCallback = Identity.PinnedValidator(certs.CaPem),
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            },
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
            PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
            EnableMultipleHttp2Connections = true,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        // The 1 MiB message caps comfortably fit the 32 KiB data frames that PumpAsync sends.
        return GrpcChannel.ForAddress("https://" + _state.TunnelAddress, new GrpcChannelOptions
        {
            HttpHandler = handler,
            MaxReceiveMessageSize = 1 << 20,
            MaxSendMessageSize = 1 << 20,
            DisposeHttpClient = true,
            ThrowOperationCanceledOnCancellation = true,   // RunLoopAsync ends on OperationCanceledException
        });
    }

    private async Task RunTunnelAsync(CancellationToken ct)
    {
        using var channel = CreateChannel();
        var client = new NodeTunnel.NodeTunnelClient(channel);

        // The renewal check runs before the control stream opens. A successful renewal throws,
        // which forces a reconnect that uses the new certificate.
        await MaybeRenewAsync(client, ct);

        using var call = client.Control(cancellationToken: ct);
        // Publishing the call lets SendControlAsync and the operator methods write to it. The
        // outer finally clears it again.
        _control = call;
        try
        {
            // The Hello carries the local sharing intent, so the gateway learns it at connect
            // time.
            await SendControlAsync(new NodeMessage
            {
                Hello = new Hello
                {
                    ClientVersion = ClientVersion,
                    OsVersion = Environment.OSVersion.VersionString,
                    LocalSharingEnabled = _state.SharingEnabled,
                    UpdateStatus = "up-to-date",
                },
            }, ct);

            // The heartbeat uses a linked token so it can be stopped when the read loop ends,
            // without waiting for the run loop's own cancellation.
            using var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var hb = HeartbeatLoopAsync(hbCts.Token);
            try
            {
                // Messages are handled one at a time, in arrival order. Open is the only case
                // handed off to another task, so slow connects never block the control stream.
                await foreach (var msg in call.ResponseStream.ReadAllAsync(ct))
                    await HandleGatewayMessageAsync(client, msg, ct);
            }
            finally
            {
                await hbCts.CancelAsync();
                // Awaiting the heartbeat surfaces any write failure it had. Only its cancellation
                // is swallowed.
                try { await hb; } catch (OperationCanceledException) { }
            }
        }
        finally { _control = null; }
    }

    private async Task SendControlAsync(NodeMessage m, CancellationToken ct)
    {
        // The call is captured before waiting on the semaphore, so a concurrent teardown cannot
        // null it mid-write.
        var call = _control ?? throw new InvalidOperationException("not connected");
        await _controlWrite.WaitAsync(ct);
        try { await call.RequestStream.WriteAsync(m, ct); }
        finally { _controlWrite.Release(); }
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // The first heartbeat goes out 15 s after the stream opens. A failed write faults this
        // task, and the fault surfaces when RunTunnelAsync awaits it.
        while (await timer.WaitForNextTickAsync(ct))
        {
            var load = _load.Sample();
            await SendControlAsync(new NodeMessage
            {
                Heartbeat = new Heartbeat
                {
                    ActiveConnections = _conns.Count,
                    RxBytesPerSec = (long)_rxRate,
                    TxBytesPerSec = (long)_txRate,
                    SystemOverloaded = _load.Overloaded,
                    CpuLoad = load,
                },
            }, ct);
        }
    }

    private async Task HandleGatewayMessageAsync(NodeTunnel.NodeTunnelClient client,
        GatewayMessage msg, CancellationToken ct)
    {
        switch (msg.MsgCase)
        {
            case GatewayMessage.MsgOneofCase.Welcome:
                lock (_lock)
                {
                    // Welcome is what marks the tunnel as connected. Before it arrives, Status
                    // shows CONNECTING.
                    _connected = true;
                    _connectedSince = DateTimeOffset.UtcNow;
                    _lastError = null;
                    _state.DisplayId = msg.Welcome.DisplayId;
                    _state.PublicIp = msg.Welcome.PublicIp;
                    NetGuard.SetOwnPublicIp(msg.Welcome.PublicIp);   // never forward to our own address
                    _state.Country = msg.Welcome.CountryCode;
                    // Limits queued offline take precedence over the gateway's copy, so an edit
                    // made while disconnected is not overwritten before it is sent.
                    _state.Limits = _pendingLimits ?? NodeLimits.FromProto(msg.Welcome.Limits);
                }
                ApplyBandwidth();
                Save();
                _log.LogInformation("tunnel established as {Node} ({Country}, {Ip})",
                    msg.Welcome.DisplayId, msg.Welcome.CountryCode, msg.Welcome.PublicIp);
                // The pending value is cleared before the send is attempted.
                if (_pendingSharing is { } pending)
                {
                    _pendingSharing = null;
                    await SendControlAsync(new NodeMessage
                    {
                        SetSharing = new SetSharing { Enabled = pending, Reason = "operator" },
                    }, ct);
                }
                if (_pendingLimits is { } limits)
                {
                    _pendingLimits = null;
                    await SendControlAsync(new NodeMessage { UpdateLimits = new UpdateLimits { Limits = limits.ToProto() } }, ct);
                }
                break;

            case GatewayMessage.MsgOneofCase.Ping:
                await SendControlAsync(new NodeMessage
                {
                    Pong = new Pong { PingUnixNanos = msg.Ping.UnixNanos },
                }, ct);
                break;

            case GatewayMessage.MsgOneofCase.State:
                OnState(msg.State);
                break;

            case GatewayMessage.MsgOneofCase.Open:
                // Fire-and-forget, tied to the run loop's token, so losing the tunnel cancels
                // every connection it spawned.
                _ = Task.Run(() => HandleOpenAsync(client, msg.Open, ct), ct);
                break;

            case GatewayMessage.MsgOneofCase.Close:
                if (_conns.TryGetValue(msg.Close.ConnId, out var cts))
                    try { await cts.CancelAsync(); } catch (ObjectDisposedException) { }
                break;

            case GatewayMessage.MsgOneofCase.Revoked:
                MarkRevoked(msg.Revoked.Reason);
                // Cancelling the run token makes RunLoopAsync exit instead of reconnecting.
                _runCts?.Cancel();
                break;
        }
    }

    private void OnState(StateUpdate s)
    {
        string? notification = null;
        lock (_lock)
        {
            // Availability is compared before and after the update so a notification fires only on
            // a transition. For example, if the local flag is on and the server flag turns false,
            // the message is "Freigabe pausiert", followed by the reason when one is given.
            var wasAvailable = _state.SharingEnabled && _serverSharing;
            _gwState = s.State;
            _gwReason = string.IsNullOrEmpty(s.Reason) ? null : s.Reason;
            _serverSharing = s.SharingEnabled;
            // The server's sharing flag overwrites the local one.
            _state.SharingEnabled = s.SharingEnabled;   // authoritative flag
            _state.MonthBytes = s.MonthBytesUsed;
            // An empty public IP or country code keeps the previous value.
            if (!string.IsNullOrEmpty(s.PublicIp))
            {
                _state.PublicIp = s.PublicIp;
                NetGuard.SetOwnPublicIp(s.PublicIp);
            }
            if (!string.IsNullOrEmpty(s.CountryCode)) _state.Country = s.CountryCode;
            if (s.Limits is not null) _state.Limits = NodeLimits.FromProto(s.Limits);

            var available = _state.SharingEnabled && _serverSharing;
            if (wasAvailable != available)
                notification = available ? "Freigabe aktiv" : "Freigabe pausiert";
        }
        ApplyBandwidth();
        Save();

        // Connections are closed whenever sharing is unavailable, not only on a transition.
        if (!_state.SharingEnabled || !_serverSharing) CloseAllConnections();
        // The notification is raised only if the user enabled notifications in preferences.
        if (notification is not null && _state.Notifications)
            Notification?.Invoke("Ralmetor Node", notification + (_gwReason is null ? "" : $" – {_gwReason}"));
    }

    private void ApplyBandwidth()
    {
        // Called after every limit change, so both buckets always follow the current limits.
        _upload.SetRate(TokenBucket.KbpsToBytes(_state.Limits.MaxUploadKbps));
        _download.SetRate(TokenBucket.KbpsToBytes(_state.Limits.MaxDownloadKbps));
    }

    private void MarkRevoked(string reason)
    {
        lock (_lock)
        {
            _state.Revoked = true;
            _state.SharingEnabled = false;
            _lastError = "Gerät widerrufen: " + reason;
        }
        Save();
        CloseAllConnections();
        _log.LogWarning("node revoked: {Reason}", reason);
        // This notification is raised whatever the Notifications preference is.
        Notification?.Invoke("Ralmetor Node", "Dieses Gerät wurde widerrufen. Die Freigabe ist beendet.");
    }

    private void CloseAllConnections()
    {
        // Cancels connections without removing them; each HandleOpenAsync removes its own entry in
        // its finally block.
        foreach (var kv in _conns) try { kv.Value.Cancel(); } catch (ObjectDisposedException) { }
    }

    private bool LocallyAllowed(out string reason)
    {
        // Checks run in order and return the first failing reason. A MonthlyLimitBytes of 0 means
        // no monthly cap.
        var l = _state.Limits;
        if (!_state.SharingEnabled) { reason = "sharing paused by operator"; return false; }
        if (!l.Schedule.IsActive(DateTimeOffset.Now)) { reason = "outside operating hours"; return false; }
        if (l.PauseOnSystemLoad && _load.Overloaded) { reason = "device under high load"; return false; }
        if (l.MonthlyLimitBytes > 0 && _state.MonthBytes >= l.MonthlyLimitBytes) { reason = "monthly limit reached"; return false; }
        // The new connection is not yet in _conns at this point. For example, with a limit of 4
        // and 4 active connections, the request is refused.
        if (_conns.Count >= l.MaxConcurrentConns) { reason = "connection limit reached"; return false; }
        reason = "";
        return true;
    }

    private async Task HandleOpenAsync(NodeTunnel.NodeTunnelClient client,
        OpenRequest open, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Uses the requested duration, or 900 s when none is given, capped by the local maximum
        // and then raised to at least 30 s. For example, a request of 0 with a local maximum of
        // 600 gives 600 s, and a request of 10 gives 30 s.
        var maxSec = Math.Min(open.MaxDurationSec > 0 ? open.MaxDurationSec : 900, _state.Limits.MaxConnDurationSec);
        cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(30, maxSec)));

        // The Connect call is opened before any checks so that a rejection can be reported on it.
        using var call = client.Connect(cancellationToken: cts.Token);
        Socket? socket = null;
        try
        {
            if (!LocallyAllowed(out var localReason))
                throw new DestinationRejectedException(localReason);
            // A duplicate id is rejected, and the existing connection keeps its entry.
            if (!_conns.TryAdd(open.ConnId, cts))
                throw new DestinationRejectedException("duplicate connection id");

            // Static policy (policy + port), then DNS resolution, then the anti-SSRF check on the
            // *resolved* IP. The resolved IP is what we connect to so
            // the check cannot be bypassed with DNS rebinding.
            var addrs = await NetGuard.ResolveSafeAsync(
                NetGuard.CheckStatic(open.Host, open.Port), cts.Token);
            // The vetted addresses are the ones dialed.
            socket = await ConnectAsync(addrs, open.Port, cts.Token);

            // On success, the gateway receives the actual remote endpoint before any data flows.
            await call.RequestStream.WriteAsync(new Frame
            {
                Open = new OpenResult { ConnId = open.ConnId, Ok = true, RemoteAddr = socket.RemoteEndPoint?.ToString() ?? "" },
            }, cts.Token);
            await PumpAsync(call, socket, cts.Token);
        }
        catch (Exception ex) when (ex is DestinationRejectedException or SocketException or TimeoutException)
        {
            // Refusals, socket errors and connect timeouts are reported to the gateway as a failed
            // OpenResult. The call is then half-closed and the gateway's end of the stream awaited
            // before disposal.
            try
            {
                await call.RequestStream.WriteAsync(new Frame
                {
                    Open = new OpenResult { ConnId = open.ConnId, Ok = false, Error = ex.Message },
                }, cts.Token);
                await call.RequestStream.CompleteAsync();
                await call.ResponseStream.MoveNext(cts.Token);   // disposing an unfinished call would reset it
            }
            catch (Exception) { /* ignore */ }
        }
        catch (OperationCanceledException) { }
        catch (RpcException) { }
        catch (Exception ex)
        {
            _log.LogWarning("connection {Conn} failed: {Error}", open.ConnId, ex.Message);
        }
        finally
        {
            // Removal requires both the id and this connection's own source. A rejected duplicate
            // therefore cannot remove the original's entry.
            _conns.TryRemove(new KeyValuePair<string, CancellationTokenSource>(open.ConnId, cts));
            socket?.Dispose();
        }
    }

    /// <summary>Happy-eyeballs-free sequential dial across the (already vetted) address list.</summary>
    private static async Task<Socket> ConnectAsync(IPAddress[] addrs, int port, CancellationToken ct)
    {
        Exception? last = null;
        // Dials at most the first four addresses, one after another, each with a 10 s limit.
        foreach (var addr in addrs.Take(4))
        {
            var s = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await s.ConnectAsync(new IPEndPoint(addr, port), timeout.Token);
                return s;
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                s.Dispose();
                last = ex;
                // Cancellation of the caller's token is rethrown as is, rather than being turned
                // into a timeout.
                if (ct.IsCancellationRequested) throw;
            }
        }
        // A per-attempt timeout as the last failure becomes a TimeoutException, which
        // HandleOpenAsync reports to the gateway. An empty address list yields HostUnreachable.
        // For example, if the first address is refused and the second times out, the result is
        // "connect timeout".
        throw last is OperationCanceledException ? new TimeoutException("connect timeout") : last ?? new SocketException((int)SocketError.HostUnreachable);
    }

    /// <summary>Bidirectional byte copy with per-direction rate limiting and accounting.</summary>
    private async Task PumpAsync(
        AsyncDuplexStreamingCall<Frame, Frame> call, Socket socket, CancellationToken ct)
    {
        var down = Task.Run(async () =>   // target → master
        {
            var buf = new byte[32 * 1024];
            while (!ct.IsCancellationRequested)
            {
                // The buffer is reused on every pass, which is why each frame copies its bytes
                // into a new ByteString.
                var n = await socket.ReceiveAsync(buf, SocketFlags.None, ct);
                // Zero bytes means the target closed its sending side. Completing the request
                // stream half-closes toward the master.
                if (n == 0) break;
                // Waits for download tokens before counting and forwarding the bytes, so the rate
                // limit applies to what is sent on.
                await _download.TakeAsync(n, ct);
                _rx.Add(n);
                AddMonth(n);
                await call.RequestStream.WriteAsync(new Frame { Data = ByteString.CopyFrom(buf, 0, n) }, ct);
            }
            await call.RequestStream.CompleteAsync();
        }, ct);

        var up = Task.Run(async () =>   // master → target
        {
            await foreach (var frame in call.ResponseStream.ReadAllAsync(ct))
            {
                if (frame.KindCase == Frame.KindOneofCase.Data)
                {
                    var data = frame.Data.Memory;
                    await _upload.TakeAsync(data.Length, ct);
                    _tx.Add(data.Length);
                    AddMonth(data.Length);
                    // SendAsync may write only part of the buffer, so the loop advances through
                    // the memory until all of it is sent.
                    while (!data.IsEmpty)
                    {
                        var w = await socket.SendAsync(data, SocketFlags.None, ct);
                        data = data[w..];
                    }
                }
                else if (frame.KindCase == Frame.KindOneofCase.Close)
                {
                    // A Close frame half-closes the target socket; reading from the target
                    // continues.
                    socket.Shutdown(SocketShutdown.Send);
                }
            }
        }, ct);

        // If the master side ends first, the socket is fully shut down, which ends the pending
        // receive in the download task.
        var first = await Task.WhenAny(down, up);
        if (first == up)
        {
            // Master side finished: tear down the target side.
            try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        }
        // Waits up to 30 s for both directions to finish. Errors are ignored, and HandleOpenAsync
        // then disposes the socket and the call.
        try { await Task.WhenAll(down, up).WaitAsync(TimeSpan.FromSeconds(30), ct); }
        catch (Exception) { /* ignored */ }
    }

    /// <summary>
    /// Both pump directions of every connection add here concurrently, hence the lock. OnState
    /// later replaces the total with the server's count.
    /// </summary>
    private void AddMonth(long n) { lock (_lock) _state.MonthBytes += n; }

    public async Task StopNodeAsync()
    {
        // When connected, the server is told first, on a best-effort basis, that sharing is off.
        if (_state.IsRegistered && _connected)
        {
            try { await SetSharingAsync(false); } catch (Exception) { /* best effort */ }
        }
        // The persisted Stopped flag makes Start refuse to run and Status report OFFLINE, also
        // after a restart.
        lock (_lock) { _state.Stopped = true; _state.SharingEnabled = false; }
        Save();
        await StopAsync();
    }

    public async Task SetSharingAsync(bool enabled)
    {
        // Requires registration. Enabling sharing on a stopped node also clears Stopped and
        // restarts the run loop.
        if (!_state.IsRegistered) throw new InvalidOperationException("Gerät ist nicht registriert.");
        var wasStopped = false;
        lock (_lock)
        {
            _state.SharingEnabled = enabled;
            if (enabled && _state.Stopped) { _state.Stopped = false; wasStopped = true; }
        }
        // Persists before Start so the stored state no longer says stopped when the loop begins.
        if (wasStopped) { Save(); Start(); }
        Save();
        // Disabling closes live connections at once, without waiting for the gateway.
        if (!enabled) CloseAllConnections();

        // Local intent is authoritative; the server flag takes effect with the tunnel.
        if (_control is not null && _connected)
        {
            try
            {
                await SendControlAsync(new NodeMessage
                {
                    SetSharing = new SetSharing
                    {
                        Enabled = enabled,
                        Reason = "operator",
                    },
                }, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.LogWarning("could not send sharing change: {Error}", ex.Message);
                // A failed send is queued and retried after the next Welcome.
                _pendingSharing = enabled;
            }
        }
        else _pendingSharing = enabled;
    }

    public async Task UpdateLimitsAsync(NodeLimits limits)
    {
        // Invalid limits throw before anything changes. A failed send while connected propagates
        // to the caller, after the limits have already been saved locally.
        var errors = limits.Validate();
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors));
        lock (_lock) _state.Limits = limits;
        ApplyBandwidth();
        Save();
        if (_control is not null && _connected)
            await SendControlAsync(new NodeMessage { UpdateLimits = new UpdateLimits { Limits = limits.ToProto() } }, CancellationToken.None);
        else _pendingLimits = limits;
    }

    public void SetPreferences(PreferencesCommand p)
    {
        lock (_lock) _state.Notifications = p.Notifications;
        Save();
    }

    /// <summary>
    /// Registration: generate a device key pair locally, send the CSR plus explicit consent,
    /// receive a client certificate bound to this device, and persist everything.
    /// </summary>
    public async Task RegisterAsync(RegisterCommand cmd, CancellationToken ct = default)
    {
        // Registration requires an unregistered device, all three consent flags and valid limits.
        if (_state.IsRegistered) throw new InvalidOperationException("Dieses Gerät ist bereits registriert.");
        if (!cmd.Consent.Accepted || !cmd.Consent.BandwidthAcknowledged || !cmd.Consent.AuthorizedForConnection)
            throw new InvalidOperationException("Ausdrückliche Zustimmung erforderlich.");
        var errors = cmd.Limits.Validate();
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors));

        // The key pair is created locally; only the CSR leaves the device.
        using var key = Identity.NewKey();
        var csr = Identity.CreateCsrPem(key, cmd.DeviceName);

        using var http = _httpFactory(cmd.ApiUrl);
        var api = new ApiClient(http);
        var result = await api.RegisterNodeAsync(cmd.AccessToken, new RegisterRequest
        {
            CsrPem = csr,
            DeviceName = cmd.DeviceName,
            OsVersion = Environment.OSVersion.VersionString,
            ClientVersion = ClientVersion,
            Limits = cmd.Limits,
            Consent = cmd.Consent,
        }, ct);

        // The key and certificates are persisted only after the server accepted the request. If
        // the request throws, nothing is stored.
        _store.SaveKey(key);
        _store.SaveCertificates(result.CertificatePem, result.CaPem);
        lock (_lock)
        {
            // Replaces the whole state, keeping only the notification preference. Sharing starts
            // off until the operator enables it.
            _state = new NodeState
            {
                NodeId = result.NodeId,
                DisplayId = result.DisplayId,
                ApiUrl = cmd.ApiUrl,
                TunnelAddress = result.TunnelAddress,
                AccountEmail = cmd.AccountEmail,
                DeviceName = cmd.DeviceName,
                Limits = result.Limits,
                SharingEnabled = false,
                RegisteredAt = DateTimeOffset.UtcNow,
                Notifications = _state.Notifications,
            };
            _pendingLimits = null;   // the registration's limits are the ones to keep
        }
        Save();
        _log.LogInformation("device registered as {Node}", result.DisplayId);
        // Starts the tunnel right away with the new identity.
        Start();
    }

    /// <summary>Unregister removes the device server-side and wipes local identity and credentials.</summary>
    public async Task UnregisterAsync(string accessToken, CancellationToken ct = default)
    {
        if (_state.IsRegistered && _connected)
        {
            try { await SetSharingAsync(false); } catch (Exception) { /* best effort */ }
        }
        // The server-side delete needs both an access token and a node id. If it throws, the
        // method stops before the local wipe, so the identity stays intact.
        if (!string.IsNullOrEmpty(accessToken) && _state.NodeId is { } id)
        {
            using var http = _httpFactory(_state.ApiUrl);
            var api = new ApiClient(http);
            await api.DeleteNodeAsync(accessToken, id, ct);
        }
        await StopAsync();
        _store.Wipe();
        // The API URL is kept so a later registration can reuse it.
        lock (_lock) _state = new NodeState { ApiUrl = _state.ApiUrl };
        _log.LogInformation("device removed and local identity wiped");
    }

    /// <summary>Checks the device certificate’s validity window and renews it through the tunnel if needed.</summary>
    private async Task MaybeRenewAsync(NodeTunnel.NodeTunnelClient client, CancellationToken ct)
    {
        var certs = _store.LoadCertificates();
        if (certs is null) return;
        var notAfter = Identity.NotAfter(certs.Value.CertificatePem);
        // Renewal happens when 30 days or fewer remain. For example, a certificate expiring in 20
        // days is renewed, while one expiring in 45 days is left alone.
        if (notAfter - DateTimeOffset.UtcNow > TimeSpan.FromDays(30)) return;    // still comfortably valid
        try
        {
            // Each renewal uses a fresh key pair, which is saved together with the new
            // certificate.
            using var key = Identity.NewKey();
            var csr = Identity.CreateCsrPem(key, _state.DeviceName ?? "");
            var resp = await client.RenewCertificateAsync(new RenewRequest { CsrPem = csr }, cancellationToken: ct);
            _store.SaveKey(key);
            _store.SaveCertificates(resp.CertificatePem, resp.CaPem);
            _log.LogInformation("device certificate renewed");
            // This Unavailable error passes the catch filter below and escapes RunTunnelAsync. The
            // run loop logs it and reconnects after its backoff, with a channel built from the
            // renewed files.
            throw new RpcException(new Status(StatusCode.Unavailable, "reconnect with renewed certificate"));
        }
        catch (RpcException ex) when (ex.StatusCode != StatusCode.Unavailable)
        {
            // Other gRPC failures are only logged, and the tunnel continues with the current
            // certificate.
            _log.LogWarning("certificate renewal failed: {Error}", ex.Status.Detail);
        }
    }
}
