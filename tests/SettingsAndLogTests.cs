/*
 * Tests SettingsStore saving and loading, its fallback to defaults, the candidate order in
 * FindGamePath, and Logger appending a message together with its exception.
 */
using App.Resources;
using Launcher;
using Xunit;

public class SettingsAndLogTests
{
    /// <summary>
    /// DataDirectory lies under TestEnv.Root because of the XDG_DATA_HOME set at module start.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(SettingsStore.DataDirectory, StringTable.GetString33());

    [Fact]
    public void SaveThenLoadKeepsGamePathAndManifestUrl()
    {
        var settings = new LauncherSettings { GamePath = "/games/here", UpdateManifestUrl = "http://127.0.0.1/m.json" };
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();
        Assert.Equal("/games/here", loaded.GamePath);
        Assert.Equal("http://127.0.0.1/m.json", loaded.UpdateManifestUrl);
    }

    [Fact]
    public void MalformedOrNullFileLoadsDefaults()
    {
        var defaults = new LauncherSettings();
        // Both malformed JSON and a literal null must load as a default LauncherSettings.
        foreach (var text in new[] { "{ not json", "null" })
        {
            File.WriteAllText(SettingsFile, text);
            var loaded = SettingsStore.Load();
            Assert.Equal(defaults.GamePath, loaded.GamePath);
            Assert.Equal(defaults.UpdateManifestUrl, loaded.UpdateManifestUrl);
        }
    }

    [Fact]
    public void FindGamePathTakesTheFirstCandidateWithANonBlankString()
    {
        var previous = Directory.GetCurrentDirectory();
        // FindGamePath reads its candidate files by bare name, so each test needs its own empty
        // working directory.
        Directory.SetCurrentDirectory(TestEnv.NewFolder());
        try
        {
            string first = StringTable.GetString29(), second = StringTable.GetString30(), property = StringTable.GetString31();
            // With no candidate files present, the result is null.
            Assert.Null(SettingsStore.FindGamePath());

            File.WriteAllText(first, "{ bad");
            File.WriteAllText(second, $"{{\"{property}\": 5}}");
            // Unparsable JSON and a number in place of a string are both skipped, leaving null.
            Assert.Null(SettingsStore.FindGamePath());

            File.WriteAllText(first, $"{{\"{property}\": \"  \"}}");
            File.WriteAllText(second, $"{{\"{property}\": \"/second\"}}");
            // A whitespace-only value in the first file is skipped, so the second file wins.
            Assert.Equal("/second", SettingsStore.FindGamePath());

            File.WriteAllText(first, $"{{\"{property}\": \"/first\"}}");
            // Once the first file has a non-blank string, it takes priority over the second.
            Assert.Equal("/first", SettingsStore.FindGamePath());
        }
        finally { Directory.SetCurrentDirectory(previous); }
    }

    [Fact]
    public void LogAppendsMessageAndException()
    {
        Logger.Log("copy went wrong", new InvalidOperationException("disk gone"));
        // Reads the last line to show that the log is appended to and that type, message and
        // exception text sit on one line.
        var line = File.ReadAllLines(Logger.LogFilePath).Last();
        Assert.Contains("copy went wrong", line);
        Assert.Contains(nameof(InvalidOperationException), line);
        Assert.Contains("disk gone", line);
    }
}
