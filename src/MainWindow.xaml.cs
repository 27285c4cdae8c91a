/*
 * The main window builds its own MainViewModel and fills the version line once. While active, it
 * binds the router to the routed view host, sends window Closing events to OnClosingCommand and
 * wires the Settings and VPN buttons.
 */
using D3S.Configuration;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dalnetix.WinClientInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ReactiveWindow<MainViewModel>
    {
        public MainWindow()
        {
            InitializeComponent();

            // The view model is created here rather than injected, so every window has its own
            // MainViewModel.
            ViewModel = new MainViewModel();
            // Texts.VersionInfo receives five arguments in this order: assembly version, company,
            // country, runtime version and OS version.
            Version.Text = string.Format(Texts.VersionInfo, typeof(MainWindow).Assembly.GetName().Version.ToString(),
                AppConfiguration.Company, AppConfiguration.Country, Environment.Version, Environment.OSVersion);
            this.WhenActivated(disposables =>
            {
                this.OneWayBind(ViewModel, x => x.Router, x => x.RoutedViewHost.Router)
                    .DisposeWith(disposables);

                // Each Closing event is passed as the parameter when OnClosingCommand is invoked.
                this.Events().Closing
                .InvokeCommand(ViewModel, vm => vm.OnClosingCommand)
                .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.Settings, v => v.Settings)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.VpnAccess, v => v.VpnAccess)
                    .DisposeWith(disposables);

                // The VPN button's visibility follows VpnInitialized.
                this.OneWayBind(ViewModel, vm => vm.VpnInitialized, v => v.VpnAccess.Visibility)
                    .DisposeWith(disposables);
            });
        }
    }
}
