/*
 * Creates desktop shortcuts to the installed client exe and, when an export folder is set, to that
 * folder. Each link is named from CRM_NAME or a fallback, plus a training suffix when the action
 * is built for training. An existing link of the same name is kept when its working directory
 * matches. Otherwise a second link carrying the user name is made, unless that one exists too.
 * Links are read and written by running PowerShell with WScript.Shell.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using System.Diagnostics;
using System.IO;
using UACHelper;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class CreateShortcuts : BaseAction
    {
        private readonly bool _training;
        public CreateShortcuts(InstallationModel model, bool training = false)
            : base(model, Texts.CreateShortcutAction, 1)
        {
            _training = training;
        }
        public override async Task<bool> Do()
        {
            // The fallback name applies when the sys-info lookup yields null.
            string? name = await SqlService.GetSysInfo(Model.DbName, "CRM_NAME") ?? "Inception";
            string dir = Environment.GetFolderPath(Model.CreateShortcutsForAll && UACHelper.UACHelper.IsElevated ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);

            string workingDirectory = Path.Combine(Model.AppPath, "client");
            await CreateShortcutWithCheck(name, dir, workingDirectory, "welvolor.dalnetix.Client.Win.exe");
            if (!string.IsNullOrEmpty(Model.ExportFolder))
            {
                // The export link name wraps the name already chosen above in the format text.
                name = string.Format(Texts.ExportsFolderName, name);
                await CreateShortcutWithCheck(name, dir, Model.ExportFolder!);
            }

            Progress = 100;
            return true;
        }

        /// <summary>
        /// Trace for name X: with no X.lnk, X.lnk is created. If X.lnk exists with the same working
        /// directory, nothing is done. If it exists with another working directory, X - user.lnk is
        /// created only when absent. An existing user link is never checked or updated.
        /// </summary>
        private async Task CreateShortcutWithCheck(string name, string linkDirectory, string workingDirectory, string? filename = null)
        {
            string trainingSuffix = _training ? Texts.TrainingShortcutSuffix : string.Empty;
            string linkFile = Path.Combine(linkDirectory, name + trainingSuffix + ".lnk");
            // With no filename, the link points at the folder itself, as for the export folder.
            string targetPath = filename == null ? workingDirectory : Path.Combine(workingDirectory, filename);
            if (File.Exists(linkFile))
            {
                // only allow filenames with the same working directory
                if ((await RunPowershell($"$sh = New-Object -ComObject WScript.Shell;$lnk = $sh.CreateShortcut('{Quote(linkFile)}');$lnk.WorkingDirectory")).Trim() != workingDirectory)
                {
                    // The working-directory check above is an exact string match after trimming,
                    // so any difference in spelling leads here.
                    linkFile = Path.Combine(linkDirectory, $"{name} - {Model.UserName}{trainingSuffix}.lnk");
                    if (!File.Exists(linkFile)) await CreateShortcut(linkFile, targetPath, workingDirectory);
                }
            }
            else await CreateShortcut(linkFile, targetPath, workingDirectory);
        }

        /// <summary>
        /// Returns stdout including its trailing newline, which the comparison above trims.
        /// </summary>
        private static async Task<string> RunPowershell(string command)
        {
            // The command runs inside & { } as a script block, and shell execute is off so stdout
            // can be redirected and returned.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = "powershell.exe",
                Arguments = "& {" + command + "}",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process process = new Process() { StartInfo = startInfo };
            process.Start();
            await process.WaitForExitAsync();
            return await process.StandardOutput.ReadToEndAsync();
        }

        /// <summary>
        /// Uses the same runner, and the returned output is not used.
        /// </summary>
        private static async Task CreateShortcut(string linkFile, string targetPath, string workingDirectory)
        {
            await RunPowershell($"$sh = New-Object -ComObject WScript.Shell;$lnk = $sh.CreateShortcut('{Quote(linkFile)}');$lnk.TargetPath='{Quote(targetPath)}';$lnk.WorkingDirectory='{Quote(workingDirectory)}';$lnk.Save();");
        }

        private static string? Quote(string? value) => value?.Replace("'", "''");
    }
}
