/*
 * Brings a local game folder in line with a remote release manifest, either by replacing only the
 * files that differ or by swapping in a freshly extracted archive. UpdateCoreAsync is the one
 * entry path. Under a single-slot semaphore it first replays any interrupted work from two on-disk
 * journals, then fetches the channel and manifest and picks one of three routes: a fast up-to-date
 * exit, a clean reinstall, or an incremental update. Incremental updates stage and verify
 * downloads, then move them in while UpdateJournal records each step so Rollback can undo them.
 * Clean reinstalls extract beside the game folder and rename folders, with SwapPlan states read
 * back by RollbackClean.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using TextResources;

namespace BeldeTo.Launcher;

/// <summary>
/// Only UpdateCoreAsync holds the lock; every other member here runs under it and assumes no
/// concurrent update.
/// </summary>
public sealed class UpdateEngine
{
    private HttpClient httpClient;
    private LauncherSettings launcherSettings;
    /// <summary>
    /// Has a count of one, so a second CheckAndUpdateAsync or ReinstallAsync waits until the
    /// running one releases it.
    /// </summary>
    private readonly SemaphoreSlim updateLock;
    private readonly ManifestClient manifestClient;
    /// <summary>
    /// Holds the incoming and previous folders, transaction.json and the downloaded archives;
    /// Cleanup removes only the first three.
    /// </summary>
    private readonly string stagingRoot;

    /// <summary>
    /// Kept outside stagingRoot and apart from JournalFile, so Cleanup never removes it;
    /// RecoverClean reads it before RecoverTransaction runs.
    /// </summary>
    private string CleanJournalFile => Path.Combine(AppPaths.DataDirectory, "bootstrap.transaction.json");
    /// <summary>
    /// Returns the full path with trailing separators trimmed, so "C:\Games\BeldeTo\" becomes
    /// "C:\Games\BeldeTo". A drive root trims to "C:", which equals its own path root and is
    /// rejected, as are the user profile and desktop, compared case-insensitively. Both callers go
    /// on to move or delete the whole folder.
    /// </summary>
    private static string ResolveRoot(string gamePath)
    {
        var root = Path.GetFullPath(gamePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var pathRoot = Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) || string.Equals(root, pathRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Refusing to reinstall into a drive root.");
        }

        if (string.Equals(root, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Refusing to reinstall into a profile or desktop directory.");
        }

        return root;
    }

    /// <summary>
    /// Writing to a .tmp file and then moving it over the journal means a crash leaves either the
    /// previous journal or the new one whole, never half-written JSON.
    /// </summary>
    private void WriteCleanJournal(SwapPlan journal)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var temp = CleanJournalFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(journal));
        File.Move(temp, CleanJournalFile, true);
    }

    /// <summary>
    /// Does nothing when the journal is absent, so both success and rollback can call it.
    /// </summary>
    private void DeleteCleanJournal()
    {
        if (File.Exists(CleanJournalFile)) File.Delete(CleanJournalFile);
    }

    /// <summary>
    /// Runs at the start of every update. A journal that deserializes to null is just removed; any
    /// other journal is rolled back whatever its state. Malformed JSON makes the deserializer
    /// throw, which reaches UpdateCoreAsync and fails the run while leaving the journal in place.
    /// </summary>
    private void RecoverClean()
    {
        if (!File.Exists(CleanJournalFile)) return;
        var journal = JsonSerializer.Deserialize<SwapPlan>(File.ReadAllText(CleanJournalFile));
        if (journal == null) { DeleteCleanJournal(); return; }
        RollbackClean(journal);
    }

    /// <summary>
    /// The journal's paths are re-checked before any delete. Example: for game root
    /// D:\Games\BeldeTo the clean folder must be D:\Games\BeldeTo.clean-&lt;id&gt; and the backup
    /// D:\Games\BeldeTo.backup-&lt;id&gt;. Anything else throws and keeps the journal, so no folder
    /// is touched.
    /// </summary>
    private void RollbackClean(SwapPlan journal)
    {
        var gameRoot = ResolveRoot(journal.GameRoot);
        // ResolveRoot has already rejected drive roots, so a parent normally exists here.
        var parent = Directory.GetParent(gameRoot)?.FullName ?? throw new InvalidDataException("Unsafe recovery path.");
        if (!string.Equals(Path.GetDirectoryName(journal.CleanRoot), parent, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(journal.BackupRoot), parent, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(journal.CleanRoot).StartsWith("BeldeTo.clean-", StringComparison.Ordinal) ||
            !Path.GetFileName(journal.BackupRoot).StartsWith("BeldeTo.backup-", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unsafe reinstall recovery metadata.");
        }

        // If the backup still exists, the swap had started, so any partial game root is replaced
        // by it. If there is no backup, the old root was never moved and is left alone. Once the
        // journal says committed, the clean root is published and only its leftover backup goes.
        if (journal.State == "committed" && Directory.Exists(journal.BackupRoot)) Directory.Delete(journal.BackupRoot, true);
        else if (Directory.Exists(journal.BackupRoot))
        {
            // Directory.Move fails when the destination exists, so the partial game root must go
            // first.
            if (Directory.Exists(gameRoot)) Directory.Delete(gameRoot, true);
            Directory.Move(journal.BackupRoot, gameRoot);
        }
        // Before the swap this is the unpublished extraction; after the swap the clean folder was
        // renamed away, so nothing is found.
        if (Directory.Exists(journal.CleanRoot)) Directory.Delete(journal.CleanRoot, true);
        DeleteCleanJournal();
    }

    /// <summary>
    /// ManifestClient shares the same HttpClient. stagingRoot is fixed here, while GamePath is read
    /// from the settings object on each use.
    /// </summary>
    public UpdateEngine(HttpClient http, LauncherSettings settings)
    {
        httpClient = http;
        launcherSettings = settings;
        updateLock = new SemaphoreSlim(1, 1);
        manifestClient = new ManifestClient(httpClient);
        stagingRoot = Path.Combine(AppPaths.DataDirectory, "staging");
    }

    /// <summary>
    /// Raised synchronously from Progress on whichever thread the update is running on at that
    /// moment.
    /// </summary>
    public event EventHandler<UpdateProgress>? ProgressChanged;

    /// <summary>
    /// Looks for BeldeTo\BeldeTo.exe inside GamePath. The result decides whether preserved paths
    /// are skipped and whether the bootstrap archive is used.
    /// </summary>
    public bool IsInstalled => File.Exists(Path.Combine(launcherSettings.GamePath, "BeldeTo", "BeldeTo.exe"));
    /// <summary>
    /// Only processes named BeldeTo whose executable path starts with GamePath count;
    /// IsInstalledGameProcess disposes each process it is given.
    /// </summary>
    public bool IsGameRunning => Process.GetProcessesByName("BeldeTo").Count(IsInstalledGameProcess) > 0;
    /// <summary>
    /// An entry with a trailing slash matches both the folder itself and everything under it; the
    /// last three entries come from the string table.
    /// </summary>
    private static readonly string[] PreservedPrefixes = ["saves/","data/saves/","config/","data/config/","logs/","data/logs/","cache/","data/cache/","crash/","data/crash/","recovery/","data/recovery/",StringTable.GetText100(),StringTable.GetText101(),StringTable.GetText102()];
    /// <summary>
    /// Backslashes are turned into forward slashes first. "saves" matches by exact name, and
    /// "saves/slot1.dat" matches by prefix. "savesX/a" does not match, because the prefix includes
    /// the slash.
    /// </summary>
    private bool IsPreserved(string relativePath)=>PreservedPrefixes.Any(p=>relativePath.Replace('\\','/').Equals(p.TrimEnd('/'),StringComparison.OrdinalIgnoreCase)||relativePath.Replace('\\','/').StartsWith(p,StringComparison.OrdinalIgnoreCase));
    private string StageDirectory => Path.Combine(stagingRoot, "incoming");
    private string BackupDirectory => Path.Combine(stagingRoot, "previous");
    private string JournalFile => Path.Combine(stagingRoot, "transaction.json");
    private string InstalledReleaseFile => Path.Combine(AppPaths.DataDirectory, "installed-release.txt");

    /// <summary>
    /// When reading MainModule throws, for example when access is denied, the process is counted as
    /// the installed game, so an update waits rather than overwriting its files. The finally block
    /// disposes the Process in every case.
    /// </summary>
    private bool IsInstalledGameProcess(Process process)
    {
        try
        {
            return process.MainModule?.FileName?.StartsWith(Path.GetFullPath(launcherSettings.GamePath), StringComparison.OrdinalIgnoreCase) == true;
        }
        catch
        {
            return true;
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// A missing file, or text that differs after trimming, means the release still needs checking.
    /// </summary>
    private bool HasVerifiedInstalledRelease(string releaseId) =>
        File.Exists(InstalledReleaseFile) && File.ReadAllText(InstalledReleaseFile).Trim() == releaseId;

    /// <summary>
    /// Called only after a reinstall, a verification that found no changes, or a committed
    /// transaction, so the file never names a release that failed partway.
    /// </summary>
    private void MarkReleaseVerified(ReleaseManifest release)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(InstalledReleaseFile, release.ReleaseId);
    }

    /// <summary>
    /// The journal is written before each file is touched, so every change on disk is already
    /// listed in it.
    /// </summary>
    private void WriteJournal(UpdateJournal value)
    {
        Directory.CreateDirectory(stagingRoot);
        var temp = JournalFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value));
        File.Move(temp, JournalFile, true);
    }

    /// <summary>
    /// An uncommitted journal is rolled back. A committed or null one keeps the installed files,
    /// and only the staging leftovers and the journal are cleared.
    /// </summary>
    private void RecoverTransaction()
    {
        if (!File.Exists(JournalFile)) return;
        var journal = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(JournalFile));
        if (journal is not null && journal.State != "committed") Rollback(journal);
        else Cleanup();
    }

    /// <summary>
    /// Entries are undone newest first. Example: Applied [a (HadOriginal), b (new)] deletes b and
    /// then restores a from a.previous. An entry whose original was never moved has no backup and
    /// HadOriginal true, so neither branch fires and the untouched file stays.
    /// </summary>
    private void Rollback(UpdateJournal journal)
    {
        foreach (var entry in journal.Applied.AsEnumerable().Reverse())
        {
            var backup = FileSecurity.ResolveUnderRoot(BackupDirectory, entry.Path) + ".previous";
            var target = FileSecurity.ResolveUnderRoot(launcherSettings.GamePath, entry.Path);
            if (File.Exists(backup)) // A backup exists only after an overwrite.
            {
                File.Move(backup, target, true);
            }
            else if (!entry.HadOriginal && File.Exists(target))
            {
                File.Delete(target); // Remove a file that the update created.
            }
        }
        Cleanup();
    }

    /// <summary>
    /// Leaves stagingRoot itself and any archive files in it.
    /// </summary>
    private void Cleanup()
    {
        if (Directory.Exists(BackupDirectory)) Directory.Delete(BackupDirectory, true);
        if (Directory.Exists(StageDirectory)) Directory.Delete(StageDirectory, true);
        if (File.Exists(JournalFile)) File.Delete(JournalFile);
    }

    /// <summary>
    /// Passing false allows the fast path that trusts installed-release.txt and skips file checks.
    /// </summary>
    public async Task<UpdateResult> CheckAndUpdateAsync(bool fullVerification, CancellationToken cancellationToken)
    {
        return await UpdateCoreAsync(fullVerification, false, cancellationToken);
    }

    public async Task<UpdateResult> ReinstallAsync(CancellationToken cancellationToken)
    {
        // A clean reinstall intentionally bypasses the local fast paths and
        // verifies every remote file. It remains serialized with updates and
        // always refuses to run while BeldeTo is open.
        return await UpdateCoreAsync(true, true, cancellationToken);
    }

    /// <summary>
    /// The order matters. The lock is taken first, then both journals are recovered so local files
    /// are consistent, and only then is the manifest read. The second UpdateResult argument is true
    /// only when verified files are staged and waiting for the game to exit.
    /// </summary>
    private async Task<UpdateResult> UpdateCoreAsync(
        bool fullVerification,
        bool cleanReinstall,
        CancellationToken cancellationToken)
    {
        // This sits outside the try, so a cancelled wait throws without reaching the finally and
        // never releases a slot it did not take.
        await updateLock.WaitAsync(cancellationToken);
        try
        {
            var phase = cleanReinstall
                ? "Preparing a verified clean reinstall..."
                : fullVerification ? "Verifying every installed file..." : "Checking for updates...";
            Progress(LauncherState.Checking, phase);
            // Ensures the root exists before the size, hash and journal paths below resolve
            // against it.
            Directory.CreateDirectory(launcherSettings.GamePath);

            // Complete any interrupted update across a crash or power loss.
            RecoverClean();
            // Clean-reinstall recovery runs first, because it may replace the whole game folder
            // that the incremental journal refers to.
            RecoverTransaction();

            var channel = await manifestClient.GetChannelAsync(cancellationToken);
            // This fast path avoids downloading the full manifest when the channel's release id
            // matches the one last recorded as verified.
            if (!fullVerification && !cleanReinstall && IsInstalled && HasVerifiedInstalledRelease(channel.ReleaseId))
            {
                Progress(LauncherState.Ready, "BeldeTo is already up to date.", 100);
                return new UpdateResult(true, false, 0, "Already up to date");
            }

            var release = await manifestClient.GetAsync(channel, cancellationToken);
            if (cleanReinstall)
            {
                // Checked before anything is downloaded or moved; the exception is caught below
                // and reported as Failed.
                if (IsGameRunning) throw new InvalidOperationException("Close BeldeTo before reinstalling.");
                if (release.BootstrapArchive == null) throw new InvalidDataException("The update manifest has no clean archive.");
                await ApplyCleanReinstallAsync(release, cancellationToken);
                MarkReleaseVerified(release);
                Progress(LauncherState.Ready, "Clean reinstall complete.", 100);
                // The count reported is the number of manifest files, not the number of archive
                // entries.
                return new UpdateResult(true, false, release.Files.Count, "Clean reinstall completed");
            }
            // A first install lays down the archive, and the per-file check below then repairs
            // anything that differs from the manifest.
            if (!IsInstalled && release.BootstrapArchive != null)
            {
                await ApplyBootstrapArchiveAsync(release.BootstrapArchive, cancellationToken);
            }
            var changed = await DetectChangedFilesAsync(release, fullVerification, cleanReinstall, cancellationToken);
            if (changed.Count == 0)
            {
                MarkReleaseVerified(release);
                Progress(LauncherState.Ready, "BeldeTo is already up to date.", 100);
                return new UpdateResult(true, false, 0, "Already up to date");
            }
            await DownloadAndVerifyAsync(changed, cancellationToken);
            // The release is not marked verified, so the next run detects the same files again and
            // downloads them afresh before applying.
            if (IsGameRunning) { Progress(LauncherState.WaitingForGame, "Update downloaded. It will be applied when the game exits.", 100); return new UpdateResult(true, true, changed.Count, "Update ready after game exit"); }
            await ApplyTransactionAsync(changed, cancellationToken);
            MarkReleaseVerified(release);
            Progress(LauncherState.Ready, "Update complete.", 100);
            return new UpdateResult(true, false, changed.Count, $"Updated {changed.Count} file(s)");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new UpdateResult(false, false, 0, "Update cancelled");
        }
        catch (Exception ex)
        {
            AppLog.Error("Update failed", ex);
            // Network-type failures are reported as ServiceUnavailable rather than Failed.
            // TaskCanceledException without the caller's token being cancelled usually means an
            // HTTP timeout.
            var network = ex is HttpRequestException or TaskCanceledException;
            Progress(network ? LauncherState.ServiceUnavailable : LauncherState.Failed, network ? "Update server unavailable." : "Update failed. Please try again.", 0);
            return new UpdateResult(false, false, 0, ex.Message);
        }
        finally
        {
            updateLock.Release();
        }
    }

    /// <summary>
    /// Once the game is installed, files under preserved prefixes are never checked or replaced. A
    /// file counts as outdated if it is missing or its size differs. Otherwise it is hashed when a
    /// hash is given and verification is due, or compared by timestamp when no hash is given.
    /// Example: size matches, a hash exists, the release is already verified and fullVerification
    /// is false, so the file is kept unhashed.
    /// </summary>
    private async Task<List<ManifestFile>> DetectChangedFilesAsync(ReleaseManifest release, bool fullVerification, bool cleanReinstall, CancellationToken cancellationToken)
    {
        var changed = new List<ManifestFile>();
        var files = release.Files.Where(file => !IsInstalled || !IsPreserved(file.Path)).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[i];
            var path = FileSecurity.ResolveUnderRoot(launcherSettings.GamePath, file.Path);
            var info = new FileInfo(path);
            // Hashing is skipped for an already verified release unless full
            // verification is requested.
            var outdated = cleanReinstall || !info.Exists || info.Length != file.Size;
            if (!outdated && !string.IsNullOrWhiteSpace(file.Sha256) && (fullVerification || !HasVerifiedInstalledRelease(release.ReleaseId)))
            {
                outdated = !string.Equals(await FileSecurity.Sha256Async(path, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            else if (!outdated && string.IsNullOrWhiteSpace(file.Sha256) && DateTimeOffset.TryParse(file.ModifiedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var reportedTime))
            {
                // Without a hash, a local file older than the reported
                // timestamp is treated as outdated.
                outdated = info.LastWriteTimeUtc < reportedTime.UtcDateTime;
            }
            if (outdated) changed.Add(file);
            // Example: after file 3 of 4 the reported percent is 75.
            Progress(fullVerification ? LauncherState.Repairing : LauncherState.Checking, $"Checking files {(i + 1).ToString(StringTable.GetText151())} of {files.Count.ToString(StringTable.GetText151())}...", files.Count == 0 ? 0 : (i + 1) * 100.0 / files.Count);
        }
        return changed;
    }

    /// <summary>
    /// Each changed file lands as stage/&lt;path&gt;.download. prior holds the sizes of files
    /// already finished, so progress spans the whole batch. Example: sizes 100 and 300, with 50
    /// bytes of the second done, gives (100+50)*100/400 = 37.5%. Any size or hash mismatch throws
    /// before an installed file is touched.
    /// </summary>
    private async Task DownloadAndVerifyAsync(List<ManifestFile> changed, CancellationToken cancellationToken)
    {
        var stage = StageDirectory;
        Directory.CreateDirectory(stage);
        var total = changed.Sum(f => f.Size);
        long prior = 0;
        foreach (var file in changed)
        {
            var temp = FileSecurity.ResolveUnderRoot(stage, file.Path) + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            await DownloadFileAsync(ManifestClient.FileUri(file), temp, file.Size, (done, rate) => Progress(LauncherState.Downloading, $"Downloading {Path.GetFileName(file.Path)}", total == 0 ? 0 : (prior + done) * 100.0 / total, prior + done, total, rate), cancellationToken);
            if (new FileInfo(temp).Length != file.Size) throw new InvalidDataException($"Size mismatch: {file.Path}{StringTable.GetText24()}");
            if (!string.IsNullOrWhiteSpace(file.Sha256) && !string.Equals(await FileSecurity.Sha256Async(temp, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Checksum mismatch: {file.Path}{StringTable.GetText24()}");
            prior += file.Size;
        }
    }

    /// <summary>
    /// report receives the cumulative bytes written and bytes per second after every chunk of up to
    /// 1 MiB. A non-success status throws HttpRequestException, which UpdateCoreAsync reports as
    /// the server being unavailable.
    /// </summary>
    private async Task DownloadFileAsync(Uri uri, string destination, long expectedSize, Action<long, double> report, CancellationToken cancellationToken)
    {
        long offset = File.Exists(destination) ? new FileInfo(destination).Length : 0;
        if (offset > expectedSize) File.Delete(destination);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The .download file is deliberately throwaway. Never convert it to a
        // range request; a previously failed or attacker-chosen byte run could
        // otherwise establish the final installed content through the skipped
        // prefix.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create truncates any earlier partial file, so every download starts from byte
        // zero; FileShare.None keeps other openers out while it is written.
        await using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        long written = 0;
        var watch = Stopwatch.StartNew();
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            written += read;
            // The rate is bytes written divided by elapsed seconds. It reports 0 while the elapsed
            // time is not positive.
            report(written, watch.Elapsed.TotalSeconds > 0 ? written / watch.Elapsed.TotalSeconds : 0);
        }
        // A replacement is only trustworthy once the filesystem has accepted
        // every prior content write. This prevents the rename from racing
        // behind a FileStream that the runtime is still implicitly completing.
        await target.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// For each file, the journal entry is written, then the original is moved to BackupDirectory,
    /// then the staged file is moved in. A failed move-in restores that one backup at once, and the
    /// outer catch undoes earlier entries. The work is synchronous; the final await only completes
    /// the task.
    /// </summary>
    private async Task ApplyTransactionAsync(List<ManifestFile> changed, CancellationToken cancellationToken)
    {
        Progress(LauncherState.Applying, "Updating files safely...");
        Directory.CreateDirectory(BackupDirectory);
        var journal = new UpdateJournal { State = "applying" };
        WriteJournal(journal);
        try
        {
            foreach (var file in changed)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = FileSecurity.ResolveUnderRoot(StageDirectory, file.Path) + ".download";
                var target = FileSecurity.ResolveUnderRoot(launcherSettings.GamePath, file.Path);
                var backup = FileSecurity.ResolveUnderRoot(BackupDirectory, file.Path) + ".previous";
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // HadOriginal is captured before anything moves; Rollback uses it to tell a
                // replaced file from one the update created.
                var entry = new AppliedFile { Path = file.Path, HadOriginal = File.Exists(target) };
                journal.Applied.Add(entry);
                WriteJournal(journal);
                if (entry.HadOriginal) File.Move(target, backup, true);
                try
                {
                    // Using staging -> destination move semantics prevents a
                    // partially copied final file.
                    File.Move(source, target, true);
                }
                catch
                {
                    if (File.Exists(backup)) File.Move(backup, target, true);
                    throw;
                }
            }
            // Committing before Cleanup means a Cleanup failure leaves the new files in place, and
            // the next RecoverTransaction only clears the leftovers.
            journal.State = "committed";
            WriteJournal(journal);
            Cleanup();
        }
        catch
        {
            // A committed journal keeps the new files; the next run's recovery removes the leftovers.
            if (journal.State != "committed") Rollback(journal);
            throw;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// The journal moves through states in order: the initial one, extracting-write-phase,
    /// ready-to-swap, old-reserved-new-ready, committed. RollbackClean treats only "committed"
    /// specially and tells the other states apart by whether the backup exists. Both temporary
    /// folders sit beside the game folder on the same parent, so the swap is done with
    /// Directory.Move. PreservedPrefixes plays no part: the whole old folder becomes the backup and
    /// is deleted after commit.
    /// </summary>
    private async Task ApplyCleanReinstallAsync(ReleaseManifest release, CancellationToken cancellationToken)
    {
        var bootstrap = release.BootstrapArchive!;
        var destination = ResolveRoot(launcherSettings.GamePath);
        var parent = Directory.GetParent(destination)?.FullName
                     ?? throw new InvalidOperationException("The installation folder has no parent directory.");
        // A fresh id per run keeps leftover folders from earlier runs from clashing with this one.
        var uniqueId = Guid.NewGuid().ToString("N");
        var cleanRoot = Path.Combine(parent, "BeldeTo.clean-" + uniqueId);
        var backupRoot = Path.Combine(parent, "BeldeTo.backup-" + uniqueId);
        var archive = Path.Combine(stagingRoot, "clean-bootstrap.zip");
        var journal = new SwapPlan { GameRoot = destination, CleanRoot = cleanRoot, BackupRoot = backupRoot, State = StringTable.GetText147() };
        // Written before the download, so a crash at any later point is found by RecoverClean.
        WriteCleanJournal(journal);
        try
        {
            Directory.CreateDirectory(stagingRoot);
            Progress(LauncherState.Downloading, "Downloading a clean archive...", 0);
            await DownloadFileAsync(
                new Uri(bootstrap.Url), archive, bootstrap.Size,
                (done, rate) => Progress(LauncherState.Downloading, "Downloading a clean archive...", bootstrap.Size == 0 ? 0 : done * 100.0 / bootstrap.Size, done, bootstrap.Size, rate),
                cancellationToken);
            if (!string.Equals(await FileSecurity.Sha256Async(archive, cancellationToken), bootstrap.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The clean archive checksum did not match the manifest.");
            journal = journal with { State = "extracting-write-phase" };
            WriteCleanJournal(journal);
            Directory.CreateDirectory(cleanRoot);
            using (var archiveReader = ZipFile.OpenRead(archive))
            {
                for (var index = 0; index < archiveReader.Entries.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = archiveReader.Entries[index];
                    var target = FileSecurity.ResolveUnderRoot(cleanRoot, entry.FullName);
                    // ZIP entries with an empty Name are folder entries and only create the
                    // folder.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, true);
                    }
                    Progress(LauncherState.Applying, $"{StringTable.GetText150()}{(index + 1).ToString(StringTable.GetText151())}{StringTable.GetText152()}{archiveReader.Entries.Count.ToString(StringTable.GetText151())}", archiveReader.Entries.Count == 0 ? 0 : (index+1)*100.0/archiveReader.Entries.Count, 0,0);
                }
            }

            // Every manifest file must exist in the extraction with the exact size and, where a
            // hash is given, a matching hash; extra archive files are allowed. This completes
            // before the old folder is moved.
            var files = release.Files;
            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[index];
                var path = FileSecurity.ResolveUnderRoot(cleanRoot, file.Path);
                if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
                    throw new InvalidDataException("Archive contents did not match the manifest: " + file.Path);
                if (!string.IsNullOrWhiteSpace(file.Sha256) && !string.Equals(await FileSecurity.Sha256Async(path, cancellationToken), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Archive checksum mismatch: " + file.Path);
                Progress(LauncherState.Repairing, $"{StringTable.GetText155()}{(index + 1).ToString(StringTable.GetText151())}{StringTable.GetText152()}{files.Count.ToString(StringTable.GetText151())}", files.Count == 0 ? 0 : (index+1)*100.0/files.Count, 0,0);
            }

            journal = journal with { State = "ready-to-swap" };
            WriteCleanJournal(journal);
            // GamePath was created at the start of UpdateCoreAsync, so the folder normally exists.
            // If it does not, no backup is made, and rollback leaves the game root alone.
            if (Directory.Exists(destination))
            {
                Directory.Move(destination, backupRoot);
                journal = journal with { State = "old-reserved-new-ready" };
                WriteCleanJournal(journal);
            }
            Directory.Move(cleanRoot, destination);
            journal = journal with { State = "committed" };
            WriteCleanJournal(journal);
            try
            {
                // A delete failure here is only logged, so the result still reports success and
                // the journal is still removed below.
                if (Directory.Exists(backupRoot)) Directory.Delete(backupRoot, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("The clean reinstall completed, but its temporary backup could not be removed: " + backupRoot, ex);
                // The trusted installation is already published. Cleanup
                // failure must not mark a finished recovery as unfinished.
            }
            // On failure the archive stays in staging; the next download recreates it with
            // FileMode.Create.
            if (File.Exists(archive)) File.Delete(archive);
            DeleteCleanJournal();
        }
        catch
        {
            // Any failure from the first journal write until the committed state undoes the swap:
            // the backup folder is moved back over the game root, and the clean folder is removed
            // before the exception is passed on. After commit, only the leftover backup is removed.
            RollbackClean(journal);
            throw;
        }
    }

    /// <summary>
    /// Used only for a first install, with no journal. The archive is extracted under staging,
    /// whose old extract folder is cleared first. Each file is then moved over GamePath at the same
    /// relative path, overwriting whatever exists. Unlike the clean reinstall, the hash check is
    /// skipped when the manifest gives none.
    /// </summary>
    private async Task ApplyBootstrapArchiveAsync(ArchiveEntry archive, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingRoot);
        var archivePath = Path.Combine(stagingRoot, "bootstrap.zip");
        Progress(LauncherState.Downloading, "Downloading the clean base copy...", 0);
        await DownloadFileAsync(new Uri(archive.Url), archivePath, archive.Size,
            (done, rate) => Progress(LauncherState.Downloading, "Downloading the clean base copy...", done * 100.0 / archive.Size, done, archive.Size, rate), cancellationToken);
        if (!string.IsNullOrWhiteSpace(archive.Sha256) && !string.Equals(await FileSecurity.Sha256Async(archivePath, cancellationToken), archive.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The clean archive checksum did not match the manifest.");

        var extractRoot = Path.Combine(stagingRoot, "bootstrap-extract");
        if (Directory.Exists(extractRoot)) Directory.Delete(extractRoot, true);
        Directory.CreateDirectory(extractRoot);
        using (var archiveReader = ZipFile.OpenRead(archivePath))
        {
            for (var entryIndex = 0; entryIndex < archiveReader.Entries.Count; entryIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = archiveReader.Entries[entryIndex];
                var destination = FileSecurity.ResolveUnderRoot(extractRoot, entry.FullName);
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, true);
                }
            }
        }

        foreach (var extracted in Directory.EnumerateFiles(extractRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(extractRoot, extracted);
            var target = FileSecurity.ResolveUnderRoot(launcherSettings.GamePath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(extracted, target, true);
        }
        File.Delete(archivePath);
        Directory.Delete(extractRoot, true);
    }

    /// <summary>
    /// Percent is clamped to 0..100 before raising; with no subscribers, nothing is raised.
    /// </summary>
    private void Progress(LauncherState state, string message, double percent = 0, long done = 0, long total = 0, double rate = 0) => ProgressChanged?.Invoke(this, new UpdateProgress(state, message, Math.Clamp(percent, 0, 100), done, total, rate));

    /// <summary>
    /// Serialized to transaction.json. State is "applying" until every file has moved and
    /// "committed" after; the order of Applied is what Rollback reverses.
    /// </summary>
    private sealed class UpdateJournal
    {
        public string State { get; set; } = StringTable.GetText16();
        public List<AppliedFile> Applied { get; set; } = new();
    }

    /// <summary>
    /// Path is the manifest-relative path, resolved again under the game, stage and backup roots on
    /// use.
    /// </summary>
    private sealed class AppliedFile
    {
        public string Path { get; set; } = StringTable.GetText16();
        public bool HadOriginal { get; set; }
    }

    /// <summary>
    /// A record, so each state change makes a new copy with `with`; the local variable holds the
    /// latest copy, which the catch in ApplyCleanReinstallAsync passes to RollbackClean.
    /// </summary>
    private sealed record SwapPlan
    {
        public string GameRoot { get; init; } = StringTable.GetText16();
        public string CleanRoot { get; init; } = StringTable.GetText16();
        public string BackupRoot { get; init; } = StringTable.GetText16();
        public string State { get; init; } = StringTable.GetText16();
    }
}
