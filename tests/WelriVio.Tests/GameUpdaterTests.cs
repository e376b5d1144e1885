/*
 * Tests GameUpdater against a real HTTP server, started for each test on a free loopback port,
 * serving a temporary folder. Each test writes manifests, zipped packs and files into that folder,
 * runs the updater into a separate install folder, then checks the disk, the plan or the thrown
 * exception. Helpers compute sizes and lowercase SHA-256 hashes from the exact bytes served, so
 * entries match unless a test changes them on purpose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using WelriVio.Stubs;

namespace WelriVio.Tests;

public sealed class GameUpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own unique temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("welrivio-").FullName;
    private readonly WebApplication _server;
    private readonly GameUpdater _updater;

    public GameUpdaterTests()
    {
        Directory.CreateDirectory(Served);
        // Port 0 lets the system pick a free port; _server.Urls then holds the real bound address
        // the updater is given.
        _server = UpdateServer.Start(Served, "http://127.0.0.1:0");
        _updater = new GameUpdater(_server.Urls.First(), Install, Path.Combine(_root, "launcher.log"));
    }

    private string Served => Path.Combine(_root, "server");
    private string Install => Path.Combine(_root, "install");

    public void Dispose()
    {
        // The updater and server are closed first; the temporary tree is removed last, after both.
        _updater.Dispose();
        _server.DisposeAsync().AsTask().Wait();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Status_ComesFromApiThenStatusJson_ElseNull()
    {
        // The api/status file is served at that path, so the updater's first choice answers.
        // Deleting it shows the fallback to status.json, and deleting both yields null.
        Serve("api/status", """{"online":true,"players":7,"message":"api"}""");
        Serve("status.json", """{"online":false,"players":0,"message":"file"}""");
        var status = await _updater.FetchStatusAsync(default);
        Assert.True(status!.Online);
        Assert.Equal(7, status.Players);

        File.Delete(Path.Combine(Served, "api/status"));
        Assert.Equal("file", (await _updater.FetchStatusAsync(default))!.Message);

        File.Delete(Path.Combine(Served, "status.json"));
        Assert.Null(await _updater.FetchStatusAsync(default));
    }

    [Fact]
    public async Task News_IsRead_ElseNull()
    {
        // Before news.json exists the request fails and the result is null.
        Assert.Null(await _updater.FetchNewsAsync(default));
        Serve("news.json", """{"items":[{"title":"Sự kiện","date":"2026-12-01","url":"x"}]}""");
        Assert.Equal("Sự kiện", Assert.Single((await _updater.FetchNewsAsync(default))!.Items).Title);
    }

    [Fact]
    public async Task Check_FindsWhatDiffers_AndFullRepairChecksEverything()
    {
        var launcher = Path.Combine(_root, "launcher");
        File.WriteAllText(launcher, "old launcher");
        var receipted = ServePack("receipted", ("a.txt", "a"));
        ServeManifest(new ReleaseManifest { Packs = [receipted] });
        // Installing the "receipted" pack first makes a later normal check treat it as present;
        // only a full repair lists it again.
        await _updater.ApplyUpdatesAsync(await CheckAsync(), null, default);
        ServeManifest(new ReleaseManifest
        {
            Launcher = ServeFile("new-launcher", "new launcher"),
            Packs = [ServePack("missing", ("b.txt", "b")), receipted],
            Files = [ServeFile("missing.txt", "one"), ServeFile("changed.txt", "two"), ServeFile("kept.json", "{}", true)]
        });
        // "TWO" hashes differently from the served "two", so changed.txt is outdated. kept.json
        // also differs but is marked to preserve local contents.
        WriteInstalled("changed.txt", "TWO");
        WriteInstalled("kept.json", "[]");

        // The local launcher's "old launcher" text differs from the manifest's launcher entry, so
        // a self-update is flagged.
        var plan = await CheckAsync(launcher: launcher);
        Assert.True(plan.NeedsLauncherSelfUpdate);
        Assert.Equal(["missing"], plan.MissingPacks.Select(p => p.Id));
        // Outdated files keep manifest order; kept.json is absent because it is preserved locally.
        Assert.Equal(["missing.txt", "changed.txt"], plan.OutdatedFiles.Select(f => f.Path));

        // Full repair lists every pack and file, ignoring receipts and preserved files.
        var repair = await CheckAsync(true, launcher);
        Assert.Equal(["missing", "receipted"], repair.MissingPacks.Select(p => p.Id));
        Assert.Equal(["missing.txt", "changed.txt", "kept.json"], repair.OutdatedFiles.Select(f => f.Path));
    }

    [Fact]
    public async Task Apply_InstallsPacksAndFiles_ThenCheckFindsNothing()
    {
        ServeManifest(new ReleaseManifest
        {
            Packs = [ServePack("data", ("World/terrain.txt", "terrain"))],
            Files = [ServeFile("Local/version.txt", "1.0")]
        });
        var progress = new ProgressLog();

        await _updater.ApplyUpdatesAsync(await CheckAsync(), progress, default);

        // ExtractTo "Data" prefixes the zip entry path inside the install folder.
        Assert.Equal("terrain", File.ReadAllText(Path.Combine(Install, "Data/World/terrain.txt")));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Install, "Local/version.txt")));
        Assert.Equal(("done", 1.0), (progress[^1].Stage, progress[^1].Fraction));
        // A second check after applying finds zero bytes left to download.
        Assert.Equal(0, (await CheckAsync()).TotalDownloadBytes);
    }

    [Fact]
    public async Task Apply_ResumesPartFileWithRange()
    {
        // The manifest describes 1009 bytes starting "original-", while the server's copy starts
        // "ORIGINAL-". With the 9-byte part file holding "original-", the result matches only if
        // those 9 bytes are kept and the remaining 1000 are fetched from offset 9. A full fresh
        // download would carry the uppercase prefix and fail the hash.
        var original = Encoding.ASCII.GetBytes("original-" + new string('x', 1000));
        var served = Encoding.ASCII.GetBytes("ORIGINAL-" + new string('x', 1000));
        Serve("files/big.bin", served);
        ServeManifest(new ReleaseManifest { Files = [new FileEntry { Path = "big.bin", Size = original.Length, Sha256 = Sha(original) }] });
        WriteInstalled("big.bin.part", "original-");

        await _updater.ApplyUpdatesAsync(await CheckAsync(), null, default);

        Assert.Equal(original, File.ReadAllBytes(Path.Combine(Install, "big.bin")));
    }

    [Fact]
    public async Task Apply_WrongHash_FailsWithIOException()
    {
        var entry = ServeFile("file.txt", "content");
        // Replacing the hash with that of "other" forces a mismatch; the install must throw and
        // leave no file at the target.
        entry.Sha256 = Sha("other"u8.ToArray());
        ServeManifest(new ReleaseManifest { Files = [entry] });
        var plan = await CheckAsync();

        await Assert.ThrowsAsync<IOException>(() => _updater.ApplyUpdatesAsync(plan, null, default));
        Assert.False(File.Exists(Path.Combine(Install, "file.txt")));
    }

    [Fact]
    public async Task SelfUpdate_SwapsLauncher_AndStartsItWithCleanup()
    {
        var launcher = Path.Combine(_root, "launcher");
        File.WriteAllText(launcher, "old launcher");
        // Marks the old launcher user-executable before the swap.
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var argsFile = Path.Combine(_root, "args.txt");
        // The script writes its arguments to a temporary file and renames it, so the polling below
        // never reads a half-written file.
        var script = $"#!/bin/sh\necho \"$@\" > '{argsFile}.tmp' && mv '{argsFile}.tmp' '{argsFile}'\n";
        // This manifest is passed straight in, not served; the launcher bytes come from
        // files/launcher.sh.
        var manifest = new ReleaseManifest { FileBase = "files", Launcher = ServeFile("launcher.sh", script) };

        Assert.True(await _updater.ApplySelfUpdateAsync(manifest, launcher, null, default));

        Assert.Equal(script, File.ReadAllText(launcher));
        // Waits up to 100 × 100 ms, about ten seconds, for the started launcher to write its
        // arguments.
        for (var i = 0; i < 100 && !File.Exists(argsFile); i++) await Task.Delay(100);
        // Matches the --cleanup handling at the launcher's start, which deletes the .old copy.
        Assert.Equal($"--cleanup {launcher}.old", File.ReadAllText(argsFile).Trim());
    }

    [Fact]
    public async Task SafePaths_BlockTraversal()
    {
        // "../x" would resolve outside the install folder, so the combine is refused.
        Assert.Throws<InvalidDataException>(() => GameUpdater.SafeCombine(Install, "../x"));
        // Data/../x would land at install/x, outside the pack's folder; applying must throw before
        // writing it.
        ServeManifest(new ReleaseManifest { Packs = [ServePack("evil", ("../x", "escaped"))] });
        var plan = await CheckAsync();

        await Assert.ThrowsAsync<InvalidDataException>(() => _updater.ApplyUpdatesAsync(plan, null, default));
        Assert.False(File.Exists(Path.Combine(Install, "x")));
    }

    [Fact]
    public void SyncGameAppSettings_PatchesSettings_AndLeavesMissingFileAlone()
    {
        // The host has surrounding spaces and QualityPreset is left empty; the assertions expect a
        // trimmed host and "Auto".
        var cfg = new LauncherConfig { GameHost = " mu.test ", GamePort = 55901, Width = 1920, Height = 1080, FullScreen = true };
        GameUpdater.SyncGameAppSettings(Install, cfg);
        // A missing appsettings.json is not created.
        Assert.False(File.Exists(Path.Combine(Install, "appsettings.json")));

        var path = WriteInstalled("appsettings.json", """{"Logging":{},"MuOnlineSettings":{"ConnectServerHost":"old"}}""");
        GameUpdater.SyncGameAppSettings(Install, cfg);

        var root = JsonNode.Parse(File.ReadAllText(path))!;
        var mu = root["MuOnlineSettings"]!;
        // Existing sections such as Logging survive; only MuOnlineSettings values are set, with
        // Graphics added beneath it.
        Assert.NotNull(root["Logging"]);
        Assert.Equal("mu.test", (string?)mu["ConnectServerHost"]);
        Assert.Equal(55901, (int?)mu["ConnectServerPort"]);
        Assert.Equal(1920, (int?)mu["Graphics"]!["Width"]);
        Assert.Equal(1080, (int?)mu["Graphics"]!["Height"]);
        Assert.True((bool?)mu["Graphics"]!["IsFullScreen"]);
        Assert.Equal("Auto", (string?)mu["Graphics"]!["QualityPreset"]);
    }

    private void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));

    private void Serve(string path, byte[] data)
    {
        var full = Path.Combine(Served, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
    }

    private void ServeManifest(ReleaseManifest manifest)
    {
        // Every served manifest uses "files" as its base, so entry paths resolve under the files/
        // folder written by these helpers.
        manifest.FileBase = "files";
        Serve("manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, JsonSerializerOptions.Web));
    }

    private Task<UpdatePlan> CheckAsync(bool fullRepair = false, string launcher = "") =>
        _updater.CheckForUpdatesAsync(fullRepair, launcher, null, default);

    private FileEntry ServeFile(string path, string text, bool preserveLocal = false)
    {
        var data = Encoding.UTF8.GetBytes(text);
        Serve("files/" + path, data);
        // Size and hash come from the exact bytes served, so the entry matches unless a test
        // changes it.
        return new FileEntry { Path = path, Size = data.Length, Sha256 = Sha(data), PreserveLocal = preserveLocal };
    }

    private PackEntry ServePack(string id, params (string Name, string Text)[] entries)
    {
        using var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive closes. Closing the archive
        // before ToArray writes the zip's central directory, without which the bytes are not a
        // readable zip.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(text);
        var data = zip.ToArray();
        Serve($"files/packs/{id}.zip", data);
        return new PackEntry { Id = id, Path = $"packs/{id}.zip", Size = data.Length, Sha256 = Sha(data), ExtractTo = "Data" };
    }

    private string WriteInstalled(string path, string text)
    {
        var full = Path.Combine(Install, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Lowercase hex, 64 characters, the form used for every Sha256 value in these manifests.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Records each report in arrival order, so [^1] is the last one sent.
    /// </summary>
    private sealed class ProgressLog : List<UpdateProgressInfo>, IProgress<UpdateProgressInfo>
    {
        public void Report(UpdateProgressInfo value) => Add(value);
    }
}
