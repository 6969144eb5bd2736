/*
 * A child process that converts one Office file to PDF, driven by command-line pairs. Main checks
 * the arguments and the input file, then picks MiniPdf or COM automation. It accepts the result
 * only if a non-empty PDF exists, then reports the engine on stdout. ExportViaCom tries the
 * ProgIDs for the requested kind in order and uses the first one that resolves.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BatchPrintCN.Worker
{
    /// <summary>
    /// 转换子进程 BatchPrintCNWorker.exe：把 Office 文档静默转成 PDF，供 OfficeComPrinter 打印与预览。
    /// 用法：--in &lt;文件&gt; --out &lt;pdf&gt; --kind word|excel|ppt --engine com|minipdf
    /// 成功：写出 PDF，标准输出打印 ENGINE=wps|office|minipdf，退出码 0；失败：一行原因，退出码非 0。
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 与 EngineDetector 同序：WPS 在前，Office 在后。
        /// </summary>
        private static readonly Dictionary<string, string[]> ProgIds = new Dictionary<string, string[]>
        {
            { "word", new[] { "Kwps.Application", "Word.Application" } },
            { "excel", new[] { "Ket.Application", "Excel.Application" } },
            { "ppt", new[] { "Kwpp.Application", "PowerPoint.Application" } },
        };

        /// <summary>
        /// Returns 2 for bad usage, 1 for a missing input, a failed conversion or empty output, and
        /// 0 on success.
        /// </summary>
        public static int Main(string[] args)
        {
            var a = new Dictionary<string, string>();
            // Arguments are read as flag/value pairs: a trailing unpaired argument is ignored, and
            // a repeated flag keeps its last value.
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i]] = args[i + 1];
            string input, output, kind, engine;
            if (!a.TryGetValue("--in", out input) || !a.TryGetValue("--out", out output)
                || !a.TryGetValue("--kind", out kind) || !ProgIds.ContainsKey(kind))
            {
                Console.Error.WriteLine("用法：--in <文件> --out <pdf> --kind word|excel|ppt --engine com|minipdf");
                return 2;
            }
            if (!File.Exists(input)) { Console.Error.WriteLine("源文件不存在：" + input); return 1; }
            // --engine is optional. When it is absent, engine is null, the minipdf comparison is
            // false, and conversion goes through COM.
            a.TryGetValue("--engine", out engine);
            try
            {
                string id;
                if (string.Equals(engine, "minipdf", StringComparison.OrdinalIgnoreCase))
                {
                    MiniPdf.MiniPdfConverter.ConvertToPdf(input, output);
                    id = "minipdf";
                }
                else id = ExportViaCom(kind, input, output);
                // A conversion that returns without error but leaves no file, or an empty one, is
                // still reported as failure.
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                {
                    Console.Error.WriteLine("转换没有产出 PDF：" + output);
                    return 1;
                }
                Console.WriteLine("ENGINE=" + id);
                return 0;
            }
            catch (Exception ex)
            {
                // Newlines are replaced so the reason stays on the single line that callers read
                // from stderr.
                Console.Error.WriteLine("转换失败：" + ex.Message.Replace('\n', ' '));
                return 1;
            }
        }

        /// <summary>按 ProgID 启动 WPS/Office（不可见、不弹框），只读打开后导出 PDF，关闭并退出；返回 wps 或 office。</summary>
        private static string ExportViaCom(string kind, string input, string output)
        {
            // Only a ProgID that cannot be resolved makes the loop move on. Once an instance is
            // created, an export error propagates out and the remaining ProgIDs are not tried.
            foreach (string id in ProgIds[kind])
            {
                Type type = null;
                // Lookup errors are swallowed and treated the same as an unregistered ProgID.
                try { type = Type.GetTypeFromProgID(id); } catch { }
                if (type == null) continue;
                dynamic app = Activator.CreateInstance(type);
                try
                {
                    if (kind == "excel")
                    {
                        app.Visible = false; app.DisplayAlerts = false;
                        dynamic book = app.Workbooks.Open(input, 0, true);          // UpdateLinks=0，ReadOnly
                        try { book.ExportAsFixedFormat(0, output); }                // xlTypePDF
                        finally { book.Close(false); }
                    }
                    else if (kind == "ppt")
                    {
                        app.DisplayAlerts = 1;                                       // ppAlertsNone
                        dynamic pres = app.Presentations.Open(input, -1, 0, 0);     // ReadOnly，无窗口
                        try { pres.SaveAs(output, 32); }                            // ppSaveAsPDF
                        finally { pres.Close(); }
                    }
                    else
                    {
                        app.Visible = false; app.DisplayAlerts = 0;                  // wdAlertsNone
                        dynamic doc = app.Documents.Open(input, false, true);       // 不确认转换，ReadOnly
                        try { doc.ExportAsFixedFormat(output, 17); }                // wdExportFormatPDF
                        finally { doc.Close(0); }                                    // wdDoNotSaveChanges
                    }
                }
                finally { try { app.Quit(); } catch { } }
                // The K-prefixed ProgIDs in the table are the WPS ones, so they report "wps"; the
                // others report "office".
                return id.StartsWith("K", StringComparison.Ordinal) ? "wps" : "office";
            }
            // Reached only when no ProgID for the kind resolved; Main turns this into exit code 1.
            throw new Exception("未检测到 Office/WPS（COM 不可用），无法用 com 引擎转换");
        }
    }
}
