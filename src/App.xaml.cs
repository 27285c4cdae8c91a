/*
 * Reads the first command-line switch into static fields, sets the application configuration and
 * logging, and registers services and views with the Splat locator. It then points the 7-Zip
 * wrapper at its bundled library and gives each MainViewModel interaction a handler that shows a
 * message box or dialog and sets its output. On exit, every connected VPN tunnel is closed. The
 * configuration properties are assigned before AppConfiguration.Init and InitLogging are called.
 */
using System;
using System.Linq;
using System.Windows;
using D3S.Configuration;
using ReactiveUI;
using Splat;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Windows.Forms; // for message boxes
using SevenZip;
using FormsMessageBox = System.Windows.Forms.MessageBox;

namespace Dalnetix.WinClientInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public static string? ShouldRestoreAppForDb;

        public static bool AutoUpdate = false;

        public static string? LocalUpdatePath;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only the first argument is matched; any other switch is ignored. For example
            // "-update D:\pkg" sets AutoUpdate to true and LocalUpdatePath to "D:\pkg".
            if (e.Args.Length > 0)
            {
                switch (e.Args[0])
                {
                    case "-restoreApp":
                        // Without a second argument, ShouldRestoreAppForDb stays null even though
                        // "-restoreApp" was given.
                        if (e.Args.Length > 1)
                        {
                            ShouldRestoreAppForDb = e.Args[1];
                        }

                        break;
                    case "-update":
                        AutoUpdate = true;

                        if (e.Args.Length > 1)
                        {
                            LocalUpdatePath = e.Args[1];
                        }
                        break;
                }
            }
            AppConfiguration.AppName = nameof(Dalnetix.WinClientInstaller);
            AppConfiguration.Version = typeof(App).Assembly.GetName().Version?.ToString();
            AppConfiguration.Company = "welvolor";
            AppConfiguration.Country = "";
            AppConfiguration.LogDir = Path.Combine(Path.GetTempPath(),
                "Dalnetix.WinClientInstaller", "logs");
            // The log directory under the temp folder is created before logging is initialized;
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(AppConfiguration.LogDir);
            AppConfiguration.EnvironmentName = "Production";
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            AppConfiguration.Init();
            AppConfiguration.InitLogging();

            Locator.CurrentMutable.RegisterConstant(new BooleanToVisibilityTypeConverter(), typeof(IBindingTypeConverter));
            Locator.CurrentMutable.RegisterConstant(new Settings());
            Locator.CurrentMutable.RegisterViewsForViewModels(typeof(App).Assembly);
            // The native 7z.dll is expected in a "7zip" folder next to the executable, and its
            // path is set before any archive work.
            SevenZipBase.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7zip", "7z.dll"));

            MainViewModel.Retry.RegisterHandler(i =>
            {
                // The output is true only when the user clicks Retry; Cancel gives false.
                i.SetOutput(FormsMessageBox.Show($"{i.Input} {Texts.Retry}", Texts.AppName, MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Error) == DialogResult.Retry);
            });
            MainViewModel.OkMessage.RegisterHandler(i =>
            {
                FormsMessageBox.Show(i.Input, Texts.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                i.SetOutput(System.Reactive.Unit.Default);
            });
            MainViewModel.GetDbPassword.RegisterHandler(i =>
            {
                // The dialog is prefilled with the password passed in as input.
                var prompt = new DbPasswordPrompt
                {
                    Password = i.Input
                };
                // ShowDialog returns true only after OK sets DialogResult, so cancelling or
                // closing the dialog yields null instead of a password.
                i.SetOutput(prompt.ShowDialog() == true ? prompt.Password : null);
            });
            MainViewModel.GetAppPath.RegisterHandler(GetAppPath);
            MainViewModel.YesNoQuestion.RegisterHandler(i =>
            {
                i.SetOutput(FormsMessageBox.Show(i.Input, Texts.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                            DialogResult.Yes);
            });
        }

        /// <summary>
        /// Asks the user to locate the client executable and returns the directory two levels up
        /// from it, or null if the message box or the file dialog is cancelled. For example,
        /// choosing C:\App\bin\client.exe yields C:\App. That path is written to the client's
        /// database under WINCLIENT_PATH_ID before it is returned.
        /// </summary>
        private async Task GetAppPath(IInteractionContext<Client, string> context)
        {
            if (System.Windows.MessageBox.Show(string.Format(Texts.ErrUnableToFindWinClient, context.Input.Name),
                    Texts.AppName, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                context.SetOutput(null);
                return;
            }

            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = $"{Texts.WinClientExeFile}|welvolor.dalnetix.Client.Win.exe"
            };

            if (ofd.ShowDialog() != true)
            {
                context.SetOutput(null);
                return;
            }

            var dir = Path.GetDirectoryName(Path.GetDirectoryName(ofd.FileName))!;

            await SqlService.UpdateSysInfo(context.Input.DbName!, "WINCLIENT_PATH_ID", dir);

            context.SetOutput(dir);
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // ExceptionObject is not always an Exception; in that case the cast gives null and
            // only the message is logged.
            Serilog.Log.ForContext<App>().Fatal(args.ExceptionObject as Exception, "Unhandled exception at {Type}",
                sender);
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            // Only tunnels with Connected status are closed.
            foreach (var tunnel in VpnHost.Available.Items
                         .SelectMany(i => i.Tunnels)
                         .Where(t => t.Status == TunnelStatus.Connected))
            {
                // Each close is wrapped separately, so one failing tunnel is logged and the rest
                // are still closed.
                try
                {
                    tunnel.Close();
                }
                catch (Exception ex)
                {
                    Serilog.Log.ForContext<App>().Warning(ex, "Unable to close tunnel {Host} {Service}",
                        tunnel.Host.Name, tunnel.Service);
                }
            }
        }
    }
}
