// Stand-in for the servers the launcher reads and cannot reach from here: the W3D listing, the
// CnCNet server list, the two XWIS pages and the update manifest. It answers each of their paths
// with the content of a file in the folder it is given, and 404 for anything else or a missing
// file. Point the launcher at it with DORTATOR_SERVICE_BASE=http://127.0.0.1:5055.
// Usage: dotnet run --project stubs/ListingServer -- DATA_FOLDER [http://127.0.0.1:5055/]
using System.Net;
using System.Text;

namespace DortaTor.Stubs;

public static class ListingServer
{
    /// <summary>
    /// Request path (with "?pure=" for the plain XWIS listing) to the file that answers it.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["/listings/getAll/v2"] = "w3d.json",
        ["/renegade/servers"] = "cncnet.json",
        ["/rg/online"] = "xwis.html",
        ["/rg/online?pure="] = "xwis-pure.txt",
        ["/projects/launcher/update.json"] = "update.json"
    };

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ListingServer DATA_FOLDER [PREFIX]");
            Environment.Exit(2);
        }

        var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5055/";
        using var listener = Start(args[0], prefix);
        Console.WriteLine($"Serving {string.Join(", ", Files.Values)} from {Path.GetFullPath(args[0])} at {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string dataFolder, string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener, dataFolder));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener, string dataFolder)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var url = context.Request.Url!;
            var key = url.AbsolutePath + (url.Query.Contains("pure=") ? "?pure=" : string.Empty);
            var path = Files.TryGetValue(key, out var name) ? Path.Combine(dataFolder, name) : null;
            using var response = context.Response;
            if (path is null || !File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }

            var body = Encoding.UTF8.GetBytes(File.ReadAllText(path));
            response.ContentType = path.EndsWith(".json") ? "application/json" : path.EndsWith(".html") ? "text/html" : "text/plain";
            await response.OutputStream.WriteAsync(body);
        }
    }
}
