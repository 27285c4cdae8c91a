/*
 * Kinds of service reachable over the VPN, stored in one byte.
 */
namespace Dalnetix.WinClientInstaller.Models;

public enum VpnService : byte
{
    Unknown,
    Sql,
    Kube,
    Ssh,
    Rdp,
    Smb
}
