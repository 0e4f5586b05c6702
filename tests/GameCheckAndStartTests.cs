/*
 * Tests ModInstaller.SyncMods on a game folder laid out by TestEnv.WritePack: it passes, writes
 * its manifest, reports changed, deleted and added files with distinct prefixes, and fails with
 * distinct messages for a missing folder, a missing pack or an unreadable pack. A second test runs
 * Program.Main end to end against a local FileServer.
 */
using App.Resources;
using Launcher;
using Xunit;

public class GameCheckAndStartTests
{
    /// <summary>
    /// Shared by both tests; the second entry is the one the folder check tolerates being edited.
    /// </summary>
    static readonly Dictionary<string, string> Entries = new()
    {
        ["data/world.bin"] = "world data",
        ["data/" + StringTable.GetString106()] = "user toggle on",
    };

    [Fact]
    public void SyncModsPassesOnTheLaidOutFolderAndReportsChanges()
    {
        string game = TestEnv.NewFolder(), pack = Path.Combine(TestEnv.NewFolder(), "pack.zip");
        TestEnv.WritePack(pack, game, Entries);
        var manifest = Path.Combine(SettingsStore.DataDirectory, StringTable.GetString83());
        // Deleting the manifest first proves that the passing check below writes it afresh.
        File.Delete(manifest);

        Assert.True(ModInstaller.SyncMods(game, pack).Success);
        Assert.True(File.Exists(manifest));

        // The GetString368 prefix is what WritePack puts before each pack entry inside the game
        // folder.
        string world = StringTable.GetString368() + "data/world.bin", worldPath = Path.Combine(game, world);
        File.WriteAllText(worldPath, "world data, changed");
        AssertReported(game, pack, StringTable.GetString97() + world);
        File.Delete(worldPath);
        AssertReported(game, pack, StringTable.GetString96() + world);
        // Restores the original text so the next cases start from a passing folder.
        File.WriteAllText(worldPath, "world data");

        var added = StringTable.GetString87() + "/added.dll";
        TestEnv.WriteGameFile(game, added, "new");
        AssertReported(game, pack, StringTable.GetString105() + added);
        // Removing the added file again leaves the folder passing before the tolerated edit is
        // tried.
        File.Delete(Path.Combine(game, added));

        TestEnv.WriteGameFile(game, StringTable.GetString368() + "data/" + StringTable.GetString106(), "user toggle off");
        // Changing this file's contents still passes the check.
        Assert.True(ModInstaller.SyncMods(game, pack).Success);

        // Results are compared by value, so both the flag and the exact message must match.
        Assert.Equal(new ModInstaller.SyncResult(false, StringTable.GetString93()), ModInstaller.SyncMods(Path.Combine(game, "missing"), pack));
        Assert.Equal(new ModInstaller.SyncResult(false, StringTable.GetString94()), ModInstaller.SyncMods(game, pack + ".missing"));

        // A new pack that is no archive leaves the old pack's manifest, which no longer applies.
        File.WriteAllText(pack, "not a zip");
        Assert.Equal(new ModInstaller.SyncResult(false, StringTable.GetString95()), ModInstaller.SyncMods(game, pack));
    }

    static void AssertReported(string game, string pack, string violation)
    {
        // Contains rather than Equal, so other reported lines in the message do not matter.
        var result = ModInstaller.SyncMods(game, pack);
        Assert.False(result.Success);
        Assert.Contains(violation, result.Message);
    }

    [Fact]
    public void LauncherRunUpdatesDownloadsAndChecksTheGame()
    {
        string game = TestEnv.NewFolder();
        var pack = TestEnv.WritePack(Path.Combine(TestEnv.NewFolder(), "pack.zip"), game, Entries);
        using var server = TestEnv.PackServer(pack);
        // The manifest's hash is the running executable's own, so no update is downloaded and the
        // run goes on to the pack.
        server.Add("release.json", $"{{\"fileUrl\": \"Launcher.exe\", \"sha256\": \"{ManifestUpdater.GetExecutableHash()}\"}}");

        // The server's pack matches the folder that WritePack laid out, so the run exits 0.
        Assert.Equal(0, Program.Main(new[] { "--game", game, "--manifest", server.BaseUrl + "release.json", "--downloads", server.BaseUrl }));
        // The --game path differed from the saved one, so the run saved it.
        Assert.Equal(game, SettingsStore.Load().GamePath);
    }
}
