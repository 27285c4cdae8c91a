/*
 * Runs an external executable, elevating through a UAC prompt when the current process isn't
 * already elevated, and reports success only for exit code 0. Progress is set to 10 once the
 * process starts and to 100 when it exits. Exit code 3010 offers an immediate restart. Any other
 * non-zero code triggers a search of the SQL Server setup logs for a "Final result:" line, which
 * is shown to the user, with an option to open the summary file in Notepad.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Serilog;
using UACHelper;

namespace Dalnetix.WinClientInstaller.Actions;

internal class RunElevated(InstallationModel model, string name, string exe, string args) : BaseAction(model, name, 5)

{
    private readonly string _exe = exe;
    private readonly string _args = args;

    public override async Task<bool> Do()
    {
        var si = new ProcessStartInfo
        {
            Arguments = _args,
            FileName = _exe,
            WorkingDirectory = Path.IsPathRooted(_exe) ? Path.GetDirectoryName(_exe)! : Model.TempPath,
            CreateNoWindow = true,
            UseShellExecute = true
        };

        // Starts directly when already elevated; otherwise a UAC prompt is raised, so declining it
        // leaves no process to wait on, which counts as failure.
        var process = UACHelper.UACHelper.IsElevated ? Process.Start(si) : UACHelper.UACHelper.StartElevated(si);
        if (process == null) return false;
        Progress = 10;
        await process.WaitForExitAsync();
        Progress = 100;

        if (process.ExitCode is 0)
        {
            return true;
        }

        // Exit code 3010 means a restart is required; the action still returns false even if the
        // user agrees to restart.
        if (process.ExitCode == 3010)
        {
            if ((await MainViewModel.YesNoQuestion.Handle(Texts.SqlInstallationRestartRequired)).GetValueOrDefault())
            {
                // The "-r -t 0" arguments restart the machine with no delay.
                Process.Start("shutdown.exe", "-r -t 0");
            }
        }
        else
        {
            try
            {
                // Takes the first folder in descending name order; if there are no folders or
                // summary files, First throws and the catch below handles it.
                var inst = Directory.GetDirectories("c:\\Program Files\\Microsoft SQL Server\\170\\Setup Bootstrap\\Log\\")
                    .OrderByDescending(d => d)
                    .First();
                var sumFile = Directory.GetFiles(inst, "Summary*.txt").First();
                var lines = await File.ReadAllLinesAsync(sumFile);
                var finalResult = lines.FirstOrDefault(l => l.Contains("Final result:"));
                // For the line "Final result: Failed", this yields "Failed"; if no such line
                // exists, finalResult is null and Substring throws, which is caught below.
                finalResult = finalResult!.Substring(finalResult.IndexOf("Final result:") + "Final result:".Length).Trim();
                if (MessageBox.Show(string.Format(Texts.ErrPrereqInstallFailed, finalResult), Texts.AppName, MessageBoxButton.YesNo, MessageBoxImage.Error)
                    == MessageBoxResult.Yes)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "notepad.exe",
                        Arguments = sumFile,
                        CreateNoWindow = true,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            }
            catch (Exception e)
            {

                // Any failure to locate, read or parse the log is only logged; the action still
                // returns false.
                Log.Error(e, "Unable to show install error log");
            }
        }

        return false;
    }
}
