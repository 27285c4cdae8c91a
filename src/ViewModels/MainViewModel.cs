/*
 * Acts as the app's root screen: it owns the router, starts on InitViewModel and offers commands
 * that open the settings and VPN access pages. An idle flag is false while a progress or init page
 * is current. While it is false, those commands are disabled and OnClosing cancels a window close
 * with a message. Close sets a static flag that lifts that block before shutting the app down.
 * Static interactions let other code ask the view for retries, messages, passwords, paths and
 * yes/no answers.
 */
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData.Kernel;
using Dalnetix.WinClientInstaller.Resources;
using ReactiveUI;
using Splat;

namespace Dalnetix.WinClientInstaller.Models;

public class MainViewModel : ReactiveObject, IScreen
{
    /// <summary>
    /// This is static and only ever set to true, so once Close is called no later close is blocked.
    /// </summary>
    private static bool _canClose = false;

    private readonly ObservableAsPropertyHelper<bool> _idle;
    private readonly ObservableAsPropertyHelper<bool> _adminMode;
    private readonly ObservableAsPropertyHelper<bool> _vpnInitialized;

    public MainViewModel()
    {
        Router = new RoutingState();
        // This is registered before the first navigation so that later Locator lookups of IScreen
        // get this instance.
        Locator.CurrentMutable.RegisterConstant<IScreen>(this);
        Router.Navigate.Execute(new InitViewModel());
        // Settings must already be registered in Locator; if it is missing, the next line fails
        // with a null dereference.
        var settings = Locator.Current.GetService<Settings>();
        _adminMode = settings!.WhenAnyValue(x => x.AdminMode).ToProperty(this, x => x.AdminMode);
        // For example, while ProgressViewModel is shown this yields false, so Settings and
        // VpnAccess cannot execute and closing is blocked.
        var idle = Router.CurrentViewModel.Select(vm => vm is not ProgressViewModel and not InitViewModel);
        _idle = idle.ToProperty(this, vm => vm.Idle);
        OnClosingCommand = ReactiveCommand.Create<CancelEventArgs, Unit>(OnClosing);
        Settings = ReactiveCommand.Create(() => Router.Navigate.Execute(new SettingViewModel()), idle);
        VpnAccess = ReactiveCommand.Create(() => Router.Navigate.Execute(new VpnAccessViewModel()), idle);
        // This is true once VpnHost.Available holds at least one entry: a count of 1 gives true,
        // and a count back at 0 gives false.
        _vpnInitialized = VpnHost.Available.CountChanged.Select(x => x > 0).ToProperty(this, vm => vm.VpnInitialized);
    }

    public static Interaction<string, bool> Retry { get; } = new();
    public static Interaction<string, Unit> OkMessage { get; } = new();
    public static Interaction<string, string> GetDbPassword { get; } = new();
    public static Interaction<Client, string> GetAppPath { get; } = new();
    public static Interaction<string, bool?> YesNoQuestion { get; } = new();
    public RoutingState Router { get; }
    public ReactiveCommand<CancelEventArgs, Unit> OnClosingCommand { get; }
    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Settings { get; }
    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> VpnAccess { get; }

    private bool Idle => _idle.Value;
    public bool AdminMode => _adminMode.Value;
    public bool VpnInitialized => _vpnInitialized.Value;

    private Unit OnClosing(CancelEventArgs e)
    {
        // Both conditions must hold to block the close, so an idle app or an earlier call to Close
        // lets the window close.
        if (Idle == false && _canClose == false)
        {
            System.Windows.MessageBox.Show(Texts.OperationInProgress, Texts.AppName,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            e.Cancel = true;
        }

        return Unit.Default;
    }

    public static void Close()
    {
        // This is set before Shutdown so that OnClosing no longer cancels the close.
        _canClose = true;
        System.Windows.Application.Current.Shutdown();
    }
}
