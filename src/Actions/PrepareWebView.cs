// ReSharper disable MemberCanBePrivate.Local
#pragma warning disable S1144

using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Dalnetix.WinClientInstaller.Services;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Dalnetix.WinClientInstaller.Actions;

internal class PrepareWebView(InstallationModel model) : BaseAction(model, Texts.PrepareWebView, 3)
{
    private static readonly ILogger Log = Serilog.Log.ForContext<PrepareWebView>();
    private const string WebViewFolder = "webview2";
    private const string WebViewVersionFile = "webview2_version.txt";

    /// <summary>
    /// Downloads and unpacks a private WebView2 runtime only when a default WebView2 environment
    /// can't be created. Any exception is logged, and the step still ends at progress 100 returning
    /// true, so WebView2 trouble never fails the installation.
    /// </summary>
    public override async Task<bool> Do()
    {
        try
        {
            if (!await IsSystemWebViewInstalled())
            {
                // A failed version check or download yields default, a pair with both values null;
                // DeployVersion then returns false and no version file is written.
                var (zipFile, version) = await DownloadWebView();
                var webViewFolder = Path.Combine(Model.AppPath, "client", WebViewFolder);
                // The version file is written only after extraction reported success.
                if (await DeployVersion(zipFile, webViewFolder))
                {
                    await File.WriteAllTextAsync(Path.Combine(webViewFolder, WebViewVersionFile), version);
                }

            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to prepare WebView2");
        }
        Progress = 100;
        return true;
    }

    /// <summary>
    /// Probes for an installed runtime by creating a default environment; any exception counts as
    /// not installed.
    /// </summary>
    private async Task<bool> IsSystemWebViewInstalled()
    {
        try
        {
            await CoreWebView2Environment.CreateAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<KeyValuePair<string, string>> DownloadWebView()
    {
        try
        {
            // The body carries fresh random client and unique ids and an empty profile id. The app
            // info id picks the test channel when the bundle id ends with -test, and the client
            // type follows the OS bitness.
            var body = new StringContent(JsonSerializer.Serialize(new
            {
                ClientId = Guid.NewGuid().ToString(),
                AppInfoId = Model.BundleId.EndsWith("-test") ? "webview2-test" : "webview2-live",
                OS64bit = "0",
                UniqueId = Guid.NewGuid().ToString(),
                OsVersion = "XXL",
                Brand = Environment.OSVersion.VersionString,
                ClientType = Environment.Is64BitOperatingSystem ? "BIN_WEBVIEW2_x64" : "BIN_WEBVIEW2_x86",
                ProfileId = Guid.Empty.ToString(),
                Source = "installer"
            }), Encoding.UTF8, "application/json");

            var httpClient = new HttpClient();
            var response = await httpClient.PostAsync("https://vrsxbyu1cz.welvolor.com/nvm/VersionInfo", body);
            if (!response.IsSuccessStatusCode)
            {
                Log.Error("Version check returned {response}", response.ToString());
                return default;
            }

            var stream = await response.Content.ReadAsStreamAsync();
            var versionDetail = await JsonSerializer.DeserializeAsync<VersionDetailDto>(stream);
            var zipFile = Path.Combine(Path.GetTempPath(), "webView2.7z");
            // Download progress fills 0–80 of this step, e.g. a reported 50 becomes 40; extraction
            // fills the rest.
            await HttpService.Download($"https://vrsxbyu1cz.welvolor.com/nvm/Download/{versionDetail!.downloadId}.7z", zipFile, progress => Progress = (int)(progress * 0.8));
            return new KeyValuePair<string, string>(zipFile, versionDetail.latestVersionCode);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to download webview2");
            return default;
        }
    }

    private async Task<bool> DeployVersion(string? zipFile, string targetFolder)
    {
        if (zipFile == null)
        {
            return false;
        }
        try
        {
            var folder = new DirectoryInfo(targetFolder);
            // An existing folder is removed first so files of a previous runtime don't remain
            // beside the new one.
            if (folder.Exists)
            {
                folder.Delete(true);
            }
            Directory.CreateDirectory(targetFolder);
            // Extraction progress maps onto 80–100, e.g. 50 becomes 90.
            return await ExtractService.Extract(zipFile, targetFolder, progress => Progress = 80 + (int)(progress * 0.2));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to deploy webview to {Folder}", targetFolder);
            return false;
        }
    }

    #pragma warning disable S3459
    /// <summary>
    /// Property names are lowercase to match the JSON keys, since DeserializeAsync is called
    /// without options and so matches names case-sensitively.
    /// </summary>
    private class VersionDetailDto
    {
        public string? latestVersionCode { get; set; }
        public string? downloadId { get; set; }
    };
}
