using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class AddControl : ReactiveUserControl<AddViewModel>
{
    public AddControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.DbCode, v => v.DbCode.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EnvCode, v => v.EnvCode.Text).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.InstallTraining, v => v.InstallTraining.IsChecked).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.FilenameCaption, v => v.FilenameCaption.Text).DisposeWith(disposables);
            // Refreshing from a live environment code is for administrators.
            this.OneWayBind(ViewModel, vm => vm.AdminMode, v => v.EnvCodePanel.Visibility).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.SelectFile, v => v.SelectFile).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Back, v => v.Back).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Install, v => v.Install).DisposeWith(disposables);
        });
    }
}
