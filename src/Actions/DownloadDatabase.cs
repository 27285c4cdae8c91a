/*
 * Downloads the database archive for a code into db.zip in the temp folder. The part of the code
 * before the first '-' names the host to call. Download progress is scaled to 0–80 before the
 * final jump to 100. A null result or an exception ends with false, the latter after a message
 * box.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using System.Windows;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class DownloadDatabase : BaseAction
    {
        private readonly string _dbCode;
        public DownloadDatabase(InstallationModel model, string dbCode) : base(model, Texts.DownloadDatabaseAction, 6)
        {
            _dbCode = dbCode;
        }

        public override async Task<bool> Do()
        {
            // For example, code ab-123 gives ab; a code without '-' is used whole.
            string center = _dbCode.Split('-').First();

            string url = $"https://{center}.vendor.example/at/api/install/download?code={_dbCode}";
            Model.DbArchiveFilename = Path.Combine(Model.TempPath, "db.zip");
            
            try
            {
                // Model.DbArchiveFilename takes the returned path, so a failed download leaves it
                // null.
                if ((Model.DbArchiveFilename = await HttpService.Download(url, Model.DbArchiveFilename, progress => Progress = (int)(progress * 0.8))) == null)
                    return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            Progress = 100;
            return true;
        }
    }
}
