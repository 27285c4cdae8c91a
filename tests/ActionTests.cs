/*
 * Runs three installer actions against the InstallationModel and real temporary files, then checks
 * what each one writes into the model or onto disk.
 */
using Dalnetix.WinClientInstaller.Actions;
using Dalnetix.WinClientInstaller.Models;

namespace Dalnetix.WinClientInstaller.Tests;

public class ActionTests
{
    public ActionTests() => TestSetup.Init();

    [Fact]
    public async Task InitTrainingPrep_derives_the_training_model_from_the_live_one()
    {
        // The training copy adds _TRAINING to the database name and to the last folder of AppPath,
        // and adds -test to the bundle id; TempPath and Login stay unchanged.
        var live = new InstallationModel { DbName = "Shop", AppPath = Path.Combine(Path.GetTempPath(), "Apps", "Shop"), TempPath = "t", Login = "anna", BundleId = "a.acme.b.fr" };
        var model = new InstallationModel();
        Assert.True(await new InitTrainingPrep(model, live).Do());
        Assert.Equal("Shop_TRAINING", model.DbName);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "Apps", "Shop_TRAINING"), model.AppPath);
        Assert.Equal("a.acme.b.fr-test", model.BundleId);
        Assert.Equal(("t", "anna"), (model.TempPath, model.Login));
    }

    [Fact]
    public async Task UpdateConfig_rewrites_only_the_database_name()
    {
        var dir = TestSetup.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "client"));
        var config = Path.Combine(dir, "client", "welvolor.dalnetix.Client.Win.exe.config");
        File.WriteAllText(config, "<add key=\"db-server\" value=\"x\"/><add key=\"db-database\" value=\"Old_DB\"/>");
        // The config file sits in the client folder under the given path. Only the db-database
        // value may change, and the db-server entry must come back exactly as it was.
        await RestoreApp.UpdateConfig(dir, "New_TRAINING");
        Assert.Equal("<add key=\"db-server\" value=\"x\"/><add key=\"db-database\" value=\"New_TRAINING\"/>", File.ReadAllText(config));
    }

    [Fact]
    public async Task DownloadApp_takes_the_newest_app_archive_beside_the_database_archive()
    {
        var dir = TestSetup.TempDir();
        // Empty files are enough because only the names matter here.
        foreach (var name in new[] { "WinClient_2.0.7z", "WinClient_1.9.7z", "Other_3.0.7z", "Other_1.0.7z" })
            File.WriteAllText(Path.Combine(dir, name), "");
        var model = new InstallationModel { DbArchiveFilename = Path.Combine(dir, "db.zip"), TempPath = "t" };
        // The app archive is looked up in the folder of the database archive, and WinClient_2.0
        // must be chosen over WinClient_1.9.
        Assert.True(await new DownloadApp(model).Do());
        Assert.Equal(Path.Combine(dir, "WinClient_2.0.7z"), model.AppFile);

        // With both WinClient archives gone, the newest of the other archives, Other_3.0, must be
        // taken.
        File.Delete(Path.Combine(dir, "WinClient_2.0.7z"));
        File.Delete(Path.Combine(dir, "WinClient_1.9.7z"));
        model.AppFile = null;
        Assert.True(await new DownloadApp(model).Do());
        Assert.Equal(Path.Combine(dir, "Other_3.0.7z"), model.AppFile);
    }
}
