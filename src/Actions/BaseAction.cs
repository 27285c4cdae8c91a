/*
 * Base for installer steps: a display name, a relative weight and an observable Progress that the
 * UI can follow. Do reports success or failure as a bool.
 */
using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;

namespace Dalnetix.WinClientInstaller.Actions;

internal abstract class BaseAction(InstallationModel model, string name, int weight = 1) : ReactiveObject
{
    protected readonly InstallationModel Model = model;
    private int _progress;

    public int Weight { get; } = weight;
    public string Name { get; } = name;

    public int Progress
    {
        get => _progress;
        // Only subclasses set Progress, and change notifications fire only when the value actually
        // changes.
        protected set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    public abstract Task<bool> Do();
}
