namespace Ralmetor.Core.Ipc;

/// <summary>Sends requests to a running node and returns its response.</summary>
public interface INodeBackend
{
    Task<IpcResponse> SendAsync(string type, object? payload = null, int timeoutMs = 30000, CancellationToken ct = default);
}
