/*
 * Enumeration scopes for network resources, numbered from 1 to 5.
 */
namespace WinClient.Core;

public enum ResourceScope
{
    Connected = 1,
    GlobalNetwork = 2,
    Remembered = 3,
    Recent = 4,
    Context = 5
}
