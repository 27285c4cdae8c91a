/*
 * Resolves an environment code to a bundle id over HTTP and builds the database name customer_env
 * from it. It then checks that the database exists on a fixed remote SQL server, makes or reuses a
 * dated, compressed, copy-only backup on a file share, and copies it into the temp "db" folder
 * under a _TRAINING name. The server backup fills Progress 0–50 and the copy fills 50–100. Each
 * handled failure shows a message box and returns false, so later steps do not run.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Web;
using System.Windows;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using Microsoft.SqlServer.Management.Smo;
using Splat;
using WinClient.Core;
using Settings = Dalnetix.WinClientInstaller.Services.Settings;

namespace Dalnetix.WinClientInstaller.Actions;

internal class BackupLiveDatabase(InstallationModel model, string envCode)
    : BaseAction(model, Texts.BackupLiveDatabaseAction, 8)
{
    private const string PathExcKey = "path";
    private const string FileShare = @"\\dike5a.provider-services.example\DbBackup";

    public override async Task<bool> Do()
    {
        // Settings must already be registered in Splat. The install path check runs before any
        // network call.
        var settings = Locator.Current.GetService<Settings>()!;
        if (string.IsNullOrEmpty(settings.DefaultInstallPath))
        {
            MessageBox.Show(Texts.ErrSpecifyInstalPath, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        var bundle = await GetBundle();
        if (bundle == null) return false;

        Client.ParseBundleId(bundle, out var customer, out var env);
        Model.DbName = $"{customer}_{env}";

        Server server;
        // A new server object is fetched on each pass, so a retry reconnects. A missing database
        // ends the step without a retry, while a connection error asks the user whether to try
        // again.
        while (true)
        {
            server = SqlService.GetServer("dike5.provider-services.example");
            try
            {
                if (await Task.Run(() => server.Databases.Contains(Model.DbName))) break;

                MessageBox.Show(string.Format(Texts.ErrUnknownDatabase, Model.DbName),
                    Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                if (await MainViewModel.Retry
                        .Handle(string.Format(Texts.ErrDbServerUnavailable, "dike5.provider-services.example", ex.Message)))
                    continue;

                return false;
            }
        }

        NetworkConnection? connection = null;
        try
        {
            // The share is opened with its own credentials only when a password is configured. If
            // that connection fails, the error is dropped and the copy runs with the current
            // user's access.
            if (!string.IsNullOrWhiteSpace(settings.BackupSmbPwd))
            {
                try
                {
                    var credentials = new NetworkCredential("db_downloader", settings.BackupSmbPwd);
                    connection = new NetworkConnection(FileShare, credentials);
                }
                catch
                {
                }
            }

            string? source;
            try
            {
                source = await BackupDbFromServer(server, Model.DbName);
            }
            catch (IOException ex)
            {
                // Only IOException is handled here. The path shown comes from the exception's Data
                // entry, or is empty when that entry is absent.
                var path = ex.Data.Contains(PathExcKey) ? ex.Data[PathExcKey] : string.Empty;
                MessageBox.Show(string.Format(Texts.ErrFileShareAccess, path, Environment.NewLine),
                    Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Null means the user declined to retry access to the share.
            if (source == null)
            {
                MessageBox.Show(Texts.ErrBackupDatabase, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var backupDir = Path.Combine(Model.TempPath, "db");
            Directory.CreateDirectory(backupDir);
            // The suffix is added after the server backup, which still used the live name.
            // Customer "C" and environment "E" give the local file C_E_TRAINING.bak.
            Model.DbName += "_TRAINING";
            var backupFile = Path.Combine(backupDir, $"{Model.DbName}.bak");

            var fileInfo = new FileInfo(source);
            await using var stream = File.OpenRead(source);
            // For a copy progress value p the step shows 50 + p / 2 with integer division, so 40
            // gives 70.
            await HttpService.CopyWithProgress(stream, fileInfo.Length, backupFile,
                progress => Progress = 50 + progress / 2);
        }
        finally
        {
            // Runs on every exit after the connection attempt, including the early returns, so the
            // share connection is released.
            connection?.Dispose();
        }

        return true;
    }

    private async Task<string?> GetBundle()
    {
        using var client = new HttpClient();
        // The code is URL-encoded. A 204 response means the environment is unknown.
        var response = await client.GetAsync($"https://vrsxbyu1cz.provider-services.example/nvm/register/getBundle?hash={HttpUtility.UrlEncode(envCode)}");
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            MessageBox.Show(Texts.UnknownEnv, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }

        // Any other error status fails the step instead of being read as a bundle id.
        response.EnsureSuccessStatusCode();
        // The body is returned as it is; Client.ParseBundleId splits it into customer and
        // environment.
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Pruning old backups doubles as an access check on the share. On IOException the share root
    /// opens in Explorer so the user can sign in, then the user chooses whether to retry.
    /// </summary>
    private async Task<string?> BackupDbFromServer(Server server, string dbName)
    {
        while (true)
        {
            try
            {
                Cleanup(FileShare);
                break;
            }
            catch (IOException ex)
            {
                OpenDir(FileShare);
                ex.Data.Add(PathExcKey, FileShare);
                if (await MainViewModel.Retry.Handle(string.Format(Texts.ErrFileShareAccess, FileShare, Environment.NewLine)))
                    continue;

                return null;
            }
        }

        var today = DateTime.Today.ToString("yyyyMMdd");
        // The name embeds the local date, so one backup per database per day is shared by every
        // run that day.
        var backupName = $"{dbName}_{today}_erestore.bak";
        var remoteSharePath = Path.Combine(FileShare, backupName);

        // už existuje, nemusíme generovat nanovo
        if (File.Exists(remoteSharePath))
            return remoteSharePath;

        // The device path is local to the SQL Server machine, while the method checks and returns
        // the share path with the same file name. Both must point at the same folder. CopyOnly
        // leaves the server's regular backup chain untouched, and only the PRIMARY filegroup is
        // included.
        var backup = new Backup
        {
            Action = BackupActionType.Database,
            Initialize = true,
            Devices = { new BackupDeviceItem(@$"D:\DbBackup\{backupName}", DeviceType.File) },
            Database = dbName,
            DatabaseFileGroups = { "PRIMARY" },
            CopyOnly = true,
            CompressionOption = BackupCompressionOptions.On,
            PercentCompleteNotification = 5
        };

        // The server's percent is halved, so 60 percent shows as 30 and the copy fills the rest.
        backup.PercentComplete += (_, args) => Progress = args.Percent / 2;
        await Task.Run(() => backup.SqlBackup(server));

        return remoteSharePath;
    }
  
    /// <summary>
    /// Deletes *_erestore.bak files dated before today. Today's file is kept so BackupDbFromServer
    /// can reuse it, and files whose date segment does not parse are left in place.
    /// </summary>
    private static void Cleanup(string dir)
    {
        foreach (var file in Directory.GetFiles(dir, "*_erestore.bak"))
        {
            // The full path is split and indexed from the end, so underscores elsewhere in it do
            // not matter. The last part is "erestore.bak" and the one before it is the date.
            var parts = file.Split('_');
            var dateStr = parts[^2]; // pokud je jich více.
            if (DateTime.TryParseExact(dateStr, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var fileDate)
                && fileDate < DateTime.Today)
                File.Delete(file);
        }
    }

    private static void OpenDir(string path)
    {
        // Only the first two segments are kept: "\\h\s\x" splits into h, s, x and becomes "\\h\s".
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var networkRoot = $"\\\\{parts[0]}\\{parts[1]}";
        Process.Start(new ProcessStartInfo
        {
            UseShellExecute = true, FileName = "explorer.exe", Arguments = networkRoot
        });
    }
}
