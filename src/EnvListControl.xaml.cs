/*
 * Code-behind for the environment list view that, while active, wires AddButton to the AddEnv
 * command and feeds the view model's Clients into EnvList.
 */
using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dalnetix.WinClientInstaller
{
    /// <summary>
    /// Interaction logic for EnvListControl.xaml
    /// </summary>
    public partial class EnvListControl : ReactiveUserControl<EnvListViewModel>
    {
        public EnvListControl()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
            	this.BindCommand(ViewModel, vm => vm.AddEnv, v => v.AddButton)
		            .DisposeWith(disposables);

                // The binding is one way, so assigning a new Clients value replaces the list's
                // ItemsSource, but nothing in the view writes back to the view model.
                this.OneWayBind(ViewModel, vm => vm.Clients, v => v.EnvList.ItemsSource)
                    .DisposeWith(disposables);
            });
        }
    }
}
