/*
 * Runs an ordered list of installer actions against a shared InstallationModel and reports their
 * combined progress and the name of the running step. Static factories build the action list for
 * each operation and pass it to the constructor. The operations include installing from a download
 * or a local archive, refreshing training, refreshing the app and deleting an environment. The
 * constructor wires a weighted-progress stream and starts Run at once. Run walks the actions in
 * list order, stops at the first one that reports failure, shows the outcome in a message box,
 * then navigates to the environment list on the main thread.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using DynamicData.Binding;
using Dalnetix.WinClientInstaller.Actions;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using ReactiveUI;
using Serilog;

namespace Dalnetix.WinClientInstaller.Models;

public class ProgressViewModel : BaseViewModel
{
    private static readonly ILogger Log = Serilog.Log.ForContext<ProgressViewModel>();

    /// <summary>
    /// Holds the actions as an observable collection so DynamicData can watch each item's Progress;
    /// Run iterates this same instance in order.
    /// </summary>
    private readonly ObservableCollection<BaseAction> _actions;
    private readonly ObservableAsPropertyHelper<int> _progress;
    private readonly ObservableAsPropertyHelper<string> _progressText;
    private string _currentActionName;

    internal ProgressViewModel(IList<BaseAction> actions, InstallationModel model, IScreen screen = null) : base(screen)
    {
        Model = model;

        _actions = new ObservableCollection<BaseAction>(actions);
        // Whenever any action's Progress changes, AutoRefresh re-emits the whole collection and
        // the overall percentage is recomputed from scratch.
        IObservable<int> progress = _actions.ToObservableChangeSet()
            .AutoRefresh(a => a.Progress)
            .ToCollection()
            .Select(x =>
            {
                // Weighted mean of action progress: weights 1 and 3 at progress 100 and 0 give
                // (100*1 + 0*3) / 4 = 25; the int cast truncates any fraction.
                double weight = x.Sum(a => a.Weight);
                return (int)(x.Sum(a => a.Progress * a.Weight) / weight);
            })
            .ObserveOnDispatcher();

        // deferSubscription false subscribes at once, so Progress and ProgressText hold values
        // before the view first reads them; each ToProperty subscribes to the pipeline separately.
        _progress = progress
            .ToProperty(this, x => x.Progress, deferSubscription: false);
        // Formats the integer percent as a culture-specific percentage with no decimals, e.g. 25
        // becomes 0.25, shown as 25 %.
        _progressText = progress
            .Select(p => (p / 100.0).ToString("p0"))
            .ToProperty(this, x => x.ProgressText, deferSubscription: false);

        // Work begins inside the constructor, so every factory below starts its actions as soon as
        // it returns the view model.
        Observable.StartAsync(Run);
    }

    public InstallationModel Model { get; }

    public int Progress => _progress.Value;

    public string ProgressText => _progressText.Value;

    public string CurrentActionName
    {
        get => _currentActionName;
        private set => this.RaiseAndSetIfChanged(ref _currentActionName, value);
    }

    /// <summary>
    /// Full install: downloads the database archive for the code, extracts and restores it, fetches
    /// and restores the app, prepares WebView and creates live shortcuts; training actions go
    /// before the final RefreshClient.
    /// </summary>
    public static ProgressViewModel Download(string code, bool training)
    {
        InstallationModel model = new();
        List<BaseAction> actions = new()
        {
            new DownloadDatabase(model, code),
            new ExtractDatabase(model, false),
            new RestoreDatabase(model),
            new DownloadApp(model, false),
            new RestoreApp(model),
            new PrepareWebView(model),
            new CreateShortcuts(model, false)
        };
        if (training)
        {
            actions.AddRange(AppendTraining(model));
        }
        actions.Add(new RefreshClient(model));
        return new ProgressViewModel(actions, model);
    }

    /// <summary>
    /// Same chain as Download without DownloadDatabase, since the archive path is supplied up front
    /// through DbArchiveFilename.
    /// </summary>
    public static ProgressViewModel Local(string filename, bool training)
    {
        InstallationModel model = new() { DbArchiveFilename = filename };
        List<BaseAction> actions = new()
        {
            new ExtractDatabase(model, false),
            new RestoreDatabase(model),
            new DownloadApp(model, false),
            new RestoreApp(model),
            new PrepareWebView(model),
            new CreateShortcuts(model, false)
        };
        if (training)
        {
            actions.AddRange(AppendTraining(model));
        }
        actions.Add(new RefreshClient(model));
        return new ProgressViewModel(actions, model);
    }

    /// <summary>
    /// Training steps share their own model; CopyAppFromLive receives a lambda, so
    /// liveModel.AppPath is read when that action runs, after the live steps earlier in the list,
    /// not when the list is built.
    /// </summary>
    private static IEnumerable<BaseAction> AppendTraining(InstallationModel liveModel)
    {
        InstallationModel model = new();
        yield return new InitTrainingPrep(model, liveModel);
        yield return new RestoreTrainingDb(model);
        yield return new CopyAppFromLive(model, () => liveModel.AppPath);
        yield return new CreateShortcuts(model, true);
        yield return new RefreshClient(model);
    }

    public static ProgressViewModel RefreshTraining(Client client)
    {
        // The model starts from the training counterpart of client, while both backups read the
        // database names of the client passed in.
        InstallationModel model = new(client.ToTraining());
        List<BaseAction> actions = new()
        {
            new BackupDatabase(model, () => client.DbName),
            new BackupDatabase(model, () => client.DbName + "_SALES"),
            new RestoreTrainingDb(model),
            new CopyAppFromLive(model, () => client.AppPath),
            new RefreshClient(model)
        };
        return new ProgressViewModel(actions, model);
    }

    public static ProgressViewModel DeleteEnvironment(Client client)
    {
        InstallationModel model = new(client);
        // Single step; IsTraining tells DeleteEnv which kind of environment it removes.
        return new ProgressViewModel(new BaseAction[] { new DeleteEnv(model, client.IsTraining) }, model);
    }

    public static ProgressViewModel RefreshFromLive(string code)
    {
        InstallationModel model = new();
        // The DownloadApp flag is false only for codes ending in -test, the same suffix test
        // RestoreAppAndExit applies to BundleId.
        List<BaseAction> actions = new()
        {
            new BackupLiveDatabase(model, code),
            new RestoreTrainingDb(model),
            new DownloadApp(model, !code.EndsWith("-test")),
            new RestoreApp(model),
            new PrepareWebView(model),
            new RefreshClient(model)
        };
        return new ProgressViewModel(actions, model);
    }

    public static ProgressViewModel RefreshApp(Client client)
    {
        InstallationModel model = new(client);
        List<BaseAction> actions = new()
        {
            new DownloadApp(model, !client.IsTraining),
            new RestoreApp(model),
            new PrepareWebView(model),
            new CreateShortcuts(model, client.IsTraining)
        };
        return new ProgressViewModel(actions, model);
    }

    public static ProgressViewModel CreateRestoreAppShortcut(Client client)
    {
        InstallationModel model = new(client);
        List<BaseAction> actions = new()
        {
            new CreateRestoreAppShortcut(model)
        };
        return new ProgressViewModel(actions, model);
    }

    public static ProgressViewModel RestoreAppAndExit(string dbName)
    {
        InstallationModel model = new(dbName);
        // A null BundleId counts as not training, because the comparison with true fails.
        bool training = model.BundleId?.EndsWith("-test") == true;
        List<BaseAction> actions = new()
        {
            new LoadSingleClient(model),
            new DownloadApp(model, !training),
            new RestoreApp(model),
            new PrepareWebView(model),
            new CreateShortcuts(model, training)
        };
        return new ProgressViewModel(actions, model);
    }

    /// <summary>
    /// Installs the app of every client again, from the newest .7z in localPath when one is there.
    /// </summary>
    public static ProgressViewModel UpdateApps(string? localPath)
    {
        InstallationModel model = new();
        List<BaseAction> actions = new();
        foreach (var client in Client.Available.Items)
        {
            // Each client gets its own model with the system temp folder as TempPath, because Run
            // only creates and deletes a temporary folder for the shared model; a null localPath
            // leaves DbArchiveFilename null.
            InstallationModel clientModel = new(client)
            {
                TempPath = Path.GetTempPath(),
                DbArchiveFilename = localPath == null ? null : Path.Combine(localPath, client.DbName)
            };
            actions.Add(new DownloadApp(clientModel, !client.IsTraining));
            actions.Add(new RestoreApp(clientModel));
            actions.Add(new PrepareWebView(clientModel));
        }
        // The shared model here carries no client and only receives the per-run temp folder.
        return new ProgressViewModel(actions, model);
    }

    private async Task Run()
    {
        try
        {
            // A fresh GUID-named folder per run keeps runs apart; the finally block removes it.
            Model.TempPath = Path.Combine(Path.GetTempPath(), "Dalnetix_" + Guid.NewGuid());
            Directory.CreateDirectory(Model.TempPath);

            bool success = true;
            foreach (BaseAction action in _actions)
            {
                // Set before awaiting so the view shows the step while it runs.
                CurrentActionName = action.Name;
                Log.Debug("Running {Action}", CurrentActionName);
                // Do returning false ends the loop; later actions never run.
                success = await action.Do();
                if (!success)
                {
                    break;
                }
            }
            if (success)
            {
                MessageBox.Show(Texts.InstallationSucceeded, Texts.AppName, MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(Texts.InstallationFailed, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failure the client list is reloaded so it reflects the state the partial
                // run left behind.
                await SqlService.LoadExistingClients();
            }
        }
        catch (Exception e)
        {
            // An exception also skips the remaining actions and both outcome messages; its full
            // text is shown to the user.
            Log.Error(e, Texts.ErrTaskFailure);
            MessageBox.Show(e.ToString(), Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            try
            {
                // Recursive delete; any error, such as a locked file, is swallowed so cleanup
                // cannot replace the result already shown.
                Directory.Delete(Model.TempPath, true);
            }
            catch
            {
                // Ignore
            }
        }

        // Reached after success, failure or exception alike.
        if (!string.IsNullOrEmpty(App.ShouldRestoreAppForDb))
        {
            MainViewModel.Close();
        }

        // Navigation is routed through the main-thread scheduler because Run can resume off the UI
        // thread after its awaits.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            HostScreen.Router.Navigate.Execute(EnvListViewModel.GetEnvironmentsViewModel());
        });
    }
}
