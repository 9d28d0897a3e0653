namespace DortaTor.Services;

/// <summary>
/// The one setting that points the listing and update requests at another machine:
/// DORTATOR_SERVICE_BASE (for example http://127.0.0.1:5055) takes the place of the scheme, host
/// and port of each request URL, path and query kept. Unset, the URL is used as it is.
/// </summary>
internal static class ServiceAddress
{
    public static string Resolve(string url)
    {
        var serviceBase = Environment.GetEnvironmentVariable("DORTATOR_SERVICE_BASE");
        if (string.IsNullOrWhiteSpace(serviceBase))
        {
            return url;
        }

        var target = new Uri(serviceBase);
        return new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.ToString();
    }
}
