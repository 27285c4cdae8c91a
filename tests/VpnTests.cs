/*
 * Loads VPN hosts from a JSON DNS listing served on the local machine. It then opens tunnels
 * through a shell script named cloudflared that is placed first on PATH, so it needs a Unix shell.
 */
using System.Reactive.Linq;
using System.Text;
using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;

namespace Dalnetix.WinClientInstaller.Tests;

public class VpnTests
{
    public VpnTests() => TestSetup.Init();

    [Fact]
    public async Task Dns_listing_gives_hosts_with_their_known_services()
    {
        var listing = """
            {"success":true,"result":[
              {"name":"sql.alpha.provider.example"},{"name":"rdp.alpha.provider.example"},
              {"name":"ftp.alpha.provider.example"},{"name":"ssh.beta.provider.example"},
              {"name":"sql.gamma.other.example"},{"name":"www.provider.example"}]}
            """;
        // Expected result: Alpha with Sql and Rdp tunnels in that order and nothing for ftp, and
        // Beta from its ssh record. The gamma record under other.example and the bare www record
        // must give no host.
        await InitViewModel.LoadVpnHosts(TestSetup.Serve(200, Encoding.UTF8.GetBytes(listing)));

        var hosts = VpnHost.Available.Items.OrderBy(h => h.Order).ToList();
        Assert.Equal(new[] { "Alpha", "Beta" }, hosts.Select(h => h.Name));
        Assert.Equal(new[] { VpnService.Sql, VpnService.Rdp }, hosts[0].Tunnels.Select(t => t.Service));
        Assert.Equal("sql.alpha.provider.example", hosts[0].Tunnels[0].Hostname);

        // Opening a tunnel runs a cloudflared stand-in that reports its listener, then ends.
        var bin = TestSetup.TempDir();
        var script = Path.Combine(bin, "cloudflared");
        // The script writes a listener line with its sixth argument as host to stderr and then
        // sleeps, so the tunnel sees it connect and Close has a running process to end.
        File.WriteAllText(script, "#!/bin/sh\necho \"Start Websocket listener host=$6\" >&2\nsleep 30\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var tunnel = hosts[0].Tunnels[0];
            tunnel.Open();
            // Status changes come from the process output, so the check waits for Connected for at
            // most 10 seconds.
            await tunnel.WhenAnyValue(t => t.Status).Where(s => s == TunnelStatus.Connected).FirstAsync().Timeout(TimeSpan.FromSeconds(10));
            tunnel.Close();
            Assert.Equal(TunnelStatus.Ready, tunnel.Status);

            // A script that exits at once with code 1 must take the tunnel to Failed.
            File.WriteAllText(script, "#!/bin/sh\nexit 1\n");
            tunnel.Open();
            await tunnel.WhenAnyValue(t => t.Status).Where(s => s == TunnelStatus.Failed).FirstAsync().Timeout(TimeSpan.FromSeconds(10));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        File.Delete(script);
        // With the script deleted and PATH restored, Open is expected to fail before it returns,
        // so no waiting is needed.
        hosts[1].Tunnels[0].Open();
        Assert.Equal(TunnelStatus.Failed, hosts[1].Tunnels[0].Status);
    }
}
