/*
 * Prints Office and text documents by running a separate worker executable that exports each one
 * to a temporary PDF, then sending that PDF through a nested BatchPrinter as a one-job batch.
 * ResolveEngine decides the engine both before the worker starts and when a kept copy is named, so
 * the choice and the file label follow one rule. ExportToPdf writes the engine name and conversion
 * time into the job's diagnostics, and PrintViaPdfExport later reads them to log a summary with
 * the page count and overflow scan. On the print path the temporary PDF is deleted in a finally
 * block, after an optional copy to a keep folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BatchPrintCN
{
    /// Office 文档（Word/Excel/PowerPoint）：先由转换子进程（Office/WPS COM 或 MiniPdf）导出为 PDF，
    /// 再复用 BatchPrinter 的 PDF 打印管线，从而保留“自动适配纸张/方向”。
    /// 转换子进程设超时，避免弹窗或卡死导致任务无结果。
    public static class OfficeComPrinter
    {
        /// <summary>
        /// The set ignores case, so ".DOCX" passes CanHandle just as ".docx" does. The kind sent to
        /// the worker comes from job.Kind, not from this list.
        /// </summary>
        private static readonly HashSet<string> SupportedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".odt", ".rtf",
            ".xls", ".xlsx", ".ods", ".csv",
            ".ppt", ".pptx", ".odp",
            ".txt"
        };

        public static bool CanHandle(PrintJob job) => SupportedExt.Contains(job.Ext);

        /// 解析本次 Office 转换应使用的转换引擎，统一来源避免判断漂移。
        /// 偏好先匹配：
        ///   minipdf → 强制用内建 MiniPdf 引擎（仅支持原生 .docx/.xlsx/.pptx；老格式 doc/xls/ppt 不支持，回退 COM）；
        ///   com     → 强制用 COM（需要本机存在 Office/WPS）；
        ///   其它（auto/空）→ COM 优先；未检测到 Office/WPS 时，原生 docx/xlsx/pptx 自动回落 MiniPdf，否则无法转换。
        /// 返回值仅用于日志标注：com(自动)/com(回退)/minipdf/无COM不可转。
        public static string ResolveEngine(string pref, string filePath)
        {
            // A null path becomes "", which gives an empty extension. Lowercasing makes the
            // comparisons below ignore case; for example "Report.DOCX" yields ".docx" and counts
            // as native OOXML.
            string ext = Path.GetExtension(filePath ?? "").ToLowerInvariant();
            bool nativeOoxml = ext == ".docx" || ext == ".xlsx" || ext == ".pptx";

            // When MiniPdf is forced on a legacy file such as ".doc", the result is "com(回退)".
            // ExportToPdf then sends that file to the worker as com.
            if (string.Equals(pref, "minipdf", StringComparison.OrdinalIgnoreCase))
                return nativeOoxml ? "minipdf" : "com(回退)";
            if (string.Equals(pref, "com", StringComparison.OrdinalIgnoreCase))
                return "com";

            // Only preferences other than "minipdf" and "com" reach this point, including null and
            // empty. Only this branch depends on whether Office/WPS was detected.
            if (EngineDetector.HasCom) return "com(自动)";
            if (!nativeOoxml) return "无COM不可转";
            return "minipdf(自动-未检测到Office/WPS)";
        }

        /// <summary>
        /// This overload passes no printer, options or cancel callback and drops the page count
        /// from the result. The five-argument overload below fixes the engine preference to "com".
        /// </summary>
        public static bool TryPrint(PrintJob job, BatchPrinter.LogHandler log)
            => TryPrint(job, null, null, null, log).Item1;

        /// Returns (ok, outputPageCount). outputPageCount > 0 means we converted via PDF and
        /// know the PDF page total for ETA; 0 if unknown (caller falls back).
        public static (bool Ok, int OutputPages) TryPrint(PrintJob job, string printer, PrintOptions opt,
            Func<bool> isCancelled, BatchPrinter.LogHandler log)
            => TryPrint(job, printer, opt, isCancelled, log, "com");

        /// <summary>带引擎参数的重载：engine 为引擎偏好（"com"/"minipdf"/其它），由 ResolveEngine 结合 Office/WPS 检测结果解析；
        /// 保留双参/五参重载以兼容旧调用点。</summary>
        public static (bool Ok, int OutputPages) TryPrint(PrintJob job, string printer, PrintOptions opt,
            Func<bool> isCancelled, BatchPrinter.LogHandler log, string engine)
        {
            // An unsupported extension returns (false, 0) without a log line. Exceptions thrown
            // during conversion or nested printing are logged and reported as failure instead of
            // propagating.
            if (!CanHandle(job)) return (false, 0);
            try
            {
                return PrintViaPdfExport(job, printer, opt, isCancelled, log, engine);
            }
            catch (Exception ex)
            {
                log("Office/WPS 转 PDF 失败（将按失败处理）：" + ex.Message);
                return (false, 0);
            }
        }

        private static (bool Ok, int OutputPages) PrintViaPdfExport(PrintJob job, string printer, PrintOptions opt,
            Func<bool> isCancelled, BatchPrinter.LogHandler log, string engine)
        {
            // Cancellation is checked only once, before conversion starts. A conversion or print
            // that is already running is not stopped from here.
            if (Cancelled(isCancelled, log)) return (false, 0);
            string pdf = ExportToPdf(job, engine, log);
            // A null path or a missing file counts as failure. ExportToPdf has already logged the
            // reason.
            if (string.IsNullOrEmpty(pdf) || !File.Exists(pdf)) return (false, 0);

            int pages = 0;
            // If the PDF cannot be opened for counting, pages stays 0, which callers read as an
            // unknown total. Printing still goes ahead.
            try { using (var probe = PdfiumFile.Open(pdf)) pages = probe.PageCount; } catch { }

            // 转换完成（耗时 + 临时文件页数）与页面超幅扫描写入日志。
            try
            {
                // This block only fills diagnostics and writes log lines. Any exception in it is
                // swallowed so that it cannot stop the print.
                var d = DiagOf(job);
                d.Pages = pages;
                d.Overflow = PageOverflowScanner.Scan(pdf);
                string nm = job.DisplayName ?? job.Name;
                log(JobLog.ConversionDone(nm, d.EngineName, d.ConvertSeconds, d.Overflow));
                foreach (var w in JobLog.OverflowWarnings(d.Overflow)) log(w);
                string failedNote = JobLog.ScanFailedNote(nm, d.Overflow);
                if (failedNote != null) log(failedNote);
            }
            catch { }

            try
            {
                // Copies is raised to at least 1, so 0 or a negative value prints once. RangeText
                // carries over but PageIndexes is cleared, so only the text range selects pages
                // from the exported PDF.
                var sub = new PrintJob
                {
                    FilePath = pdf,
                    Kind = DocKind.Pdf,
                    Copies = Math.Max(1, job.Copies),
                    RangeText = job.RangeText,
                    PageIndexes = null,
                    DisplayName = job.Name,
                    Diag = new PrintDiagnostics { Silent = true },
                };
                var inner = new BatchPrinter(printer, opt, log, null);
                // The job succeeds when the inner batch reports at least one OK job. The page
                // count is returned whatever the outcome.
                return (inner.Run(new List<PrintJob> { sub }).Ok >= 1, pages);
            }
            finally
            {
                // This runs even when Run throws, so the temporary PDF is removed before TryPrint
                // catches the exception.
                KeepOrDeleteConverted(pdf, job, engine, opt, log);
            }
        }

        /// <summary>
        /// A copy is made only when options exist and KeepConvertedPdf is set. With no output
        /// directory it goes to LocalApplicationData\BatchPrintCN\printout. A failed copy is
        /// logged, and the temporary file is deleted in either case.
        /// </summary>
        private static void KeepOrDeleteConverted(string tmp, PrintJob job, string engine, PrintOptions opt, BatchPrinter.LogHandler log)
        {
            try
            {
                if (opt != null && opt.KeepConvertedPdf && File.Exists(tmp))
                {
                    string dir = string.IsNullOrWhiteSpace(opt.ConvertOutputDirectory)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchPrintCN", "printout")
                        : opt.ConvertOutputDirectory;
                    Directory.CreateDirectory(dir);
                    // The label uses minipdf whenever ResolveEngine sent the file to MiniPdf, forced or
                    // automatic, otherwise com.
                    string eng = ResolveEngine(engine, job.FilePath).StartsWith("minipdf") ? "minipdf" : "com";
                    // The name comes from job.Name, not the temporary file. For example "报表.xlsx"
                    // converted by MiniPdf becomes "报表.minipdf.pdf" before UniquePath handles it.
                    // An empty base name becomes "converted".
                    string baseName = Path.GetFileNameWithoutExtension(job.Name);
                    if (string.IsNullOrWhiteSpace(baseName)) baseName = "converted";
                    string keep = BatchPrinter.UniquePath(Path.Combine(dir, baseName + "." + eng + ".pdf"));
                    File.Copy(tmp, keep);
                    log("已保留转换产物（引擎 " + eng + "）：" + keep);
                }
            }
            catch (Exception ex) { log("保留转换产物失败：" + ex.Message); }
            finally
            {
                // Delete errors are ignored, so a locked temporary file is left in place without a
                // log line.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch { }
            }
        }

        // 日志用：有转换子进程上报的引擎名时附上通道，否则只返回通道。
        internal static string EngineForLog(PrintJob job, string channel)
        {
            // When the worker reported a name, both are joined: "WPS" with channel "PDF" gives
            // "WPS（PDF）". A null job or blank name gives the channel alone.
            string name = job?.Diag?.EngineName;
            if (!string.IsNullOrWhiteSpace(name)) return name + "（" + channel + "）";
            return channel;
        }

        /// Public entrypoint for the print preview: convert an Office file into a PDF (a frozen
        /// copy of the layout) without printing. Same worker process as printing, but returns
        /// the temp PDF path (caller must delete it). Returns null if conversion fails.
        public static string ConvertToPdfForPreview(PrintJob job, string engine, BatchPrinter.LogHandler log)
            => ExportToPdf(job, engine, log);

        /// 父进程里取出 job 的诊断对象（懒创建），把转换结论写回此处，供转换完成日志与任务摘要组装。
        internal static PrintDiagnostics DiagOf(PrintJob job)
        {
            // The object is stored back on the job, so ExportToPdf and PrintViaPdfExport write to
            // the same instance.
            if (job.Diag == null) job.Diag = new PrintDiagnostics();
            return job.Diag;
        }

        /// 从 Worker 的 stdout 摘要中解析引擎显示名（ENGINE=...）；没有则 null。
        internal static string? WorkerEngineName(string? stdout)
        {
            // The text is split on '\n' and each line is trimmed, which also drops '\r'. The first
            // "ENGINE=" line with a non-empty value wins. For example "ok\r\nENGINE= wps \r\n"
            // gives "wps". An "ENGINE=" line with a blank value is skipped.
            if (string.IsNullOrEmpty(stdout)) return null;
            foreach (var raw in stdout.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("ENGINE=", StringComparison.OrdinalIgnoreCase))
                {
                    var v = line.Substring("ENGINE=".Length).Trim();
                    if (v.Length > 0) return v;
                }
            }
            return null;
        }

        /// <param name="job">待打印的 Office 文档。</param>
        /// <param name="engine">调用方传入的引擎偏好："com"、"minipdf" 或其它（自动）。</param>
        /// <returns>成功时返回临时 PDF 路径；失败（无可用转换、启动失败或超时被杀）返回 null。</returns>
        private static string? ExportToPdf(PrintJob job, string engine, BatchPrinter.LogHandler log)
        {
            // A fresh GUID in each output name keeps parallel conversions in the shared temp
            // directory from overwriting each other.
            string tmp = AppPaths.TmpDir;
            try { Directory.CreateDirectory(tmp); } catch { log("无法创建临时目录：" + tmp); return null; }
            string outPdf = Path.Combine(tmp, "office-" + Guid.NewGuid().ToString("N") + ".pdf");
            string worker = Path.Combine(AppContext.BaseDirectory, "BatchPrintCNWorker.exe");
            if (!File.Exists(worker)) { log("未找到转换子进程 BatchPrintCNWorker.exe，无法转换 Office 文档。"); return null; }
            // Any kind other than Excel or Ppt, such as plain text, is sent to the worker as
            // "word".
            string kind = job.Kind == DocKind.Excel ? "excel" : job.Kind == DocKind.Ppt ? "ppt" : "word";

            // 按偏好 + 环境真实检测解析引擎（同一处集中判断）：偏好为 minipdf/com 时强制；
            // 其它（auto/空）时：有 COM 用 COM，否则原生 docx/xlsx/pptx 回落 MiniPdf，老格式无法转换。
            string engForLog = ResolveEngine(engine, job.FilePath);
            // This compares against the exact literal that ResolveEngine returns. Changing that
            // text in one place without the other would let unconvertible files reach the worker.
            if (engForLog == "无COM不可转")
            {
                log("引擎：无 COM 可用——未检测到 Office/WPS，且 MiniPdf 不支持 .doc/.xls/.ppt 老格式；建议将文件另存为 docx/xlsx/pptx，或安装 WPS/Office 后重试。");
                return null;
            }
            // The "minipdf" prefix covers both the forced result and the automatic fallback
            // result.
            bool forceMiniPdf = engForLog.StartsWith("minipdf");

            // 实际传给子进程的值：minipdf 强制成 minipdf；其余一律交 com。
            string engineArg = forceMiniPdf ? "minipdf" : "com";
            log("引擎：" + engForLog + "；启动转换子进程静默转 PDF…");
            try
            {
                // UseShellExecute must be false for stdout redirection. CreateNoWindow keeps the
                // worker hidden.
                var psi = new ProcessStartInfo(worker)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                };
                // ArgumentList quotes each item separately, so paths with spaces reach the worker
                // intact.
                psi.ArgumentList.Add("--in"); psi.ArgumentList.Add(job.FilePath);
                psi.ArgumentList.Add("--out"); psi.ArgumentList.Add(outPdf);
                psi.ArgumentList.Add("--kind"); psi.ArgumentList.Add(kind);
                psi.ArgumentList.Add("--engine"); psi.ArgumentList.Add(engineArg);
                var sw = Stopwatch.StartNew();
                string? childEngine = null;
                // Process.Start can return null instead of throwing, so that case is checked
                // below.
                using (var p = Process.Start(psi))
                {
                    if (p == null) { log("转换子进程启动失败。"); return null; }
                    // stdout is drained while waiting, so a worker that writes more than the pipe
                    // holds does not block.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    // The 90-second limit is the only guard against a worker stuck on a dialog;
                    // after Kill any partial output is deleted.
                    if (!p.WaitForExit(90_000))
                    {
                        try { p.Kill(); } catch { }
                        try { File.Delete(outPdf); } catch { }
                        log("转换子进程超时（90 秒），已终止该任务。提示：加密的 Office 文档无法自动转换，请先在 Office/WPS 中解锁后另存，再打印。");
                        return null;
                    }
                    // 子进程 stdout 末尾会打印我们自定义的摘要（ENGINE=...），失败也尽量捕获引擎名。
                    try { childEngine = OfficeExport.EngineDisplayName(WorkerEngineName(stdout.Result)); }
                    catch { }
                    // The exit code is only logged. Success depends on the output file alone.
                    log("转换子进程退出码：" + p.ExitCode);
                }
                sw.Stop();
                // A missing or zero-byte file means failure, and an empty file is deleted.
                bool ok = File.Exists(outPdf) && new FileInfo(outPdf).Length > 0;
                if (!ok) try { File.Delete(outPdf); } catch { }
                // 转换结论写进本 job 的诊断块（据此输出“转换完成 + 临时文件页数”日志，任务摘要同源）。
                if (ok) { var d = DiagOf(job); d.EngineName = childEngine; d.ConvertSeconds = sw.ElapsedMilliseconds / 1000.0; }
                return ok ? outPdf : null;
            }
            catch (Exception ex)
            {
                log("启动转换子进程异常：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The stop message is logged only when a callback exists and returns true. A null callback
        /// means never cancelled.
        /// </summary>
        private static bool Cancelled(Func<bool> isCancelled, BatchPrinter.LogHandler log)
        {
            if (isCancelled != null && isCancelled())
            {
                log("已由用户请求停止（当前文件打印完即停）。");
                return true;
            }
            return false;
        }
    }
}
