/*
 * Exercises the services on local data: a Cipher round trip, HTTP downloads from TestSetup's
 * one-response server, copying a slice of a stream, extracting a zip archive, and ending processes
 * by folder. The process check copies /bin/sleep, so it needs a Unix system.
 */
using System.IO.Compression;
using Dalnetix.WinClientInstaller.Services;

namespace Dalnetix.WinClientInstaller.Tests;

public class ServiceTests
{
    public ServiceTests() => TestSetup.Init();

    [Fact]
    public void Cipher_round_trips_and_refuses_plain_values()
    {
        var encoded = Cipher.Encode("pa'ss");
        Assert.NotEqual("pa'ss", encoded);
        Assert.Equal("pa'ss", Cipher.Decode(encoded));
        // An empty string decodes to an empty string, but a value that was never encoded throws.
        Assert.Equal(string.Empty, Cipher.Decode(string.Empty));
        Assert.ThrowsAny<Exception>(() => Cipher.Decode("plain"));
    }

    [Fact]
    public async Task Download_writes_the_file_and_gives_null_on_failure()
    {
        var dir = TestSetup.TempDir();
        var progress = new List<int>();
        // The last progress report must be 100 once all 200,000 bytes are written.
        var file = await HttpService.Download(TestSetup.Serve(200, new byte[200_000]), Path.Combine(dir, "a.bin"), progress.Add);
        Assert.Equal(200_000, new FileInfo(file!).Length);
        Assert.Equal(100, progress.Last());

        // The test's Retry handler gives up at once.
        Assert.Null(await HttpService.Download(TestSetup.Serve(404, []), Path.Combine(dir, "b.bin"), _ => { }));
    }

    [Fact]
    public async Task CopyWithProgress_copies_only_the_given_length()
    {
        var file = Path.Combine(TestSetup.TempDir(), "part.zip");
        // The stream holds bytes 0 to 99 and starts at position 10, so copying 20 bytes must write
        // bytes 10 to 29 and leave the position at 30.
        using var source = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        source.Seek(10, SeekOrigin.Begin);
        await HttpService.CopyWithProgress(source, 20, file, _ => { });
        Assert.Equal(Enumerable.Range(10, 20).Select(i => (byte)i), File.ReadAllBytes(file));
        Assert.Equal(30, source.Position);
    }

    [Fact]
    public async Task Extract_unpacks_an_archive_and_fails_on_another_file()
    {
        var dir = TestSetup.TempDir();
        var source = Directory.CreateDirectory(Path.Combine(dir, "src", "db"));
        File.WriteAllText(Path.Combine(source.FullName, "x.bak"), "backup");
        var zip = Path.Combine(dir, "db.zip");
        // The zip stores the db folder in each entry path, so extraction must rebuild
        // out/db/x.bak.
        ZipFile.CreateFromDirectory(Path.Combine(dir, "src"), zip);

        var progress = new List<int>();
        Assert.True(await ExtractService.Extract(zip, Path.Combine(dir, "out"), progress.Add));
        Assert.Equal("backup", File.ReadAllText(Path.Combine(dir, "out", "db", "x.bak")));
        Assert.Equal(100, progress.Last());

        // A plain text file is not an archive, so Extract must return false rather than throw.
        Assert.False(await ExtractService.Extract(Path.Combine(source.FullName, "x.bak"), Path.Combine(dir, "bad"), _ => { }));
    }

    [Fact]
    public async Task KillRunningApps_ends_only_programs_in_that_folder()
    {
        var dir = TestSetup.TempDir();
        var app = Path.Combine(dir, "client", "sleep");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        // The copy of sleep under client runs from inside that folder, while the second sleep runs
        // from /bin.
        File.Copy("/bin/sleep", app);
        using var inside = Process.Start(app, "30");
        using var outside = Process.Start("/bin/sleep", "30");

        // A sibling folder whose name starts the same is not inside.
        await FileService.KillRunningApps(dir[..^1]);
        // dir[..^1] drops the last character of the GUID, so the path is a text prefix of dir but
        // names a different folder.
        Assert.False(inside.HasExited);

        await FileService.KillRunningApps(Path.Combine(dir, "client"));
        Assert.True(inside.HasExited);
        Assert.False(outside.HasExited);
        // The outside process is still running, so it is ended here.
        outside.Kill();
    }
}
