/*
 * A VPN host with a title-cased name, a sequence number taken from a shared counter and up to
 * three tunnels. Available is a shared observable list of hosts.
 */
using System.Globalization;
using DynamicData;

namespace Dalnetix.WinClientInstaller.Models;

public class VpnHost
{
    private static byte _counter = 1;
    public const string Domain = "provider.example";

    public string Name { get; }
    public byte Order { get; }
    public List<VpnTunnel> Tunnels { get; }
    public static SourceList<VpnHost> Available { get; } = new();

    public VpnHost(string name, IEnumerable<string> services)
    {
        Name = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name);
        // The static counter is shared by every instance, so Order follows construction order
        // across the process.
        Order = _counter++;
        var svcList = new List<VpnService>();
        foreach (var item in services)
        {
            // Service names are matched case-insensitively, and names that do not parse are
            // skipped.
            if (Enum.TryParse<VpnService>(item, true, out var svc))
                svcList.Add(svc);
        }

        // Tunnels are sorted by enum value and only the first three are kept, each linked back to
        // this host.
        Tunnels = svcList
            .OrderBy(s => s)
            .Take(3)
            .Select(s => new VpnTunnel(this, s))
            .ToList();
    }
}
