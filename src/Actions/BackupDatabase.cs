/*
 * Backs up the database whose name the callback returns to a .bak file in a "db" folder under the
 * model's temp path, using SMO on SqlService.Server. Percent-complete events drive Progress; the
 * callback is read when Do runs, not when the action is built.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using Microsoft.SqlServer.Management.Smo;

namespace Dalnetix.WinClientInstaller.Actions;

internal class BackupDatabase(InstallationModel model, Func<string> dbName)
    : BaseAction(model, Texts.BackupDatabaseAction, 6)
{
    public override async Task<bool> Do()
    {
        var backupDir = Path.Combine(Model.TempPath, "db");
        Directory.CreateDirectory(backupDir);
        // The BACKUP statement writes the file from the SQL Server instance, so the folder must be
        // writable by that process and not only by this installer.
        FileService.AddEveryoneAccess(backupDir);
        var backupFile = Path.Combine(backupDir, $"{dbName()}.bak");

        // Initialize overwrites any backup sets already in the file, and the server reports
        // progress in steps of 5 percent.
        var backup = new Backup
        {
            Action = BackupActionType.Database,
            Initialize = true,
            Devices = { new BackupDeviceItem(backupFile, DeviceType.File) },
            Database = dbName(),
            PercentCompleteNotification = 5
        };
        backup.PercentComplete += (_, args) => Progress = args.Percent;
        // Task.Run moves the blocking SMO call off the calling thread; a failed backup throws
        // instead of returning false.
        await Task.Run(() => backup.SqlBackup(SqlService.Server));

        return true;
    }
}
