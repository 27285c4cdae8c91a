using System.Reactive;

namespace Dalnetix.WinClientInstaller.Models;

/// <summary>
/// A cloudflared TCP tunnel from a local port to one service of a VPN host.
/// </summary>
public class VpnTunnel : ReactiveObject
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VpnTunnel>();
    private Process? _process;
    private TunnelStatus _status;

    public VpnTunnel(VpnHost host, VpnService service)
    {
        Host = host;
        Service = service;
        // One port per host and service, e.g. 10000 + 2 * 10 + Sql gives 10021.
        LocalEndpoint = $"localhost:{10000 + host.Order * 10 + (byte)service}";
        Toggle = ReactiveCommand.Create(() =>
        {
            if (Status is TunnelStatus.Connecting or TunnelStatus.Connected) Close();
            else Open();
        });
    }

    public VpnHost Host { get; }
    public VpnService Service { get; }
    public string LocalEndpoint { get; }
    public string Hostname => $"{Service}.{Host.Name}.{VpnHost.Domain}".ToLowerInvariant();
    public ReactiveCommand<Unit, Unit> Toggle { get; }

    public TunnelStatus Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    /// <summary>
    /// Connected once cloudflared reports its listener; Failed when it cannot start or ends by
    /// itself.
    /// </summary>
    public void Open()
    {
        Status = TunnelStatus.Connecting;
        var process = new Process
        {
            StartInfo =
            {
                FileName = "cloudflared",
                ArgumentList = { "access", "tcp", "--hostname", Hostname, "--url", LocalEndpoint },
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data?.Contains(LocalEndpoint) == true && _process == process) Status = TunnelStatus.Connected;
        };
        process.Exited += (_, _) =>
        {
            if (_process != process) return;
            _process = null;
            Status = TunnelStatus.Failed;
        };
        _process = process;
        try
        {
            process.Start();
            process.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to start cloudflared for {Hostname}", Hostname);
            _process = null;
            Status = TunnelStatus.Failed;
        }
    }

    public void Close()
    {
        var process = _process;
        _process = null;
        if (process != null)
        {
            process.Kill(true);
            process.Dispose();
        }
        Status = TunnelStatus.Ready;
    }
}
