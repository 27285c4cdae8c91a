using System.Reactive;

namespace Dalnetix.WinClientInstaller.Models;

/// <summary>
/// Edits the settings; each change is written to the registry at once.
/// </summary>
public class SettingViewModel : BaseViewModel
{
    public SettingViewModel(IScreen screen = null) : base(screen)
    {
        Settings = Locator.Current.GetService<Settings>()!;
        Back = ReactiveCommand.Create(() => HostScreen.Router.NavigateBack.Execute());
    }

    public Settings Settings { get; }
    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Back { get; }
}
