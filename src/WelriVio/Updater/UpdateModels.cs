/*
 * JSON shapes the updater reads and builds. They cover the release manifest of launcher, packs and
 * loose files, a receipt record and the plan derived from comparing them. They also cover progress
 * reports and the server's status and news feeds.
 */
namespace WelriVio;

public sealed class ReleaseManifest
{
    public FileEntry? Launcher { get; set; }
    /// <summary>
    /// In the tests, with FileBase "files", an entry whose Path is "packs/data.zip" is fetched from
    /// files/packs/data.zip under the server address.
    /// </summary>
    public string? FileBase { get; set; }
    public List<PackEntry> Packs { get; set; } = [];
    public List<FileEntry> Files { get; set; } = [];
}

public sealed class PackEntry
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// The tests show a pack with ExtractTo "Data" holding World/terrain.txt installed at
    /// Data/World/terrain.txt under the install folder.
    /// </summary>
    public string ExtractTo { get; set; } = "";
}

public sealed class FileEntry
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// The tests show a file with this set and different local contents left out of a normal plan,
    /// yet listed in a full repair.
    /// </summary>
    public bool PreserveLocal { get; set; }
}

public sealed class PackReceipts
{
    public Dictionary<string, string> InstalledPacks { get; set; } = [];
    public Dictionary<string, CachedFileStamp> FileHashes { get; set; } = [];
}

public sealed class CachedFileStamp
{
    public long Size { get; set; }
    public long LastWriteTicks { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class UpdatePlan
{
    public ReleaseManifest Manifest { get; set; } = new();
    public bool NeedsLauncherSelfUpdate { get; set; }
    public List<PackEntry> MissingPacks { get; set; } = [];
    public List<FileEntry> OutdatedFiles { get; set; } = [];
    /// <summary>
    /// Recomputed on each read from declared sizes. One 300-byte pack plus files of 10 and 20 bytes
    /// gives 330.
    /// </summary>
    public long TotalDownloadBytes => MissingPacks.Sum(p => p.Size) + OutdatedFiles.Sum(f => f.Size);
}

/// <summary>
/// Fraction runs from 0 to 1; the tests expect a final report of stage "done" at 1.0.
/// </summary>
public sealed record UpdateProgressInfo(string Stage, string Message, double Fraction,
    long BytesDone, long BytesTotal, double BytesPerSecond);

public sealed class ServerStatusDto
{
    public bool Online { get; set; }
    public int Players { get; set; }
    public string? Message { get; set; }
}

public sealed class NewsFeedDto
{
    public List<NewsItemDto> Items { get; set; } = [];
}

public sealed class NewsItemDto
{
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
    public string Url { get; set; } = "";
}
