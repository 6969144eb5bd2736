/*
 * Resolves one root folder for logs, temp files, data, printouts and settings. The application
 * directory is used when a logs folder can be created there, and the local application data folder
 * is used otherwise. Init has to run before any path property is read; until then every path is an
 * empty string and Portable reads true. In portable mode, settings.json and data/history.db are
 * copied over from the local application data folder only when the target file is missing, and the
 * originals are left in place. Failures to create the directories are swallowed.
 */
using System.IO;

namespace BatchPrintCN;

/// <summary>
/// 便携模式的目录体系(0.8.0 v7.8 加)。原来 logs/tmp 在应用目录 logs/ 和 %TEMP%,settings 在
/// %LOCALAPPDATA%,清理是拆东墙补西墙。收口成一个根目录,要搬走就整个文件夹一起走。
///
/// 便携判定:应用目录可写则便携(能写 logs/ 就推导出可写),否则回退到 %LOCALAPPDATA%\BatchPrintCN\,
/// 并在 UI 里说明——放在只读介质或受限目录下不能无声失败。
///
/// 第一次跑便携模式时,如果旧目录(%LOCALAPPDATA%)里有 settings.json 和 data/,自动迁过去,已有文件不覆盖。
/// </summary>
public static class AppPaths
{
    public static string Root { get; private set; } = "";
    public static string LogsDir { get; private set; } = "";
    public static string TmpDir { get; private set; } = "";
    public static string DataDir { get; private set; } = "";
    /// <summary>源文件为空时 WPS 渲染出来的普通 PDF 落这里(之前写 baseDir,发版目录一次性积了 4550 个 tmp_*.pdf,v7.21)。</summary>
    public static string PrintoutDir { get; private set; } = "";
    public static string SettingsPath { get; private set; } = "";
    public static bool Portable { get; private set; } = true;

    private static string AppDataRoot =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BatchPrintCN");

    public static void Init()
    {
        var baseDir = System.AppContext.BaseDirectory;
        // Writability is inferred from whether creating baseDir\logs succeeds. Any exception, such
        // as a read-only medium or denied access, switches to the fallback root.
        try { Directory.CreateDirectory(Path.Combine(baseDir, "logs")); Portable = true; }
        catch { Portable = false; }

        if (Portable)
        {
            Root = baseDir;
            // Root must already be set here because migration copies into Root. It also runs
            // before the subfolders below are created.
            MigrateFromAppData();
        }
        else
        {
            Root = AppDataRoot;
        }

        LogsDir = Path.Combine(Root, "logs");
        TmpDir = Path.Combine(Root, "tmp");
        DataDir = Path.Combine(Root, "data");
        PrintoutDir = Path.Combine(Root, "printout");
        SettingsPath = Path.Combine(Root, "settings.json");
        // Each creation is wrapped on its own so one failure does not stop the others. In fallback
        // mode these calls also create the application data folder itself.
        try { Directory.CreateDirectory(LogsDir); } catch { }
        try { Directory.CreateDirectory(TmpDir); } catch { }
        try { Directory.CreateDirectory(DataDir); } catch { }
        try { Directory.CreateDirectory(PrintoutDir); } catch { }
    }

    /// <summary>
    /// 首次跑便携模式时直接把老数据搬过来。不 rename,只复制不删原件,出问题老数据还在。
    /// </summary>
    private static void MigrateFromAppData()
    {
        try
        {
            var oldRoot = AppDataRoot;
            if (!Directory.Exists(oldRoot)) return;

            var oldSettings = Path.Combine(oldRoot, "settings.json");
            var newSettings = Path.Combine(Root, "settings.json");
            // Checking the target first means a settings file already in the portable root is
            // never overwritten.
            if (!File.Exists(newSettings) && File.Exists(oldSettings))
            {
                try { File.Copy(oldSettings, newSettings); } catch { }
            }

            var oldHistory = Path.Combine(oldRoot, "data", "history.db");
            var newHistory = Path.Combine(Root, "data", "history.db");
            if (!File.Exists(newHistory) && File.Exists(oldHistory))
            {
                // The data folder is created here because migration runs before Init creates
                // DataDir. Only history.db is copied, not the rest of data/.
                try { Directory.CreateDirectory(Path.Combine(Root, "data")); File.Copy(oldHistory, newHistory); } catch { }
            }
        }
        catch { }
    }

    public static string Describe()
        => Portable ? $"便携目录：{Root}" : $"回退目录（程序目录不可写）：{Root}";
}
