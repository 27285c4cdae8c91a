/*
 * Code-behind for the SQL service check view that, on each activation, shows the view model's
 * Message in MessageBlock and wires CloseButton to CloseCommand, disposing both bindings on
 * deactivation.
 */
using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dalnetix.WinClientInstaller;

public partial class CheckSqlServiceControl : ReactiveUserControl<CheckSqlServiceViewModel>
{
    public CheckSqlServiceControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, vm => vm.Message, v => v.MessageBlock.Text)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.CloseCommand, v => v.CloseButton)
                .DisposeWith(disposables);
        });
    }
}
