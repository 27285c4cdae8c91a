/*
 * Carries the settings for one client installation. One constructor takes a database name and,
 * when Client.Available has an entry under it, copies that entry's login, bundle id and app path.
 * The other copies all five client fields from a given Client.
 */
using DynamicData;
using DynamicData.Kernel;

namespace Dalnetix.WinClientInstaller.Models;

public class InstallationModel
{
    public InstallationModel(string? dbName = null)
    {
        if (dbName != null)
        {
            DbName = dbName;
            // With no entry, HasValue is false and those three fields stay null; this constructor
            // never sets UserName.
            Optional<Client> registered = Client.Available.Lookup(dbName);
            if (registered.HasValue)
            {
                Login = registered.Value.Login;
                BundleId = registered.Value.BundleId;
                AppPath = registered.Value.AppPath;
            }
        }
    }

    public InstallationModel(Client client)
    {
        DbName = client.DbName;
        UserName = client.UserName;
        Login = client.Login;
        BundleId = client.BundleId;
        AppPath = client.AppPath;
    }

    public string? TempPath { get; set; }
    public string? DbArchiveFilename { get; set; }
    public string? Login { get; set; }
    public string? AppPath { get; set; }
    public bool CreateShortcutsForAll { get; set; }
    public string? DbName { get; set; }
    public string? BundleId { get; set; }
    public string? AppFile { get; set; }
    public string? UserName { get; set; }
    public string? ExportFolder { get; set; }
}
