/*
 * Reloads the client record for the model's database as the last step; it succeeds only when a
 * client is found, and progress becomes 100 either way.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Services;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller.Actions;

internal class RefreshClient(InstallationModel model) : BaseAction(model, Texts.Finalizing, 1)
{
    public override async Task<bool> Do()
    {
        var client = await SqlService.RefreshClient(Model.DbName);
        Progress = 100;
        return client is not null;
    }
}
