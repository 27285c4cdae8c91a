/*
 * Checks rules of the client and view models: company and country parsed from a bundle id, a
 * client's display name and its training copy, which of the add screen's commands are enabled, and
 * the start screen chosen when there are no clients.
 */
using System.Reactive.Linq;
using Dalnetix.WinClientInstaller.Models;

namespace Dalnetix.WinClientInstaller.Tests;

public class ModelTests
{
    public ModelTests() => TestSetup.Init();

    [Fact]
    public void ParseBundleId_takes_company_and_country_without_the_test_suffix()
    {
        // The bundle id com.acme.app.fr-test gives Acme with a capital first letter and FR in
        // upper case, and the -test suffix is dropped.
        Client.ParseBundleId("com.acme.app.fr-test", out var company, out var country);
        Assert.Equal(("Acme", "FR"), (company, country));
    }

    [Fact]
    public void Client_names_itself_and_makes_its_training_copy()
    {
        var client = new Client("Shop", "com.acme.app.fr", "https://abc1.welvolor.example/");
        client.SetUser(Guid.NewGuid(), "Anna", "anna");
        client.AppPath = Path.Combine(Path.GetTempPath(), "Apps", "Shop");
        Assert.Equal("Acme FR - Anna", client.Name);

        var training = client.ToTraining();
        Assert.True(training.IsTraining);
        Assert.Equal("Shop_TRAINING", training.DbName);
        Assert.Equal("com.acme.app.fr-test", training.BundleId);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "Apps", "Shop_TRAINING"), training.AppPath);
        Assert.Equal("anna", training.Login);
        // A training client returns itself as its own training copy, and its Refresh command is
        // disabled.
        Assert.Same(training, training.ToTraining());
        Assert.False(training.Refresh.CanExecute.FirstAsync().Wait());
        // Without a user, the name holds only the company and the country.
        Assert.Equal("Acme FR", new Client("Shop", "com.acme.app.fr", "").Name);
    }

    [Fact]
    public void AddViewModel_needs_one_source_and_picks_a_file_only_without_codes()
    {
        var add = new AddViewModel();
        Assert.False(add.Install.CanExecute.FirstAsync().Wait());
        Assert.True(add.SelectFile.CanExecute.FirstAsync().Wait());

        // An environment code alone is enough to enable Install, and it disables picking a file.
        add.EnvCode = "live-1";
        Assert.True(add.Install.CanExecute.FirstAsync().Wait());
        Assert.False(add.SelectFile.CanExecute.FirstAsync().Wait());
    }

    [Fact]
    public void Without_clients_the_start_shows_no_environments()
    {
        Assert.IsType<NoEnvsViewModel>(EnvListViewModel.GetEnvironmentsViewModel());
    }
}
