/*
 * Keeps a single, tray-resident instance of the app running around one HostController. A
 * per-session named mutex detects a second launch, and that launch signals the first one through a
 * named auto-reset event and then shuts down. A background listener waits on that event and shows
 * the lazily created window. The window can be hidden while the host keeps running. Exit cancels
 * the listener, disposes the host, waits for the listener to end, and only then releases the
 * shared handles and shuts down.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace PhoneToPC.Host;

public partial class App : System.Windows.Application
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "PhoneToPC";
    private const string InstanceMutexName = @"Local\PhoneToPC.Desktop.Instance";
    private const string ShowWindowEventName = @"Local\PhoneToPC.Desktop.Show";

    private readonly Forms.NotifyIcon _trayIcon;
    private readonly HostController _host;
    private readonly CancellationTokenSource _instanceListenerLifetime = new();
    private MainWindow? _window;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showWindowEvent;
    private Task? _instanceListenerTask;
    private bool _isExiting;

    public App()
    {
        _host = new HostController();
        var executableIcon = Environment.ProcessPath is null
            ? null
            : Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = executableIcon ?? Drawing.SystemIcons.Application,
            Text = "PhoneToPC başlatılıyor",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        // Dispatcher.Invoke runs the tooltip update on the UI thread, whichever thread raises
        // StatusChanged.
        _host.StatusChanged += (_, status) => Dispatcher.Invoke(() =>
        {
            var text = $"PhoneToPC - {status.Label}";
            // Any text over 63 characters falls back to the bare app name. For example, a
            // 60-character label gives 72 characters of text, so only "PhoneToPC" is shown.
            _trayIcon.Text = text.Length <= 63 ? text : StartupValueName;
        });
    }

    public bool IsExiting => _isExiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Passing true asks to own the mutex at once. firstInstance is false when another process
        // in the same session already created it.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // This is the second-instance path. It wakes the running instance's window and frees
            // its own tray icon, mutex and host. StartAsync is never called here.
            SignalExistingInstance();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _instanceMutex.Dispose();
            await _host.DisposeAsync();
            Shutdown();
            return;
        }

        // With AutoReset, each Set releases exactly one wait in the listener loop.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        _instanceListenerTask = ListenForShowWindowAsync(_instanceListenerLifetime.Token);

        // "--background" is the argument written into the Run key by SetLaunchAtLogin, so a login
        // launch stays in the tray.
        var startMinimized = e.Args.Any(argument =>
            string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase));
        if (!startMinimized)
        {
            ShowMainWindow();
        }

        // If StartAsync fails, a message box reports it, but the app and tray icon stay alive.
        try
        {
            await _host.StartAsync();
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                $"PhoneToPC başlatılamadı.\n\n{exception.Message}",
                "PhoneToPC",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    public void ShowMainWindow()
    {
        if (_window is null)
        {
            _window = new MainWindow(_host, this);
            // Clearing the field on close makes the next ShowMainWindow build a new window,
            // because a closed WPF window cannot be shown again.
            _window.Closed += (_, _) => _window = null;
        }

        if (!_window.IsVisible)
        {
            _window.Show();
        }
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }

    public void HideMainWindow()
    {
        _window?.Hide();
        _trayIcon.ShowBalloonTip(
            2500,
            "PhoneToPC çalışmaya devam ediyor",
            "Telefon bağlantısı arka planda açık kalacak. Uygulamayı tekrar açmak için tray simgesine çift tıkla.",
            Forms.ToolTipIcon.Info);
    }

    public async Task ExitApplicationAsync()
    {
        // This guard makes repeated exit requests do nothing after the first.
        if (_isExiting)
        {
            return;
        }
        _isExiting = true;
        _trayIcon.Visible = false;
        // Cancelling signals the token's wait handle, so the listener's WaitAny returns and its
        // loop ends. The listener is awaited before the event is disposed, so it never waits on a
        // disposed handle.
        _instanceListenerLifetime.Cancel();
        _showWindowEvent?.Set();
        await _host.DisposeAsync();
        if (_instanceListenerTask is not null)
        {
            await _instanceListenerTask;
        }
        _trayIcon.Dispose();
        _showWindowEvent?.Dispose();
        // The mutex was acquired with ownership in OnStartup and is released only here.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        _instanceListenerLifetime.Dispose();
        Shutdown();
    }

    private Forms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("PhoneToPC'yi aç", null, (_, _) => Dispatcher.Invoke(ShowMainWindow));
        menu.Items.Add("Bağlantıyı yeniden başlat", null, async (_, _) => await _host.RestartAsync());
        menu.Items.Add("Fotoğraf klasörünü aç", null, (_, _) => HostController.OpenFolder(_host.StorageRoot));

        var startup = new Forms.ToolStripMenuItem("Windows ile başlat")
        {
            Checked = IsLaunchAtLoginEnabled(),
            CheckOnClick = true
        };
        // CheckOnClick flips Checked before CheckedChanged fires, so the new state is written to
        // the registry.
        startup.CheckedChanged += (_, _) => SetLaunchAtLogin(startup.Checked);
        menu.Items.Add(startup);
        menu.Items.Add(new Forms.ToolStripSeparator());
        // BeginInvoke queues the exit on the dispatcher instead of running it inside the menu's
        // click handler.
        menu.Items.Add("Çıkış", null, (_, _) => Dispatcher.BeginInvoke(() => ExitApplicationAsync()));
        return menu;
    }

    public static bool IsLaunchAtLoginEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Returns true only when the value exists, is a string, and is not blank.
        return key?.GetValue(StartupValueName) is string && !string.IsNullOrWhiteSpace(key.GetValue(StartupValueName) as string);
    }

    public static void SetLaunchAtLogin(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled && key is not null)
        {
            // Quoting the path keeps a path that contains spaces as a single argument.
            key.SetValue(StartupValueName, $"\"{Environment.ProcessPath}\" --background");
        }
        else if (key is not null)
        {
            // Passing false means deleting a value that is absent does not throw.
            key.DeleteValue(StartupValueName, false);
        }
    }

    private Task ListenForShowWindowAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var handles = new WaitHandle[] { _showWindowEvent!, cancellationToken.WaitHandle };
            while (!cancellationToken.IsCancellationRequested)
            {
                // Index 0 is the show event. Cancellation is checked again because the Set during
                // exit also signals that event.
                if (WaitHandle.WaitAny(handles) == 0 && !cancellationToken.IsCancellationRequested)
                {
                    Dispatcher.BeginInvoke(ShowMainWindow);
                }
            }
        }, CancellationToken.None);
    }

    private static void SignalExistingInstance()
    {
        try
        {
            // If no instance has created the event yet, the open fails and nothing is shown.
            using var existing = EventWaitHandle.OpenExisting(ShowWindowEventName);
            existing.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }
}
