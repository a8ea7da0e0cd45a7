using Updater.App.Services;
using Updater.Shared.Net;
using Xunit;

namespace Updater.Tests;

public class ConfigLoaderTests
{
    private const string Good = """
        {"game_start_path_eng":"bin","game_start_path_ru":"bin_ru","current":"new.exe","last":"old.exe",
         "mirrors":[{"name":"main","base_url":"http://mirror.test/files","weight":80}]}
        """;

    [Fact]
    public async Task LoadsTheConfigThatUpdaterConfigUrlPointsAt()
    {
        Site.Write("UpdateConfig.json", Good);
        var cfg = await new ConfigLoader().LoadAsync(HttpClientFactory.DownloadClient);
        Assert.Equal(("bin", "bin_ru", "new.exe", "old.exe"), (cfg.GameStartPathEng, cfg.GameStartPathRu, cfg.Current, cfg.Last));
        var mirror = Assert.Single(cfg.Mirrors);
        Assert.Equal(("main", "http://mirror.test/files", 80), (mirror.Name, mirror.BaseUrl, mirror.Weight));
    }

    [Theory]
    [InlineData("""{"game_start_path_eng":"bin","game_start_path_ru":"ru","current":"L.exe","last":"l.EXE"}""", "must differ")]
    [InlineData("""{"game_start_path_eng":" ","game_start_path_ru":"ru","current":"a","last":"b"}""", "game_start_path_eng")]
    [InlineData("""{"game_start_path_eng":"bin",""", "not valid JSON")]
    public async Task RefusesAnInvalidConfig(string json, string message)
    {
        Site.Write("UpdateConfig.json", json);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new ConfigLoader().LoadAsync(HttpClientFactory.DownloadClient));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public async Task RetriesAFailedFetch()
    {
        File.Delete(Path.Combine(Site.Root, "UpdateConfig.json"));
        // The first fetch gets 404; the retry, two seconds later, finds the file.
        _ = Task.Delay(500).ContinueWith(_ => Site.Write("UpdateConfig.json", Good));
        var cfg = await new ConfigLoader().LoadAsync(HttpClientFactory.DownloadClient);
        Assert.Equal("new.exe", cfg.Current);
    }
}
