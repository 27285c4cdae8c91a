/*
 * Restores the main backup, and a _SALES backup when present, from the db folder under the temp
 * path, then reads the client record back. Without a database name in the model, the backup file
 * name is used, with _Login appended when a known client of that name belongs to another login.
 * Data files go to a db folder beside the app folder, and db2 up to db99 are tried when SQL Server
 * rejects a target. The protected helpers are shared with the training-database restore.
 */
using Dalnetix.WinClientInstaller.Dto;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Actions;

internal class RestoreDatabase(InstallationModel model) : BaseAction(model, Texts.RestoreDatabaseAction, 5)
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RestoreDatabase>();

    public override async Task<bool> Do()
    {
        GetSourcePaths(out var dbDir, out var bakFile);
        if (Model.DbName == null)
        {
            Model.DbName = Path.GetFileNameWithoutExtension(bakFile);
            var existing = Client.Available.Lookup(Model.DbName);
            if (existing.HasValue && existing.Value.Login != Model.Login)
            {
                Model.DbName += "_" + Model.Login;
            }
        }
        // App path C:\Apps\ABC with database ABC gives root C:\Apps; any other app path is the
        // root itself.
        var targetDir = Path.GetFileName(Model.AppPath) == Model.DbName ? Directory.GetParent(Model.AppPath)!.FullName : Model.AppPath;
        await RestoreDb(dbDir, bakFile, targetDir);
        var client = await GetClient();
        if (client is null)
        {
            return false;
        }

        Model.BundleId = client.BundleId;
        // The client's path is used only when the model has none.
        Model.AppPath ??= client.AppPath;
        Progress = 100;
        return true;
    }

    protected void GetSourcePaths(out string dbDir, out string bakFile)
    {
        dbDir = Path.Combine(Model.TempPath, "db");
        // The main backup is the first .bak whose name doesn't end in _SALES; First throws when
        // there is none.
        bakFile = Directory.GetFiles(dbDir, "*.bak").First(f => !Path.GetFileNameWithoutExtension(f).EndsWith("_SALES"));
    }

    protected async Task RestoreDb(string dbDir, string bakFile, string rootTargetDir)
    {
        string? targetDir = null;
        int i;
        // Only a failure whose text contains RestoreContainer::ValidateTargetForCreation moves on
        // to the next folder; any other error, or one at db99, is rethrown.
        for (i = 1; i <= 99; i++)
        {
            targetDir = Path.Combine(rootTargetDir, i == 1 ? "db" : $"db{i}");
            try
            {
                Directory.CreateDirectory(targetDir);
                if (i == 1) await FileService.SetDbFolder(targetDir);
                // The main restore fills 0–70 of progress and the sales restore 70–100.
                await SqlService.Restore(Model.DbName!, bakFile, targetDir, progress => Progress = (int)(0.7 * progress));
                break;
            }
            catch (Exception ex)
            {
                //file might be already used by other running welvolor installation, try a different name
                if (i == 99 || !ex.ToString().Contains("RestoreContainer::ValidateTargetForCreation")) throw;
                Log.Warning(ex, "Unable to restore database to {Folder}", targetDir);
                continue;
            }
        }
        // The loop breaks before incrementing, so i is the attempt that succeeded; anything but 1
        // means the data went to a dbN folder.
        if (i != 1)
        {
            //warn the user
            MessageBox.Show(string.Format(Texts.ErrDbRestoreDirChangedCheckAccess, targetDir),Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        var salesDb = Directory.GetFiles(dbDir, "*_SALES.bak").FirstOrDefault();
        if (salesDb != null)
        {
            var salesDbName = Model.DbName + "_SALES";
            // The sales database shares the main one's folder and is recorded in brackets, e.g.
            // [ABC_SALES].
            await SqlService.Restore(salesDbName, salesDb, targetDir!, progress => Progress = (int)(70 + 0.3 * progress));
            await SqlService.UpdateSysInfo(Model.DbName!, "LINKED_SALESDATA_DB", $"[{salesDbName}]");
            await SqlService.ExecuteNonQueryAsync(Model.DbName!, "exec sproc_recreateLinkedSalesDataDBTables");
        }
        await SqlService.UpdateSysInfo(Model.DbName!, "MONITOR_BE_CHANGES", "0");
        Progress = 100;
    }

    /// <summary>
    /// Reloads the client record and copies its user name into the model; returns null when no
    /// client is found.
    /// </summary>
    protected async Task<Client?> GetClient()
    {
        var client = await SqlService.RefreshClient(Model.DbName!);
        if (client is null)
        {
            return null;
        }

        Model.UserName = client.UserName;
        return client;
    }
}
