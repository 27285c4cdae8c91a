/*
 * Removes an installed environment: the client folder recorded for the database, the database
 * itself and any linked sales database. Unless the action is built for training, the user must
 * confirm, and when an INSTALLER_PWD sys-info value exists, must also enter a matching password.
 * Client processes are stopped before the folder is deleted, and blocking file and database work
 * runs through Observable.Start. Errors are shown in a message box and reported as false.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using System.Reactive.Linq;
using System.Windows;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class DeleteEnv : BaseAction
    {
        private bool _training;

        public DeleteEnv(InstallationModel model, bool training) : base(model, Texts.DeleteEnv, 1)
        {
            _training = training;
        }

        public override async Task<bool> Do()
        {
            try
            {
                // For a training copy, the confirmation and password prompts are skipped.
                if (!_training)
                {
                    // Any answer other than Yes cancels with false before anything is removed.
                    if (MessageBox.Show(string.Format(Texts.ConfirmDelete, Model.DbName), Texts.AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;

                    string? pwd = await SqlService.GetSysInfo(Model.DbName, "INSTALLER_PWD");
                    if (!string.IsNullOrEmpty(pwd))
                    {
                        DbPasswordPrompt prompt = new DbPasswordPrompt(Texts.DeleteConfirmPasswordMsg);
                        if (prompt.ShowDialog() != true) return false;
                        // A plain string comparison; a wrong password ends the action with false
                        // and no message.
                        if (prompt.Password != pwd) return false;
                    }
                }

                // 1. remove app
                string? app = await SqlService.GetSysInfo(Model.DbName, "WINCLIENT_PATH_ID");
                if (!string.IsNullOrWhiteSpace(app))
                {
                    // Only the client subfolder is deleted outright; the base folder goes only if
                    // no file remains anywhere beneath it.
                    string clientDir = Path.Combine(app, "client");

                    // check if file is locked -> close running processes
                    if (Directory.Exists(clientDir))
                    {
                        await FileService.KillRunningApps(clientDir);

                        await Observable.Start(() => Directory.Delete(clientDir, true));
                    }
                    try
                    {
                        // Any error here is swallowed, so the database removal still runs.
                        if (!Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories).Any())
                            // remove empty base folder
                            await Observable.Start(() => Directory.Delete(app, true));
                    }
                    catch { }
                }
                Progress = 50;

                // Read before the drop, since the value is stored in the database about to be
                // removed.
                string? salesDbName = await SqlService.GetSysInfo(Model.DbName, "LINKED_SALESDATA_DB");

                // 2. remove DB
                await Observable.Start(() =>
                {
                    // Progress goes from 50 to 60 in DropDb and is then set to 80. It reaches 90
                    // when a sales database is dropped, and 100 at the end.
                    DropDb(Model.DbName);
                    Progress = 80;
                    if (salesDbName != null)
                        DropDb(salesDbName);
                });
                // Runs after both drops have finished.
                await SqlService.RefreshClient(Model.DbName);

                Progress = 100;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is shown and ends with false; work already done stays done.
                MessageBox.Show(ex.Message, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void DropDb(string dbName)
        {
            // A bracketed name such as [Sales] is passed on as Sales.
            dbName = dbName.TrimStart('[').TrimEnd(']');
            // Backup history is cleared before the database itself is removed.
            SqlService.Server.DeleteBackupHistory(dbName);
            Progress = Progress + 10;
            SqlService.Server.KillDatabase(dbName);
        }
    }
}
