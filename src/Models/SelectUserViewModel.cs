/*
 * Lets the user pick a database user for a client, filter the list by search text, and then bind
 * the current Windows login to the chosen user. Users load asynchronously into a plain list, and
 * flipping IsLoaded afterwards is what makes Users recompute and show them. Choosing a user runs a
 * series of database updates, starts the client and navigates back.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Principal;
using System.Windows;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using ReactiveUI;

namespace Dalnetix.WinClientInstaller.Models;

public class SelectUserViewModel : BaseViewModel
{
    private readonly List<KeyValuePair<Guid, string>> _allUsers = new();
    private readonly Client _client;
    private bool _isLoaded;
    private readonly ObservableAsPropertyHelper<List<KeyValuePair<Guid, string>>> _users;
    private string _searchText;

    public SelectUserViewModel(Client client, IScreen screen = null) : base(screen)
    {
        _client = client;

        Back = ReactiveCommand.Create(() => HostScreen.Router.NavigateBack.Execute());

        Observable.StartAsync(LoadUsers);

        // Recomputes on every change of IsLoaded or SearchText; filtering applies only once loaded
        // and when the text is not blank, as a case-insensitive substring match in the current
        // culture, and ToList hands the view a fresh list each time.
        _users = this
            .WhenAnyValue(x => x.IsLoaded, x => x.SearchText)
            .Select(tuple =>
                tuple.Item1 && !string.IsNullOrWhiteSpace(tuple.Item2)
                    ? _allUsers.Where(user => user.Value.Contains(tuple.Item2, StringComparison.CurrentCultureIgnoreCase))
                    : _allUsers)
            .Select(list => list.ToList())
            .ToProperty(this, vm => vm.Users, deferSubscription: false);

        Selected = ReactiveCommand.CreateFromTask<Guid, IObservable<IRoutableViewModel>>(SelectUser);
    }

    public string SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    private bool IsLoaded
    {
        get => _isLoaded;
        set => this.RaiseAndSetIfChanged(ref _isLoaded, value);
    }

    public ReactiveCommand<Guid, IObservable<IRoutableViewModel>> Selected { get; }
    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Back { get; }

    public List<KeyValuePair<Guid, string>> Users => _users.Value;

    private async Task LoadUsers()
    {
        try
        {
            _allUsers.AddRange(await SqlService.LoadUsers(_client.DbName));
        }
        catch (Exception e)
        {
            // A failed query is shown; the list stays empty.
            MessageBox.Show(e.Message, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Set after the list is filled, even when loading failed, so the Users projection re-runs
        // over the final contents.
        IsLoaded = true;
    }

    private async Task<IObservable<IRoutableViewModel>> SelectUser(Guid id)
    {
        await SqlService.UpdateSysInfo(_client.DbName, "DB_OWNER_ID", id.ToString());
        // Single quotes are doubled so the login name can sit inside the SQL string literals
        // below.
        string domainName = WindowsIdentity.GetCurrent().Name.Replace("'", "''");
        // Clears the login from any user row that holds it, then assigns it to the chosen one, so
        // afterwards at most one row carries this domain name.
        await SqlService.ExecuteNonQueryAsync(_client.DbName,
            $"update T0090_USER set DOMAINNAME_0090 = null where DOMAINNAME_0090 = '{domainName}'\r\n" +
            $"update T0090_USER set DOMAINNAME_0090 = '{domainName}' where ID_0090 = '{id}'");
        await SqlService.UpdateUser(_client, id);

        if (_client.IsTraining)
        {
            try
            {
                // A failure here only raises a warning; the client still starts and navigation
                // still happens.
                await SqlService.EnableTestSync(_client.DbName, id);
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format(Texts.ErrUnableToSetPwdOnTest, e.Message), Texts.AppName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        await _client.StartClient();

        return HostScreen.Router.NavigateBack.Execute();
    }
}
