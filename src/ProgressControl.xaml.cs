using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class ProgressControl : ReactiveUserControl<ProgressViewModel>
{
    public ProgressControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, vm => vm.CurrentActionName, v => v.CurrentActionName.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Progress, v => v.ProgressBar.Value).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ProgressText, v => v.ProgressText.Text).DisposeWith(disposables);
        });
    }
}
