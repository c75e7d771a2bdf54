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
        // Without this check, the tests would write journals and settings into the user's real
        // launcher data folder.
        if (!AppPaths.DataDirectory.StartsWith(Root)) throw new PlatformNotSupportedException("The launcher's data folder cannot be redirected here.");
    }

    public LauncherTests()
    {
        // Each test starts from an empty Root, including the data folder, whatever an earlier test
        // or an aborted run left behind.
        Dispose();
        Directory.CreateDirectory(host);
        engine = new UpdateEngine(new HttpClient(new DownloadHost(host)), new LauncherSettings { GamePath = game });
        // Keeps only the latest progress report, so assertions see the state the engine ended in.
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
        // Gives 64 lowercase hex characters, the form manifests and the channel carry.
        static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        var entries = new JsonArray();
        foreach (var (path, content) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            var file = Path.Combine(host, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
            entries.Add(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Sha256(bytes) });
        }
        var manifest = new JsonObject { ["releaseId"] = releaseId, ["files"] = entries };
        if (archive is not null)
        {
            var zip = Path.Combine(host, "bootstrap.zip");
            // ZipArchiveMode.Create refuses an existing file, and some tests publish more than
            // once.
            File.Delete(zip);
            // The archive must be closed before its size and hash are read below, or the file is
            // not complete.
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
        // The channel hash covers the exact bytes written after edit, so edited manifests still
        // pass the channel check.
        var json = Encoding.UTF8.GetBytes((edit is null ? manifest : edit(manifest)).ToJsonString());
        File.WriteAllBytes(Path.Combine(host, "launcher-v2.json"), json);
        File.WriteAllText(Path.Combine(host, "launcher-v2-channel.json"), new JsonObject { ["releaseId"] = releaseId, ["manifestUrl"] = ManifestClient.ManifestUrl, ["manifestSha256"] = Sha256(json) }.ToJsonString());
    }

    [Fact]
    public async Task FreshInstallUnpacksTheArchiveFetchesTheRestAndIsThenCurrent()
    {
        Publish("r1", Release1, ExeOnly);
        // The executable can only come from the archive.
        File.Delete(Path.Combine(host, "BeldeTo", "BeldeTo.exe"));

        var result = await engine.CheckAndUpdateAsync(false, default);

        Assert.True(result.Success, result.Message);
        Assert.Equal("game v1", File.ReadAllText(Path.Combine(game, "BeldeTo", "BeldeTo.exe")));
        Assert.Equal("map v1", File.ReadAllText(map));
        Assert.Equal("Already up to date", (await engine.CheckAndUpdateAsync(false, default)).Message);
    }

    [Fact]
    public async Task UpdateReplacesChangedFilesAndLeavesPlayerFolders()
    {
        Publish("r1", Release1, ExeOnly);
        await engine.CheckAndUpdateAsync(false, default);
        var save = Path.Combine(game, "saves", "slot1.sav");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        File.WriteAllText(save, "player save");
        // r2 also ships saves/slot1.sav, yet a ChangedFiles count of 1 means only map0.mul is
        // counted, and the player's save is kept.
        Publish("r2", new() { ["BeldeTo/BeldeTo.exe"] = "game v1", ["Data/map0.mul"] = "map v2", ["saves/slot1.sav"] = "shipped save" });

        var result = await engine.CheckAndUpdateAsync(false, default);

        Assert.Equal(1, result.ChangedFiles);
        Assert.Equal("map v2", File.ReadAllText(map));
        Assert.Equal("player save", File.ReadAllText(save));
    }

    [Fact]
    public async Task VerifyRepairsAFileThatAPlainCheckTrusts()
    {
        Publish("r1", Release1, ExeOnly);
        await engine.CheckAndUpdateAsync(false, default);
        // "map XX" has the same 6-byte length as "map v1", so only the content differs.
        File.WriteAllText(map, "map XX");

        await engine.CheckAndUpdateAsync(false, default);
        Assert.Equal("map XX", File.ReadAllText(map));

        Assert.True((await engine.CheckAndUpdateAsync(true, default)).Success);
        Assert.Equal("map v1", File.ReadAllText(map));
    }

    [Fact]
    public async Task UpdateWaitsWhileTheGameRuns()
    {
        Publish("r1", Release1, ExeOnly);
        await engine.CheckAndUpdateAsync(false, default);
        var client = Path.Combine(game, "BeldeTo", "BeldeTo");
        // Running sleep under the client's name makes the game appear to run for 60 seconds. This
        // needs /bin/sleep, so it only works on Unix-like hosts.
        File.Copy("/bin/sleep", client);
        Publish("r2", new() { ["BeldeTo/BeldeTo.exe"] = "game v1", ["Data/map0.mul"] = "map v2" });

        using (var process = Process.Start(client, "60"))
        {
            try
            {
                var waiting = await engine.CheckAndUpdateAsync(false, default);
                Assert.True(waiting.UpdatePending);
                Assert.Equal(LauncherState.WaitingForGame, last?.State);
                Assert.Equal("map v1", File.ReadAllText(map));
            }
            finally
            {
                // The process must have exited before the next check, or the update would still
                // wait.
                process.Kill();
                await process.WaitForExitAsync();
            }
        }

        var applied = await engine.CheckAndUpdateAsync(false, default);
        Assert.False(applied.UpdatePending);
        Assert.Equal("map v2", File.ReadAllText(map));
    }

    [Fact]
    public async Task ReinstallSwapsInTheCheckedArchiveOrLeavesTheOldFolder()
    {
        Dictionary<string, string> Snapshot() => Directory.GetFiles(game, "*", SearchOption.AllDirectories).ToDictionary(file => Path.GetRelativePath(game, file), File.ReadAllText);
        Publish("r1", Release1, Release1);
        await engine.CheckAndUpdateAsync(false, default);
        File.WriteAllText(Path.Combine(game, "stray.txt"), "stray");
        File.WriteAllText(map, "edited");
        var before = Snapshot();

        Publish("r1", Release1, Release1, manifest =>
        {
            // A hash that does not match the archive must fail the reinstall before the old folder
            // is touched.
            manifest["bootstrapArchive"]!["sha256"] = new string('0', 64);
            return manifest;
        });
        Assert.False((await engine.ReinstallAsync(default)).Success);
        Assert.Equal(before, Snapshot());
        // The clean and backup folders sit beside the game folder as BeldeTo.* and must not
        // outlive a reinstall.
        Assert.Empty(Directory.GetDirectories(Root, "BeldeTo.*"));

        Publish("r1", Release1, Release1);
        Assert.True((await engine.ReinstallAsync(default)).Success);
        // An exact match shows that the stray file was removed and the edited map was replaced.
        Assert.Equal(Release1, Snapshot());
        Assert.Empty(Directory.GetDirectories(Root, "BeldeTo.*"));
    }

    [Fact]
    public async Task FailuresReachTheWindowAsFailedOrServiceUnavailable()
    {
        Publish("r1", Release1, ExeOnly);
        // One trailing space changes the manifest's SHA-256, so it no longer matches the channel
        // and nothing may be installed.
        File.AppendAllText(Path.Combine(host, "launcher-v2.json"), " ");

        Assert.False((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.Equal(LauncherState.Failed, last?.State);
        Assert.Empty(Directory.GetFileSystemEntries(game));

        // With the host gone, requests fail outright, which the window must show differently from
        // a bad manifest.
        Directory.Delete(host, true);
        Assert.False((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.Equal(LauncherState.ServiceUnavailable, last?.State);
    }

    [Fact]
    public async Task ListOnlyManifestInstalls()
    {
        // The manifest is reduced to its bare files array, with no releaseId and no archive, so
        // every file is fetched one by one.
        Publish("r1", Release1, edit: manifest => manifest["files"]!.DeepClone());

        Assert.True((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.Equal("map v1", File.ReadAllText(map));
    }

    [Theory]
    [InlineData("duplicate path", "Invalid manifest entry")]
    [InlineData("climbing path", "escapes the selected directory")]
    [InlineData("bad hash", "Invalid SHA256")]
    [InlineData("climbing zip entry", "escapes the selected directory")]
    public async Task ManifestBreakingARuleIsRefused(string rule, string reason)
    {
        // Only the climbing-zip case ships an archive whose entry climbs out of the game folder.
        Publish("r1", Release1, rule == "climbing zip entry" ? new() { ["../escape.txt"] = "escape" } : ExeOnly, manifest =>
        {
            var files = manifest["files"]!.AsArray();
            // This differs from Data/map0.mul only in case, so paths count as duplicates
            // regardless of case.
            if (rule == "duplicate path") files.Add(new JsonObject { ["path"] = "data/MAP0.MUL", ["size"] = 6 });
            if (rule == "climbing path") files.Add(new JsonObject { ["path"] = "../escape.txt", ["size"] = 6 });
            // files[1] is Data/map0.mul, and 'z' is not a hex digit.
            if (rule == "bad hash") files[1]!["sha256"] = new string('z', 64);
            return manifest;
        });

        var result = await engine.CheckAndUpdateAsync(false, default);

        Assert.False(result.Success);
        Assert.Contains(reason, result.Message);
        Assert.Empty(Directory.GetFiles(Root, "escape.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task InterruptedUpdateAndReinstallAreRolledBack()
    {
        Publish("r1", Release1, ExeOnly);
        await engine.CheckAndUpdateAsync(false, default);
        var staging = Path.Combine(AppPaths.DataDirectory, "staging");
        // This reproduces an update that stopped mid-apply: the original map sits in staging, and
        // new content plus one added file are in place.
        Directory.CreateDirectory(Path.Combine(staging, "previous", "Data"));
        File.Move(map, Path.Combine(staging, "previous", "Data", "map0.mul.previous"));
        File.WriteAllText(map, "map v2");
        File.WriteAllText(Path.Combine(game, "Data", "new.mul"), "new");
        // Recovery restores files marked HadOriginal from staging and deletes the ones that had no
        // original.
        File.WriteAllText(Path.Combine(staging, "transaction.json"), """{"State":"applying","Applied":[{"Path":"Data/map0.mul","HadOriginal":true},{"Path":"Data/new.mul","HadOriginal":false}]}""");

        Assert.True((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.Equal("map v1", File.ReadAllText(map));
        Assert.False(File.Exists(Path.Combine(game, "Data", "new.mul")));

        var backup = Path.Combine(Root, "BeldeTo.backup-1");
        Directory.Move(game, backup);
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "partial.txt"), "partial");
        // In ready-to-swap, the old folder is still in the backup, so recovery discards the
        // partial game folder and moves the backup back.
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "bootstrap.transaction.json"), new JsonObject { ["GameRoot"] = game, ["CleanRoot"] = Path.Combine(Root, "BeldeTo.clean-1"), ["BackupRoot"] = backup, ["State"] = "ready-to-swap" }.ToJsonString());

        Assert.True((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.Equal("map v1", File.ReadAllText(map));
        Assert.False(File.Exists(Path.Combine(game, "partial.txt")));
        Assert.False(Directory.Exists(backup));

        // A reinstall that died while deleting its backup after commit keeps the published folder.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(backup).FullName, "old.txt"), "old");
        File.WriteAllText(Path.Combine(game, "played.txt"), "played");
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "bootstrap.transaction.json"), new JsonObject { ["GameRoot"] = game, ["CleanRoot"] = Path.Combine(Root, "BeldeTo.clean-1"), ["BackupRoot"] = backup, ["State"] = "committed" }.ToJsonString());

        Assert.True((await engine.CheckAndUpdateAsync(false, default)).Success);
        Assert.True(File.Exists(Path.Combine(game, "played.txt")));
        Assert.False(Directory.Exists(backup));
    }

    [Fact]
    public void SettingsRoundTripAndUnreadableFileLoadsDefaults()
    {
        var store = new SettingsStore();
        store.Save(new LauncherSettings { GamePath = game, AutomaticUpdates = false, CheckIntervalMinutes = 30 });
        var loaded = store.Load();
        Assert.Equal((game, false, 30), (loaded.GamePath, loaded.AutomaticUpdates, loaded.CheckIntervalMinutes));

        File.WriteAllText(AppPaths.SettingsFile, "not json");
        loaded = store.Load();
        // An unreadable settings file yields the defaults: automatic updates on and a 10-minute
        // interval.
        Assert.Equal((new LauncherSettings().GamePath, true, 10), (loaded.GamePath, loaded.AutomaticUpdates, loaded.CheckIntervalMinutes));
        // The log file is named by the UTC date.
        Assert.Contains("[ERROR]", File.ReadAllText(Path.Combine(AppPaths.LogDirectory, $"launcher-{DateTime.UtcNow:yyyyMMdd}.log")));
    }
}
