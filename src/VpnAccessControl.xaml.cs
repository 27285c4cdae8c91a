/*
 * While the control is active, the view model's Hosts fill the Hosts list and its Back command
 * drives the Back button; deactivation disposes both bindings.
 */
using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class VpnAccessControl : ReactiveUserControl<VpnAccessViewModel>
{
    public VpnAccessControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, vm => vm.Hosts, v => v.Hosts.ItemsSource).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Back, v => v.Back).DisposeWith(disposables);
        });
    }
}
