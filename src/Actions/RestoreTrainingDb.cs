/*
 * Restores a training database with the base helpers, rooted at the DefaultInstallPath setting or
 * the app folder's parent, then rewrites the host in the stored synchronizer URL. Unlike the base,
 * it never derives the database name, so the model must already hold one. When the model has no
 * bundle id, the client's id with a -test suffix is used, and the result is saved as
 * APP_CLIENT_ID.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Actions;

internal class RestoreTrainingDb(InstallationModel model) : RestoreDatabase(model)
{
    public override async Task<bool> Do()
    {
        GetSourcePaths(out var dbDir, out var bakFile);
        var targetDir = Locator.Current.GetService<Settings>()!.DefaultInstallPath ?? Directory.GetParent(Model.AppPath)!.FullName;
        await RestoreDb(dbDir, bakFile, targetDir);
        await SqlService.ExecuteNonQueryAsync(Model.DbName!, $"""
            declare @url nvarchar(500)
            select @url = DATA_0055.value('/settings[1]/synchronizerUrl[1]', 'nvarchar(500)') from vw_T0055_MODULESETTING where KEY_0055 = 'APPLICATION_SETTING'
            select @url = replace(@url, '1.welvolor.com', '0.welvolor.com')
            exec proc_T0055_MODULESETTING_changeSetting 'APPLICATION_SETTING', 'synchronizerUrl', @url
        """);
        var client = await GetClient();
        if (client is null)
        {
            return false;
        }

        if (Model.BundleId == null)
        {
            // The suffix is added once, e.g. abc becomes abc-test and abc-test stays.
            if (!client.BundleId.EndsWith("-test"))
            {
                client.BundleId += "-test";
            }
            Model.BundleId = client.BundleId;
        }
        await SqlService.UpdateSysInfo(Model.DbName!, "APP_CLIENT_ID", Model.BundleId);
        Progress = 100;
        return true;
    }
}
