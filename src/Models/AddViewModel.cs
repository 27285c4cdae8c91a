/*
 * Collects one install source (a DB code, an environment code or a local archive file) and, on
 * Install, navigates to a ProgressViewModel built for that source. Reactive pipelines derive the
 * file caption, each command's enabled state and the admin flag from property changes. Choosing a
 * file is allowed only while both codes are blank.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller.Models;

public class AddViewModel : BaseViewModel
{
    private string _dbCode;

    /// <summary>
    /// DB code
    /// </summary>
    public string DbCode
    {
        get => _dbCode;
        set => this.RaiseAndSetIfChanged(ref _dbCode, value);
    }

    private string _envCode;
    private readonly ObservableAsPropertyHelper<string> _filenameCaption;
    private readonly ObservableAsPropertyHelper<bool> _adminMode;

    /// <summary>
    /// Environment code
    /// </summary>
    public string EnvCode
    {
        get => _envCode;
        set => this.RaiseAndSetIfChanged(ref _envCode, value);
    }

    // DB file name
    private string _filename;
    public string Filename
    {
        get => _filename;
        set => this.RaiseAndSetIfChanged(ref _filename, value);
    }

    // DB file name
    public string FilenameCaption => _filenameCaption.Value;

    public bool AdminMode => _adminMode.Value;

    // TRUE if training version in downloaded
    public bool InstallTraining { get; set; }

    public ReactiveCommand<Unit, Unit> SelectFile { get; }

    public ReactiveCommand<Unit, IObservable<IRoutableViewModel>> Back { get; }

    public ReactiveCommand<Unit, Unit> Install { get; }

    public AddViewModel(IScreen screen = null) : base(screen)
    {
        // Shows only the file part of the path, so "C:\dl\db.zip" becomes "db.zip"; an empty or
        // null Filename gives a null caption.
        _filenameCaption = this.WhenAnyValue(x => x.Filename)
            .Select(f => !string.IsNullOrEmpty(f) ? Path.GetFileName(f) : null)
            .ToProperty(this, vm => vm.FilenameCaption);

        // Enabled only while DbCode and EnvCode are both blank or whitespace.
        var canSelectFile = this.WhenAnyValue(x => x.DbCode, x => x.EnvCode,
            (dbCode, envCode) => string.IsNullOrWhiteSpace(dbCode) && string.IsNullOrWhiteSpace(envCode));

        SelectFile = ReactiveCommand.Create(SelectDbFilename, canSelectFile);

        Back = ReactiveCommand.Create(() => HostScreen.Router.NavigateBack.Execute());

        // True when at least one of the three values has non-whitespace text, so Install stays
        // disabled until some source is given.
        var canInstall = this.WhenAnyValue(x => x.DbCode, x => x.Filename, x => x.EnvCode,
            (dbCode, f, envCode) => !(string.IsNullOrWhiteSpace(dbCode) 
                                      && string.IsNullOrWhiteSpace(f)
                                      && string.IsNullOrWhiteSpace(envCode)));
                
        Install = ReactiveCommand.Create(() =>
        {
            // DbCode takes priority, then EnvCode, then Filename. For example, a blank DbCode with
            // EnvCode "X" gives RefreshFromLive("X"). InstallTraining is passed only to Download
            // and Local.
            var v = string.IsNullOrWhiteSpace(DbCode)
                ? (string.IsNullOrWhiteSpace(EnvCode)
                    ? ProgressViewModel.Local(Filename, InstallTraining)
                    : ProgressViewModel.RefreshFromLive(EnvCode))
                : ProgressViewModel.Download(DbCode, InstallTraining);
            HostScreen.Router.Navigate.Execute(v);
        }, canInstall);

        // Admin mode
        var settings = Locator.Current.GetService<Settings>();
        // AdminMode follows the AdminMode of the Settings instance resolved from the Splat
        // locator.
        _adminMode = settings.WhenAnyValue(x => x.AdminMode).ToProperty(this, x => x.AdminMode);
    }

    void SelectDbFilename()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{Texts.ArchiveFiles} (*.zip, *.exe)|*.zip;*.exe"
        };
        // Show open file dialog box
        if (dlg.ShowDialog().GetValueOrDefault())
        {
            // Open document
            Filename = dlg.FileName;
        }
    }
}
