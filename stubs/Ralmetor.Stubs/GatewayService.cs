// Stand-in (not the real Ralmetor gateway): serves NodeTunnel to nodes over mutual TLS.
using Google.Protobuf;
using Grpc.AspNetCore.Server;
using Grpc.Core;
using Ralmetor.Core.Model;
using Ralmetor.Core.Protocol;

namespace Ralmetor.Stubs;

// Not sealed: gRPC binds the virtual methods declared by the type named in BindServiceMethod.
[BindServiceMethod(typeof(GatewayService), nameof(BindService))]
public class GatewayService(StubState state, ILogger<GatewayService> log)
{
    // The same service and method names as the client in Ralmetor.Core/Protocol/Tunnel.cs.
    private const string ServiceName = "ralmetor.node.v1.NodeTunnel";

    private static Marshaller<T> M<T>(MessageParser<T> parser) where T : IMessage<T> =>
        Marshallers.Create(m => m.ToByteArray(), parser.ParseFrom);

    public static void BindService(ServiceBinderBase binder, GatewayService? service)
    {
        binder.AddMethod(new Method<NodeMessage, GatewayMessage>(MethodType.DuplexStreaming, ServiceName, nameof(Control),
            M(NodeMessage.Parser), M(GatewayMessage.Parser)), (DuplexStreamingServerMethod<NodeMessage, GatewayMessage>)null!);
        binder.AddMethod(new Method<Frame, Frame>(MethodType.DuplexStreaming, ServiceName, nameof(Connect),
            M(Frame.Parser), M(Frame.Parser)), (DuplexStreamingServerMethod<Frame, Frame>)null!);
        binder.AddMethod(new Method<RenewRequest, RenewResponse>(MethodType.Unary, ServiceName, nameof(RenewCertificate),
            M(RenewRequest.Parser), M(RenewResponse.Parser)), (UnaryServerMethod<RenewRequest, RenewResponse>)null!);
    }

    /// <summary>The node behind the call's client certificate; PermissionDenied if it is not ours, gone or revoked.</summary>
    private StubNode Authorize(ServerCallContext context)
    {
        var id = state.Ca.NodeIdOf(context.GetHttpContext().Connection.ClientCertificate);
        var node = id is null ? null : state.Node(id);
        if (node is null || node.Revoked)
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "device certificate not accepted"));
        }
        return node;
    }

    private GatewayMessage StateOf(StubNode node, NodeSession session) => new()
    {
        State = new StateUpdate
        {
            State = node.SharingEnabled ? "AVAILABLE" : "PAUSED",
            SharingEnabled = node.SharingEnabled,
            PublicIp = session.PeerIp,
            CountryCode = state.Settings.Country,
            MonthBytesUsed = state.CountMonthBytes(node, 0),
            Limits = node.Limits.ToProto(),
            ActiveConnections = session.LastHeartbeat?.ActiveConnections ?? 0,
        },
    };

    public virtual async Task Control(IAsyncStreamReader<NodeMessage> requests, IServerStreamWriter<GatewayMessage> responses, ServerCallContext context)
    {
        var node = Authorize(context);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        var peer = context.GetHttpContext().Connection.RemoteIpAddress;
        var session = new NodeSession(node, (peer?.IsIPv4MappedToIPv6 == true ? peer.MapToIPv4() : peer)?.ToString() ?? "", responses, cts);
        if (state.Sessions.TryGetValue(node.NodeId, out var old)) await old.Cancel.CancelAsync();
        state.Sessions[node.NodeId] = session;
        var pings = PingLoopAsync(session);
        try
        {
            await foreach (var msg in requests.ReadAllAsync(cts.Token))
            {
                switch (msg.MsgCase)
                {
                    case NodeMessage.MsgOneofCase.Hello:
                        log.LogInformation("node {Node} connected (client {Version})", node.DisplayId, msg.Hello.ClientVersion);
                        await session.SendAsync(new GatewayMessage
                        {
                            Welcome = new Welcome
                            {
                                NodeId = node.NodeId,
                                DisplayId = node.DisplayId,
                                PublicIp = session.PeerIp,
                                CountryCode = state.Settings.Country,
                                Limits = node.Limits.ToProto(),
                                HeartbeatIntervalSec = 15,
                            },
                        });
                        await session.SendAsync(StateOf(node, session));
                        break;
                    case NodeMessage.MsgOneofCase.SetSharing:
                        node.SharingEnabled = msg.SetSharing.Enabled;
                        state.Update(node);
                        await session.SendAsync(StateOf(node, session));
                        break;
                    case NodeMessage.MsgOneofCase.UpdateLimits:
                        node.Limits = NodeLimits.FromProto(msg.UpdateLimits.Limits);
                        state.Update(node);
                        await session.SendAsync(StateOf(node, session));
                        break;
                    case NodeMessage.MsgOneofCase.Pong:
                        session.RoundTripNanos = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000 - msg.Pong.PingUnixNanos;
                        break;
                    case NodeMessage.MsgOneofCase.Heartbeat:
                        session.LastHeartbeat = msg.Heartbeat;
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // revoked, replaced by a newer stream, or the node went away
        }
        finally
        {
            state.Sessions.TryRemove(new KeyValuePair<string, NodeSession>(node.NodeId, session));
            await cts.CancelAsync();
            try { await pings; } catch (OperationCanceledException) { }
            log.LogInformation("node {Node} disconnected", node.DisplayId);
        }
    }

    private async Task PingLoopAsync(NodeSession session)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(state.Settings.PingSeconds));
        while (await timer.WaitForNextTickAsync(session.Cancel.Token))
        {
            if (session.RoundTripNanos < 0)
            {
                log.LogWarning("node {Node} did not answer the last ping", session.Node.DisplayId);
                await session.Cancel.CancelAsync();
                return;
            }
            session.RoundTripNanos = -1;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000;
            await session.SendAsync(new GatewayMessage { Ping = new Ping { UnixNanos = now } });
        }
    }

    public virtual async Task Connect(IAsyncStreamReader<Frame> requests, IServerStreamWriter<Frame> responses, ServerCallContext context)
    {
        Authorize(context);
        if (!await requests.MoveNext(context.CancellationToken) || requests.Current.KindCase != Frame.KindOneofCase.Open)
        {
            return;
        }
        var result = requests.Current.Open;
        if (!state.Pending.TryRemove(result.ConnId, out var pending))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "unknown connection " + result.ConnId));
        }
        var relay = new Relay(result, requests, responses);
        pending.TrySetResult(relay);
        await relay.Done.Task.WaitAsync(context.CancellationToken);
    }

    public virtual Task<RenewResponse> RenewCertificate(RenewRequest request, ServerCallContext context)
    {
        var node = Authorize(context);
        log.LogInformation("renewing the certificate of node {Node}", node.DisplayId);
        return Task.FromResult(new RenewResponse
        {
            CertificatePem = state.Ca.SignCsr(request.CsrPem, node.NodeId, TimeSpan.FromDays(365)),
            CaPem = state.Ca.CaPem,
        });
    }
}
