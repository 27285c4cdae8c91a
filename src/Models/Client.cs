/*
 * Represents one installed environment, identified by a database name and a dot-separated bundle
 * id, together with the commands a UI binds to act on it. The constructor derives the company,
 * country, training flag, host prefix and admin API address from its inputs. It then wires
 * commands that navigate the shared IScreen router to progress or user-selection view models. Name
 * is recomputed from UserName and BundleId, and AdminMode mirrors the Settings service, so
 * Settings and IScreen must be registered with Splat's Locator before any Client is built. The
 * static Available cache is the shared list that other view models observe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Dalnetix.WinClientInstaller.Resources;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;

namespace Dalnetix.WinClientInstaller.Models
{
    public class Client : ReactiveObject
    {
        /// <summary>
        /// Appended to DbName by ToTraining to name the training copy's database.
        /// </summary>
        public const string TrainingDbSuffix = "_TRAINING";
        /// <summary>
        /// Marks a training bundle id: the constructor sets IsTraining from it, and ParseBundleId
        /// strips it from the country segment.
        /// </summary>
        public const string TrainingBundleIdSuffix = "-test";
        private const string AdminToolApiEndpoint = "api/install";

        public string UserName
        {
            get => _userName;
            set => this.RaiseAndSetIfChanged(ref _userName, value);
        }

        public Guid UserId { get; set; }
        public string Login { get; private set; }

        /// <summary>
        /// Fixed at construction, so later changes to BundleId do not update it, and the Refresh
        /// command's enabled state never changes.
        /// </summary>
        public bool IsTraining { get; }

        public bool AdminMode => _adminMode.Value;

        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Delete { get; }
        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Refresh { get; }
        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> RefreshApp { get; }
        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> CreateRestoreAppShortcut { get; }
        public ReactiveCommand<Unit, Unit> Start { get; }
        public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> RunAs { get; }
        public ReactiveCommand<string, Unit> OpenLink { get; }

        public string BundleId
        {
            get => _bundleId;
            set => this.RaiseAndSetIfChanged(ref _bundleId, value);
        }

        public string DbName { get; }
        public string Name => _name.Value;
        public string AppPath { get; set; }

        private readonly ObservableAsPropertyHelper<string> _name;
        private readonly ObservableAsPropertyHelper<bool> _adminMode;

        /// <summary>
        /// Shared cache of known clients keyed by DbName, so it holds at most one client per
        /// database name.
        /// </summary>
        public static readonly SourceCache<Client, string> Available = new SourceCache<Client, string>(c => c.DbName);

        /// <summary>
        /// Normalized admin API address, also passed on by ToTraining; null when the constructor
        /// received no URL.
        /// </summary>
        private readonly string _adminToolApi;
        private readonly string _company;
        private readonly string _country;
        /// <summary>
        /// Host prefix used by OpenWeb to build web addresses; null when no admin tool URL was
        /// given.
        /// </summary>
        private readonly string _hash;
        private string _userName;
        private string _bundleId;

        public Client(string dbName, string bundleId, string adminToolUrl)
        {
            DbName = dbName;
            BundleId = bundleId;
            IsTraining = bundleId.EndsWith(TrainingBundleIdSuffix);
            // For a bundle id like x.shop.y.de-test this yields company "Shop" and country "DE".
            ParseBundleId(BundleId, out _company, out _country);

            if (!string.IsNullOrEmpty(adminToolUrl))
            {
                var host = new Uri(adminToolUrl).Host;
                // The host's first label minus its last character, which OpenWeb appends again as
                // "0" or "1". For host abc1.welvolor.example this gives "abc".
                _hash = host.Split('.')[0].Substring(0, host.Split('.')[0].Length - 1);
            }

            // GetName reads _company and _country set above, so this must come after
            // ParseBundleId; WhenAnyValue emits on subscription, so Name has a value right away.
            _name = this
                .WhenAnyValue(x => x.UserName, x => x.BundleId)
                .Select(_ => GetName())
                .ToProperty(this, x => x.Name);

            if (!string.IsNullOrEmpty(adminToolUrl))
            {
                //change environment in url for training envs
                if (IsTraining)
                {
                    // Training environments use the host ending in 0 instead of 1, matching the
                    // digit OpenWeb appends.
                    adminToolUrl = adminToolUrl.Replace("1.welvolor.example", "0.welvolor.example");
                }

                // Normalize to api/install endpoint
                if (!adminToolUrl.EndsWith(AdminToolApiEndpoint))
                {
                    adminToolUrl = adminToolUrl.TrimEnd('/') + "/" + AdminToolApiEndpoint;
                }
                _adminToolApi = adminToolUrl;
            }

            var settings = Locator.Current.GetService<Settings>();
            // The null-forgiving operator means a missing Settings registration throws here
            // instead of leaving AdminMode unset.
            _adminMode = settings!.WhenAnyValue(x => x.AdminMode).ToProperty(this, x => x.AdminMode);
            var screen = Locator.Current.GetService<IScreen>()!;
            // Each navigating command returns the router's Navigate.Execute observable as its
            // result rather than waiting on it.
            Delete = ReactiveCommand.Create(
                () => screen.Router.Navigate.Execute(ProgressViewModel.DeleteEnvironment(this))
            );
            // Can execute only when the client is not a training one.
            Refresh = ReactiveCommand.Create(
                () => screen.Router.Navigate.Execute(ProgressViewModel.RefreshTraining(this)),
                this.WhenAnyValue(x => x.IsTraining).Select(x => !x)
            );
            RefreshApp = ReactiveCommand.Create(
                () => screen.Router.Navigate.Execute(ProgressViewModel.RefreshApp(this))
            );
            CreateRestoreAppShortcut = ReactiveCommand.Create(
                () => screen.Router.Navigate.Execute(ProgressViewModel.CreateRestoreAppShortcut(this))
            );

            Start = ReactiveCommand.CreateFromTask(StartClient);
            RunAs = ReactiveCommand.Create(() => screen.Router.Navigate.Execute(new SelectUserViewModel(this)));
            OpenLink = ReactiveCommand.Create<string>(OpenWeb);
        }

        /// <summary>
        /// UserId and Login do not notify on set, and UserName notifies only on a changed value, so
        /// all three are raised explicitly here even when unchanged.
        /// </summary>
        public void SetUser(Guid userId, string userName, string login)
        {
            Login = login;
            UserId = userId;
            UserName = userName;
            this.RaisePropertyChanged(nameof(UserId));
            this.RaisePropertyChanged(nameof(UserName));
            this.RaisePropertyChanged(nameof(Login));
        }

        /// <summary>
        /// Needs at least four dot-separated segments, or indexing throws. Segment 1 gives the
        /// company in title case, and segment 3 gives the country, upper-cased with any -test
        /// suffix removed.
        /// </summary>
        public static void ParseBundleId(string bundleId, out string company, out string country)
        {
            var data = bundleId.Split('.');
            company = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(data[1]);
            if (data[3].EndsWith(TrainingBundleIdSuffix))
            {
                data[3] = data[3].Substring(0, data[3].Length - TrainingBundleIdSuffix.Length);
            }
            country = data[3].ToUpperInvariant();
        }

        /// <summary>
        /// Example: company Shop, country DE and user U in a training client give "Shop DE - U"
        /// followed by Texts.TrainingShortcutSuffix.
        /// </summary>
        private string GetName()
        {
            if (BundleId == null)
            {
                return UserName ?? Texts.UnknownEnv;
            }

            var data = _company + " " + _country;
            if (UserName != null)
            {
                data += " - " + UserName;
            }
            if (IsTraining)
            {
                data += Texts.TrainingShortcutSuffix;
            }

            return data;
        }

        /// <summary>
        /// Returns itself when already training. Otherwise it copies the user and places AppPath in
        /// a sibling folder named after the new DbName, so C:\apps\DB1 becomes
        /// C:\apps\DB1_TRAINING.
        /// </summary>
        internal Client ToTraining()
        {
            if (IsTraining)
            {
                return this;
            }

            // The host prefix is recomputed from _adminToolApi before the constructor swaps the
            // host digit, so both clients share the same _hash.
            var newClient = new Client(DbName + TrainingDbSuffix, BundleId + TrainingBundleIdSuffix, _adminToolApi);
            newClient.SetUser(UserId, this.UserName, this.Login);
            if (!string.IsNullOrWhiteSpace(AppPath))
            {
                newClient.AppPath = Path.Combine(Directory.GetParent(AppPath).FullName, newClient.DbName);
            }

            return newClient;
        }

        /// <summary>
        /// If AppPath is unset, this asks the UI through the GetAppPath interaction, and a null
        /// answer cancels. The chosen path is stored, so later starts skip the prompt.
        /// </summary>
        internal async Task StartClient()
        {
            if (string.IsNullOrEmpty(AppPath))
            {
                var res = await MainViewModel.GetAppPath.Handle(this);
                if (res == null)
                {
                    return;
                }

                AppPath = res;
            }

            var startInfo = new ProcessStartInfo
            {
                WorkingDirectory = Path.Combine(AppPath, "client"),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The executable lives in AppPath's client subfolder, which is also used as the
            // working directory.
            startInfo.FileName = Path.Combine(startInfo.WorkingDirectory, "welvolor.dalnetix.Client.Win.exe");

            Process.Start(startInfo);
        }

        private void OpenWeb(string app)
        {
            var mobile = app == "mobile";
            var url = new ProcessStartInfo
            {
                FileName = mobile ? $"https://{_hash}{(IsTraining ? "0" : "1")}{_country}.welvolor.example/{app}" : $"https://{_hash}{(IsTraining ? "0" : "1")}.welvolor.example/{_country}/{app}",
                UseShellExecute = true,
                CreateNoWindow = true
            };

            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(url);
        }
    }

    public class DnsRecord
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A DNS lookup result: a success flag and the records found, each carrying a name.
    /// </summary>
    public class DnsResult
    {
        public List<DnsRecord> Result { get; set; }
        public bool Success { get; set; }
    }
}
