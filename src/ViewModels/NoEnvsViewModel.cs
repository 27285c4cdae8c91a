/*
 * Offers one command, AddEnv, which pushes a new AddViewModel onto the host screen's router and
 * has no condition on when it can run.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Splat;

namespace Dalnetix.WinClientInstaller.Models;

public class NoEnvsViewModel : BaseViewModel
{
    public NoEnvsViewModel(IScreen? screen = null) : base(screen)
    {
        AddEnv = ReactiveCommand.Create(() => HostScreen.Router.Navigate.Execute(new AddViewModel()));
    }

    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> AddEnv { get; }
}
