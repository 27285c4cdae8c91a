using System.Net.Http.Json;
using System.Reactive.Concurrency;
using Dalnetix.WinClientInstaller.Actions;
using Dalnetix.WinClientInstaller.Resources;
using DynamicData;

namespace Dalnetix.WinClientInstaller.Models;

/// <summary>
/// The start sequence: checks the local SQL Server instance, loads the clients and the VPN hosts,
/// then shows the environments or runs the job that the command line asks for.
/// </summary>
public class InitViewModel : BaseViewModel
{
    private static readonly ILogger Log = Serilog.Log.ForContext<InitViewModel>();
    private const string SqlSetupUrl = "https://downloads.vendor.example/nvm/DownloadBinary/sqlexpress/SQLEXPR_x64_ENU.exe";
    private const string SqlSetupArgs = "/Q /IACCEPTSQLSERVERLICENSETERMS /INSTANCENAME=DALNETIX";

    public InitViewModel(IScreen screen = null) : base(screen)
    {
        Observable.StartAsync(Init);
    }

    private async Task Init()
    {
        IRoutableViewModel next;
        try
        {
            next = await GetNextViewModel(await SqlService.GetUpgradeMode());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Start failed");
            MessageBox.Show(ex.Message, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            next = EnvListViewModel.GetEnvironmentsViewModel();
        }

        Scheduler.Schedule(RxApp.MainThreadScheduler, () => HostScreen.Router.Navigate.Execute(next));
    }

    internal static async Task<IRoutableViewModel> GetNextViewModel(SqlUpgradeMode mode)
    {
        switch (mode)
        {
            case SqlUpgradeMode.ServiceNotRunning:
                return new CheckSqlServiceViewModel();
            case SqlUpgradeMode.Install:
                if (!UACHelper.UACHelper.IsElevated) await MainViewModel.OkMessage.Handle(Texts.WarnElevationRequired);
                return SetupSqlServer(Texts.InstallingSqlServer, "/ACTION=Install /FEATURES=SQLEngine",
                    _ => new NavigateAction(() => new InitViewModel()));
            case SqlUpgradeMode.MajorUpgrade:
            case SqlUpgradeMode.Patch:
                await MainViewModel.OkMessage.Handle(mode == SqlUpgradeMode.Patch ? Texts.SqlMinorUpgrade : Texts.SqlMajorUpgrade);
                return SetupSqlServer(Texts.UpgradingSqlServer, "/ACTION=Upgrade",
                    model => new RestartWithUserPermissions(model));
        }

        await SqlService.LoadExistingClients();
        await LoadVpnHosts(Locator.Current.GetService<Settings>()!.VpnRecordsUrl);
        if (!string.IsNullOrEmpty(App.ShouldRestoreAppForDb))
        {
            return ProgressViewModel.RestoreAppAndExit(App.ShouldRestoreAppForDb);
        }

        return App.AutoUpdate ? ProgressViewModel.UpdateApps(App.LocalUpdatePath) : EnvListViewModel.GetEnvironmentsViewModel();
    }

    private static ProgressViewModel SetupSqlServer(string name, string action, Func<InstallationModel, BaseAction> then)
    {
        InstallationModel model = new();
        List<BaseAction> actions = new()
        {
            new DownloadFile(model, SqlSetupUrl),
            new RunElevated(model, name, Path.GetFileName(SqlSetupUrl), $"{SqlSetupArgs} {action}"),
            then(model)
        };
        return new ProgressViewModel(actions, model);
    }

    /// <summary>
    /// Reads the DNS record listing; a record "service.host.domain" under VpnHost.Domain gives a
    /// tunnel to that service of that host. A failure leaves the VPN hidden.
    /// </summary>
    internal static async Task LoadVpnHosts(string url)
    {
        try
        {
            using var client = new HttpClient();
            var listing = await client.GetFromJsonAsync<DnsResult>(url);
            if (listing?.Success != true) return;
            var hosts = listing.Result
                .Select(r => r.Name.Split('.', 3))
                .Where(parts => parts.Length == 3 && parts[2].Equals(VpnHost.Domain, StringComparison.OrdinalIgnoreCase))
                .GroupBy(parts => parts[1].ToLowerInvariant(), parts => parts[0])
                .Select(g => new VpnHost(g.Key, g))
                .Where(h => h.Tunnels.Count > 0)
                .ToList();
            VpnHost.Available.Edit(list =>
            {
                list.Clear();
                list.AddRange(hosts);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to load VPN hosts from {Url}", url);
        }
    }
}
