using NReco.Logging.File;
using Ralmetor.Core.Agent;
using Ralmetor.Core.Ipc;
using Ralmetor.Core.Security;
using Ralmetor.Core.Storage;

// The node service: hosts NodeAgent and answers the tray app on the named pipe (IpcProtocol.PipeName).
// Console program here; a Windows service where Windows starts it as one.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "RalmetorNode");

var store = new NodeStore(); // RALMETOR_DATA_DIR or the platform's default folder
builder.Logging.AddFile(Path.Combine(store.LogDirectory, "node.log"), append: true);
builder.Services.AddSingleton(store);
builder.Services.AddHostedService<NodeService>();

// Operator's dev/test allowance: comma-separated CIDRs that NetGuard lets through although non-public.
NetGuard.DevAllowed = (builder.Configuration["RALMETOR_DEV_ALLOW"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(NetGuard.ParsePrefix)
    .ToArray();

builder.Build().Run();

internal sealed class NodeService(NodeStore store, ILogger<NodeService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await using var agent = new NodeAgent(store, log);
        agent.Notification += (title, text) => log.LogInformation("notification: {Title}: {Text}", title, text);
        agent.Start();
        log.LogInformation("node service ready on pipe {Pipe} (data in {Dir})", IpcProtocol.PipeName, store.Directory);
        await new IpcServer(agent, log).RunAsync(stoppingToken);
    }
}
