/*
 * States a tunnel passes through, from ready to connected or failed.
 */
namespace Dalnetix.WinClientInstaller.Models;

public enum TunnelStatus
{
    Ready,
    Connecting,
    Connected,
    Failed
}
