/*
 * Host-level tests for Office/WPS detection, portable folder setup and migration, the file log,
 * and clearing a CUPS queue, run against this machine's real environment and a test printer that
 * holds its jobs. They share static state in EngineDetector, AppPaths and FileLogger, so each test
 * calls the setup it depends on.
 */
using System;
using System.IO;
using Xunit;

namespace BatchPrintCN.Tests
{
    /// <summary>作业 13、14、15、16：Office/WPS 探测、便携目录与迁移、运行日志、取消打印机上的作业。</summary>
    public class HostTests
    {
        [Fact]
        public void DetectorSaysNothingBeforeDetectAndNoneFoundHere()
        {
            // Before Detect has run in this process, Describe gives an empty string.
            Assert.Equal("", EngineDetector.Describe());
            EngineDetector.Detect();
            // This host is expected to have no Office or WPS, so detection reports none, no COM
            // and an empty id.
            Assert.Equal(("未检测到 Office/WPS", false, ""), (EngineDetector.Describe(), EngineDetector.HasCom, EngineDetector.DetectedId));
            Assert.Empty(EngineDetector.DetectedIds());
        }

        [Fact]
        public void PortableInitMakesTheFoldersAndMigratesWithoutOverwriting()
        {
            // XDG_DATA_HOME is pointed at a fresh folder, so the old per-user root becomes
            // BatchPrintCN under it; the finally block restores the previous value.
            string oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string appData = TestFiles.NewDir();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
            try
            {
                string root = AppContext.BaseDirectory;
                string settings = Path.Combine(root, "settings.json"), history = Path.Combine(root, "data", "history.db");
                // Removing the portable copies gives Init both files to migrate from the old root.
                File.Delete(settings);
                if (File.Exists(history)) File.Delete(history);
                string oldRoot = Path.Combine(appData, "BatchPrintCN");
                Directory.CreateDirectory(Path.Combine(oldRoot, "data"));
                File.WriteAllText(Path.Combine(oldRoot, "settings.json"), "old");
                File.WriteAllText(Path.Combine(oldRoot, "data", "history.db"), "old");

                AppPaths.Init();
                Assert.True(AppPaths.Portable);
                Assert.Equal("便携目录：" + root, AppPaths.Describe());
                foreach (string d in new[] { AppPaths.LogsDir, AppPaths.TmpDir, AppPaths.DataDir, AppPaths.PrintoutDir })
                    Assert.True(Directory.Exists(d) && d.StartsWith(root), d);
                Assert.Equal(("old", "old"), (File.ReadAllText(settings), File.ReadAllText(history)));

                // A second Init must keep an existing portable settings file even though the old
                // root now holds a different one.
                File.WriteAllText(settings, "mine");
                File.WriteAllText(Path.Combine(oldRoot, "settings.json"), "newer");
                AppPaths.Init();
                Assert.Equal("mine", File.ReadAllText(settings));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldXdg); }
        }

        [Fact]
        public void WrittenLineShowsInTheRecentLines()
        {
            AppPaths.Init();
            string line = "测试日志行 " + Guid.NewGuid();
            FileLogger.Write(line);
            string recent = FileLogger.RecentLines(5);
            Assert.Contains(line, recent);
            Assert.Equal(Path.Combine(AppPaths.Root, "logs"), FileLogger.LogDirectory);
            // After thirty more lines, a five-line view must begin with the note that only the
            // most recent lines are shown.
            for (int i = 0; i < 30; i++) FileLogger.Write("填充 " + i);
            Assert.StartsWith("（仅显示最近 5 行，完整日志见文件）", FileLogger.RecentLines(5));
        }

        [Fact]
        public void CancelAllJobsEmptiesAHeldQueue()
        {
            string file = TestFiles.Pdf(Path.Combine(TestFiles.NewDir(), "held.pdf"), 1);
            TestFiles.Run("lp", "-d", TestFiles.HoldPrinter, file);
            TestFiles.Run("lp", "-d", TestFiles.HoldPrinter, file);
            // Two lp submissions to the holding printer leave two lines in its queue listing, and
            // CancelAllJobs returns how many it cancelled.
            Assert.Equal(2, TestFiles.QueuedJobs(TestFiles.HoldPrinter).Split('\n').Length);
            Assert.Equal(2, PrinterQueue.CancelAllJobs(TestFiles.HoldPrinter));
            Assert.Equal("", TestFiles.QueuedJobs(TestFiles.HoldPrinter));
        }

        [Fact]
        public void CancelAllJobsOnAnEmptyOrUnknownPrinterIsZero()
        {
            // An empty queue, an unknown printer and a blank name all give zero.
            Assert.Equal(0, PrinterQueue.CancelAllJobs(TestFiles.HoldPrinter));
            Assert.Equal(0, PrinterQueue.CancelAllJobs("NoSuchPrinter"));
            Assert.Equal(0, PrinterQueue.CancelAllJobs(" "));
        }
    }
}
