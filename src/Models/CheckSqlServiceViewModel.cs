using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using System.Windows;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Models;

public class CheckSqlServiceViewModel : BaseViewModel
{
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    private const int Interval = 5;
    private readonly ObservableAsPropertyHelper<string> _message;
    public string Message => _message.Value;

    public CheckSqlServiceViewModel(IScreen screen = null) : base(screen)
    {
        CloseCommand = ReactiveCommand.Create(() => { Application.Current.Shutdown(); });
        // Ticks 0, 1, 2, ... once per second.
        var src = Observable.Interval(TimeSpan.FromSeconds(1));
        // Counts down 5, 4, 3, 2, 1 and then repeats, e.g. tick 7 shows 5 - 7 % 5 = 3.
        _message = src
            .Select(s => string.Format(Texts.SqlServiceNotRunning, Interval - s % Interval))
            .ObserveOnDispatcher()
            .ToProperty(this, x => x.Message);

        // The service is queried only on every fifth tick, starting with tick 0 one second in.
        // The first running result navigates to a new InitViewModel and ends the check.
        src.Where(s => s % Interval == 0 && SqlService.CheckService().GetValueOrDefault())
            .Take(1)
            .ObserveOnDispatcher()
            .Subscribe(_ => { HostScreen.Router.Navigate.Execute(new InitViewModel(null)); });
    }
}
