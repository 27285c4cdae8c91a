/*
 * Connects to a remote disk share through the Windows WNet API when the constructor runs, and
 * cancels that connection on Dispose, so a using block limits access to the share. The constructor
 * builds a NetResource for the share and joins the domain and user name. A nonzero result from the
 * connect call is thrown as a Win32Exception that carries the native error code.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace WinClient.Core;

/// <summary>
/// Connects to a network share with the given credentials until it is disposed.
/// </summary>
public class NetworkConnection : IDisposable
{
    private readonly string _networkName;

    public NetworkConnection(string networkName, NetworkCredential credentials)
    {
        _networkName = networkName;
        var resource = new NetResource
        {
            Scope = ResourceScope.GlobalNetwork,
            ResourceType = ResourceType.Disk,
            DisplayType = ResourceDisplaytype.Share,
            RemoteName = networkName
        };
        // A domain is put in front of the user name with a backslash, so CORP and anna give
        // CORP\anna; a null or empty domain leaves anna.
        var userName = string.IsNullOrEmpty(credentials.Domain)
            ? credentials.UserName
            : $@"{credentials.Domain}\{credentials.UserName}";
        var result = WNetAddConnection2(resource, credentials.Password, userName, 0);
        if (result != 0) throw new Win32Exception(result, $"Unable to connect to {networkName}");
    }

    public void Dispose()
    {
        // Force is true, so the connection closes even while files on the share are open.
        WNetCancelConnection2(_networkName, 0, true);
        GC.SuppressFinalize(this);
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    /// <summary>
    /// The native call reads these fields in declared order, so they must keep the order of the
    /// NETRESOURCE structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class NetResource
    {
        public ResourceScope Scope;
        public ResourceType ResourceType;
        public ResourceDisplaytype DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }
}
