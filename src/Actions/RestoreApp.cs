/*
 * Installs the client application files for a database and records where they went. The target
 * folder comes from the DefaultInstallPath setting, else from the GetAppPath interaction, and
 * always ends in a subfolder named after the database. The existing client folder is emptied, the
 * app archive is extracted, the path is saved as WINCLIENT_PATH_ID, the config gets the database
 * name, and an export folder is created and optionally encrypted. Progress runs 0–90 during
 * extraction, then 95 and 100.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dalnetix.WinClientInstaller.Actions;

internal partial class RestoreApp(InstallationModel model) : BaseAction(model, Texts.RestoreAppAction, 2)
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RestoreApp>();

    public override async Task<bool> Do()
    {
        var settings = Locator.Current.GetService<Settings>();
        if (!string.IsNullOrWhiteSpace(settings?.DefaultInstallPath))
        {
            Model.AppPath = settings.DefaultInstallPath;
        }

        if (string.IsNullOrEmpty(Model.AppPath))
        {
            // A null answer ends the step with failure before any folder is touched.
            var path = await MainViewModel.GetAppPath.Handle(new Client(Model.DbName, Model.BundleId, "//dummy0.welvolor.com"));
            if (path == null)
            {
                return false;
            }

            Model.AppPath = path;
        }
        // Example: C:\Apps with database ABC becomes C:\Apps\ABC, while C:\Apps\ABC is kept.
        if (Path.GetFileName(Model.AppPath) != Model.DbName)
        {
            Model.AppPath = Path.Combine(Model.AppPath, Model.DbName);
        }

        if (Directory.Exists(Model.AppPath))
        {
            // Running apps from this folder are stopped first so their files can be deleted.
            await FileService.KillRunningApps(Model.AppPath);
            var clientDir = Path.Combine(Model.AppPath, "client");
            // Without a client subfolder, the app folder itself is emptied.
            if (!Directory.Exists(clientDir))
            {
                clientDir = Model.AppPath;
            }

            foreach (var dir in Directory.EnumerateDirectories(clientDir))
            {
                // Subfolders whose path ends in SyncScripts survive; every other subfolder and
                // every file directly in the folder is deleted.
                if (!dir.EndsWith("SyncScripts"))
                {
                    Directory.Delete(dir, true);
                }
            }

            foreach (var file in Directory.EnumerateFiles(clientDir))
            {
                File.Delete(file);
            }
        }
        else
        {
            Directory.CreateDirectory(Model.AppPath);
        }

        // A failed extraction fails the step before anything is written to the database.
        if (!await ExtractService.Extract(Model.AppFile!, Model.AppPath, progress => Progress = (int)(0.9 * progress)))
            return false;
        await SqlService.UpdateSysInfo(Model.DbName, "WINCLIENT_PATH_ID", Model.AppPath);
        Progress = 90;
        await UpdateConfig(Model.AppPath, Model.DbName);
        Progress = 95;
        Model.ExportFolder = await CreateExportDirectory();
        Progress = 100;
        return true;
    }

    /// <summary>
    /// Rewrites the db-database value in the client's exe config; only values made of word
    /// characters match, and every match in the file is replaced.
    /// </summary>
    public static async Task UpdateConfig(string appPath, string dbName)
    {
        var fileName = Path.Combine(appPath, "client", "welvolor.dalnetix.Client.Win.exe.config");
        var content = await File.ReadAllTextAsync(fileName);
        // E.g. `<add key="db-database" value="OLD_1"` becomes the same text with value="ABC";
        // everything after that closing quote is kept.
        content = AppConfigDbNameRegex().Replace(content, "<add key=\"db-database\" value=\"" + dbName + "\"");
        await File.WriteAllTextAsync(fileName, content);
    }

    /// <summary>
    /// Errors are logged and shown in message boxes instead of thrown, and the path is returned
    /// even when creation or encryption failed; it stays null if reading EXPORT_FOLDER throws.
    /// </summary>
    private async Task<string?> CreateExportDirectory()
    {
        string? dir = null;
        try
        {
            dir = await SqlService.GetSysInfo(Model.DbName, "EXPORT_FOLDER");
            // An empty setting gives AppPath\Exports; otherwise environment variables are expanded
            // and a relative result is placed under AppPath, e.g. Out becomes AppPath\Out.
            dir = string.IsNullOrEmpty(dir)
                ? Path.Combine(Model.AppPath, "Exports")
                : Environment.ExpandEnvironmentVariables(dir);
            if (!Path.IsPathRooted(dir))
            {
                dir = Path.Combine(Model.AppPath, dir);
            }
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to create export folder {Path}", dir);
            MessageBox.Show(string.Format(Texts.ErrUnableToCreateExportFolder, dir, ex.Message), Texts.AppName, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        try
        {
            var encryptFolder = await SqlService.GetSysInfo(Model.DbName, "ENCRYPT_EXPORT_FOLDER");
            // Encryption runs only when ENCRYPT_EXPORT_FOLDER is exactly "1" and the folder isn't
            // already encrypted.
            if ("1" == encryptFolder && (File.GetAttributes(dir!) & FileAttributes.Encrypted) != FileAttributes.Encrypted)
            {
                using var cipherProcess = new Process
                {
                    EnableRaisingEvents = false,
                    StartInfo =
                    {
                        FileName = Path.Combine(Environment.SystemDirectory, "cipher.exe"),
                        ArgumentList = { "/E", dir! },
                        CreateNoWindow = true
                    }
                };
                cipherProcess.Start();
                await cipherProcess.WaitForExitAsync();
                // The exit code is ignored; the folder's attributes are read again to tell whether
                // encryption took effect.
                if ((File.GetAttributes(dir!) & FileAttributes.Encrypted) != FileAttributes.Encrypted)
                {
                    Log.Error("Failed to encrypt export folder {Path}", dir);
                    MessageBox.Show(string.Format(Texts.ErrUnableToEncryptExportFolder, dir), Texts.AppName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to encrypt export folder {Path}", dir);
            MessageBox.Show(string.Format(Texts.ErrUnableToEncryptExportFolder, dir), Texts.AppName, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        return dir;
    }

    /// <summary>
    /// The pattern only uses \s for spacing, so IgnorePatternWhitespace leaves its matching
    /// unchanged.
    /// </summary>
    [GeneratedRegex("<add\\s+key\\s*=\\s*\"db-database\"\\s+value\\s*=\\s*\"[\\w_]+\"", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace, "en-US")]
    private static partial Regex AppConfigDbNameRegex();
}
