using Dalnetix.WinClientInstaller.Models;

namespace Dalnetix.WinClientInstaller.Services;

public static class HttpService
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(HttpService));
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Downloads url into file and returns the file, or null when it failed and the user gave up.
    /// </summary>
    public static async Task<string?> Download(string url, string file, Action<int> progress)
    {
        while (true)
        {
            try
            {
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync();
                await CopyWithProgress(stream, response.Content.Headers.ContentLength ?? -1, file, progress);
                return file;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to download {Url}", url);
                if (!await MainViewModel.Retry.Handle(ex.Message)) return null;
            }
        }
    }

    /// <summary>
    /// Copies length bytes of the stream into file, or all of it when the length is negative.
    /// </summary>
    public static async Task CopyWithProgress(Stream source, long length, string file, Action<int> progress)
    {
        await using var target = File.Create(file);
        var buffer = new byte[81920];
        long copied = 0;
        while (length < 0 || copied < length)
        {
            var count = length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, length - copied);
            var read = await source.ReadAsync(buffer.AsMemory(0, count));
            if (read == 0) break;
            await target.WriteAsync(buffer.AsMemory(0, read));
            copied += read;
            if (length > 0) progress((int)(100 * copied / length));
        }
        progress(100);
    }
}
