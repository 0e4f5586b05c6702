/*
 * Tests ManifestUpdater and PackCatalog against a local FileServer. ManifestUpdater covers URL
 * precedence, manifest parsing and hash-checked release downloads; PackCatalog covers one-time
 * download and caching, falling back to cached packs when the index is gone, and keeping the
 * existing pack after a hash mismatch or cancellation. Each pack test sets
 * PackCatalog.InstallDirectory through the helper at the end, since that value is static.
 */
using System.Text;
using App.Resources;
using Launcher;
using Xunit;

public class UpdateAndPackTests
{
    [Fact]
    public void ManifestUrlComesFromCommandLineThenSettingsThenDefault()
    {
        SettingsStore.Save(new LauncherSettings { UpdateManifestUrl = "http://127.0.0.1/settings.json" });
        Assert.Equal("http://127.0.0.1/cli.json", ManifestUpdater.ResolveManifestUrl("http://127.0.0.1/cli.json"));
        Assert.Equal("http://127.0.0.1/settings.json", ManifestUpdater.ResolveManifestUrl(""));
        // A whitespace-only saved URL counts as unset, so the built-in default is returned.
        SettingsStore.Save(new LauncherSettings { UpdateManifestUrl = " " });
        Assert.Equal(StringTable.GetString239(), ManifestUpdater.ResolveManifestUrl(""));
    }

    [Fact]
    public async Task FetchManifestNeedsFileUrlAndSha256()
    {
        using var server = new FileServer();
        // The upper-case "SHA256" key is still read, so property names are matched without regard
        // to case.
        server.Add("release.json", "{\"fileUrl\": \"new.exe\", \"SHA256\": \"abc\"}");
        // A manifest without a hash yields null, not a release with an empty hash.
        server.Add("nohash.json", "{\"fileUrl\": \"new.exe\"}");

        var release = await ManifestUpdater.FetchManifestAsync(server.BaseUrl + "release.json");
        Assert.Equal("new.exe", release!.FileUrl);
        Assert.Equal("abc", release.Sha256);
        Assert.Null(await ManifestUpdater.FetchManifestAsync(server.BaseUrl + "nohash.json"));
    }

    [Fact]
    public async Task DownloadReleaseKeepsOnlyAFileWithTheManifestHash()
    {
        using var server = new FileServer();
        var exe = Encoding.UTF8.GetBytes("new launcher");
        server.Files["bin/new.exe"] = exe;
        // The relative "new.exe" resolves against the manifest's folder, giving bin/new.exe on the
        // server.
        var manifestUrl = server.BaseUrl + "bin/release.json";

        // An upper-case hash is accepted against the lower-case digest.
        var file = await ManifestUpdater.DownloadReleaseAsync(manifestUrl, new ReleaseInfo { FileUrl = "new.exe", Sha256 = TestEnv.Sha256(exe).ToUpperInvariant() });
        Assert.Equal(exe, File.ReadAllBytes(file));

        // On a hash mismatch the result is null and the file from the earlier download, at the
        // same path, is removed.
        Assert.Null(await ManifestUpdater.DownloadReleaseAsync(manifestUrl, new ReleaseInfo { FileUrl = "new.exe", Sha256 = new string('0', 64) }));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task PackDownloadsOnceAndKeepsAMatchingPack()
    {
        using var server = PackServer(out var pack);
        // The pack lands at GetPackPath(false), which TestEnv.PackServer deleted beforehand.
        var path = await PackCatalog.DownloadPackAsync(false);
        Assert.Equal(PackCatalog.GetPackPath(false), path);
        Assert.Equal(pack, File.ReadAllBytes(path));

        // A second download would now fail its hash check.
        server.Files["plain.zip"] = Encoding.UTF8.GetBytes("changed on the server");
        Assert.Equal(path, await PackCatalog.DownloadPackAsync(false));
        Assert.Equal(pack, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task UnreadableManifestFallsBackToCachedPacks()
    {
        using var server = PackServer(out _);
        var plain = await PackCatalog.DownloadPackAsync(false);
        // With every file gone, the pack index now answers 404.
        server.Files.Clear();

        Assert.Equal(plain, await PackCatalog.DownloadPackAsync(false));
        // A modded request is also given the cached plain pack when the index is unreadable.
        Assert.Equal(plain, await PackCatalog.DownloadPackAsync(true));

        File.Delete(plain);
        // With no cached pack and no index, the failure surfaces as PatchException.
        await Assert.ThrowsAsync<PatchException>(() => PackCatalog.DownloadPackAsync(true));
    }

    [Fact]
    public async Task HashMismatchThrowsAndKeepsTheExistingPack()
    {
        using var server = PackServer(out var pack);
        var path = await PackCatalog.DownloadPackAsync(false);
        // The cached pack no longer matches the index, so a download is tried and its bytes fail
        // the zero hash.
        server.Add(StringTable.GetString388(), TestEnv.PackIndex(new string('0', 64)));

        await Assert.ThrowsAsync<PatchException>(() => PackCatalog.DownloadPackAsync(false));
        Assert.Equal(pack, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CancellingThrowsAndKeepsTheExistingPack()
    {
        using var server = PackServer(out var pack);
        var path = await PackCatalog.DownloadPackAsync(false);
        // A token that is already cancelled throws even while a matching pack is cached.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PackCatalog.DownloadPackAsync(false, null, new CancellationToken(true)));

        var newer = new byte[300000];
        server.Files["plain.zip"] = newer;
        server.Add(StringTable.GetString388(), TestEnv.PackIndex(TestEnv.Sha256(newer)));
        using var cancellation = new CancellationTokenSource();
        // The first progress report cancels the token, so the download stops partway through.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PackCatalog.DownloadPackAsync(false, new Program.ImmediateProgress<int>(_ => cancellation.Cancel()), cancellation.Token));
        // The cached pack survives both cancellations unchanged.
        Assert.Equal(pack, File.ReadAllBytes(path));
    }

    static FileServer PackServer(out byte[] pack)
    {
        // The Guid makes each test's pack bytes, and thus its hash, differ from any pack an
        // earlier test cached.
        pack = Encoding.UTF8.GetBytes("plain pack " + Guid.NewGuid());
        var server = TestEnv.PackServer(pack);
        PackCatalog.InstallDirectory = server.BaseUrl;
        return server;
    }
}
