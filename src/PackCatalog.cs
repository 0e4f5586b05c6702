/*
 * Finds, downloads and verifies a pack file, choosing between a plain and a modded variant.
 * DownloadPackAsync asks FetchManifestAsync for a JSON index resolved against InstallDirectory,
 * which yields a URL, a SHA-256 hash and an entry name, or null. A local file whose hash matches
 * is kept; otherwise DownloadFileAsync streams the pack to a temporary path, ComputeSha256 checks
 * it, and it is moved into place. When the index or the download fails, an already present local
 * pack is returned instead. Each request URL gets a timestamp query parameter from WithCacheBust.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace Launcher;

internal static class PackCatalog
{
    public const string DownloadsUrl = "https://launcher-downloads.example/downloads/";

    /// <summary>
    /// Used as the absolute base URI for the index path and for relative pack URLs; a value that is
    /// not an absolute URI makes those Uri constructors throw.
    /// </summary>
    public static string InstallDirectory { get; set; } = StringTable.GetString152();

    public static string DefaultPackPath
        => GetPackPath(false);

    /// <summary>
    /// Both variants live in the same subfolder of SettingsStore.DataDirectory and differ only in
    /// file name.
    /// </summary>
    public static string GetPackPath(bool modded)
        => Path.Combine(SettingsStore.DataDirectory, StringTable.GetString16(), GetPackFileName(modded));

    public static string GetPackFileName(bool modded)
        => modded ? StringTable.GetString150() : StringTable.GetString149();

    public static Task<string> DownloadPackAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => DownloadPackAsync(false, progress, cancellationToken);

    /// <summary>
    /// Returns a usable pack path: the requested variant, or the plain one when a modded request
    /// cannot be met. Throws PatchException when nothing usable exists or a fresh download fails
    /// its hash check; caller cancellation surfaces as OperationCanceledException.
    /// </summary>
    public static async Task<string> DownloadPackAsync(bool modded, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var packPath = GetPackPath(modded);
        var fallbackPath = GetPackPath(false);
        // Created first so the temporary download file can be written next to the pack.
        Directory.CreateDirectory(Path.GetDirectoryName(packPath)!);

        var info = await FetchManifestAsync(modded, cancellationToken);
        // FetchManifestAsync reads a cancellation as an unreachable server, so it is thrown here.
        cancellationToken.ThrowIfCancellationRequested();
        // The plain entry, given for a modded request, is kept at the plain pack's path.
        if (info?.Name == StringTable.GetString310()) packPath = fallbackPath;
        if (File.Exists(packPath))
        {
            // With no index to compare against, an existing file is returned without any hash
            // check.
            if (info == null)
            {
                Logger.Log(StringTable.GetString375() + (modded ? StringTable.GetString376() : StringTable.GetString310()) + StringTable.GetString377());
                return packPath;
            }
            // A matching hash skips the download; a mismatch falls through and the file is
            // replaced below.
            if (ComputeSha256(packPath).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                return packPath;
        }
        if (info == null)
        {
            // Without an index and without the requested file, only a plain pack for a modded
            // request can still be returned.
            if (modded && File.Exists(fallbackPath)) { Logger.Log(StringTable.GetString378()); return fallbackPath; }
            throw new PatchException(StringTable.GetString379());
        }

        // Downloading to a side path means a failed or partial transfer leaves the current pack
        // untouched; only a verified file is moved over it.
        var tempPath = packPath + StringTable.GetString355();
        try
        {
            await DownloadFileAsync(string.IsNullOrWhiteSpace(info.Url) ? GetPackFileName(modded) : info.Url, tempPath, progress, cancellationToken);

            var actual = ComputeSha256(tempPath);
            if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tempPath); } catch { }
                // The first catch below rethrows this unchanged, so a hash mismatch is never
                // turned into a fallback to an older file.
                throw new PatchException(StringTable.GetString380() + info.Sha256 + StringTable.GetString381() + actual);
            }

            File.Move(tempPath, packPath, overwrite: true);
            // Logs the first 12 hex characters of the hash and the final size in bytes.
            Logger.Log($"{StringTable.GetString382()}{info.Name}{StringTable.GetString383()}{actual[..12]}{StringTable.GetString384()}{new FileInfo(packPath).Length}{StringTable.GetString385()}");
            return packPath;
        }
        catch (PatchException) { throw; }
        catch (Exception e)
        {
            // A cancellation by the caller is thrown on. Any other failure keeps the current pack
            // at this path, then the plain pack for modded requests, and only throws when neither
            // exists.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(packPath))
            {
                Logger.Log($"{StringTable.GetString386()}{e.GetType().Name}{StringTable.GetString123()}{e.Message}{StringTable.GetString71()}");
                return packPath;
            }
            if (modded && File.Exists(fallbackPath))
            {
                Logger.Log(StringTable.GetString387() + e.GetType().Name + StringTable.GetString71());
                return fallbackPath;
            }
            throw new PatchException(e.GetType().Name + StringTable.GetString123() + e.Message);
        }
    }

    // ignore caps so "url" == "Url"
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    sealed class PackInfo
    {
        [JsonPropertyName("url")] public string Url { get; set; } = StringTable.GetString27();
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = StringTable.GetString27();
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("mods")] public string[]? Mods { get; set; }
    }

    /// <summary>
    /// Root of the index JSON: named pack entries, plus a top-level url and sha256 that
    /// FetchManifestAsync uses when no suitable named entry exists.
    /// </summary>
    sealed class PackIndex
    {
        [JsonPropertyName("packs")] public Dictionary<string, PackInfo>? Packs { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = StringTable.GetString27();
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = StringTable.GetString27();
    }

    /// <summary>
    /// An entry counts only with a non-blank URL and exactly 64 hex characters, the hex length of a
    /// SHA-256 digest; letter case is accepted either way.
    /// </summary>
    static bool IsValid(PackInfo entry)
        => !string.IsNullOrWhiteSpace(entry.Url)
           && entry.Sha256.Length == 64
           && entry.Sha256.All(Uri.IsHexDigit);

    static async Task DownloadFileAsync(string? sourceUrl, string destinationPath, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // An absolute URL is used as is; anything else is resolved against InstallDirectory, so a
        // bare file name lands inside the base when it ends in a slash and replaces its last
        // segment otherwise.
        var endpoint = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var absolute)
            ? absolute.ToString()
            : new Uri(new Uri(InstallDirectory), sourceUrl!).ToString();
        var requestUrl = WithCacheBust(endpoint, StringTable.GetString373(), Timestamp());
        using var resp = await Http.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        resp.EnsureSuccessStatusCode();
        // A missing Content-Length yields 0, which turns off progress reporting while the copy
        // still runs.
        var total = resp.Content.Headers.ContentLength ?? 0;

        using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
        using var fs = File.Create(destinationPath);
        var buf = new byte[81920];
        long done = 0;
        int lastPct = -1;
        int read;
        while ((read = await stream.ReadAsync(buf, cancellationToken)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, read), cancellationToken);
            done += read;
            if (total <= 0 || progress is null) continue;
            // For example, 40,960 of 163,840 bytes gives 25; a report goes out only when this
            // whole-number value changes.
            int pct = (int)(done * 100 / total);
            if (pct == lastPct) continue;
            lastPct = pct;
            progress.Report(pct);
        }
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns lowercase hex, the same form
    /// FetchManifestAsync gives manifest hashes.
    /// </summary>
    static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Whole seconds since the Unix epoch in UTC, so requests within the same second share one URL.
    /// </summary>
    static string Timestamp()
        => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

    /// <summary>
    /// The separator depends on whether the URL already contains a query mark; the value is
    /// escaped, and the changing timestamp makes successive requests differ.
    /// </summary>
    static string WithCacheBust(string url, string name, string value)
        => url + (url.Contains('?') ? StringTable.GetString19() : StringTable.GetString18()) + name + StringTable.GetString151() + Uri.EscapeDataString(value);

    /// <summary>
    /// Candidates are tried in order: the wanted named entry, the plain entry for a modded request,
    /// then the top-level url and sha256 labelled as the plain pack. Null means none fit or the
    /// fetch or parse failed; every exception, cancellation included, is logged and swallowed.
    /// </summary>
    static async Task<DownloadSource?> FetchManifestAsync(bool modded, CancellationToken cancellationToken)
    {
        try
        {
            var manifestUrl = new Uri(new Uri(InstallDirectory), StringTable.GetString388()).ToString();
            var json = await Http.GetStringAsync(WithCacheBust(manifestUrl, StringTable.GetString389(), Timestamp()), cancellationToken);
            var index = JsonSerializer.Deserialize<PackIndex>(json, JsonOptions);
            if (index == null) return null;
            var wanted = modded ? StringTable.GetString311() : StringTable.GetString310();

            if (index.Packs != null && index.Packs.TryGetValue(wanted, out var entry) && IsValid(entry))
                return new DownloadSource(entry.Url.Trim(), entry.Sha256.Trim().ToLowerInvariant(), wanted);

            if (modded && index.Packs != null && index.Packs.TryGetValue(StringTable.GetString310(), out var fallbackEntry) && IsValid(fallbackEntry))
            {
                Logger.Log(StringTable.GetString390());
                return new DownloadSource(fallbackEntry.Url.Trim(), fallbackEntry.Sha256.Trim().ToLowerInvariant(), StringTable.GetString310());
            }

            if (!string.IsNullOrWhiteSpace(index.Sha256) && !string.IsNullOrWhiteSpace(index.Url))
                return new DownloadSource(index.Url.Trim(), index.Sha256.Trim().ToLowerInvariant(), StringTable.GetString310());

            return null;
        }
        catch (Exception e)
        {
            Logger.Log(StringTable.GetString391() + e.GetType().Name + StringTable.GetString123() + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Name holds the index key actually chosen, which DownloadPackAsync compares with the plain
    /// key to pick where the file is stored.
    /// </summary>
    sealed record DownloadSource(string Url, string Sha256, string Name);
}
