/*
 * Tests FolderCopy.CopyAsync on temporary folders, covering relative layout, overwriting, byte
 * totals, the unlistable source and a pre-cancelled token, and checks that BugReportBuilder.Build
 * writes a zip with two named entries.
 */
using System.IO.Compression;
using App.Resources;
using Launcher;
using Xunit;

public class FolderCopyAndReportTests
{
    [Fact]
    public async Task CopyReachesDestUnderRelativePathsAndOverwrites()
    {
        string source = TestEnv.NewFolder(), dest = TestEnv.NewFolder(), name = StringTable.GetString104();
        TestEnv.WriteGameFile(source, name, "top");
        TestEnv.WriteGameFile(source, Path.Combine("a", "b", name), "nested file");
        TestEnv.WriteGameFile(source, "unmatched.txt", "left behind");
        // Because the old destination text is longer, reading back exactly "top" shows that the
        // file is replaced rather than written over its start.
        TestEnv.WriteGameFile(dest, name, "old content that is longer");
        var reports = new List<FolderCopy.CopyProgress>();

        int failed = await FolderCopy.CopyAsync(source, dest, new Program.ImmediateProgress<FolderCopy.CopyProgress>(reports.Add));

        Assert.Equal(0, failed);
        Assert.Equal("top", File.ReadAllText(Path.Combine(dest, name)));
        Assert.Equal("nested file", File.ReadAllText(Path.Combine(dest, "a", "b", name)));
        // The test expects only files named like name to be copied, so unmatched.txt stays behind.
        Assert.False(File.Exists(Path.Combine(dest, "unmatched.txt")));
        var last = reports.Last();
        Assert.Equal(last.BytesTotal, last.BytesCopied);
        // 14 bytes is "top" (3) plus "nested file" (11); the 11 bytes of unmatched.txt are not
        // counted.
        Assert.Equal(14, last.BytesTotal);
        Assert.Equal(100, last.Percent);

        // A source that cannot be listed is no complete copy.
        Assert.Equal(1, await FolderCopy.CopyAsync(Path.Combine(source, "missing"), dest, new Program.ImmediateProgress<FolderCopy.CopyProgress>(_ => { })));
    }

    [Fact]
    public async Task CancelledTokenCancelsTheCopy()
    {
        var source = TestEnv.NewFolder();
        TestEnv.WriteGameFile(source, StringTable.GetString104(), "x");
        // The token is already cancelled, yet a task is still returned rather than an exception
        // thrown at the call.
        var task = FolderCopy.CopyAsync(source, TestEnv.NewFolder(), new Program.ImmediateProgress<FolderCopy.CopyProgress>(_ => { }), new CancellationToken(true));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
        // IsCanceled shows that the task ended cancelled, not faulted.
        Assert.True(task.IsCanceled);
    }

    [Fact]
    public void BugReportHoldsSystemInfoAndLogOnly()
    {
        // Writes a line first so the log exists and has content to include in the report.
        Logger.Log("before the report");
        var zipPath = BugReportBuilder.Build("/games/reported");

        using var archive = ZipFile.OpenRead(zipPath);
        // Both the entry names and their order are checked.
        Assert.Equal(new[] { StringTable.GetString43(), StringTable.GetString44() }, archive.Entries.Select(e => e.FullName));
        using var info = new StreamReader(archive.GetEntry(StringTable.GetString43())!.Open());
        Assert.Contains("/games/reported", info.ReadToEnd());
    }
}
