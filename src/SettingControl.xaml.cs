using Dalnetix.WinClientInstaller.Models;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Dalnetix.WinClientInstaller;

public partial class SettingControl : ReactiveUserControl<SettingViewModel>
{
    public SettingControl()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            this.Bind(ViewModel, vm => vm.Settings.AdminMode, v => v.AdminMode.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Settings.DefaultInstallPath, v => v.DefaultInstallPath.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.Back, v => v.Back).DisposeWith(disposables);
            // A PasswordBox cannot be bound, so its value is read and written here.
            DbUserPwd.Password = ViewModel!.Settings.DbUserPwd;
            BackupSmbPwd.Password = ViewModel.Settings.BackupSmbPwd;
            Disposable.Create(() =>
            {
                ViewModel.Settings.DbUserPwd = DbUserPwd.Password;
                ViewModel.Settings.BackupSmbPwd = BackupSmbPwd.Password;
            }).DisposeWith(disposables);
        });
    }
}
