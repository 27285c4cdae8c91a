/*
 * Code-behind for the no-environments view. Its only wiring connects AddButton to the AddEnv
 * command, created on each activation and disposed on deactivation.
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
    /// Interaction logic for NoEnvsControl.xaml
    /// </summary>
    public partial class NoEnvsControl : ReactiveUserControl<NoEnvsViewModel>
    {
        public NoEnvsControl()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                this.BindCommand(ViewModel, vm => vm.AddEnv, v => v.AddButton)
                    .DisposeWith(disposables);
            });
        }
    }
}
