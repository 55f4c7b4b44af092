// Stand-in (not the real Ralmetor gateway): the customers' CONNECT proxy, sending traffic through a node.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Google.Protobuf;
using Ralmetor.Core.Protocol;

namespace Ralmetor.Stubs;

/// <summary>Takes <c>CONNECT host:port</c>, opens it through a connected node with sharing on and relays the bytes.</summary>
public sealed class ProxyServer(StubState state, ILogger<ProxyServer> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Parse(state.Settings.ListenAddress), state.Settings.ProxyPort);
        listener.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = Task.Run(() => ServeAsync(client, stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var owned = client;
        var stream = client.GetStream();
        var connId = Guid.NewGuid().ToString("N");
        try
        {
            var head = await ReadHeadAsync(stream, ct);
            var parts = head.Split(' ');
            if (parts.Length < 2 || parts[0] != "CONNECT" || !TryHostPort(parts[1], out var host, out var port))
            {
                await ReplyAsync(stream, "400 Bad Request", "only CONNECT host:port", ct);
                return;
            }
            var session = state.Sessions.Values.FirstOrDefault(s => s.Node.SharingEnabled);
            if (session is null)
            {
                await ReplyAsync(stream, "502 Bad Gateway", "no node available", ct);
                return;
            }
            var pending = new TaskCompletionSource<Relay>(TaskCreationOptions.RunContinuationsAsynchronously);
            state.Pending[connId] = pending;
            await session.SendAsync(new GatewayMessage
            {
                Open = new OpenRequest { ConnId = connId, Host = host, Port = port, MaxDurationSec = 900 },
            });
            var relay = await pending.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
            try
            {
                if (!relay.Result.Ok)
                {
                    log.LogInformation("node {Node} refused {Host}:{Port}: {Error}", session.Node.DisplayId, host, port, relay.Result.Error);
                    await ReplyAsync(stream, "502 Bad Gateway", relay.Result.Error, ct);
                    return;
                }
                await ReplyAsync(stream, "200 Connection established", null, ct);
                var toNode = Task.Run(async () =>
                {
                    var buf = new byte[32 * 1024];
                    int n;
                    while ((n = await stream.ReadAsync(buf, ct)) > 0)
                    {
                        await relay.ToNode.WriteAsync(new Frame { Data = ByteString.CopyFrom(buf, 0, n) }, ct);
                        state.CountMonthBytes(session.Node, n);
                    }
                    await relay.ToNode.WriteAsync(new Frame { Close = new Close { Reason = "client closed" } }, ct);
                }, ct);
                while (await relay.FromNode.MoveNext(ct))
                {
                    if (relay.FromNode.Current.KindCase == Frame.KindOneofCase.Data)
                    {
                        await stream.WriteAsync(relay.FromNode.Current.Data.Memory, ct);
                        state.CountMonthBytes(session.Node, relay.FromNode.Current.Data.Length);
                    }
                }
                client.Client.Shutdown(SocketShutdown.Send);
                await toNode.WaitAsync(TimeSpan.FromSeconds(30), ct);
            }
            finally
            {
                relay.Done.TrySetResult();
                state.Update(session.Node);   // keeps the month's bytes
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or OperationCanceledException or Grpc.Core.RpcException)
        {
            log.LogInformation("proxy connection {Conn} ended: {Error}", connId, ex.Message);
        }
        finally
        {
            state.Pending.TryRemove(connId, out _);
        }
    }

    private static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 8192)
        {
            if (await stream.ReadAsync(one, ct) == 0) break;
            head.Append((char)one[0]);
        }
        return head.ToString().Split("\r\n")[0];
    }

    private static bool TryHostPort(string target, out string host, out int port)
    {
        var colon = target.LastIndexOf(':');
        host = colon > 0 ? target[..colon].Trim('[', ']') : "";
        return int.TryParse(target[(colon + 1)..], out port) && host.Length > 0;
    }

    private static Task ReplyAsync(NetworkStream stream, string status, string? body, CancellationToken ct) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(body is null
            ? $"HTTP/1.1 {status}\r\n\r\n"
            : $"HTTP/1.1 {status}\r\nContent-Type: text/plain\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}"), ct).AsTask();
}
