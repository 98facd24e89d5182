using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneToPC.Host;

/// <summary>
/// Runs the PersonalCloud server that is built beside this host as a child process, and reports
/// its state from the server's own health route.
/// </summary>
public sealed class HostController : IAsyncDisposable
{
    /// <summary>
    /// The server is not told this port; the health probe and the shown addresses assume it listens
    /// here.
    /// </summary>
    private const int ServerPort = 9090;
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Keeps each probe short, so an exit or the deadline is seen within about 3.5 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Serialises start, restart and dispose so only one of them touches _server at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _server;

    public HostController()
    {
        StorageRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PhoneToPC");
    }

    public event EventHandler<HostStatus>? StatusChanged;

    public string StorageRoot { get; }

    public Uri LocalUrl { get; } = new($"http://127.0.0.1:{ServerPort}/");

    public HostStatus Status { get; private set; } = new("stopped", "Durduruldu", string.Empty);

    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StartServerAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Stop first so the fixed port is free before the new process binds it.
            StopServer();
            await StartServerAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            StopServer();
            _http.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }

    public static void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }

    private async Task StartServerAsync()
    {
        Report("starting", "Başlatılıyor", StorageRoot);
        try
        {
            Directory.CreateDirectory(StorageRoot);
            var storage = StorageDriveInspector.Inspect(StorageRoot);
            _server = Process.Start(CreateServerStartInfo()) ?? throw new InvalidOperationException("Sunucu işlemi başlatılamadı.");

            var deadline = DateTime.UtcNow + StartTimeout;
            while (DateTime.UtcNow < deadline)
            {
                // An exited server ends the wait at once instead of running out the 60 seconds.
                if (_server.HasExited)
                {
                    throw new InvalidOperationException($"Sunucu kapandı (çıkış kodu {_server.ExitCode}).");
                }

                if (await IsHealthyAsync())
                {
                    // Without a LAN IPv4 address the loopback URL is shown, which only this PC can
                    // open.
                    var lan = LanAddressSelector.GetBestIPv4Address();
                    var address = lan is null ? LocalUrl.ToString() : $"http://{lan}:{ServerPort}/";
                    Report("running", "Çalışıyor", $"{address} · {storage.Recommendation}");
                    return;
                }

                await Task.Delay(500);
            }

            throw new TimeoutException("Sunucu zamanında yanıt vermedi.");
        }
        catch (Exception exception)
        {
            // Kills a half-started process; StopServer reports "stopped", so "failed" must come
            // after it to be the final status.
            StopServer();
            Report("failed", "Başlatılamadı", exception.Message);
            throw;
        }
    }

    private ProcessStartInfo CreateServerStartInfo()
    {
        var directory = AppContext.BaseDirectory;
        var executable = Path.Combine(directory, "PersonalCloud.Server.exe");
        var startInfo = File.Exists(executable)
            ? new ProcessStartInfo(executable)
            : new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(directory, "PersonalCloud.Server.dll") } };
        // ArgumentList quotes each entry, so a storage path with spaces stays one argument.
        startInfo.ArgumentList.Add($"--PersonalCloud:StorageRoot={StorageRoot}");
        startInfo.WorkingDirectory = directory;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        return startInfo;
    }

    private async Task<bool> IsHealthyAsync()
    {
        try
        {
            // Any 2xx is healthy; a refused connection or a timeout means not ready yet.
            using var response = await _http.GetAsync(new Uri(LocalUrl, "api/health"));
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    private void StopServer()
    {
        if (_server is null)
        {
            return;
        }

        try
        {
            if (!_server.HasExited)
            {
                _server.Kill(entireProcessTree: true);
                _server.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }

        _server.Dispose();
        _server = null;
        Report("stopped", "Durduruldu", StorageRoot);
    }

    private void Report(string state, string label, string detail)
    {
        Status = new HostStatus(state, label, detail);
        // Raised on the caller's thread, often not the UI thread, so handlers must marshal.
        StatusChanged?.Invoke(this, Status);
    }
}
