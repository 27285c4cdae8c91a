/*
 * Network resource types; Reserved has the explicit value 8.
 */
namespace WinClient.Core;

public enum ResourceType
{
    Any = 0,
    Disk = 1,
    Print = 2,
    Reserved = 8
}
