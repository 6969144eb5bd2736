/*
 * Writes information-level lines through a lazily built Serilog file logger, and reads the tail of
 * the newest log file back for display. The logger is built on first use from AppPaths.LogsDir, so
 * AppPaths.Init must run before the first Write, and later changes to that directory are not
 * picked up. Write swallows every exception, and RecentLines turns failures into a message string,
 * so neither throws to its caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Serilog;

namespace BatchPrintCN;

/// <summary>
/// 基于 Serilog 的文件日志。
///
/// 每天一个文件(RollingInterval.Day),大小卡 1GB(fileSizeLimitBytes),
/// 保留最近 30 个文件,这些年任务细节会脱水,日志不断会越积越大。
///
/// 日志不阻打印:写失败说明盘满了或目录被删,那时候再拦打印没有意义。
/// Logger 懒初始化,第一次写时才真正打开文件。
///
/// 读日志文件用 FileShare.ReadWrite 打开,写入中读取不会拿不到文件。
/// </summary>
public static class FileLogger
{
    private static readonly object Sync = new();
    private static ILogger _logger;

    private static ILogger Logger
    {
        get
        {
            // The unlocked null check skips locking once the logger exists. The ??= inside the
            // lock means that two threads racing past this check still build only one logger.
            if (_logger == null)
            {
                lock (Sync)
                {
                    // With daily rolling, Serilog inserts the date between "app-" and ".log",
                    // which is the app-*.log pattern RecentLines searches for. The limit is 1024³
                    // bytes per file; reaching it rolls to a new file, and only the 30 most recent
                    // files are kept.
                    _logger ??= new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.File(
                            path: Path.Combine(LogDirectory, "app-.log"),
                            rollingInterval: Serilog.RollingInterval.Day,
                            fileSizeLimitBytes: 1_073_741_824, // 1GB
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: 30,
                            outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] {Message:lj}{NewLine}{Exception}",
                            encoding: Encoding.UTF8)
                        .CreateLogger();
                }
            }
            return _logger;
        }
    }

    /// <summary>日志所在目录(便携模式下是 Root/logs)。</summary>
    public static string LogDirectory => AppPaths.LogsDir;

    /// <summary>
    /// 写一行运维日志。</summary>
    public static void Write(string line)
    {
        try { Logger.Information(line); }
        catch
        {
            // 日志不阻打印,写失败说明盘满了或权限问题,那时候再拦打印没意义。
        }
    }

    /// <summary>
    /// 最近一个日志文件的最后 N 行,给「详情」窗口看。找不到文件返回提示文案,不抛异常。
    /// </summary>
    public static string RecentLines(int maxLines = 20)
    {
        try
        {
            var dir = LogDirectory;
            if (!Directory.Exists(dir)) return "(尚无日志文件)";
            // The newest file is chosen by LastWriteTime rather than by name, so a file rolled on
            // size within the same day is still picked correctly.
            var latest = new DirectoryInfo(dir)
                .GetFiles("app-*.log")
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
            if (latest == null) return "(尚无日志文件)";

            var lines = ReadShared(latest.FullName);
            if (lines.Length <= maxLines) return string.Join(Environment.NewLine, lines);
            var sb = new StringBuilder();
            sb.AppendLine($"（仅显示最近 {maxLines} 行，完整日志见文件）");
            for (int i = lines.Length - maxLines; i < lines.Length; i++) sb.AppendLine(lines[i]);
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"(读取日志失败：{ex.Message})";
        }
    }

    /// <summary>
    /// 用 FileShare.ReadWrite 读日志,Serilog 还开着文件时普通 File.ReadAllText 会抛
    /// 「另一个程序正在使用此文件」。
    /// </summary>
    private static string[] ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        var text = reader.ReadToEnd();
        // CRLF is replaced before a lone CR. Reversing the order would turn every CRLF into two
        // breaks and insert blank lines.
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
    }
}
