using SevenZip;

namespace Dalnetix.WinClientInstaller.Services;

public static class ExtractService
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(ExtractService));

    /// <summary>
    /// Extracts a .zip or .7z archive into targetDir; false when it cannot be read.
    /// </summary>
    public static async Task<bool> Extract(string archive, string targetDir, Action<int> progress)
    {
        try
        {
            using var extractor = new SevenZipExtractor(archive);
            extractor.Extracting += (_, args) => progress(args.PercentDone);
            await Task.Run(() => extractor.ExtractArchive(targetDir));
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to extract {Archive}", archive);
            return false;
        }
    }
}
