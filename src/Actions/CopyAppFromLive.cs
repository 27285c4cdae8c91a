/*
 * Replaces the app folder at Model.AppPath with a copy of the folder returned by the live-path
 * delegate, then brings the database and config in line with the copy. Do deletes any existing
 * target first, copies the tree while leaving out the WebView2 runtime folder, and rewrites the
 * synchronizer URL in the module settings of Model.DbName when it names host 1. It then updates
 * the app config and stores the new path as WINCLIENT_PATH_ID. Progress moves through 20, 90, 95
 * and 100 as these stages finish.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class CopyAppFromLive : BaseAction
    {
        /// <summary>
        /// Evaluated only when Do runs, so the live path may still change between building this
        /// action and running it.
        /// </summary>
        private readonly Func<string> _livePath;
        public CopyAppFromLive(InstallationModel model, Func<string> livePath)
            : base(model, Texts.CopyTrainingApp, 2)
        {
            _livePath = livePath;
        }
        public override async Task<bool> Do()
        {
            // 1. delete old release or test copy
            if (Directory.Exists(Model.AppPath)) Directory.Delete(Model.AppPath, true);
            Progress = 20;

            DirectoryInfo sourceDir = new DirectoryInfo(_livePath());
            DirectoryInfo targetDir = new DirectoryInfo(Model.AppPath);
            // File.CopyTo is called without overwrite and throws on a file that already exists,
            // which is why the old target is deleted first.
            CopyFilesRecursively(sourceDir, targetDir);
            Progress = 90;

            // ensure app points to synchronizer host 0, not host 1
            string? syncUrl = (string?)await SqlService.ExecuteScalarAsync(Model.DbName, "select DATA_0055.value('/settings[1]/synchronizerUrl[1]', 'varchar(250)') from vw_T0055_MODULESETTING where KEY_0055 = 'APPLICATION_SETTING'");
            // The scalar is null when no APPLICATION_SETTING row or no synchronizerUrl exists; the
            // setting is then left alone.
            if (syncUrl?.Contains("1.vendor.example") == true)
            {
                // Replaces every occurrence of the host text and keeps the rest of the URL
                // unchanged.
                syncUrl = syncUrl.Replace("1.vendor.example", "0.vendor.example");
                // Single quotes are doubled so the URL stays one T-SQL string literal inside the
                // exec statement.
                await SqlService.ExecuteNonQueryAsync(Model.DbName, $"exec proc_T0055_MODULESETTING_changeSetting 'APPLICATION_SETTING', 'synchronizerUrl', '{syncUrl.Replace("'", "''")}'");
            }
            Progress = 95;

            // 3. update config
            await RestoreApp.UpdateConfig(Model.AppPath, Model.DbName);
            await SqlService.UpdateSysInfo(Model.DbName, "WINCLIENT_PATH_ID", Model.AppPath);
            Progress = 100;
            return true;
        }

        /// <summary>
        /// Depth first: each subdirectory is created in the target through CreateSubdirectory and
        /// filled before the files of the current level are copied.
        /// </summary>
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            // Skip the WebView2 Runtime directory
            if (source.Name == "welvolor.dalnetix.Client.Win.exe.WebView2")
            {
                return;
            }

            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name));
        }
    }
}
