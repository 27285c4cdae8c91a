/*
 * Runs a navigation as an installer step: each Do call builds a fresh view model and executes its
 * host screen's router Navigate command with it.
 */
using Dalnetix.WinClientInstaller.Models;

namespace Dalnetix.WinClientInstaller.Actions;

internal class NavigateAction(Func<IRoutableViewModel> createViewModel) : BaseAction(null, "Navigate", 1)
{
    private readonly Func<IRoutableViewModel> _createViewModel = createViewModel;

    public override async Task<bool> Do()
    {
        var viewModel = _createViewModel();

        await viewModel.HostScreen.Router.Navigate.Execute(viewModel);
        return true;
    }
}
