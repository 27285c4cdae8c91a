/*
 * Places a desktop shortcut that starts this installer with -restoreApp and the database name. Do
 * uses the per-user desktop, or the common desktop when shortcuts for all users are wanted and the
 * process runs elevated. The link name is built from the CRM_NAME sys-info value, a training
 * suffix and the user name, and any link of that name is replaced. When the installer runs from a
 * packaged app folder, the target becomes a shell:appsFolder identifier instead of the exe path.
 * The link is written by a PowerShell WScript.Shell call.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using System.Reflection;
using UACHelper;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class CreateRestoreAppShortcut : BaseAction
    {
        public CreateRestoreAppShortcut(InstallationModel model)
            : base(model, Texts.CreateShortcutAction, 1)
        {
        }
        public override async Task<bool> Do()
        {
            // The fixed name is used when the sys-info lookup yields null.
            string? name = await SqlService.GetSysInfo(Model.DbName, "CRM_NAME") ?? "Dalnetix";
            string dir = Environment.GetFolderPath(Model.CreateShortcutsForAll && UACHelper.UACHelper.IsElevated ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);

            // point to installer exe
            string location = Assembly.GetEntryAssembly()!.Location;
            // Switching the extension makes the target end in .exe even when the entry assembly
            // location is a .dll.
            string linkedFilename = Path.ChangeExtension(location, ".exe");

            string? linkedPath = Path.GetDirectoryName(linkedFilename);
            if (Path.GetFileName(linkedPath) == "WinClientInstaller")
            {
                // transform installer file path to an understandable Windows Store application identifier
                string[] pieces = Path.GetFileName(Path.GetDirectoryName(linkedPath)).Split('_');
                // Only a parent folder named like
                // "PRIVONOR.Inception.Installer_<version>_..._<id>" with at least four parts and
                // the running version becomes a shell:appsFolder target, using the last part as
                // id.
                if (pieces.Length > 3 && pieces[0] == "PRIVONOR.Inception.Installer" && pieces[1] == typeof(MainWindow).Assembly.GetName().Version.ToString())
                    linkedFilename = "shell:appsFolder\\PRIVONOR.Inception.Installer_" + pieces.Last() + "!InceptionWinClientInstaller";
            }

            // A bundle id ending in -test marks a training copy, so its link gets the training
            // suffix.
            string trainingSuffix = Model.BundleId.EndsWith("-test") ? Texts.TrainingShortcutSuffix : string.Empty;

            string linkFile = Path.Combine(dir, $"{Texts.RestoreAppOnly} - {name}{trainingSuffix} - {Model.UserName}.lnk");
            // File.Delete does not throw for a missing file, so the link is always written fresh.
            File.Delete(linkFile);
            await CreateShortcut(linkFile, linkedFilename, Model.DbName);

            Progress = 100;
            return true;
        }

        private static async Task CreateShortcut(string linkFile, string targetPath, string dbName)
        {
            // The working directory comes from the target string itself, whether that is a path or
            // an appsFolder identifier.
            string? workingDirectory = Path.GetDirectoryName(targetPath);
            await FileService.RunPowershell($"$sh = New-Object -ComObject WScript.Shell;$lnk = $sh.CreateShortcut('{Quote(linkFile)}');$lnk.TargetPath='{Quote(targetPath)}';$lnk.Arguments='-restoreApp {Quote(dbName)}';$lnk.WorkingDirectory='{Quote(workingDirectory)}';$lnk.Save();");
        }

        /// <summary>
        /// Doubles single quotes so each value stays inside a PowerShell single-quoted string; null
        /// stays null and interpolates as empty.
        /// </summary>
        private static string? Quote(string? value) => value?.Replace("'", "''");
    }
}
