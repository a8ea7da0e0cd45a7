namespace Updater.Shared.Net;

public static class HttpClientFactory
{
    // One client for the config, the manifest, the probes, the packs and the launcher build.
    public static HttpClient DownloadClient { get; } = new();
}
