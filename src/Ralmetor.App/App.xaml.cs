/*
 * Starts the tray app, optionally hosts the node in-process, and keeps the UI fed with node
 * status. OnStartup picks the backend first: by default Ipc is the pipe client, and with
 * --embedded it builds a store, a file logger and a NodeAgent and swaps Ipc for an IpcServer
 * called directly. It then creates the tray icon and main window and starts a three-second poll
 * whose RefreshStatusAsync raises StatusUpdated. SafeIpc wraps UI commands, and OnExit tears down
 * poll, tray, agent and logger in that order.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using Ralmetor.Core.Agent;
using Ralmetor.Core.Ipc;
using Ralmetor.Core.Storage;
using Forms = System.Windows.Forms;

namespace Ralmetor.App;

/// <summary>
/// The tray app. Talks to the node service over the pipe, or with <c>--embedded</c> runs the node itself
/// (store under LocalApplicationData/Ralmetor/Node) and sends the same requests to it in-process.
/// </summary>
public partial class App : Application
{
    public static AppSession Session { get; } = new();
    /// <summary>
    /// Typed as INodeBackend so callers send the same requests whether they cross the pipe or go
    /// straight to an in-process IpcServer; it is replaced only in OnStartup, before the first
    /// poll.
    /// </summary>
    public static INodeBackend Ipc { get; private set; } = new IpcClient();
    public static bool Embedded { get; private set; }
    /// <summary>
    /// Hides Application.Current with a cast, so callers reach RefreshStatusAsync and HintTray
    /// without casting.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>Raised on the UI thread after each status poll; null and the error text when the node can't be reached.</summary>
    public event Action<NodeStatus?, string?>? StatusUpdated;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread; its interval equals the 3000 ms timeout
    /// RefreshStatusAsync gives each status request.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };
    private Forms.NotifyIcon? _tray;
    private NodeAgent? _agent;
    private ILoggerFactory? _logs;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Embedded = e.Args.Contains("--embedded");
        if (Embedded)
        {
            var store = new NodeStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmetor", "Node"));
            _logs = LoggerFactory.Create(b => b.AddFile(Path.Combine(store.LogDirectory, "node.log"), append: true));
            var log = _logs.CreateLogger("Ralmetor.Node");
            _agent = new NodeAgent(store, log);
            // The agent may raise Notification off the UI thread, so the balloon is marshalled to
            // the dispatcher; the null check covers the time before the tray exists, since the
            // agent starts first, and after OnExit clears it.
            _agent.Notification += (title, text) => Dispatcher.BeginInvoke(() =>
                _tray?.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info));
            _agent.Start();
            // Only this server's SendAsync is used here; RunAsync is not called in this file.
            Ipc = new IpcServer(_agent, log);
        }

        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "BriraTro",
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add("BriraTro öffnen", null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add("Beenden", null, (_, _) => Shutdown());
        _tray.DoubleClick += (_, _) => ShowWindow();

        MainWindow = new MainWindow();
        MainWindow.Show();
        _poll.Tick += async (_, _) => await RefreshStatusAsync();
        _poll.Start();
        // Polls once right away instead of waiting for the first tick; the task is discarded
        // because RefreshStatusAsync catches its own exceptions.
        _ = RefreshStatusAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _poll.Stop();
        _tray?.Dispose();
        _tray = null;
        // DisposeAsync runs on the thread pool so its continuations do not need the UI thread that
        // Wait blocks; after ten seconds exit goes on without it.
        if (_agent is { } agent) Task.Run(() => agent.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(10));
        _logs?.Dispose();
        base.OnExit(e);
    }

    private void ShowWindow()
    {
        MainWindow.Show();
        MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    /// <summary>Tells the user that the window went to the tray and the node keeps running.</summary>
    public void HintTray() => _tray?.ShowBalloonTip(3000, "BriraTro",
        "BriraTro läuft im Hintergrund weiter. Über das Symbol im Infobereich öffnen Sie das Fenster wieder oder beenden die App.",
        Forms.ToolTipIcon.Info);

    public async Task RefreshStatusAsync()
    {
        try
        {
            var resp = await Ipc.SendAsync(IpcTypes.GetStatus, timeoutMs: 3000);
            // A failed response, or one without data, gives a null status together with the error
            // text.
            StatusUpdated?.Invoke(resp.Ok ? resp.Data?.Deserialize<NodeStatus>(IpcProtocol.Json) : null, resp.Error);
        }
        catch (Exception ex)
        {
            StatusUpdated?.Invoke(null, ex.Message);
        }
    }

    /// <summary>Sends a request, shows a failure to the user, refreshes the status; the response, or null when unreachable.</summary>
    public static async Task<IpcResponse?> SafeIpc(string type, object? payload = null)
    {
        IpcResponse? resp = null;
        try
        {
            resp = await Ipc.SendAsync(type, payload);
            if (!resp.Ok)
            {
                MessageBox.Show(Current.MainWindow, resp.Error ?? "Unbekannter Fehler.", "BriraTro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Current.MainWindow, "Der Node-Dienst ist nicht erreichbar: " + ex.Message, "BriraTro",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Refreshes after every command, failed or not; resp stays null only when SendAsync threw.
        await Current.RefreshStatusAsync();
        return resp;
    }
}
