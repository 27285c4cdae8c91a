using System.Data;
using System.ServiceProcess;
using System.Windows;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Serilog;

namespace Dalnetix.WinClientInstaller.Services;

/// <summary>
/// Works against the local instance Settings.SqlServer. The key/value system settings of a client
/// database are kept in T0000_SYSINFO (KEY_0000, VALUE_0000).
/// </summary>
public static class SqlService
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SqlService));

    /// <summary>
    /// SQL Server 2019, the version that the installer sets up.
    /// </summary>
    public static readonly Version RequiredVersion = new(15, 0, 2000);

    private static bool _connected;
    private static string? _password;
    private static Server? _server;

    /// <summary>
    /// The local instance; it connects with the login that the first query has found.
    /// </summary>
    public static Server Server => _server ??= new Server(new ServerConnection(new SqlConnection(ConnectionString(Settings.SqlServer, "master", _password))));

    public static Server GetServer(string host) => new(new ServerConnection(new SqlConnection(ConnectionString(host, "master", null))));

    /// <summary>
    /// Null when the instance's service is not installed, else whether it is running.
    /// </summary>
    public static bool? CheckService()
    {
        var name = "MSSQL$" + Settings.SqlServer.Split('\\')[1];
        using var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == name);
        return service == null ? null : service.Status == ServiceControllerStatus.Running;
    }

    public static async Task<SqlUpgradeMode> GetUpgradeMode()
    {
        var running = CheckService();
        if (running == null) return SqlUpgradeMode.Install;
        if (running == false) return SqlUpgradeMode.ServiceNotRunning;
        var version = Version.Parse((string)(await ExecuteScalarAsync("master", "select cast(SERVERPROPERTY('ProductVersion') as nvarchar(128))"))!);
        if (version.Major < RequiredVersion.Major) return SqlUpgradeMode.MajorUpgrade;
        return version < RequiredVersion ? SqlUpgradeMode.Patch : SqlUpgradeMode.None;
    }

    private static string ConnectionString(string host, string db, string? password) => new SqlConnectionStringBuilder
    {
        DataSource = host,
        InitialCatalog = db,
        IntegratedSecurity = password == null,
        UserID = password == null ? string.Empty : "sa",
        Password = password ?? string.Empty,
        TrustServerCertificate = true
    }.ConnectionString;

    /// <summary>
    /// The first connection tries Windows authentication, then sa with the stored and the known
    /// passwords, and then asks the user until a password works or the prompt is cancelled.
    /// </summary>
    private static async Task<SqlConnection> OpenAsync(string db)
    {
        if (_connected)
        {
            var connection = new SqlConnection(ConnectionString(Settings.SqlServer, db, _password));
            await connection.OpenAsync();
            return connection;
        }

        var settings = Locator.Current.GetService<Settings>()!;
        var candidates = new List<string?> { null, settings.DbUserPwd };
        candidates.AddRange(Settings.SaPasswords);
        Exception? error = null;
        foreach (var password in candidates.Distinct())
        {
            if (password == string.Empty) continue;
            try
            {
                return await Connect(db, password);
            }
            catch (SqlException ex)
            {
                error = ex;
            }
        }

        while (true)
        {
            var password = await MainViewModel.GetDbPassword.Handle(settings.DbUserPwd);
            if (password == null) throw error!;
            try
            {
                var connection = await Connect(db, password);
                settings.DbUserPwd = password;
                return connection;
            }
            catch (SqlException ex)
            {
                error = ex;
            }
        }
    }

    private static async Task<SqlConnection> Connect(string db, string? password)
    {
        var connection = new SqlConnection(ConnectionString(Settings.SqlServer, db, password));
        await connection.OpenAsync();
        _password = password;
        _connected = true;
        return connection;
    }

    private static async Task<SqlCommand> Command(string db, string sql, params (string Name, object Value)[] parameters)
    {
        var command = new SqlCommand(sql, await OpenAsync(db));
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.Disposed += (_, _) => command.Connection.Dispose();
        return command;
    }

    public static async Task ExecuteNonQueryAsync(string db, string sql)
    {
        await using var command = await Command(db, sql);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null for NULL, as for no row.
    /// </summary>
    public static async Task<object?> ExecuteScalarAsync(string db, string sql)
    {
        await using var command = await Command(db, sql);
        var result = await command.ExecuteScalarAsync();
        return result is DBNull ? null : result;
    }

    public static async Task<string?> GetSysInfo(string db, string key)
    {
        await using var command = await Command(db, "select VALUE_0000 from T0000_SYSINFO where KEY_0000 = @key", ("@key", key));
        var result = await command.ExecuteScalarAsync();
        return result is DBNull ? null : (string?)result;
    }

    public static async Task UpdateSysInfo(string db, string key, string value)
    {
        await using var command = await Command(db, """
            update T0000_SYSINFO set VALUE_0000 = @value where KEY_0000 = @key
            if @@ROWCOUNT = 0 insert into T0000_SYSINFO (KEY_0000, VALUE_0000) values (@key, @value)
            """, ("@key", key), ("@value", value));
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<List<KeyValuePair<Guid, string>>> LoadUsers(string db)
    {
        await using var command = await Command(db, "select ID_0090, NAME_0090 from T0090_USER order by NAME_0090");
        await using var reader = await command.ExecuteReaderAsync();
        var users = new List<KeyValuePair<Guid, string>>();
        while (await reader.ReadAsync())
        {
            users.Add(new KeyValuePair<Guid, string>(reader.GetGuid(0), reader.GetString(1)));
        }
        return users;
    }

    /// <summary>
    /// Sets the client's user from T0090_USER; an unknown id leaves the client as it is.
    /// </summary>
    public static async Task UpdateUser(Client client, Guid id)
    {
        await using var command = await Command(client.DbName, "select NAME_0090, LOGIN_0090 from T0090_USER where ID_0090 = @id", ("@id", id));
        await using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            client.SetUser(id, reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
        }
    }

    /// <summary>
    /// Lets the training database synchronize with the test host as the given user.
    /// </summary>
    public static async Task EnableTestSync(string db, Guid id)
    {
        await UpdateSysInfo(db, "SYNC_TEST_USER_ID", id.ToString());
        await UpdateSysInfo(db, "SYNC_TEST_ENABLED", "1");
    }

    /// <summary>
    /// Fills Client.Available with one client for each database that has an APP_CLIENT_ID.
    /// </summary>
    public static async Task LoadExistingClients()
    {
        try
        {
            var names = new List<string>();
            await using (var command = await Command("master", "select name from sys.databases where database_id > 4"))
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync()) names.Add(reader.GetString(0));
            }

            var clients = new List<Client>();
            foreach (var name in names)
            {
                var client = await ReadClient(name);
                if (client != null) clients.Add(client);
            }

            Client.Available.Edit(cache =>
            {
                cache.Clear();
                cache.AddOrUpdate(clients);
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to load clients");
            MessageBox.Show(string.Format(Texts.ErrLoadClients, ex.Message), Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Re-reads one database into Client.Available, or removes it there when it is no client.
    /// </summary>
    public static async Task<Client?> RefreshClient(string db)
    {
        var client = await ReadClient(db);
        if (client == null) Client.Available.RemoveKey(db);
        else Client.Available.AddOrUpdate(client);
        return client;
    }

    private static async Task<Client?> ReadClient(string db)
    {
        try
        {
            await using (var command = await Command("master", "select DB_ID(@db)", ("@db", db)))
            {
                if (await command.ExecuteScalarAsync() is DBNull) return null;
            }
            var bundleId = await GetSysInfo(db, "APP_CLIENT_ID");
            if (string.IsNullOrEmpty(bundleId)) return null;
            var client = new Client(db, bundleId, await GetSysInfo(db, "ADMIN_TOOL_URL") ?? "//dummy0.welvolor.com")
            {
                AppPath = await GetSysInfo(db, "WINCLIENT_PATH_ID")
            };
            if (Guid.TryParse(await GetSysInfo(db, "DB_OWNER_ID"), out var owner)) await UpdateUser(client, owner);
            return client;
        }
        catch (SqlException ex)
        {
            // Databases without the system settings table are no clients.
            Log.Debug(ex, "Database {Db} is no client", db);
            return null;
        }
    }

    /// <summary>
    /// Restores the backup as db, with every file of it relocated into targetDir.
    /// </summary>
    public static async Task Restore(string db, string bakFile, string targetDir, Action<int> progress)
    {
        var restore = new Restore
        {
            Action = RestoreActionType.Database,
            Database = db,
            ReplaceDatabase = true,
            PercentCompleteNotification = 5
        };
        restore.Devices.AddDevice(bakFile, DeviceType.File);
        await Task.Run(() =>
        {
            foreach (DataRow row in restore.ReadFileList(Server).Rows)
            {
                var logicalName = (string)row["LogicalName"];
                var extension = Path.GetExtension((string)row["PhysicalName"]);
                restore.RelocateFiles.Add(new RelocateFile(logicalName, Path.Combine(targetDir, $"{db}_{logicalName}{extension}")));
            }
            restore.PercentComplete += (_, args) => progress(args.Percent);
            restore.SqlRestore(Server);
        });
        progress(100);
    }
}
