/*
 * Keeps a local install directory in step with a release manifest served over HTTP, and also
 * fetches optional status and news JSON and patches the game's appsettings.json.
 * CheckForUpdatesAsync downloads the manifest and compares the launcher hash, pack receipts and
 * per-file size, stamp and hash against it to build an UpdatePlan of missing packs and outdated
 * files. ApplyUpdatesAsync then downloads that plan through one resumable, retrying routine that
 * checks size and SHA-256, extracting packs into their folders and moving files into place.
 * Manifest paths pass through SafeCombine so writes stay under the install root. The receipts JSON
 * in the install directory is the shared state: the check loads and saves it, and applying reloads
 * it and records each finished pack and file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelriVio;

/// <summary>
/// Incremental updater with pack support, resumable downloads and safe zip extraction.
/// </summary>
public sealed class GameUpdater : IDisposable
{
    /// <summary>
    /// One shared client for every request; its overall timeout is disabled in the constructor, and
    /// each call sets its own deadline with a linked CancelAfter token.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _installDir;
    private readonly string _receiptsPath;
    private readonly string _logPath;

    /// <summary>
    /// Used for the manifest, status, news and receipts; case-insensitive names let JSON casing
    /// differ from the DTO properties, and indentation only matters for the saved receipts.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public GameUpdater(string baseUrl, string installDir, string logPath)
    {
        // Later URLs are built by plain concatenation such as _baseUrl + "manifest.json", so a
        // base without a trailing slash gains one.
        _baseUrl     = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        // Stored as a full path so SafeCombine and prefix checks compare against an absolute root.
        _installDir  = Path.GetFullPath(installDir);
        _receiptsPath = Path.Combine(_installDir, ".dorrira_receipts.json");
        _logPath     = logPath;

        var socketHandler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectTimeout         = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };
        // HttpClient's default 100-second limit would cut off large downloads; per-request limits
        // come from linked tokens instead.
        _http = new HttpClient(socketHandler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriVio/1.0");
    }

    public void Dispose() => _http.Dispose();

    private void Log(string msg)
    {
        // Logging failures are swallowed so a locked or missing log file never breaks an update.
        try { File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}"); }
        catch { }
    }

    // ---------- server status & news ----------

    public async Task<ServerStatusDto?> FetchStatusAsync(CancellationToken ct)
    {
        // Try /api/status first, then /status.json
        try
        {
            // Linked source keeps caller cancellation working while adding a 12-second cap on this
            // request.
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reqCts.CancelAfter(TimeSpan.FromSeconds(12));
            // The absolute path "/api/status" replaces the base URL's whole path, so this endpoint
            // resolves at the host root, not under the update folder.
            var apiUrl = new Uri(new Uri(_baseUrl), "/api/status");
            using var resp = await _http.GetAsync(apiUrl, reqCts.Token);
            if (resp.IsSuccessStatusCode)
            {
                var parsed = JsonSerializer.Deserialize<ServerStatusDto>(
                    await resp.Content.ReadAsStringAsync(reqCts.Token), JsonOpts);
                // A JSON "null" body falls through to the status.json attempt below.
                if (parsed is not null) return parsed;
            }
        }
        catch { /* fallthrough */ }

        // Reached after any failure of the first attempt, including timeout or caller
        // cancellation; in the latter case this request is cancelled too and only logged.
        try
        {
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reqCts.CancelAfter(TimeSpan.FromSeconds(12));
            // The Unix-seconds query value makes the URL differ each second, so URL-keyed caches
            // do not return an old copy.
            using var resp = await _http.GetAsync(
                $"{_baseUrl}status.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                reqCts.Token);
            // A non-success status returns null without logging; callers must treat null as
            // "unavailable".
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(reqCts.Token);
            return JsonSerializer.Deserialize<ServerStatusDto>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            Log($"FetchStatus error: {ex.Message}");
            return null;
        }
    }

    public async Task<NewsFeedDto?> FetchNewsAsync(CancellationToken ct)
    {
        try
        {
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reqCts.CancelAfter(TimeSpan.FromSeconds(12));
            using var resp = await _http.GetAsync(
                $"{_baseUrl}news.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                reqCts.Token);
            // Same pattern as the status fallback: null on a bad status, logged null on any
            // exception.
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(reqCts.Token);
            return JsonSerializer.Deserialize<NewsFeedDto>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            Log($"FetchNews error: {ex.Message}");
            return null;
        }
    }

    // ---------- manifest ----------

    public async Task<ReleaseManifest> FetchManifestAsync(CancellationToken ct)
    {
        // Unlike status and news, manifest failures are not swallowed: a 25-second timeout, HTTP
        // error or bad JSON all propagate to the caller.
        using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        reqCts.CancelAfter(TimeSpan.FromSeconds(25));
        var url  = $"{_baseUrl}manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        using var resp = await _http.GetAsync(url, reqCts.Token);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(reqCts.Token);
        // A body of JSON "null" becomes an InvalidDataException rather than a null manifest.
        return JsonSerializer.Deserialize<ReleaseManifest>(json, JsonOpts)
               ?? throw new InvalidDataException("Invalid manifest.json");
    }

    // ---------- update check ----------

    public async Task<UpdatePlan> CheckForUpdatesAsync(bool fullRepair, string currentLauncherExe,
        IProgress<UpdateProgressInfo>? progress, CancellationToken ct)
    {
        // Progress for the check runs 0.05 while connecting, 0.1 to 0.95 across files, and 1.0 at
        // the end.
        progress?.Report(new UpdateProgressInfo("check", "Đang kết nối máy chủ cập nhật...", 0.05, 0, 0, 0));
        var manifest = await FetchManifestAsync(ct);
        Directory.CreateDirectory(_installDir);
        // Full repair starts from empty receipts, so no saved stamp or pack hash is trusted, and
        // the save at the end replaces the file with only what this run re-verified.
        var receipts = fullRepair ? new PackReceipts() : LoadReceipts();

        bool needsLauncher = false;
        // The launcher is compared only when the manifest gives both a hash and a path and the
        // running launcher file exists; otherwise no self-update is planned.
        if (manifest.Launcher is not null && !string.IsNullOrWhiteSpace(manifest.Launcher.Sha256)
            && !string.IsNullOrWhiteSpace(manifest.Launcher.Path)
            && File.Exists(currentLauncherExe))
        {
            var localSha = await ComputeSha256Async(currentLauncherExe, ct);
            if (!string.Equals(localSha, manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
                needsLauncher = true;
        }

        var missingPacks = new List<PackEntry>();
        foreach (var pack in manifest.Packs)
        {
            var dir = SafeCombine(_installDir, pack.ExtractTo);
            // A pack with an empty ExtractTo maps to the install root, which almost always has
            // entries, so such packs rely on the receipt check.
            bool dirHasFiles = Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any();
            bool receiptOk = receipts.InstalledPacks.TryGetValue(pack.Id, out var savedSha)
                             && string.Equals(savedSha, pack.Sha256, StringComparison.OrdinalIgnoreCase);
            // A pack is reinstalled on full repair, when its folder is missing or empty, or when
            // the recorded hash differs from the manifest's.
            if (fullRepair || !dirHasFiles || !receiptOk)
                missingPacks.Add(pack);
        }

        var outdated = new List<FileEntry>();
        int checkedCount = 0;
        // Keeps the divisor at least 1; e.g. with 4 files the second reports 0.1 + 0.85 * 2 / 4 =
        // 0.525.
        int totalFiles = Math.Max(1, manifest.Files.Count);
        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            checkedCount++;
            progress?.Report(new UpdateProgressInfo("check",
                $"Đang kiểm tra tệp ({checkedCount}/{manifest.Files.Count})...",
                0.1 + 0.85 * checkedCount / totalFiles, 0, 0, 0));

            var localPath = SafeCombine(_installDir, entry.Path);
            // A missing file is always outdated, even when marked PreserveLocal.
            if (!File.Exists(localPath))
            {
                outdated.Add(entry);
                continue;
            }
            // An existing PreserveLocal file is kept as it is, without size or hash checks, unless
            // doing full repair.
            if (entry.PreserveLocal && !fullRepair)
                continue;

            var fi = new FileInfo(localPath);
            // Size mismatch is a cheap test that avoids hashing.
            if (fi.Length != entry.Size)
            {
                outdated.Add(entry);
                continue;
            }

            // Executables, libraries and JSON files are rehashed every check; other files may be
            // skipped by the stamp test below.
            bool isCritical = fullRepair
                              || entry.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                              || entry.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                              || entry.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            // Skip requires the same size, the same UTC last-write ticks, and a recorded hash
            // equal to the manifest's, so a new manifest hash forces a rehash.
            if (!isCritical && receipts.FileHashes.TryGetValue(entry.Path, out var stamp)
                && stamp.Size == fi.Length
                && stamp.LastWriteTicks == fi.LastWriteTimeUtc.Ticks
                && string.Equals(stamp.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A matching hash refreshes the stamp so the next check can skip hashing this file if
            // it is untouched.
            var actualSha = await ComputeSha256Async(localPath, ct);
            if (string.Equals(actualSha, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                receipts.FileHashes[entry.Path] = new CachedFileStamp
                {
                    Size = fi.Length,
                    LastWriteTicks = fi.LastWriteTimeUtc.Ticks,
                    Sha256 = actualSha
                };
            }
            else
            {
                outdated.Add(entry);
            }
        }

        // Saves the refreshed stamps even when nothing is outdated; save errors are ignored.
        SaveReceipts(receipts);
        progress?.Report(new UpdateProgressInfo("check", "Kiểm tra hoàn tất.", 1.0, 0, 0, 0));
        return new UpdatePlan
        {
            Manifest = manifest,
            NeedsLauncherSelfUpdate = needsLauncher,
            MissingPacks = missingPacks,
            OutdatedFiles = outdated
        };
    }

    public async Task<bool> ApplySelfUpdateAsync(ReleaseManifest manifest, string currentLauncherExe,
        IProgress<UpdateProgressInfo>? progress, CancellationToken ct)
    {
        // Returns false without downloading when the manifest names no launcher path.
        if (manifest.Launcher is null || string.IsNullOrWhiteSpace(manifest.Launcher.Path)) return false;
        var dl = BuildDownloadUrl(manifest, manifest.Launcher.Path);
        var newExe = currentLauncherExe + ".new";
        var oldExe = currentLauncherExe + ".old";

        Log($"Self-updating launcher from {dl}");
        // Launcher size serves as both expected size and progress total, so this progress bar
        // covers only the launcher.
        await DownloadFileWithResumeAsync(dl, newExe, manifest.Launcher.Size, manifest.Launcher.Sha256,
            baseCompletedBytes: 0, totalBytes: manifest.Launcher.Size, "Đang cập nhật Launcher...", progress, ct);

        // A leftover backup from an earlier update is removed first; a failed delete is ignored
        // because the move below overwrites.
        if (File.Exists(oldExe))
        {
            try { File.Delete(oldExe); } catch { }
        }

        // On Unix the downloaded file gets the current launcher's permission bits so it stays
        // executable.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(newExe, File.GetUnixFileMode(currentLauncherExe));
        bool swapped = false;
        // A running executable can refuse to be moved, so the swap is retried up to 20 times, 500
        // ms apart.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                // Current file moves aside before the new one moves in; the two moves are not
                // atomic together.
                File.Move(currentLauncherExe, oldExe, true);
                File.Move(newExe, currentLauncherExe, true);
                swapped = true;
                break;
            }
            catch (IOException)
            {
                // If the first move succeeded and the second failed, the original is restored so
                // the launcher path is not left empty before the next try.
                if (!File.Exists(currentLauncherExe) && File.Exists(oldExe)) File.Move(oldExe, currentLauncherExe);
                await Task.Delay(500, ct);
            }
        }
        if (!swapped)
            throw new IOException("Không thể thay thế tệp Launcher đang chạy. Hãy thử chạy lại Launcher.");

        // Starts the new launcher with "--cleanup" and the backup path; the process is not
        // awaited, and the caller decides what happens to the current process.
        Process.Start(new ProcessStartInfo
        {
            FileName = currentLauncherExe,
            Arguments = $"--cleanup \"{oldExe}\"",
            WorkingDirectory = Path.GetDirectoryName(currentLauncherExe) ?? "",
            UseShellExecute = false
        });
        return true;
    }

    // ---------- apply updates ----------

    public async Task ApplyUpdatesAsync(UpdatePlan plan, IProgress<UpdateProgressInfo>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_installDir);
        // Pack archives are staged inside the install directory, named by pack id, so an
        // interrupted download can resume on a later run.
        var tempDir = Path.Combine(_installDir, ".dorrira_tmp");
        Directory.CreateDirectory(tempDir);
        // Reloaded from disk, so it includes the stamps the check just saved.
        var receipts = LoadReceipts();

        // Max(1) guards the progress divisions; completedBytes advances by manifest sizes, not by
        // bytes actually received.
        long totalBytes = Math.Max(1, plan.TotalDownloadBytes);
        long completedBytes = 0;

        // 1. Packs
        for (int i = 0; i < plan.MissingPacks.Count; i++)
        {
            var pack = plan.MissingPacks[i];
            var dl = BuildDownloadUrl(plan.Manifest, pack.Path);
            var zipPath = Path.Combine(tempDir, pack.Id + ".zip");
            var extractRoot = SafeCombine(_installDir, pack.ExtractTo);
            Directory.CreateDirectory(extractRoot);

            string label = $"Đang tải gói dữ liệu ({i + 1}/{plan.MissingPacks.Count}): {pack.Id}";
            await DownloadFileWithResumeAsync(dl, zipPath, pack.Size, pack.Sha256,
                completedBytes, totalBytes, label, progress, ct);

            completedBytes += pack.Size;
            progress?.Report(new UpdateProgressInfo("extract",
                $"Đang giải nén gói dữ liệu ({i + 1}/{plan.MissingPacks.Count}): {pack.Id}...",
                (double)completedBytes / totalBytes, completedBytes, totalBytes, 0));

            // Extraction runs on the thread pool, overwrites existing files, and honours
            // cancellation between entries.
            await Task.Run(() => ExtractZipSafely(zipPath, extractRoot, ct), ct);
            // Archive is deleted only after extraction succeeds; a failed extract leaves it for a
            // resumed run.
            TryDelete(zipPath);

            // Saving after each pack means a later failure does not redo packs already installed.
            receipts.InstalledPacks[pack.Id] = pack.Sha256;
            SaveReceipts(receipts);
        }

        // 2. Individual files
        for (int i = 0; i < plan.OutdatedFiles.Count; i++)
        {
            var file = plan.OutdatedFiles[i];
            var dl = BuildDownloadUrl(plan.Manifest, file.Path);
            var destPath = SafeCombine(_installDir, file.Path);
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Downloading to a ".part" sibling means the real file is replaced only after size and
            // hash pass.
            var partPath = destPath + ".part";
            var relName = Path.GetFileName(file.Path);
            string label = $"Đang tải ({i + 1}/{plan.OutdatedFiles.Count}): {relName}";

            await DownloadFileWithResumeAsync(dl, partPath, file.Size, file.Sha256,
                completedBytes, totalBytes, label, progress, ct);

            completedBytes += file.Size;
            File.Move(partPath, destPath, true);

            var fi = new FileInfo(destPath);
            // Records the manifest hash, which the download verified whenever it was non-empty,
            // with fresh size and ticks so the next check can skip hashing.
            receipts.FileHashes[file.Path] = new CachedFileStamp
            {
                Size = fi.Length,
                LastWriteTicks = fi.LastWriteTimeUtc.Ticks,
                Sha256 = file.Sha256
            };
        }

        // File stamps are saved once here; if this loop fails, earlier files lack stamps and the
        // next check simply hashes them again.
        SaveReceipts(receipts);
        // Temp folder is removed only when empty, so leftover archives stay for resumption.
        TryDeleteDirectoryIfEmpty(tempDir);
        progress?.Report(new UpdateProgressInfo("done", "Cập nhật hoàn tất — Sẵn sàng vào game!", 1.0,
            totalBytes, totalBytes, 0));
    }

    /// <summary>Patches MU game appsettings.json with launcher settings.</summary>
    public static void SyncGameAppSettings(string installDir, LauncherConfig cfg)
    {
        var path = Path.Combine(installDir, "appsettings.json");
        // Only an existing file is patched; a root that is not a JSON object is left untouched.
        if (!File.Exists(path)) return;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null) return;
            // A missing or non-object MuOnlineSettings value is replaced by a new object, and
            // Graphics below is handled the same way.
            var mu = root["MuOnlineSettings"] as JsonObject ?? new JsonObject();
            root["MuOnlineSettings"] = mu;
            // Host and port are written only when set, while the four graphics values are always
            // written; an empty preset becomes "Auto".
            if (!string.IsNullOrWhiteSpace(cfg.GameHost)) mu["ConnectServerHost"] = cfg.GameHost.Trim();
            if (cfg.GamePort > 0) mu["ConnectServerPort"] = cfg.GamePort;
            var graphics = mu["Graphics"] as JsonObject ?? new JsonObject();
            mu["Graphics"] = graphics;
            graphics["Width"] = cfg.Width;
            graphics["Height"] = cfg.Height;
            graphics["IsFullScreen"] = cfg.FullScreen;
            graphics["QualityPreset"] = string.IsNullOrWhiteSpace(cfg.QualityPreset) ? "Auto" : cfg.QualityPreset;
            // Rewrites the whole file; any parse or write error is swallowed.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // ---------- helpers ----------

    private string BuildDownloadUrl(ReleaseManifest manifest, string relativePath)
    {
        // A leading slash is trimmed so the path stays under the base folder.
        var rel = relativePath.TrimStart('/');
        var baseFolder = string.IsNullOrWhiteSpace(manifest.FileBase) ? "" : manifest.FileBase.Trim('/') + "/";
        // Escapes the whole path and then restores slashes, e.g. "data/my file.pak" becomes
        // "data/my%20file.pak".
        return _baseUrl + baseFolder + Uri.EscapeDataString(rel).Replace("%2F", "/");
    }

    /// <summary>Downloads a file with streaming chunked read/write and Range resumption.</summary>
    private async Task DownloadFileWithResumeAsync(string url, string localPartPath, long expectedSize,
        string expectedSha256, long baseCompletedBytes, long totalBytes,
        string label, IProgress<UpdateProgressInfo>? progress, CancellationToken ct)
    {
        // Waits between failed attempts are 2, 4 and 6 seconds; no wait follows the last.
        const int maxAttempts = 4;
        Exception? lastErr = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Resumes from whatever the part file already holds; a longer-than-expected file
                // is discarded.
                long existingLen = File.Exists(localPartPath) ? new FileInfo(localPartPath).Length : 0;
                if (existingLen > expectedSize)
                {
                    TryDelete(localPartPath);
                    existingLen = 0;
                }
                // A part at the full expected size is hashed first; a match returns without any
                // network request, a mismatch restarts from zero.
                if (existingLen == expectedSize && expectedSize > 0)
                {
                    var sha = await ComputeSha256Async(localPartPath, ct);
                    if (string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                        return;
                    TryDelete(localPartPath);
                    existingLen = 0;
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks for bytes from existingLen to the end.
                if (existingLen > 0)
                    req.Headers.Range = new RangeHeaderValue(existingLen, null);

                using var hdrCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 30-second limit covers only receiving headers; body reads get their own
                // per-read limit below.
                hdrCts.CancelAfter(TimeSpan.FromSeconds(30));
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, hdrCts.Token);

                // A 416 reply deletes the part and retries at once, counting as an attempt but
                // without the delay.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDelete(localPartPath);
                    continue;
                }
                resp.EnsureSuccessStatusCode();

                // If the server ignores Range and answers 200, the file is recreated and written
                // from byte zero.
                bool append = resp.StatusCode == HttpStatusCode.PartialContent && existingLen > 0;
                var fileMode = append ? FileMode.Append : FileMode.Create;
                long fileDone = append ? existingLen : 0;

                await using var netStream = await resp.Content.ReadAsStreamAsync(ct);
                await using (var fs = new FileStream(localPartPath, fileMode, FileAccess.Write, FileShare.None,
                    bufferSize: 131072, useAsync: true))
                {
                    var buffer = new byte[131072];
                    var sw = Stopwatch.StartNew();
                    long lastReportMs = 0;
                    long bytesInWindow = 0;
                    double smoothedSpeed = 0;

                    while (true)
                    {
                        // The 45-second limit restarts for every read, so a slow but steady
                        // transfer continues while a stalled one is cancelled and retried.
                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        readCts.CancelAfter(TimeSpan.FromSeconds(45));

                        int read = await netStream.ReadAsync(buffer, readCts.Token);
                        if (read <= 0) break;

                        await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                        fileDone += read;
                        bytesInWindow += read;

                        long now = sw.ElapsedMilliseconds;
                        // Progress is reported at most about every 140 ms.
                        if (now - lastReportMs >= 140)
                        {
                            var winMs = Math.Max(1, now - lastReportMs);
                            double instant = bytesInWindow * 1000.0 / winMs;
                            // Exponential smoothing; e.g. previous 1000 B/s and a window of 2000
                            // B/s gives 1300 B/s.
                            smoothedSpeed = smoothedSpeed <= 0 ? instant : smoothedSpeed * 0.7 + instant * 0.3;
                            bytesInWindow = 0;
                            lastReportMs = now;

                            long globalDone = Math.Min(totalBytes, baseCompletedBytes + fileDone);
                            progress?.Report(new UpdateProgressInfo("download", label,
                                Math.Clamp((double)globalDone / Math.Max(1, totalBytes), 0, 1),
                                globalDone, totalBytes, smoothedSpeed));
                        }
                    }
                }

                var finalLen = new FileInfo(localPartPath).Length;
                // Size is checked only when the manifest gives a positive size.
                if (expectedSize > 0 && finalLen != expectedSize)
                    throw new IOException($"Kích thước tệp không khớp ({finalLen} != {expectedSize})");

                // Hash check is skipped for an empty expected hash; a mismatch deletes the part so
                // the next attempt starts from zero.
                if (!string.IsNullOrWhiteSpace(expectedSha256))
                {
                    var sha = await ComputeSha256Async(localPartPath, ct);
                    if (!string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(localPartPath);
                        throw new IOException($"Kiểm tra SHA-256 thất bại cho {Path.GetFileName(localPartPath)}");
                    }
                }
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller cancellation propagates immediately; timeouts from the linked
                // sources reach the generic handler and are retried.
                throw;
            }
            catch (Exception ex)
            {
                lastErr = ex;
                Log($"Download retry {attempt}/{maxAttempts} for {url}: {ex.Message}");
                if (attempt < maxAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }

        // Wraps the last error after all attempts fail.
        throw new IOException($"Không thể tải tệp từ máy chủ sau {maxAttempts} lần thử: {lastErr?.Message}", lastErr);
    }

    /// <summary>
    /// Securely extracts ZIP. Blocks path traversal (Zip Slip) attempts.
    /// </summary>
    private static void ExtractZipSafely(string zipPath, string destinationRoot, CancellationToken ct)
    {
        var rootFull = Path.GetFullPath(destinationRoot);
        // The trailing separator stops a sibling such as "game2" from passing a prefix check for
        // root "game".
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar)) rootFull += Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries have an empty Name; their folders are created from file paths
            // instead.
            if (string.IsNullOrEmpty(entry.Name)) continue; // Skip folder entries

            // FullName may contain ".." segments or a rooted path; GetFullPath resolves them
            // before the prefix check.
            var destPathFull = Path.GetFullPath(Path.Combine(rootFull, entry.FullName));

            // SECURITY CHECK: Prevent Zip Slip / Path Traversal
            if (!destPathFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Unsafe zip entry blocked: {entry.FullName}");
            }

            var dir = Path.GetDirectoryName(destPathFull);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Existing files are overwritten.
            entry.ExtractToFile(destPathFull, overwrite: true);
        }
    }

    /// <summary>
    /// Combines relative paths safely. Blocks path traversal (e.g. prevents writing outside root).
    /// </summary>
    public static string SafeCombine(string root, string relativePath)
    {
        // A blank relative path maps to the root itself.
        if (string.IsNullOrWhiteSpace(relativePath)) return Path.GetFullPath(root);

        // Normalize separators and strip leading separators to prevent absolute path injection/bypass
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        // A drive- or volume-rooted remainder is rejected outright.
        if (Path.IsPathRooted(normalized))
            throw new InvalidDataException($"Rooted path blocked: {relativePath}");

        var rootFull = Path.GetFullPath(root);
        var combined = Path.GetFullPath(Path.Combine(rootFull, normalized));

        var rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        // The root itself (e.g. from ".") is allowed; anything else must sit under root plus
        // separator.
        if (!combined.Equals(rootFull, StringComparison.OrdinalIgnoreCase) &&
            !combined.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Path traversal blocked: {relativePath}");
        }
        return combined;
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        // ReadWrite sharing lets a file be hashed while another handle has it open.
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 131072, useAsync: true);
        var hash = await sha.ComputeHashAsync(fs, ct);
        // Lowercase hex; comparisons elsewhere are case-insensitive anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private PackReceipts LoadReceipts()
    {
        try
        {
            // A missing, unreadable or "null" receipts file yields empty receipts, which makes the
            // next check treat every pack as missing and rehash files.
            if (File.Exists(_receiptsPath))
                return JsonSerializer.Deserialize<PackReceipts>(File.ReadAllText(_receiptsPath), JsonOpts) ?? new PackReceipts();
        }
        catch { }
        return new PackReceipts();
    }

    private void SaveReceipts(PackReceipts receipts)
    {
        // Write failures are ignored, so receipts may lag behind the files on disk.
        try { File.WriteAllText(_receiptsPath, JsonSerializer.Serialize(receipts, JsonOpts)); }
        catch { }
    }

    /// <summary>
    /// Best-effort delete; errors are swallowed.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDirectoryIfEmpty(string dir)
    {
        // Deletes only an empty directory; errors are swallowed.
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
    }
}
