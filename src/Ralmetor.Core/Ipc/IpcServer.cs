/*
 * Dispatches node commands to a NodeAgent and hosts the pipe the tray app talks to. HandleAsync
 * alone maps a request type to an agent call and wraps the outcome in an IpcResponse; SendAsync
 * feeds it directly for the embedded app, while RunAsync accepts pipe clients and runs ServeAsync
 * per connection, which reads one JSON request per line and writes one response line back.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ralmetor.Core.Agent;
using Ralmetor.Core.Model;

namespace Ralmetor.Core.Ipc;

/// <summary>
/// Answers the app's requests with the node agent: over the named pipe <see cref="IpcProtocol.PipeName"/>
/// (one JSON object per line each way), or in-process as <see cref="INodeBackend"/> in embedded mode.
/// </summary>
public sealed class IpcServer : INodeBackend
{
    private readonly NodeAgent _agent;
    private readonly ILogger _log;

    public IpcServer(NodeAgent agent, ILogger logger)
    {
        _agent = agent;
        _log = logger;
    }

    public async Task<IpcResponse> SendAsync(string type, object? payload = null, int timeoutMs = 30000, CancellationToken ct = default)
    {
        // The linked source ends the call at timeoutMs or when the caller cancels; for agent calls
        // that take the token, cancellation comes back as an error response from HandleAsync, not
        // an exception.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        return await HandleAsync(IpcProtocol.Request(type, payload), cts.Token);
    }

    /// <summary>Dispatches one request to the agent; every failure becomes <c>Ok = false</c> with its message.</summary>
    public async Task<IpcResponse> HandleAsync(IpcRequest req, CancellationToken ct)
    {
        try
        {
            // Stays null for commands, so their response carries Ok and no Data; only get_status
            // returns a body.
            object? data = null;
            switch (req.Type)
            {
                case IpcTypes.GetStatus:
                    data = _agent.Status();
                    break;
                case IpcTypes.Register:
                    await _agent.RegisterAsync(Payload<RegisterCommand>(req), ct);
                    break;
                case IpcTypes.SetSharing:
                    // Expects a payload like {"enabled": true}; a missing property or a
                    // non-boolean throws and becomes an error response.
                    await _agent.SetSharingAsync(Payload<JsonElement>(req).GetProperty("enabled").GetBoolean());
                    break;
                case IpcTypes.UpdateLimits:
                    await _agent.UpdateLimitsAsync(Payload<NodeLimits>(req));
                    break;
                case IpcTypes.SetPreferences:
                    _agent.SetPreferences(Payload<PreferencesCommand>(req));
                    break;
                case IpcTypes.Unregister:
                    // A payload without a token passes an empty string to the agent.
                    await _agent.UnregisterAsync(Payload<UnregisterCommand>(req).AccessToken ?? "", ct);
                    break;
                case IpcTypes.Stop:
                    await _agent.StopNodeAsync();
                    break;
                default:
                    return new IpcResponse { Error = $"Unbekannte Anfrage „{req.Type}“." };
            }
            return new IpcResponse { Ok = true, Data = data is null ? null : JsonSerializer.SerializeToElement(data, IpcProtocol.Json) };
        }
        catch (Exception ex)
        {
            _log.LogWarning("ipc request {Type} failed: {Error}", req.Type, ex.Message);
            return new IpcResponse { Error = ex.Message };
        }
    }

    /// <summary>
    /// A missing or JSON-null payload and one that deserializes to null throw the same
    /// ArgumentException, which HandleAsync turns into its message.
    /// </summary>
    private static T Payload<T>(IpcRequest req) =>
        req.Payload is { ValueKind: not JsonValueKind.Null } p
            ? p.Deserialize<T>(IpcProtocol.Json) ?? throw new ArgumentException("Anfrage ohne Inhalt.")
            : throw new ArgumentException("Anfrage ohne Inhalt.");

    /// <summary>Serves the pipe, several clients at once, until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var pipe = CreatePipe();
        while (true)
        {
            try
            {
                // One instance waits at a time; cancellation while waiting disposes it and ends
                // the loop, and connections already handed to ServeAsync end through the same
                // token.
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            // The next instance waits before this one is served, so the pipe never closes in between.
            var next = CreatePipe();
            // Not awaited, so a slow client does not hold up the next connection.
            _ = ServeAsync(pipe, ct);
            pipe = next;
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(IpcProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        // The service runs as LocalSystem; the signed-in user's tray app must be able to write requests.
        var security = new PipeSecurity();
        // Authenticated users may only read and write; LocalSystem keeps full control.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(IpcProtocol.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                // Both wrappers leave the pipe open because the outer await using disposes it.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                // No byte order mark, so the first response line is plain JSON; AutoFlush sends
                // each line at once to the waiting client.
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                // The loop ends when the client closes its end and ReadLineAsync returns null.
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    IpcResponse resp;
                    try
                    {
                        resp = await HandleAsync(JsonSerializer.Deserialize<IpcRequest>(line, IpcProtocol.Json) ?? new IpcRequest(), ct);
                    }
                    catch (JsonException ex)
                    {
                        // Malformed JSON gets an error reply and the connection stays open for the
                        // next line.
                        resp = new IpcResponse { Error = "Ungültige Anfrage: " + ex.Message };
                    }
                    await writer.WriteLineAsync(JsonSerializer.Serialize(resp, IpcProtocol.Json));
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // client went away or the service is stopping
            }
        }
    }
}
