/*
 * Settings read from launcher.json: update server address, install folder, game server endpoint
 * and display options.
 */
namespace WelriVio;

public sealed class LauncherConfig
{
    public string UpdateUrl { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public string GameHost { get; set; } = "";
    public int GamePort { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool FullScreen { get; set; }
    public string QualityPreset { get; set; } = "";
}
