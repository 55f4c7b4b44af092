/*
 * Sends one request to the node service over a local named pipe, opening a new connection per
 * call: the request goes out as one JSON line and the first line read back becomes the response.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Ralmetor.Core.Ipc;

/// <summary>Sends requests to the node service over the named pipe, one connection per request.</summary>
public sealed class IpcClient : INodeBackend
{
    public async Task<IpcResponse> SendAsync(string type, object? payload = null, int timeoutMs = 30000, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers connect, write and read together, so 30000 ms is the budget for the
        // whole round trip.
        cts.CancelAfter(timeoutMs);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(IpcProtocol.Request(type, payload), IpcProtocol.Json).AsMemory(), cts.Token);
            var line = await reader.ReadLineAsync(cts.Token) ?? throw new IOException("Der Node-Dienst hat die Verbindung beendet.");
            return JsonSerializer.Deserialize<IpcResponse>(line, IpcProtocol.Json) ?? throw new IOException("Leere Antwort vom Node-Dienst.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only expiry of the internal deadline lands here; cancellation through the caller's
            // token passes through unchanged. For example, 2500 ms shows as 2.5 s.
            throw new TimeoutException($"Der Node-Dienst hat nicht innerhalb von {timeoutMs / 1000.0:0.#} s geantwortet.");
        }
    }
}
