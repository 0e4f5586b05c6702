/*
 * Packages diagnostic information into a new zip archive on the user's desktop and returns its
 * path. Build creates the archive, writes one generated text entry from BuildSystemInfo, then adds
 * a fixed set of files plus the newest logs and crash folders. AddFile and AddText catch and log
 * their own errors, so a missing or unreadable source does not stop the rest of the archive. The
 * archive is finished when the using block in Build disposes it, before the path is returned.
 */
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using App.Resources;

namespace Launcher {
    internal static class BugReportBuilder {
        /// <summary>Собирает zip-архив ошибки; возвращает путь к нему.</summary>
        public static string Build(string gamePath) {
            var timestamp = DateTime.Now.ToString(StringTable.GetString34());
            // The machine name and the formatted timestamp go into the archive file name on the
            // desktop.
            var zipPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                System.FormattableString.Invariant($"{StringTable.GetString35()}{Environment.MachineName}{StringTable.GetString36()}{timestamp}{StringTable.GetString37()}"));
            var localDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString38(), StringTable.GetString39());
            var gameDataDir = Path.Combine(gamePath, StringTable.GetString38(), StringTable.GetString40(), StringTable.GetString41(), StringTable.GetString42());

            // Create mode needs a new file, and errors from opening the archive are not caught
            // here, so they reach the caller.
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create)) {
                AddText(archive, StringTable.GetString43(), BuildSystemInfo(gamePath));

                // The logger path may be null, and AddFile skips a null path without logging.
                AddFile(archive, Logger.LogFilePath, StringTable.GetString44());
                AddFile(archive, Path.Combine(localDataDir, StringTable.GetString45(), StringTable.GetString46()), StringTable.GetString47());
                AddFile(archive, Path.Combine(gameDataDir, StringTable.GetString48()), StringTable.GetString49());
                AddFile(archive, Path.Combine(gameDataDir, StringTable.GetString50(), StringTable.GetString51(), StringTable.GetString52()), StringTable.GetString53());
                AddFile(archive, Path.Combine(gameDataDir, StringTable.GetString54()), StringTable.GetString55());

                try {
                    var logsDir = Path.Combine(localDataDir, StringTable.GetString45());
                    if (Directory.Exists(logsDir)) {
                        // Only the two most recently written matching files are added, each under
                        // a prefix plus its own file name.
                        foreach (var file in Directory.GetFiles(logsDir, StringTable.GetString56()).OrderByDescending(File.GetLastWriteTimeUtc).Take(2))
                            AddFile(archive, file, StringTable.GetString57() + Path.GetFileName(file));
                    }
                } catch (Exception error) {
                    // A failure while listing logs is only logged, so the crash section below
                    // still runs.
                    Logger.Log(StringTable.GetString58(), error);
                }

                try {
                    var crashesDir = Path.Combine(localDataDir, StringTable.GetString59());
                    if (Directory.Exists(crashesDir)) {
                        // Takes the three newest crash directories by last-write time and adds up
                        // to two files from each.
                        foreach (var dir in Directory.GetDirectories(crashesDir).OrderByDescending(Directory.GetLastWriteTimeUtc).Take(3)) {
                            var dirName = Path.GetFileName(dir);
                            // The directory name is part of each entry name, so files with the
                            // same name from different crashes get different entries.
                            AddFile(archive, Path.Combine(dir, StringTable.GetString60()), StringTable.GetString61() + dirName + StringTable.GetString62());
                            AddFile(archive, Path.Combine(dir, StringTable.GetString63()), StringTable.GetString61() + dirName + StringTable.GetString64());
                        }
                    }
                } catch (Exception error) {
                    Logger.Log(StringTable.GetString65(), error);
                }
            }
            // The path is returned even if some entries were skipped or failed.
            return zipPath;
        }

        /// <summary>
        /// Builds one line per fact, and any null launcher state value is replaced by the same
        /// placeholder string.
        /// </summary>
        private static string BuildSystemInfo(string gamePath) {
            var builder = new StringBuilder();
            builder.AppendLine(StringTable.GetString66() + DateTime.Now.ToString(StringTable.GetString67()));
            builder.AppendLine(StringTable.GetString68() + Application.ProductVersion);
            builder.AppendLine(StringTable.GetString69() + Environment.OSVersion + StringTable.GetString70() + Environment.Is64BitOperatingSystem + StringTable.GetString71());
            builder.AppendLine(StringTable.GetString72() + Environment.MachineName + StringTable.GetString73() + Environment.UserName);
            builder.AppendLine(StringTable.GetString74() + Application.ExecutablePath);
            builder.AppendLine(StringTable.GetString75() + gamePath);
            builder.AppendLine(StringTable.GetString76() + (LauncherState.Installed ?? StringTable.GetString77()));
            builder.AppendLine(StringTable.GetString78() + (LauncherState.Fuse ?? StringTable.GetString77()));
            // The pid is appended as it is, with no null placeholder.
            builder.AppendLine(StringTable.GetString79() + LauncherState.FusePid);
            builder.AppendLine(StringTable.GetString80() + (LauncherState.Game ?? StringTable.GetString77()));
            return builder.ToString();
        }

        /// <summary>
        /// A null or missing path returns without creating an entry or logging, while any other
        /// failure is logged with the entry name.
        /// </summary>
        private static void AddFile(ZipArchive archive, string? path, string entryName) {
            try {
                if (path is null || !File.Exists(path)) return;
                using var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                using var source = File.OpenRead(path);
                source.CopyTo(entryStream);
            } catch (Exception error) {
                Logger.Log(StringTable.GetString81() + entryName, error);
            }
        }

        private static void AddText(ZipArchive archive, string entryName, string text) {
            try {
                // Disposing the writer also closes the entry stream, and Encoding.UTF8 writes a
                // byte order mark before the text.
                using var writer = new StreamWriter(archive.CreateEntry(entryName, CompressionLevel.Optimal).Open(), Encoding.UTF8);
                writer.Write(text);
            } catch (Exception error) {
                Logger.Log(StringTable.GetString82() + entryName, error);
            }
        }
    }
}
