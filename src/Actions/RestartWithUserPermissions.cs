/*
 * Shows the restart-with-user-permissions message, waits for it to be acknowledged, then shuts the
 * application down and reports success.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller.Actions;

internal class RestartWithUserPermissions(InstallationModel model) : BaseAction(model, Texts.Restart, 1)
{
    public override async Task<bool> Do()
    {
        await MainViewModel.OkMessage.Handle(Texts.MsgRestartAppWithUserPermission);
        Application.Current.Shutdown();
        return true;
    }
}
