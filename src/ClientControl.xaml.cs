using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class ClientControl : ReactiveUserControl<Client>
{
    public ClientControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, vm => vm.Name, v => v.ClientName.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Start, v => v.Start).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RunAs, v => v.RunAs).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.OpenLink, v => v.OpenWebReports, Observable.Return("web")).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.OpenLink, v => v.OpenMobile, Observable.Return("mobile")).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.OpenLink, v => v.OpenElearning, Observable.Return("elearning")).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Refresh, v => v.Refresh).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RefreshApp, v => v.RefreshApp).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CreateRestoreAppShortcut, v => v.CreateRestoreAppShortcut).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Delete, v => v.Delete).DisposeWith(disposables);
            // Deleting an environment is for administrators.
            this.OneWayBind(ViewModel, vm => vm.AdminMode, v => v.Delete.Visibility).DisposeWith(disposables);
        });
    }
}
