/*
 * Picks one of three runs from the arguments: "bugreport" prints what BugReportBuilder.Build
 * returns for the saved game path, "copy" runs FolderCopy with console progress and Ctrl+C
 * cancellation, and anything else is parsed as options for the launcher run. The launcher run
 * settles and saves the game path, tries a self-update through ManifestUpdater, fetches a content
 * pack through PackCatalog, then checks the game folder against that pack with ModInstaller. Exit
 * codes are 0 for success or an applied update, 1 for a failed pack download, copy or folder
 * check, and 2 for bad arguments.
 */
namespace Launcher;

/// <summary>
/// The start: the launcher run (self-update, pack download, game folder check), a bug report, or a folder copy.
/// </summary>
internal static class Program
{
    const string Usage = "Usage: Launcher.exe [--game PATH] [--manifest URL] [--downloads URL] [--modded]\n"
        + "       Launcher.exe bugreport\n"
        + "       Launcher.exe copy SOURCE DEST";

    public static int Main(string[] args)
    {
        // "bugreport" counts only as the sole argument; with anything after it, it reaches the
        // option loop and prints the usage.
        if (args.Length == 1 && args[0] == "bugreport")
        {
            Console.WriteLine(BugReportBuilder.Build(SettingsStore.Load().GamePath));
            return 0;
        }
        // Any other argument count after "copy" also falls through to the option loop, which
        // prints the usage and returns 2.
        if (args.Length == 3 && args[0] == "copy")
            return Copy(args[1], args[2]);

        string? game = null, downloads = null;
        // An empty manifest means "not given": ResolveManifestUrl then falls back to the saved
        // URL, then to its default.
        string manifest = "";
        bool modded = false;
        for (int i = 0; i < args.Length; i++)
        {
            // Without a following value, "--game" as the last argument misses its guarded case,
            // lands in default and exits 2.
            bool hasValue = i + 1 < args.Length;
            switch (args[i])
            {
                // The ++i consumes the value so it is not read as an option; when a flag repeats,
                // the last value wins.
                case "--game" when hasValue: game = args[++i]; break;
                case "--manifest" when hasValue: manifest = args[++i]; break;
                case "--downloads" when hasValue: downloads = args[++i]; break;
                case "--modded": modded = true; break;
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
        }
        return RunAsync(game, manifest, downloads, modded).GetAwaiter().GetResult();
    }

    static async Task<int> RunAsync(string? game, string manifest, string? downloads, bool modded)
    {
        ManifestUpdater.CleanupStaleExecutable();

        var settings = SettingsStore.Load();
        // Precedence is the command line, then the saved path if that folder exists, then
        // FindGamePath, then the saved path even though it is missing. For example, with "/old"
        // saved and gone and no candidate found, gamePath stays "/old" and nothing is saved.
        var gamePath = game ?? (Directory.Exists(settings.GamePath) ? settings.GamePath : SettingsStore.FindGamePath() ?? settings.GamePath);
        if (gamePath != settings.GamePath)
        {
            settings.GamePath = gamePath;
            SettingsStore.Save(settings);
        }

        try
        {
            var url = ManifestUpdater.ResolveManifestUrl(manifest);
            var release = await ManifestUpdater.FetchManifestAsync(url);
            // A null release skips the update. The hash comparison ignores case, so an upper-case
            // manifest hash still matches the running executable.
            if (release != null && !release.Sha256.Equals(ManifestUpdater.GetExecutableHash(), StringComparison.OrdinalIgnoreCase))
            {
                var file = await ManifestUpdater.DownloadReleaseAsync(url, release);
                // A null file or a false ApplyUpdate keeps the current executable running and
                // moves on to the pack.
                if (file != null && ManifestUpdater.ApplyUpdate(file))
                {
                    Console.WriteLine("Update applied: the new launcher has been started.");
                    return 0;
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log("Self-update failed", e);
            Console.WriteLine("Self-update failed: " + e.Message);
        }

        // InstallDirectory is static, so this override lasts for the rest of the process.
        if (downloads != null) PackCatalog.InstallDirectory = downloads;
        string pack;
        try
        {
            pack = await PackCatalog.DownloadPackAsync(modded, new ImmediateProgress<int>(percent => Console.WriteLine($"Pack download: {percent}%")));
        }
        catch (PatchException e)
        {
            Console.WriteLine("Pack download failed: " + e.Message);
            return 1;
        }

        var result = ModInstaller.SyncMods(settings.GamePath, pack);
        Console.WriteLine((result.Success ? "Game folder check passed. " : "Game folder check failed. ") + result.Message);
        return result.Success ? 0 : 1;
    }

    static int Copy(string source, string dest)
    {
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the token stops the copy and the cancel
        // message below is printed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        try
        {
            var progress = new ImmediateProgress<FolderCopy.CopyProgress>(p => Console.WriteLine($"{p.Percent}% {p.BytesCopied}/{p.BytesTotal} bytes {p.CurrentFile}"));
            // The copy returns the number of files it could not copy; the tests show that an
            // unlistable source counts as 1.
            int failed = FolderCopy.CopyAsync(source, dest, progress, cancellation.Token).GetAwaiter().GetResult();
            Console.WriteLine($"{failed} file(s) could not be copied.");
            return failed == 0 ? 0 : 1;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("The copy was cancelled.");
            return 1;
        }
    }

    /// <summary>Prints each report at once, in order, on the reporting thread.</summary>
    internal sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, no synchronization context is involved, so every report has
        /// run before the awaited call returns; the tests rely on this when they read the last
        /// report.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
