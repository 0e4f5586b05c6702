namespace Launcher;

/// <summary>
/// What the launcher knows of the game and its processes; null while unknown. The bug report reads it.
/// </summary>
internal static class LauncherState
{
    public static string? Installed { get; set; }

    public static string? Fuse { get; set; }

    public static int FusePid { get; set; }

    public static string? Game { get; set; }
}
