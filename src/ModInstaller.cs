/*
 * Checks a game folder against a package archive. InstallPackage hashes each archive entry into a
 * manifest, adds two fixed placeholder entries, and records the listed paths under two prefixes.
 * It also records the files sitting directly in two game folders, then saves the manifest as JSON
 * in the settings data directory. SyncMods rebuilds that manifest when it is missing, unreadable,
 * or recorded for another game path or archive hash, then checks each listed file and looks for
 * unlisted ones. Only a run with no violations saves the manifest again, caching write times so
 * unchanged files skip rehashing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;

namespace Launcher
{
    /// <summary>
    /// Records a manifest of the game files delivered by a mod package and checks the game
    /// directory against it. Files the package did not list, or whose content changed, are reported.
    /// </summary>
    internal static class ModInstaller
    {
        private const string BinariesDir = "TheIsle/Binaries/Win64";
        private const string PaksDir = "TheIsle/Content/Paks";
        private const string ModsDir = "TheIsle/Binaries/Win64/ue4ss/Mods";
        private const string PakModsDir = "TheIsle/Content/Paks/~mods";

        /// <summary>
        /// Because this array is empty, the prefix test in CheckAllowedDir excludes no file; any
        /// prefix added here lets files under it pass the unlisted-file check.
        /// </summary>
        private static readonly string[] ExcludedPrefixes = Array.Empty<string>();

        /// <summary>
        /// Success is true only when SyncMods found no violation; on failure Message holds a single
        /// reason or up to five violation lines.
        /// </summary>
        public sealed record SyncResult(bool Success, string Message);

        private sealed class ManifestFile
        {
            [JsonPropertyName("Path")]
            public string Path { get; set; } = StringTable.GetString27();

            [JsonPropertyName("Size")]
            public long Size { get; set; }

            [JsonPropertyName("Sha256")]
            public string Sha256 { get; set; } = StringTable.GetString27();

            /// <summary>
            /// Ticks of the file's last UTC write time. InstallPackage always writes 0 here, which
            /// means no cached time and forces SyncMods to hash the file.
            /// </summary>
            [JsonPropertyName("MtimeUtc")]
            public long MtimeUtc { get; set; }
        }

        private sealed class Manifest
        {
            [JsonPropertyName("GamePath")]
            public string GamePath { get; set; } = StringTable.GetString27();

            [JsonPropertyName("PackSha")]
            public string PackSha { get; set; } = StringTable.GetString27();

            [JsonPropertyName("Files")]
            public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

            /// <summary>
            /// ModsAllowed and PakModsAllowed hold forward-slash relative paths, matched against
            /// GameRel results. BinAllowed and PaksAllowed hold bare file names from RootFilesOf.
            /// </summary>
            [JsonPropertyName("ModsAllowed")]
            public List<string> ModsAllowed { get; set; } = new List<string>();

            [JsonPropertyName("PakModsAllowed")]
            public List<string> PakModsAllowed { get; set; } = new List<string>();

            [JsonPropertyName("BinAllowed")]
            public List<string> BinAllowed { get; set; } = new List<string>();

            [JsonPropertyName("PaksAllowed")]
            public List<string> PaksAllowed { get; set; } = new List<string>();
        }

        private static string ManifestPath => Path.Combine(SettingsStore.DataDirectory, StringTable.GetString83());

        /// <summary>Current manifest (null if missing or corrupt).</summary>
        private static Manifest? GetSnapshot()
        {
            // A missing file, a read error or invalid JSON all yield null, which SyncMods answers
            // by rebuilding the manifest.
            try
            {
                if (!File.Exists(ManifestPath)) { return null; }
                return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(ManifestPath));
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the manifest from the package contents and the current root folders of the game, then stores it.
        /// </summary>
        public static void InstallPackage(string gamePath, string packFile)
        {
            // Every failure, including an unreadable archive, is logged and swallowed, so the
            // stored manifest may stay absent or stale; callers must read it back.
            try
            {
                var snap = new Manifest
                {
                    GamePath = gamePath,
                    PackSha = Sha256File(packFile),
                };
                using (ZipArchive archive = ZipFile.OpenRead(packFile))
                {
                    foreach (var (rel, zipEntry) in WalkPackage(archive))
                    {
                        // Size is the uncompressed entry length and MtimeUtc is 0, so the first
                        // sync hashes every listed file.
                        snap.Files.Add(new ManifestFile
                        {
                            Path = rel,
                            Size = zipEntry.Length,
                            Sha256 = ShaEntry(zipEntry),
                            MtimeUtc = 0
                        });
                    }
                }
                // Two extra entries share the hash of a table string and a fixed size of 6, so
                // game files at those paths must match that length and content unless
                // IsProtectedNonLua exempts them.
                string placeholderSha = Sha256Bytes(Encoding.UTF8.GetBytes(StringTable.GetString84()));
                foreach (string path in new[] { StringTable.GetString85(), StringTable.GetString86() })
                {
                    snap.Files.Add(new ManifestFile { Path = path, Size = 6, Sha256 = placeholderSha, MtimeUtc = 0 });
                }
                // The prefix tests ignore case and run after the placeholders are added, so
                // placeholder paths land in these lists too if they match.
                snap.ModsAllowed = snap.Files
                    .Where(f => f.Path.StartsWith(StringTable.GetString366(), StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.Path).ToList();
                snap.PakModsAllowed = snap.Files
                    .Where(f => f.Path.StartsWith(StringTable.GetString367(), StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.Path).ToList();
                // These lists snapshot the current folder contents, so any file sitting directly
                // in those folders when the manifest is built is accepted by later syncs.
                snap.BinAllowed = RootFilesOf(gamePath, StringTable.GetString87());
                snap.PaksAllowed = RootFilesOf(gamePath, StringTable.GetString88());
                Save(snap);
                Logger.Log(StringTable.GetString89() + snap.Files.Count + StringTable.GetString90() + snap.BinAllowed.Count + StringTable.GetString91() + snap.PaksAllowed.Count);
            }
            catch (Exception ex) { Logger.Log(StringTable.GetString92(), ex); }
        }

        /// <summary>Checks the game directory against the manifest of the given package.</summary>
        public static SyncResult SyncMods(string gamePath, string packFile)
        {
            // Input errors return a failed result instead of throwing, but an existing archive
            // that cannot be read still throws from the hashing below.
            if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            { return new SyncResult(false, StringTable.GetString93()); }
            if (!File.Exists(packFile)) { return new SyncResult(false, StringTable.GetString94()); }

            string packSha = Sha256File(packFile);
            Manifest? snap = GetSnapshot();
            if (snap is null || !string.Equals(snap.GamePath, gamePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(snap.PackSha, packSha, StringComparison.OrdinalIgnoreCase))
            {
                // InstallPackage catches its own exceptions, so the manifest is read again here,
                // and a null result, or one still recorded for another pack, is handled just below.
                InstallPackage(gamePath, packFile); // first run or a different pack
                snap = GetSnapshot();
            }
            // Example: if the archive could not be opened, InstallPackage saved nothing and
            // GetSnapshot returns the old manifest or null. This check then fails the sync rather
            // than comparing against the wrong package.
            if (snap is null || !string.Equals(snap.PackSha, packSha, StringComparison.OrdinalIgnoreCase)) { return new SyncResult(false, StringTable.GetString95()); }

            var violations = new List<string>();
            // Updated manifest: collects the entries that passed, with their current mtime cached.
            var updatedSnap = new Manifest
            {
                GamePath = snap.GamePath,
                PackSha = snap.PackSha,
                ModsAllowed = snap.ModsAllowed,
                PakModsAllowed = snap.PakModsAllowed,
                BinAllowed = snap.BinAllowed,
                PaksAllowed = snap.PaksAllowed,
            };
            // Each listed file ends one of three ways. A missing file is a violation unless
            // exempt. An exempt, present file is copied with its current size and write time, with
            // no content check. Any other file is compared by size and hash and copied only on a
            // match.
            foreach (var f in snap.Files)
            {
                string abs = GameAbs(gamePath, f.Path);
                bool isMod = IsProtectedNonLua(f.Path);
                if (!File.Exists(abs))
                {
                    // a missing file only counts when it is not one of the user-toggled files
                    if (!isMod) { violations.Add(StringTable.GetString96() + f.Path); }
                    continue;
                }
                var fi = new FileInfo(abs);
                if (isMod)
                {
                    updatedSnap.Files.Add(new ManifestFile { Path = f.Path, Size = fi.Length, Sha256 = f.Sha256, MtimeUtc = fi.LastWriteTimeUtc.Ticks });
                    continue;
                }
                // Size is compared first because it is cheap; a length mismatch is reported
                // without hashing.
                if (fi.Length != f.Size) { violations.Add(StringTable.GetString97() + f.Path); continue; }
                long curMtime = fi.LastWriteTimeUtc.Ticks;
                string? currentSha = null;
                // Example: a fresh manifest stores 0, so the first sync hashes the file and
                // caches, say, tick 500. A later sync that reads 500 again skips hashing, while
                // 501 forces it.
                if (f.MtimeUtc == 0 || curMtime != f.MtimeUtc)
                {
                    // mtime changed (or no cached mtime): only here do we hash
                    currentSha = Sha256File(abs);
                }
                // A null currentSha means hashing was skipped because the mtime was unchanged, so
                // the file is accepted.
                if (currentSha != null && !currentSha.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                { violations.Add(StringTable.GetString97() + f.Path); }
                else
                {
                    // The stored size equals the current length, since the size check passed; only
                    // the write time is refreshed.
                    updatedSnap.Files.Add(new ManifestFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256, MtimeUtc = curMtime });
                }
            }
            // These passes add violations only for present but unlisted files; files matched by
            // IsProtectedGenerated pass in every folder checked.
            CheckAllowedDir(gamePath, StringTable.GetString98(), snap.ModsAllowed, violations);
            CheckAllowedDir(gamePath, StringTable.GetString99(), snap.PakModsAllowed, violations);
            CheckAllowedRootFiles(gamePath, StringTable.GetString87(), snap.BinAllowed, violations);
            CheckAllowedRootFiles(gamePath, StringTable.GetString88(), snap.PaksAllowed, violations);

            // with violations the manifest is not rewritten
            if (violations.Count > 0)
            {
                Logger.Log(StringTable.GetString100() + violations.Count + StringTable.GetString101() + string.Join(StringTable.GetString102(), violations));
                string sample = string.Join(StringTable.GetString102(), violations.Take(5));
                // Example: seven violations give five joined lines plus a table suffix; exactly
                // five give no suffix.
                if (violations.Count > 5) { sample += StringTable.GetString103(); }
                return new SyncResult(false, sample);
            }
            // Reaching here means no violation, so the cached write times and refreshed exempt
            // entries become the baseline for the next sync.
            Save(updatedSnap);
            return new SyncResult(true, StringTable.GetString27());
        }

        /// <summary>
        /// Maps each file entry to a forward-slash game-relative path. Entries starting with either
        /// of two table prefixes keep only their file name: the first goes under a fixed base, the
        /// second under the PakModsAllowed prefix. All other entries keep their full archive path
        /// under that same fixed base.
        /// </summary>
        private static IEnumerable<(string RelPath, ZipArchiveEntry Entry)> WalkPackage(ZipArchive archive)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // An empty Name marks a folder entry, whose full name ends in a slash, so only
                // files are listed.
                if (string.IsNullOrEmpty(entry.Name)) { continue; }
                string fullName = entry.FullName.Replace('\\', '/');
                string rel;
                if (fullName.StartsWith(StringTable.GetString142(), StringComparison.OrdinalIgnoreCase))
                { rel = StringTable.GetString368() + entry.Name; }
                else if (fullName.StartsWith(StringTable.GetString369(), StringComparison.OrdinalIgnoreCase))
                { rel = StringTable.GetString367() + entry.Name; }
                else
                { rel = StringTable.GetString368() + fullName; }
                yield return (rel, entry);
            }
        }

        /// <summary>
        /// Decides which files SyncMods treats as user-toggled, exempting them from the
        /// missing-file and content checks. The name is lowercased first. One exact name is never
        /// exempt; after that, five exact names, a substring and five extensions each make a file
        /// exempt.
        /// </summary>
        private static bool IsProtectedNonLua(string localRel)
        {
            string name = Path.GetFileName(localRel).ToLowerInvariant();
            if (name == StringTable.GetString85()) { return false; }
            if (name == StringTable.GetString106() || name == StringTable.GetString107() || name == StringTable.GetString108() || name == StringTable.GetString109() || name == StringTable.GetString110())
            { return true; }
            if (name.Contains(StringTable.GetString111())) { return true; }
            string ext = Path.GetExtension(name);
            return ext == StringTable.GetString112() || ext == StringTable.GetString113() || ext == StringTable.GetString114() || ext == StringTable.GetString115() || ext == StringTable.GetString116();
        }

        /// <summary>
        /// Used only by the unlisted-file checks and looser than IsProtectedNonLua: it also accepts
        /// a file whose extension equals the substring table entry.
        /// </summary>
        private static bool IsProtectedGenerated(string localRel)
        {
            if (IsProtectedNonLua(localRel)) { return true; }
            string name = Path.GetFileName(localRel).ToLowerInvariant();
            if (name.Contains(StringTable.GetString111())) { return true; }
            string ext = Path.GetExtension(name);
            return ext == StringTable.GetString111() || ext == StringTable.GetString112() || ext == StringTable.GetString113() || ext == StringTable.GetString114() || ext == StringTable.GetString115() || ext == StringTable.GetString116();
        }

        /// <summary>
        /// Returns bare file names, not relative paths, which is why CheckAllowedRootFiles compares
        /// names.
        /// </summary>
        private static List<string> RootFilesOf(string gamePath, string relDir)
        {
            // not recursive: only the direct child files of the folder
            string dir = GameAbs(gamePath, relDir);
            // A missing folder gives an empty list rather than throwing.
            return !Directory.Exists(dir) ? new List<string>()
                : Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Walks the folder recursively with a table search pattern. It flags each file whose
        /// relative path is not listed, not under an excluded prefix and not protected; a missing
        /// folder adds nothing.
        /// </summary>
        private static void CheckAllowedDir(string gamePath, string subDir, List<string> listedRel, List<string> violations)
        {
            string dir = GameAbs(gamePath, subDir);
            if (!Directory.Exists(dir)) { return; }
            foreach (string abs in Directory.EnumerateFiles(dir, StringTable.GetString104(), SearchOption.AllDirectories))
            {
                string localRel = GameRel(gamePath, abs);
                if (!listedRel.Contains(localRel, StringComparer.OrdinalIgnoreCase)
                    && !ExcludedPrefixes.Any(prefix => localRel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    && !IsProtectedGenerated(localRel))
                { violations.Add(StringTable.GetString105() + localRel); }
            }
        }

        /// <summary>
        /// Checks only direct child files, matching bare names case-insensitively against the list
        /// and letting protected files pass; a missing folder adds nothing.
        /// </summary>
        private static void CheckAllowedRootFiles(string gamePath, string relDir, List<string> listedRel, List<string> violations)
        {
            string dir = GameAbs(gamePath, relDir);
            if (!Directory.Exists(dir)) { return; }
            foreach (string abs in Directory.GetFiles(dir))
            {
                string localRel = GameRel(gamePath, abs);
                if (listedRel.Contains(Path.GetFileName(abs), StringComparer.OrdinalIgnoreCase)) { continue; }
                if (IsProtectedGenerated(localRel)) { continue; }
                violations.Add(StringTable.GetString105() + localRel);
            }
        }

        // ---------- helpers ----------
        private static string Sha256File(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            { return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(); }
        }

        private static string ShaEntry(ZipArchiveEntry entry)
        {
            // Hashes the decompressed entry stream, so the result matches the extracted file
            // rather than its compressed bytes.
            using (Stream zs = entry.Open())
            { return Convert.ToHexString(SHA256.HashData(zs)).ToLowerInvariant(); }
        }

        private static string Sha256Bytes(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// Manifest paths use forward slashes; converting them gives a path valid for the current
        /// platform.
        /// </summary>
        private static string GameAbs(string gamePath, string rel) =>
            Path.Combine(gamePath, rel.Replace('/', Path.DirectorySeparatorChar));

        private static string GameRel(string gamePath, string full) =>
            Path.GetRelativePath(gamePath, full).Replace('\\', '/');

        private static void Save(Manifest snap)
        {
            try
            {
                // The data directory is created first because the manifest may be the first file
                // written there; failures are only logged.
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                File.WriteAllText(ManifestPath, JsonSerializer.Serialize(snap, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Logger.Log(StringTable.GetString117(), ex); }
        }
    }
}
