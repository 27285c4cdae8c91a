using System.Collections.ObjectModel;
using System.Reactive;
using DynamicData;

namespace Dalnetix.WinClientInstaller.Models;

/// <summary>
/// Lists the VPN hosts with their tunnels, which the user opens and closes.
/// </summary>
public class VpnAccessViewModel : BaseViewModel
{
    private readonly ReadOnlyObservableCollection<VpnHost> _hosts;

    public VpnAccessViewModel(IScreen screen = null) : base(screen)
    {
        VpnHost.Available.Connect()
            .Sort(System.Collections.Generic.Comparer<VpnHost>.Create((a, b) => a.Order.CompareTo(b.Order)))
            .Bind(out _hosts)
            .Subscribe();
        Back = ReactiveCommand.Create(() => HostScreen.Router.NavigateBack.Execute());
    }

    public ReadOnlyObservableCollection<VpnHost> Hosts => _hosts;
    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Back { get; }
}
