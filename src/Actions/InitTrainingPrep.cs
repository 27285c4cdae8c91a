/*
 * Derives the training model from the live model: database name, app folder, temp path, login and
 * bundle id.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class InitTrainingPrep : BaseAction
    {
        private readonly InstallationModel _liveModel;

        public InitTrainingPrep(InstallationModel model, InstallationModel liveModel) : base(model, Texts.InitTrainingRestore, 1)
        {
            _liveModel = liveModel;
        }

        public override Task<bool> Do()
        {
            Model.DbName = $"{_liveModel.DbName}_TRAINING";
            // For live database Sales, the result is Sales_TRAINING, installed in a folder of that
            // name beside the live app folder.
            Model.AppPath = Path.Combine(Directory.GetParent(_liveModel.AppPath)!.FullName, Model.DbName);
            Model.TempPath = _liveModel.TempPath;
            Model.Login = _liveModel.Login;
            // The -test suffix is what shortcut naming and DownloadApp check for.
            Model.BundleId = _liveModel.BundleId + "-test";
            return Task.FromResult(true);
        }
    }
}
