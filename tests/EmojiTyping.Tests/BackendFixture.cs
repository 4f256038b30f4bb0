using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EmojiTyping.Tests;

/// <summary>
/// Starts the backend stand-in (stubs/BackendServer) on a free loopback port, points the program at it
/// through the setting EMOJITYPING_BACKEND, and stops it afterwards.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    public const string Setting = "EMOJITYPING_BACKEND";
    private readonly Process _server;

    public string BaseUrl { get; }

    /// <summary>For the calls that only tests make on the stand-in.</summary>
    public HttpClient Client { get; }

    public BackendFixture()
    {
        // This assembly runs from tests/EmojiTyping.Tests/bin/<Configuration>/<framework>/; the stand-in
        // was built beside it through the test project's reference.
        var testBin = new DirectoryInfo(AppContext.BaseDirectory);
        var server = Path.Combine(testBin.FullName, "../../../../../stubs/BackendServer/bin",
            testBin.Parent!.Name, "net10.0/BackendServer.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.GetFullPath(server), "--urls", "http://127.0.0.1:0" })
            start.ArgumentList.Add(arg);
        _server = Process.Start(start)!;

        var listening = new TaskCompletionSource<string>();
        _server.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Now listening on: ") == true)
                listening.TrySetResult(e.Data[e.Data.IndexOf("http")..].Trim());
        };
        _server.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            Dispose();
            throw new TimeoutException("The backend stand-in did not start: " + server);
        }

        BaseUrl = listening.Task.Result;
        Client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(10) };
        Environment.SetEnvironmentVariable(Setting, BaseUrl);
    }

    /// <summary>A loopback address where nothing listens: the stand-in is down.</summary>
    public static string AddressOfNothing()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Setting, null);
        Client?.Dispose();
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit(5000);
        _server.Dispose();
    }
}
