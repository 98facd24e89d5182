using System;
using System.ComponentModel;
using System.Windows;

namespace PhoneToPC.Host;

/// <summary>
/// Shows the server's own setup page and the host status; closing hides the window to the tray.
/// </summary>
public partial class MainWindow : Window
{
    private readonly HostController _host;
    private readonly App _app;

    public MainWindow(HostController host, App app)
    {
        _host = host;
        _app = app;
        InitializeComponent();
        _host.StatusChanged += OnStatusChanged;
        OnStatusChanged(_host, _host.Status);
        // Unsubscribe so the controller no longer calls into a closed window.
        Closed += (_, _) => _host.StatusChanged -= OnStatusChanged;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_app.IsExiting)
        {
            e.Cancel = true;
            _app.HideMainWindow();
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Status events may come from a worker thread; Invoke blocks it until the labels are set.
    /// </summary>
    private void OnStatusChanged(object? sender, HostStatus status) => Dispatcher.Invoke(() =>
    {
        StatusLabel.Text = status.Label;
        StatusDetail.Text = status.Detail;
        // The setup page is loaded only once the server answers.
        if (status.State == "running")
        {
            SetupView.Source = new Uri(_host.LocalUrl, "remote/setup");
        }
    });
}
