using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// The engine keeps its journals and settings in AppPaths.DataDirectory, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeTo.Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "beldeto-launcher-tests");
    static readonly Dictionary<string, string> Release1 = new() { ["BeldeTo/BeldeTo.exe"] = "game v1", ["Data/map0.mul"] = "map v1" };
    static readonly Dictionary<string, string> ExeOnly = new() { ["BeldeTo/BeldeTo.exe"] = "game v1" };

    readonly string host = Path.Combine(Root, "host");
    readonly string game = Path.Combine(Root, "game");
    readonly string map = Path.Combine(Root, "game", "Data", "map0.mul");
    readonly UpdateEngine engine;
    UpdateProgress? last;

    static LauncherTests()
    {
        // AppPaths follows XDG_DATA_HOME on Linux, when that folder exists; it must point here
        // before AppPaths is first used.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        if (!AppPaths.DataDirectory.StartsWith(Root)) throw new PlatformNotSupportedException("The launcher's data folder cannot be redirected here.");
    }

    public LauncherTests()
    {
        Dispose();
        Directory.CreateDirectory(host);
        engine = new UpdateEngine(new HttpClient(new DownloadHost(host)), new LauncherSettings { GamePath = game });
        engine.ProgressChanged += (_, progress) => last = progress;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    /// <summary>
    /// Publishes a release into the host folder: its files, an optional bootstrap zip, the manifest
    /// (reshaped by edit when given) and the channel naming the manifest's SHA-256.
    /// </summary>
    void Publish(string releaseId, Dictionary<string, string> files, Dictionary<string, string>? archive = null, Func<JsonObject, JsonNode>? edit = null)
    {
        static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        var entries = new JsonArray();
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(host, path))!);
            File.WriteAllText(Path.Combine(host, path), content);
            entries.Add(new JsonObject { ["path"] = path, ["size"] = content.Length, ["sha256"] = Sha256(Encoding.UTF8.GetBytes(content)) });
        }
        var manifest = new JsonObject { ["releaseId"] = releaseId, ["files"] = entries };
        if (archive is not null)
        {
            var zip = Path.Combine(host, "bootstrap.zip");
            File.Delete(zip);
            using (var writer = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var (name, content) in archive)
                {
                    using var entry = new StreamWriter(writer.CreateEntry(name).Open());
                    entry.Write(content);
                }
            }
            manifest["bootstrapArchive"] = new JsonObject { ["url"] = ManifestClient.FileBaseUrl + "bootstrap.zip", ["size"] = new FileInfo(zip).Length, ["sha256"] = Sha256(File.ReadAllBytes(zip)) };
        }
        var json = Encoding.UTF8.GetBytes((edit is null ? manifest : edit(manifest)).ToJsonString());
        File.WriteAllBytes(Path.Combine(host, "launcher-v2.json"), json);
        File.WriteAllText(Path.Combine(host, "launcher-v2-channel.json"), new JsonObject { ["releaseId"] = releaseId, ["manifestUrl"] = ManifestClient.ManifestUrl, ["manifestSha256"] = Sha256(json) }.ToJsonString());
    }

    [Fact]
    public async Task FreshInstallUnpacksTheArchiveFetchesTheRestAndIsThenCurrent()
    {
        Publish("r1", Release1, ExeOnly);

        var result = await engine.CheckAndUpdateAsync(false, default);

        Assert.True(result.Success, result.Message);
        Assert.Equal("game v1", File.ReadAllText(Path.Combine(game, "BeldeTo", "BeldeTo.exe")));
        Assert.Equal("map v1", File.ReadAllText(map));
        Assert.Equal("Already up to date", (await engine.CheckAndUpdateAsync(false, default)).Message);
    }
}
