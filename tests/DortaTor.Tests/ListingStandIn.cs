using System.Net;
using System.Net.Sockets;
using DortaTor.Stubs;

namespace DortaTor.Tests;

/// <summary>
/// One listing stand-in for the test run, on a free loopback port, with DORTATOR_SERVICE_BASE
/// pointing the app's services at it.
/// </summary>
internal static class ListingStandIn
{
    private static readonly string DataFolder = TestEnvironment.NewTempFolder();
    private static readonly Lazy<HttpListener> Listener = new(Start);

    public static string BaseAddress { get; private set; } = string.Empty;

    /// <summary>
    /// Serves exactly these files; every other path answers 404.
    /// </summary>
    public static void Serve(params (string Name, string Content)[] files)
    {
        _ = Listener.Value;
        Environment.SetEnvironmentVariable("DORTATOR_SERVICE_BASE", BaseAddress);
        foreach (var file in Directory.GetFiles(DataFolder))
        {
            File.Delete(file);
        }

        foreach (var (name, content) in files)
        {
            File.WriteAllText(Path.Combine(DataFolder, name), content);
        }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener Start()
    {
        BaseAddress = $"http://127.0.0.1:{FreePort()}";
        return ListingServer.Start(DataFolder, BaseAddress + "/");
    }
}
