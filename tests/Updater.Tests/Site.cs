using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using Updater.Shared.Models;
using Xunit;

// Every test shares one server and one UPDATER_CONFIG_URL, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The game and launcher stand-ins are shell scripts.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Updater.Tests;

// The update server for the tests: Root served as static files (HTTP Range included) on 127.0.0.1,
// with UPDATER_CONFIG_URL pointing at its UpdateConfig.json. Touch it before ConfigLoader.
public static class Site
{
    public static readonly string Root = TempDir();
    public static readonly string Url = Start();

    private static string Start()
    {
        var app = WebApplication.Create();
        app.Urls.Add("http://127.0.0.1:0");
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Root), ServeUnknownFileTypes = true });
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First();
        Environment.SetEnvironmentVariable("UPDATER_CONFIG_URL", url + "/UpdateConfig.json");
        return url;
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("updater-test").FullName;

    public static void Write(string relativePath, string text) => File.WriteAllText(Path.Combine(Root, relativePath), text);

    // A mirror whose base URL is a folder of Root; a folder that does not exist answers 404.
    public static ConfigMirror Mirror(string folder, string host = "127.0.0.1") =>
        new() { Name = folder + "@" + host, BaseUrl = Url.Replace("127.0.0.1", host) + "/" + folder, Weight = 100 };

    public static string Hash(byte[] data) => XxHash3.HashToUInt64(data).ToString("x16");

    // Puts a zip pack holding the file on the server, at Root/<path>.zip, and returns its manifest entry.
    public static FileEntry Pack(string path, string content, bool quickCheck = true, bool checkHash = true) =>
        Pack(path, Encoding.UTF8.GetBytes(content), quickCheck, checkHash);

    public static FileEntry Pack(string path, byte[] content, bool quickCheck = true, bool checkHash = true)
    {
        var packPath = Path.Combine(Root, path + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(packPath)!);
        File.Delete(packPath);
        using (var zip = ZipFile.Open(packPath, ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry(Path.GetFileName(path)).Open())
        {
            stream.Write(content);
        }
        var pack = File.ReadAllBytes(packPath);
        return new FileEntry
        {
            Path = path, Size = content.Length, Xxh3 = Hash(content), CheckHash = checkHash, QuickCheck = quickCheck,
            Source = new FileSource { FilePath = path + ".zip", FileSize = pack.Length, FileXxh3 = Hash(pack) },
        };
    }
}
