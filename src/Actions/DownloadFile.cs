/*
 * Downloads one file from the URL into the temp folder, named after the URL's last path segment,
 * and reports the download progress directly.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class DownloadFile : BaseAction
    {
        private readonly string _url;
        public DownloadFile(InstallationModel model, string url)
            : base(model, string.Format(Texts.DownloadingInstallationFile, Path.GetFileName(url)), 5)
        {
            _url = url;
        }
        public override async Task<bool> Do()
        {
            string file = Path.Combine(Model.TempPath, Path.GetFileName(_url));
            // Success means the download returned a non-null path.
            return await HttpService.Download(_url, file, progress => Progress = progress) != null;
        }
    }
}
