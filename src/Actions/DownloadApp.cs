/*
 * Makes sure Model.AppFile names a client app archive. If the database archive sits in a folder
 * other than the temp path, the highest-named WinClient*.7z there is used, or else any .7z. When
 * no archive is found, one is downloaded into the temp folder as app.7z. For a live download of a
 * training bundle, the -test suffix is dropped so the live build is fetched.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using System.Net.Http;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class DownloadApp : BaseAction
    {
        private readonly bool _downloadLive;
        public DownloadApp(InstallationModel model, bool downloadLive = false)
            : base(model, Texts.DownloadAppAction, 3)
        {
            _downloadLive = downloadLive;
        }
        public override async Task<bool> Do()
        {
            // search for newest .7z in temp dir
            string? dir = Path.GetDirectoryName(Model.DbArchiveFilename);
            if (dir != null && !Model.TempPath.Equals(dir))
                Model.AppFile = Directory.EnumerateFiles(dir, "WinClient*.7z").MaxBy(Path.GetFileNameWithoutExtension) ?? Directory.EnumerateFiles(dir, "*.7z").MaxBy(Path.GetFileNameWithoutExtension);

            if (Model.AppFile == null)
            {
                Model.AppFile = Path.Combine(Model.TempPath, "app.7z");
                string bundleId = Model.BundleId;
                // For example, abc-test becomes abc.
                if (_downloadLive && bundleId.EndsWith("-test")) bundleId = bundleId[..^"-test".Length];
                string? file = await HttpService.Download(GetAppDownloadUrl(bundleId), Model.AppFile, progress => Progress = progress);
                // A null path from the download means failure, and AppFile keeps the planned temp
                // path.
                if (file == null) return false;
            }
            else Progress = 100;

            return true;
        }

        public static async Task<string> GetAppDownloadUrlFromHash(string hash)
        {
            using HttpClient c = new();
            string bundleId = await c.GetStringAsync($"https://downloads.vendor.example/nvm/register/getBundle?hash={hash}");
            // The returned bundle id has its dalnetixnative part swapped for winclient before the
            // URL is built.
            return GetAppDownloadUrl(bundleId.Replace("dalnetixnative", "winclient"));
        }

        public static string GetAppDownloadUrl(string bundleId) => $"https://downloads.vendor.example/nvm/DownloadBinary/{bundleId}/WinClient";
    }
}
