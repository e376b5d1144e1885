/*
 * Runs the launcher as a console program. It first clears a file named after --cleanup, then reads
 * launcher.json next to the executable, prints server status and news, and builds an update plan
 * (every pack and file when --repair is passed). Next it either hands off to a newer launcher or
 * installs game updates and writes the game's settings. Any exception prints its message and exits
 * with code 1.
 */
using System.Text.Json;
using WelriVio;

var cleanupIndex = Array.IndexOf(args, "--cleanup");
if (cleanupIndex >= 0 && cleanupIndex + 1 < args.Length)
{
    // Twenty tries 250 ms apart give the file about five seconds to be released. The tests show a
    // swapped-in launcher started with --cleanup pointing at the old launcher's .old copy.
    for (var attempt = 0; attempt < 20; attempt++)
    {
        try { File.Delete(args[cleanupIndex + 1]); break; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Task.Delay(250); }
    }
}

try
{
    var baseDir = AppContext.BaseDirectory;
    var cfg = JsonSerializer.Deserialize<LauncherConfig>(
        File.ReadAllText(Path.Combine(baseDir, "launcher.json")), JsonSerializerOptions.Web) ?? new LauncherConfig();
    // Path.Combine returns InstallDir unchanged when it is rooted, and the base directory itself
    // when it is empty.
    var installDir = Path.Combine(baseDir, cfg.InstallDir);
    var launcherExe = Environment.ProcessPath ?? "";
    var progress = new ConsoleProgress();
    using var updater = new GameUpdater(cfg.UpdateUrl, installDir, Path.Combine(baseDir, "launcher.log"));

    var status = await updater.FetchStatusAsync(default);
    Console.WriteLine(status is null
        ? "Máy chủ không phản hồi."
        : $"Máy chủ: {(status.Online ? "trực tuyến" : "ngoại tuyến")}, {status.Players} người chơi. {status.Message}");
    foreach (var item in (await updater.FetchNewsAsync(default))?.Items ?? [])
        Console.WriteLine($"[{item.Date}] {item.Title}");

    var plan = await updater.CheckForUpdatesAsync(args.Contains("--repair"), launcherExe, progress, default);
    Console.WriteLine($"Cần tải: {plan.MissingPacks.Count} gói, {plan.OutdatedFiles.Count} tệp ({plan.TotalDownloadBytes} byte).");
    // The && means the self-update only runs when the plan asks for it. A successful hand-off
    // exits before game updates; a false result falls through and updates in this process.
    if (plan.NeedsLauncherSelfUpdate && await updater.ApplySelfUpdateAsync(plan.Manifest, launcherExe, progress, default))
        return 0;
    await updater.ApplyUpdatesAsync(plan, progress, default);
    GameUpdater.SyncGameAppSettings(installDir, cfg);
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<UpdateProgressInfo>
{
    /// <summary>
    /// Fraction is a 0–1 share and BytesPerSecond a byte rate. Fraction 0.456 prints 46%, and
    /// 2,560,000 B/s prints 2500 KB/s.
    /// </summary>
    public void Report(UpdateProgressInfo info) => Console.WriteLine(info.Stage == "download"
        ? $"[{info.Stage}] {info.Fraction * 100:F0}% {info.Message} ({info.BytesPerSecond / 1024:F0} KB/s)"
        : $"[{info.Stage}] {info.Fraction * 100:F0}% {info.Message}");
}
