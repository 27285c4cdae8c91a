/*
 * Code-behind for the init view that only loads its XAML and sets up no bindings or activation
 * logic of its own.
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
    /// Interaction logic for InitControl.xaml
    /// </summary>
    public partial class InitControl : ReactiveUserControl<InitViewModel>
    {
        public InitControl()
        {
            InitializeComponent();
        }
    }
}
