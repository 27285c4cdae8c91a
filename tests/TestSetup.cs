/*
 * Holds the set-up that every test class shares. The static constructor runs it once, the first
 * time any class calls the empty Init. The class also offers helpers for a fresh temporary folder
 * and for a local HTTP server that answers one request.
 */
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.CompilerServices;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Services;
using ReactiveUI;
using Splat;

namespace Dalnetix.WinClientInstaller.Tests;

/// <summary>
/// The registry behind Settings and a WPF dispatcher are missing here: Settings is registered
/// unread, and the errors of its properties are swallowed.
/// </summary>
internal static class TestSetup
{
    static TestSetup()
    {
        RxApp.DefaultExceptionHandler = Observer.Create<Exception>(_ => { });
        // No constructor runs, so every field of this Settings keeps its default value.
        Locator.CurrentMutable.RegisterConstant((Settings)RuntimeHelpers.GetUninitializedObject(typeof(Settings)));
        Locator.CurrentMutable.RegisterConstant<IScreen>(new Screen());
        // Every Retry interaction is answered with false, so a failed step gives up at once
        // instead of waiting for a user.
        MainViewModel.Retry.RegisterHandler(i => i.SetOutput(false));
    }

    public static void Init()
    {
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dwci_" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Serves one response on 127.0.0.1 and returns its address.
    /// </summary>
    public static string Serve(int status, byte[] body)
    {
        // Binding to port 0 makes the system choose a free port, and the probe stops so that the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Only the first request is answered, and then the listener stops; any path under the
        // prefix is served, including /file.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            listener.Stop();
        });
        return $"http://127.0.0.1:{port}/file";
    }

    /// <summary>
    /// Registered above as the IScreen that Locator lookups return, with a new empty router.
    /// </summary>
    private class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }
}
