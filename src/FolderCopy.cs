/*
 * Copies files from a source tree into a destination tree on a thread-pool task, skipping three
 * name endings, overwriting existing targets and counting failures instead of stopping. CopyAsync
 * first lists the files and sums their sizes, then copies each file in 1 MiB chunks. It calls
 * ReportProgress after every chunk and after every file. ReportProgress sends at most one update
 * per 150 ms unless forced, and a forced report follows the loop. Cancellation is checked only
 * before each file, so a file already being copied is finished first.
 */
using System.Diagnostics;
using App.Resources;

namespace Launcher {
    internal static class FolderCopy {
        /// <summary>
        /// Ведёт себя как xcopy /Y /S /C: копирует файлы из одного каталога в другой
        /// (кроме исключённых по окончанию имени), перезаписывая существующие файлы.
        /// Сообщает прогресс и умеет отменяться.
        /// Возвращает количество файлов, которые скопировать не удалось.
        /// </summary>
        public static Task<int> CopyAsync(string sourceDir, string destDir, IProgress<CopyProgress> progress, CancellationToken cancellation = default) {
            return Task.Run(() => {
                // Files are listed before copying so the byte total is known up front. If
                // enumeration fails partway, the files found so far are copied and the failed
                // listing counts as one file that could not be copied.
                List<(string path, long size)> files = new();
                long totalBytes = 0;
                int failed = 0;
                try {
                    foreach (var file in Directory.EnumerateFiles(sourceDir, StringTable.GetString104(), SearchOption.AllDirectories)) {
                        var name = Path.GetFileName(file);
                        if (name.EndsWith(StringTable.GetString116(), StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith(StringTable.GetString355(), StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith(StringTable.GetString362(), StringComparison.OrdinalIgnoreCase))
                            continue;
                        long size = 0;
                        // A file whose length cannot be read is still copied but adds zero to the
                        // total.
                        try { size = new FileInfo(file).Length; } catch { }
                        files.Add((file, size));
                        totalBytes += size;
                    }
                } catch { failed++; }

                long copiedBytes = 0;
                var stopwatch = Stopwatch.StartNew();
                long lastReportMs = 0;
                // The final report uses the last file name, so this starting value is reported
                // only when there are no files.
                string currentFile = StringTable.GetString27();

                foreach (var (file, size) in files) {
                    // Throws OperationCanceledException, so the task ends as cancelled and no
                    // failure count is returned.
                    cancellation.ThrowIfCancellationRequested();
                    currentFile = Path.GetFileName(file);
                    // Keeping the relative path recreates the source subfolder layout under the
                    // destination.
                    var relativePath = Path.GetRelativePath(sourceDir, file);
                    var targetPath = Path.Combine(destDir, relativePath);
                    try {
                        // Folders are created only for copied files, so empty source folders are
                        // not recreated.
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
                        // FileMode.Create truncates an existing target, which is how files get
                        // overwritten.
                        using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                        var buffer = new byte[1024 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            output.Write(buffer, 0, read);
                            // Bytes stay counted even if this file later fails partway.
                            copiedBytes += read;
                            ReportProgress(false, stopwatch, ref lastReportMs, copiedBytes, totalBytes, currentFile, progress);
                        }
                    } catch { failed++; }
                    // Gives a zero-length file, which skips the read loop, a chance to appear in a
                    // report.
                    ReportProgress(false, stopwatch, ref lastReportMs, copiedBytes, totalBytes, currentFile, progress);
                }
                ReportProgress(true, stopwatch, ref lastReportMs, copiedBytes, totalBytes, currentFile, progress);
                return failed;
            }, cancellation);
        }

        /// <summary>
        /// Example: last report at 1000 ms, call at 1100 ms is skipped, call at 1160 ms reports; 50
        /// MB copied of 200 MB gives 25 percent, and a zero total gives 0.
        /// </summary>
        private static void ReportProgress(bool force, Stopwatch stopwatch, ref long lastReportMs, long copiedBytes, long totalBytes, string currentFile, IProgress<CopyProgress> progress) {
            long elapsedMs = stopwatch.ElapsedMilliseconds;
            if (!force && elapsedMs - lastReportMs < 150) return;
            lastReportMs = elapsedMs;
            int percent = totalBytes > 0 ? (int)(copiedBytes * 100 / totalBytes) : 0;
            progress.Report(new CopyProgress(percent, copiedBytes, totalBytes, currentFile));
        }

        public sealed record CopyProgress(int Percent, long BytesCopied, long BytesTotal, string CurrentFile);
    }
}
