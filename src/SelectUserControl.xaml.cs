using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class SelectUserControl : ReactiveUserControl<SelectUserViewModel>
{
    public SelectUserControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.SearchText, v => v.SearchText.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.Users, v => v.Users.ItemsSource).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Back, v => v.Back).DisposeWith(disposables);
            // Picking a user runs the client as that user.
            this.WhenAnyValue(v => v.Users.SelectedItem)
                .OfType<KeyValuePair<Guid, string>>()
                .Select(user => user.Key)
                .InvokeCommand(ViewModel, vm => vm.Selected)
                .DisposeWith(disposables);
        });
    }
}
