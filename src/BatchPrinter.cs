/*
 * Sends a list of print jobs to one printer, one at a time, and collects a record, log lines and
 * progress events for each job. Run hands each job to PrintOne. PrintOne stores the merged
 * per-file options in _eff, then sends PDFs to a PrintDocument loop that renders pages through
 * PdfiumFile, images to a one-page PrintDocument, and all other kinds to OfficeComPrinter. The
 * layout helpers (UseLandscape, ApplyScaleMode, ApplyScale, DrawPage and ApplyPrinter) read
 * Effective, so they see per-file overrides only while PrintOne has _eff set. CancelRequested is
 * checked between jobs, and jobs not reached are returned as Remaining. Static helpers parse
 * page-range text and build output file names that don't collide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;

namespace BatchPrintCN
{
    public class BatchPrinter
    {
        /// <summary>
        /// Receives each readable log line; the constructor substitutes a no-op when none is given,
        /// so _log is called without null checks everywhere.
        /// </summary>
        public delegate void LogHandler(string line);

        private readonly LogHandler _log;
        /// <summary>
        /// Called after every processed job, whether it succeeded or failed, with the running count
        /// of finished jobs (1, 2, 3…).
        /// </summary>
        private readonly Action<int> _onJobDone;
        /// <summary>
        /// An empty or blank name keeps the system default printer, because ApplyPrinter only sets
        /// PrinterName and TrySetPrintToFile only acts when this is non-blank.
        /// </summary>
        private readonly string _printer;
        private readonly PrintOptions _opt;   // 全局默认
        // 当前正在打印的文件的"有效参数"（=全局 + 该文件覆盖）；由 PrintOne 在每个文件前赋值，
        // 供下面所有画图/版式/纸张/双面/份数逻辑读取——保证单文件覆盖对它们是透明的。
        private PrintOptions _eff;
        private readonly Func<string, string> _askPassword;   // 加密 PDF 的密码提供器（可为 null=不交互）
        /// <summary>
        /// Polled before each job in Run and passed to OfficeComPrinter.TryPrint as a callback;
        /// volatile so a flag set on another thread is seen by the loop. The PDF and image paths do
        /// not check it once doc.Print() has started.
        /// </summary>
        public volatile bool CancelRequested;
        /// <summary>
        /// Engine preference handed to OfficeComPrinter.ResolveEngine and TryPrint, which decide
        /// what the value means.
        /// </summary>
        public string ConverterEngine = "com";
        // 打印进度上报（订阅方须自行 Invoke/调度到 UI）
        public Action<PrintProgress> Progress;

        /// <summary>
        /// Overload without a password provider: an encrypted PDF then fails with a message instead
        /// of prompting.
        /// </summary>
        public BatchPrinter(string printer, PrintOptions options, LogHandler log, Action<int> onJobDone)
            : this(printer, options, log, onJobDone, null)
        {
        }

        public BatchPrinter(string printer, PrintOptions options, LogHandler log, Action<int> onJobDone,
                            Func<string, string> askPassword)
        {
            _printer = printer;
            // A null options argument falls back to a new PrintOptions, so Effective never yields
            // null.
            _opt = options ?? new PrintOptions();
            _log = log ?? delegate { };
            _onJobDone = onJobDone ?? delegate { };
            _askPassword = askPassword;
        }

        /// <summary>当前有效参数：正在打印时为单文件合并后的参数，否则为全局默认。</summary>
        private PrintOptions Effective => _eff ?? _opt;

        /// <summary>
        /// Processes jobs in order and catches each job's exception, so one failure never stops the
        /// batch. Remaining is jobs.Skip(done); for example, with 5 jobs and a cancel before the
        /// third, done is 2 and Remaining holds the last 3 jobs.
        /// </summary>
        public PrintRunResult Run(IReadOnlyList<PrintJob> jobs)
        {
            int ok = 0, fail = 0, done = 0;
            var recs = new List<PrintRecord>();
            foreach (var job in jobs)
            {
                if (CancelRequested) { _log("已由用户请求停止，剩余任务不再发送。"); break; }
                // 先于打印就确定实际引擎（打印失败时也记入失败记录）
                string eng = ActualEngine(job);
                // 份数直接取 PrintJob.Copies：打印与记录使用同一个值。
                PrintRecord rec = new PrintRecord
                {
                    Name = job.DisplayName ?? job.Name, Ext = Path.GetExtension(job.FilePath) ?? "",
                    Copies = job.Copies,
                    Printer = _printer, Time = DateTime.Now, Engine = eng, SourceFolder = SafeGetDir(job.FilePath)
                };
                // The record is built before the try, so a failing job still gets its name,
                // engine, copies and folder recorded and added to recs.
                try
                {
                    // The override summary is appended only when the job carries an override that
                    // sets at least one value.
                    _log("正在打印：" + rec.Name + "（" + FileClassifier.KindText(job.Kind) + "，份数 " + job.Copies
                         + (eng != "-" ? "，引擎 " + eng : "")
                         + (job.Override != null && job.Override.HasAny ? "，本文件自定义参数：" + EffectiveOptions.Resolve(_opt, job.Override).Summary() : "") + "）");
                    Report(PrintStage.Started, rec, null);
                    // If PrintOne throws, rec.Pages keeps its default value, and that value is
                    // what the failure summary and Failed progress report.
                    rec.Pages = PrintOne(job);
                    rec.Success = true; ok++;
                    _log("完成：" + rec.Name);
                    // —— 打印诊断（只读探测）——静默文件跳过诊断日志
                    bool diagSilent = job.Diag != null && job.Diag.Silent;
                    // Diagnostics are read-only probes inside an empty catch, so a probe error
                    // cannot turn a printed job into a failure.
                    try
                    {
                        var pd = OfficeComPrinter.DiagOf(job);
                        pd.Pages = rec.Pages;
                        if (!diagSilent)
                        {
                            // Overflow scanning runs here only for Word jobs whose COM run did not
                            // already supply a result.
                            if (pd.Overflow == null && job.Kind == DocKind.Word)
                                pd.Overflow = PageOverflowScanner.Scan(job.FilePath);
                            if (pd.SourceLayout == null)
                                pd.SourceLayout = SourceLayoutProbe.Probe(job.FilePath, job.Kind);
                            if (job.Kind == DocKind.Word && pd.Overflow != null)
                                _log(JobLog.LayoutProbe(rec.Name, pd.Overflow));
                            foreach (string w in JobLog.OverflowWarnings(pd.Overflow)) _log(w);
                            string lw = JobLog.SourceLayoutWarning(pd.SourceLayout);
                            if (lw != null) _log(lw);
                            if (job.Kind == DocKind.Word)
                            {
                                string sf = JobLog.ScanFailedNote(rec.Name, pd.Overflow);
                                if (sf != null) _log(sf);   // 扫描未跑出来：别把"没扫"当"没问题"
                            }
                        }
                    }
                    catch { }
                    // 静默文件不记任务摘要行
                    if (!diagSilent)
                    {
                        // Kept in its own try: an exception here would otherwise reach the outer
                        // catch and also count an already counted success as a failure.
                        try { _log(JobLog.Summary(rec.Name, FileClassifier.KindText(job.Kind),
                            OfficeComPrinter.EngineForLog(job, eng), rec.Pages,
                            EffectiveOptions.Resolve(_opt, job.Override), job.Copies, _printer, "成功"));
                        }
                        catch { }
                    }
                    // Report swallows subscriber exceptions, so a progress handler cannot move a
                    // job into the failure branch.
                    Report(PrintStage.Completed, rec, null);
                }
                catch (Exception ex)
                {
                    fail++; rec.Success = false;
                    _log("失败：" + rec.Name + " → " + ex.Message);
                    if (job.Diag == null || !job.Diag.Silent)
                    {
                        // 失败也记一行任务摘要
                        try
                        {
                            _log(JobLog.Summary(rec.Name, FileClassifier.KindText(job.Kind),
                                OfficeComPrinter.EngineForLog(job, eng), rec.Pages,
                                EffectiveOptions.Resolve(_opt, job.Override), job.Copies, _printer, "失败"));
                        }
                        catch { }
                    }
                    // Subscribers receive the same exception message that was logged just above.
                    Report(PrintStage.Failed, rec, ex.Message);
                }
                recs.Add(rec);
                // Runs for successes and failures alike; done is also what Run uses to compute
                // Remaining.
                done++; _onJobDone(done);
            }
            return new PrintRunResult { Ok = ok, Fail = fail, Records = recs, Remaining = jobs.Skip(done).ToList() };
        }

        /// <summary>
        /// Returns "-" for jobs OfficeComPrinter does not handle; Run then leaves the engine out of
        /// the start log line.
        /// </summary>
        private string ActualEngine(PrintJob job)
        {
            if (!OfficeComPrinter.CanHandle(job)) return "-";
            return OfficeComPrinter.ResolveEngine(ConverterEngine, job.FilePath);
        }

        private int PrintOne(PrintJob job)
        {
            // _eff is set for the duration of one job, and the finally block clears it even when
            // printing throws, so Effective falls back to _opt between jobs. Every kind other than
            // Pdf and Image goes to the Office path, which rejects unsupported types itself.
            _eff = EffectiveOptions.Resolve(_opt, job.Override);
            try
            {
                switch (job.Kind)
                {
                    case DocKind.Pdf:   return PrintPdfFile(job.FilePath, job);
                    case DocKind.Image: return PrintImage(job);
                    default:            return PrintOfficeDocument(job);
                }
            }
            finally { _eff = null; }
        }

        /// <summary>用 Word/Excel/PowerPoint 的 COM 接口"另存为 PDF + 直接打印"，不弹任何界面。</summary>
        private int PrintOfficeDocument(PrintJob job)
        {
            if (!OfficeComPrinter.CanHandle(job))
                throw new Exception("该格式不是 Office/WPS 支持打印的类型（支持 doc/docx/odt/rtf、xls/xlsx/ods/csv、ppt/pptx/odp、txt）。");
            // The page count returned is the converter's OutputPages, not a count taken from the
            // source file.
            var r = OfficeComPrinter.TryPrint(job, _printer, Effective, () => CancelRequested, _log, ConverterEngine);
            if (r.Ok) { _log("已通过静默转 PDF 无感打印（引擎：" + ActualEngine(job) + "；双面/黑白/纸张/缩放/份数均已生效）。"); return r.OutputPages; }
            throw new Exception("文档转换或打印失败，请用 Office/WPS 打开检查文件是否正常。");
        }

        /// <summary>
        /// In Auto mode a 842×595 pt page prints landscape; square content stays portrait because
        /// the width test is strict.
        /// </summary>
        private bool UseLandscape(SizeF contentSize)
        {
            if (Effective.Orientation == OrientationMode.Portrait) return false;
            if (Effective.Orientation == OrientationMode.Landscape) return true;
            return contentSize.Width > contentSize.Height; // Auto：内容更宽则横向
        }

        private Rectangle ApplyScale(Rectangle rect)
        {
            // The percentage is clamped to 1–400.
            double pct = Effective.ScalePercent; if (pct < 1) pct = 1; if (pct > 400) pct = 400;
            double m = pct / 100.0;
            int w = Math.Max(1, (int)(rect.Width * m)), h = Math.Max(1, (int)(rect.Height * m));
            // The result is centred on the input rectangle. For example, 1000×800 at 50% becomes
            // 500×400, offset by (250, 200); above 100% it extends past the input on every side.
            int x = rect.X + (rect.Width - w) / 2, y = rect.Y + (rect.Height - h) / 2;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Black-and-white output is produced here while drawing, not through a printer setting, so
        /// it applies on any printer.
        /// </summary>
        private void DrawPage(Graphics g, Image src, Rectangle rect)
        {
            if (Effective.Color == ColorMode.BlackWhite)
            {
                Bitmap gray;
                Bitmap srcBmp = src as Bitmap;
                if (srcBmp != null) gray = ToGray(srcBmp);
                else using (var copy = new Bitmap(src)) gray = ToGray(copy);
                using (gray) g.DrawImage(gray, rect);
            }
            else g.DrawImage(src, rect);
        }

        /// <summary>
        /// Returns a new bitmap of the source's pixel size, which the caller must dispose; the
        /// source is left untouched.
        /// </summary>
        private static Bitmap ToGray(Bitmap src)
        {
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppRgb);
            // The rows weight R, G and B by .299, .587 and .114 into every output channel, giving
            // luminance grey; transparent areas fall on the white fill, as on paper.
            var cm = new ColorMatrix(new float[][] {
                new float[]{ .299f,.299f,.299f,0,0 },
                new float[]{ .587f,.587f,.587f,0,0 },
                new float[]{ .114f,.114f,.114f,0,0 },
                new float[]{ 0,0,0,1,0 }, new float[]{ 0,0,0,0,1 } });
            using (var g = Graphics.FromImage(bmp))
            using (var ia = new ImageAttributes())
            {
                // The white clear must come before the draw, or transparent pixels would keep the
                // new bitmap's initial contents.
                g.Clear(Color.White);
                ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height,
                    GraphicsUnit.Pixel, ia);
            }
            return bmp;
        }

        // ---------------- PDF ----------------

        /// <summary>打开 PDF：空密码优先；遇加密则弹密码框（一次），仍打不开就抛出一行可读错误（整份跳过）。</summary>
        private PdfiumFile OpenPdfWithPassword(string file)
        {
            // Tries to open without a password first. Only PdfPasswordRequiredException leads to
            // the single prompt; other errors propagate unchanged, and so does any error from the
            // second Open.
            try
            {
                return PdfiumFile.Open(file);
            }
            catch (PdfPasswordRequiredException)
            {
                if (_askPassword == null)
                    throw new Exception("PDF 已加密，需要密码才能打印：" + Path.GetFileName(file));
                string pwd = _askPassword(file);
                if (string.IsNullOrEmpty(pwd))
                    throw new Exception("已取消打印加密 PDF：" + Path.GetFileName(file));
                return PdfiumFile.Open(file, pwd);
            }
        }

        /// <summary>
        /// Returns sorted, distinct, 1-based page numbers. Parts are split on ASCII and full-width
        /// commas and semicolons, and any part that does not parse is dropped silently. For
        /// example, "3,1-2；5-4,0,x" gives [1,2,3,4,5].
        /// </summary>
        public static List<int> ParsedPages(string text)
        {
            // 页码 ≥1 且 ≤ParsedPageCap；反向范围（如 5-2）按正向处理。无总页数上下文，仅丢弃非正页码。
            var set = new SortedSet<int>();
            if (string.IsNullOrWhiteSpace(text)) return new List<int>();
            foreach (var part in NormalizeRangeInput(text).Split(new[] { ',', '，', ';', '；' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Contains("-"))
                {
                    // "-3" splits into ["", "3"] and "1-2-3" into three segments; both fail the
                    // check, so negative numbers and open or chained ranges are ignored.
                    var seg = p.Split(new[] { '-' });
                    int a, b;
                    if (seg.Length == 2 && int.TryParse(seg[0], out a) && int.TryParse(seg[1], out b))
                    {
                        int from = Math.Max(1, Math.Min(a, b));           // 从 Max(1,…) 起，杜绝 0 页
                        // Capping at ParsedPageCap bounds the loop, so "1-999999999" adds at most
                        // 100000 entries.
                        int to = Math.Min(ParsedPageCap, Math.Max(a, b));
                        for (int i = from; i <= to; i++) set.Add(i);
                    }
                }
                else
                {
                    int n;
                    if (int.TryParse(p, out n) && n >= 1 && n <= ParsedPageCap) set.Add(n);
                }
            }
            return set.ToList();
        }

        /// <summary>把全角数字/全角连字符折叠为半角，供页码解析使用。</summary>
        internal static string NormalizeRangeInput(string text)
        {
            // Null or empty input is returned unchanged. Only full-width digits and the full-width
            // hyphen are mapped, because ParsedPages splits on full-width commas and semicolons
            // directly.
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Full-width digits are contiguous, like the ASCII ones, so the offset from '０'
                // gives the digit.
                if (ch >= '０' && ch <= '９') sb.Append((char)('0' + (ch - '０')));
                else if (ch == '－') sb.Append('-');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>判定标准：折叠全角后的结果等于原字符串即半角，否则即含全角。</summary>
        public static bool UsesFullWidthInput(string text)
            => !string.IsNullOrEmpty(text) && NormalizeRangeInput(text) != text;

        // 页码范围解析上限
        public const int ParsedPageCap = 100000;

        /// <summary>
        /// Converts to 0-based indexes and drops pages beyond total; for example, "2-4,9" with
        /// total 5 gives [1,2,3]. Null means all pages, while an empty array means nothing matched.
        /// </summary>
        public static int[] ParseRange(string text, int total)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;   // null = 打印全部
            return ParsedPages(text).Where(n => n <= total).Select(n => n - 1).ToArray();
        }

        /// <summary>
        /// Returns the PDF's total page count, not the number of pages printed. An empty page
        /// sequence aborts before any PrintDocument is created.
        /// </summary>
        private int PrintPdfFile(string file, PrintJob job)
        {
            int pages = 0;
            using (PdfiumFile pdf = OpenPdfWithPassword(file))
            {
                int total = pdf.PageCount;
                pages = total;
                int[] indexes = PrintPlan.PageSequence(total, job.RangeText, job.PageIndexes, Effective);
                if (indexes.Length == 0) throw new Exception("页码范围无效：" + job.RangeText);
                bool booklet = Effective.Booklet;

                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = job.DisplayName ?? job.Name;
                    ApplyPrinter(doc, job);

                    // Booklet forces two pages per sheet whatever PagesPerSheet says; values below
                    // 1 become 1.
                    int perSheet = booklet ? 2 : Math.Max(1, Effective.PagesPerSheet);
                    if (perSheet == 1)
                    {
                        // 每页一版：每页按自身方向（纵/横）单独设置版面，逐页渲染、逐页出版。
                        int pos = 0;
                        // Orientation is worked out for every page in advance, so
                        // QueryPageSettings, which fires before each PrintPage, can set it for the
                        // page about to print. pos is shared by both handlers and is advanced only
                        // in PrintPage.
                        bool[] pageLandscapes = indexes
                            .Select(i => UseLandscape(pdf.GetPageSizePt(i))).ToArray();
                        // 在 QueryPageSettings 中逐页预设方向。
                        doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e)
                        {
                            if (pos < pageLandscapes.Length) e.PageSettings.Landscape = pageLandscapes[pos];
                        };
                        doc.PrintPage += delegate(object s, PrintPageEventArgs e)
                        {
                            if (pos >= indexes.Length) { e.HasMorePages = false; return; }
                            int idx = indexes[pos];
                            bool landscape = pageLandscapes[pos++];
                            e.PageSettings.Landscape = landscape;
                            // Renders at 300 dpi. FitTo scales the bitmap into the margin bounds
                            // keeping its aspect ratio, and ApplyScaleMode may replace that with
                            // actual size, shrink-only, stretch or a custom percentage.
                            using (var bmp = pdf.RenderPage(idx, 300f))
                            {
                                Rectangle fit = ApplyScaleMode(FitTo(e.MarginBounds, bmp.Width, bmp.Height, landscape), bmp.Size, 300f, e.MarginBounds);
                                DrawPage(e.Graphics, bmp, fit);
                            }
                            e.HasMorePages = pos < indexes.Length;
                        };
                    }
                    else
                    {
                        // Sheet orientation is decided in priority order: ComputeGrid's
                        // suggestion, then booklet forcing landscape, then an explicit Portrait or
                        // Landscape setting overriding both.
                        bool sheetLandscape;
                        int cols, rows;
                        ComputeGrid(perSheet, out cols, out rows, out sheetLandscape);
                        if (booklet) sheetLandscape = true;
                        if (Effective.Orientation == OrientationMode.Portrait) sheetLandscape = false;
                        if (Effective.Orientation == OrientationMode.Landscape) sheetLandscape = true;

                        // Ceiling division: 7 pages at 4 per sheet gives 2 sheets, the second with
                        // 3 cells filled.
                        int sheetCount = (indexes.Length + perSheet - 1) / perSheet;
                        int sheet = 0;
                        doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e)
                        {
                            e.PageSettings.Landscape = sheetLandscape;
                        };
                        doc.PrintPage += delegate(object s, PrintPageEventArgs e)
                        {
                            if (sheet >= sheetCount) { e.HasMorePages = false; return; }
                            e.PageSettings.Landscape = sheetLandscape;
                            int first = sheet * perSheet;
                            int cellW = Math.Max(1, e.MarginBounds.Width / cols);
                            int cellH = Math.Max(1, e.MarginBounds.Height / rows);
                            for (int i = 0; i < perSheet; i++)
                            {
                                int idx = first + i;
                                if (idx >= indexes.Length) break;
                                // A negative entry in the sequence leaves its cell empty but still
                                // takes up a slot.
                                if (indexes[idx] < 0) continue; // 空白页（确保成对正反面）
                                // Cells fill in row-major order; with 3 columns, i = 4 lands in
                                // column 1, row 1.
                                int col = i % cols, r = i / cols;
                                // Multi-up pages render at 200 dpi, lower than single pages. The
                                // 6-unit inset on each side of a cell leaves a gap between
                                // neighbouring pages.
                                using (var bmp = pdf.RenderPage(indexes[idx], 200f))
                                {
                                    Rectangle cell = new Rectangle(e.MarginBounds.X + col * cellW,
                                        e.MarginBounds.Y + r * cellH, cellW, cellH);
                                    Rectangle content = new Rectangle(cell.X + 6, cell.Y + 6,
                                        Math.Max(1, cell.Width - 12), Math.Max(1, cell.Height - 12));
                                    Rectangle fit = ApplyScaleMode(FitTo(content, bmp.Width, bmp.Height,
                                        bmp.Width > bmp.Height), bmp.Size, 200f, content);
                                    DrawPage(e.Graphics, bmp, fit);
                                }
                            }
                            sheet++;
                            e.HasMorePages = sheet < sheetCount;
                        };
                    }
                    // Print runs the handlers before returning, so pdf must stay open until then,
                    // which the enclosing using guarantees.
                    doc.Print();
                }
            }
            return pages;
        }

        // ---------------- 图片 ----------------

        private int PrintImage(PrintJob job)
        {
            // Images always print as a single sheet; PagesPerSheet only affects the PDF path.
            if (Effective.PagesPerSheet > 1)
                _log("提示：图片按单页打印；每页版数仅对 PDF 多页文档生效。");
            using (PrintDocument doc = new PrintDocument())
            {
                doc.DocumentName = job.Name;
                ApplyPrinter(doc, job);
                bool painted = false;
                // Image.FromFile keeps the file open until disposed; the using spans the whole
                // Print call because the handlers draw from img.
                using (Image img = Image.FromFile(job.FilePath))
                {
                    bool landscape = UseLandscape(new SizeF(img.Width, img.Height));
                    doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e)
                    {
                        e.PageSettings.Landscape = landscape;
                    };
                    doc.PrintPage += delegate(object s, PrintPageEventArgs e)
                    {
                        // The painted flag makes any further PrintPage call end the document
                        // instead of printing the image again.
                        if (painted) { e.HasMorePages = false; return; }
                        painted = true;
                        e.PageSettings.Landscape = landscape;
                        // Images without resolution metadata are treated as 96 dpi, which sets
                        // their "actual size" in ApplyScaleMode.
                        float dpi = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f;
                        Rectangle fit = ApplyScaleMode(FitTo(e.MarginBounds, img.Width, img.Height, landscape), img.Size, dpi, e.MarginBounds);
                        DrawPage(e.Graphics, img, fit);
                        e.HasMorePages = false;
                    };
                    doc.Print();
                }
            }
            return 1;
        }

        // ---------------- 排版 ----------------

        private static Rectangle FitTo(Rectangle bounds, int imgW, int imgH, bool landscape)
        {
            // Finds the largest size with the image's aspect ratio that fits the bounds, centred.
            // For example, bounds 800×1100 and an image 2000×1000 give scale 0.4, a 800×400 result
            // and a y offset of 350.
            int boundsW = bounds.Width > 0 ? bounds.Width : 1;
            int boundsH = bounds.Height > 0 ? bounds.Height : 1;
            double scale = Math.Min((double)boundsW / imgW, (double)boundsH / imgH);
            int w = Math.Max(1, (int)(imgW * scale)), h = Math.Max(1, (int)(imgH * scale));
            int x = bounds.X + (boundsW - w) / 2, y = bounds.Y + (boundsH - h) / 2;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Sheet orientation suggested for each grid: wide grids (2×1, 3×2) are landscape and
        /// square grids portrait. Any other count gets a 1×1 grid.
        /// </summary>
        private static void ComputeGrid(int n, out int cols, out int rows, out bool landscape)
        {
            switch (n)
            {
                case 2: cols = 2; rows = 1; landscape = true; break;
                case 4: cols = 2; rows = 2; landscape = false; break;
                case 6: cols = 3; rows = 2; landscape = true; break;
                case 9: cols = 3; rows = 3; landscape = false; break;
                case 16: cols = 4; rows = 4; landscape = false; break;
                default: cols = 1; rows = 1; landscape = false; break;
            }
        }

        // ---------------- 尺寸缩放 / 按实际大小 ----------------
        private Rectangle ApplyScaleMode(Rectangle fitRect, Size nativePx, float dpi, Rectangle bounds)
        {
            // Centres a w×h size inside bounds, rounding and keeping at least 1×1; the result may
            // be larger than bounds.
            Rectangle Centered(double w, double h)
            {
                int cw = Math.Max(1, (int)Math.Round(w)), ch = Math.Max(1, (int)Math.Round(h));
                int x = bounds.X + (bounds.Width - cw) / 2, y = bounds.Y + (bounds.Height - ch) / 2;
                return new Rectangle(x, y, cw, ch);
            }
            switch (Effective.EffectiveScale)
            {
                // For example, 2550 px at 300 dpi gives 850 hundredths, that is 8.5 inches.
                case ScaleMode.None: // 实际大小：原生像素×100/dpi = 百分之一英寸
                    return Centered(nativePx.Width * 100.0 / dpi, nativePx.Height * 100.0 / dpi);
                case ScaleMode.ShrinkOnly: // 只缩不放：自然大小比纸小就不放大；仍装不下才等比缩
                    double nw = nativePx.Width * 100.0 / dpi, nh = nativePx.Height * 100.0 / dpi;
                    // For example, a natural size of 850×1100 in 800×1000 bounds gives k = min(1,
                    // 0.941, 0.909) = 0.909, so the result is 773×1000.
                    double k = Math.Min(1.0, Math.Min(bounds.Width / nw, bounds.Height / nh));
                    return Centered(nw * k, nh * k);
                case ScaleMode.StretchFill: return bounds; // 拉伸铺满：不保持长宽比
                case ScaleMode.Custom: return ApplyScale(fitRect); // 自定义缩放
                default: return fitRect; // 适合页面
            }
        }

        // ---------------- 打印机 ----------------

        /// <summary>按当前有效参数设置打印机、份数、双面、纸张与纸盒。</summary>
        private void ApplyPrinter(PrintDocument doc, PrintJob job)
        {
            // 使用标准控制器，不弹打印进度窗口。
            doc.PrintController = new StandardPrintController();
            // Zero margins make MarginBounds, which every layout here uses, span the whole page.
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            if (!string.IsNullOrWhiteSpace(_printer))
            {
                // The name is checked against the installed printers, so an unknown name fails
                // this job with a readable message.
                string[] all = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
                if (Array.IndexOf(all, _printer) < 0) throw new Exception("找不到打印机：" + _printer);
                doc.PrinterSettings.PrinterName = _printer;
            }
            // Copies are set only above 1, and clamped to 999 to fit the short field; otherwise
            // the printer default stays.
            if (job.Copies > 1) doc.PrinterSettings.Copies = (short)Math.Min(999, Math.Max(1, job.Copies));
            try
            {
                // Duplex, paper size and tray each have their own try, so a setting the driver
                // rejects leaves the others applied.
                if (Effective.Duplex == DuplexMode.LongEdge) doc.PrinterSettings.Duplex = Duplex.Vertical;
                else if (Effective.Duplex == DuplexMode.ShortEdge) doc.PrinterSettings.Duplex = Duplex.Horizontal;
                else doc.PrinterSettings.Duplex = Duplex.Simplex;
            }
            catch { }   // 打印机不支持自动双面时回落单面
            try
            {
                // Paper is matched by PaperKind only; if the printer offers no paper of that kind,
                // its default paper is kept.
                PaperSize sz = doc.PrinterSettings.PaperSizes.Cast<PaperSize>()
                    .FirstOrDefault(p => p.Kind == Effective.Paper);
                if (sz != null) doc.DefaultPageSettings.PaperSize = sz;
            }
            catch { }
            try
            {
                if (!string.IsNullOrWhiteSpace(Effective.PaperSourceName))
                {
                    PaperSource src = doc.PrinterSettings.PaperSources.Cast<PaperSource>()
                        .FirstOrDefault(p => string.Equals(p.SourceName, Effective.PaperSourceName,
                            StringComparison.OrdinalIgnoreCase));
                    if (src != null) doc.DefaultPageSettings.PaperSource = src;
                    else _log("未找到纸盒「" + Effective.PaperSourceName + "」，使用打印机默认纸盒。");
                }
            }
            catch { }
            // Runs last, after the printer name has been set.
            TrySetPrintToFile(doc, job);
        }

        /// <summary>目标打印机是微软 "Print to PDF"（虚拟打印机）时，因没有文件名会弹系统另存为对话框、
        /// 卡住整个批量。改为 PrintToFile 直接静默另存到固定输出目录，绕开对话框。
        /// 真实打印机不受影响。失败时回退系统对话框。</summary>
        private void TrySetPrintToFile(PrintDocument doc, PrintJob job)
        {
            // Applies only when the printer name contains "Microsoft Print to PDF", ignoring case.
            // The output folder comes from the global _opt, not from per-file overrides.
            if (string.IsNullOrWhiteSpace(_printer)) return;
            if (_printer.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) < 0) return;
            try
            {
                string dir = string.IsNullOrWhiteSpace(_opt.PrintoutDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchPrintCN", "printout")
                    : _opt.PrintoutDirectory;
                Directory.CreateDirectory(dir);
                // For example, a display name of "report.docx" becomes "report.pdf" in the output
                // folder.
                string baseName = Path.GetFileNameWithoutExtension(job.DisplayName ?? job.Name);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "printout";
                string path = UniquePath(Path.Combine(dir, baseName + ".pdf"));
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = path;
            }
            catch (Exception ex)
            {
                // 自动落盘失败则回退系统对话框
                _log("Print to PDF 自动落盘失败，回退系统保存对话框：" + ex.Message);
                // Turning PrintToFile back off lets the system save dialog handle the job instead.
                try { doc.PrinterSettings.PrintToFile = false; } catch { }
            }
        }

        /// <summary>文件名无冲突时取该路径；已存在则追加 (2)、(3)…，保证每份 printout 独立保留。</summary>
        internal static string UniquePath(string path)
        {
            // For example, if "a.pdf" and "a (2).pdf" both exist, the result is "a (3).pdf".
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string candidate = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
        }

        /// <summary>任务文件所在目录（安全）：空路径或非法字符返回空串</summary>
        private static string SafeGetDir(string path)
        {
            // A null result from GetDirectoryName, and any exception it throws, both become "".
            try { return string.IsNullOrEmpty(path) ? "" : Path.GetDirectoryName(path) ?? ""; }
            catch { return ""; }
        }

        /// <summary>打印任务进度单事件上报（无订阅方则不发）</summary>
        private void Report(PrintStage stage, PrintRecord rec, string reason)
        {
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot cause a null invocation. Subscriber exceptions are swallowed.
            var p = Progress;
            if (p == null) return;
            try { p(new PrintProgress()
            {
                Stage = stage,
                FileName = rec.Name,
                Engine = rec.Engine,
                Reason = reason,
                // 份数/页数直接取本次打印记录的值
                Copies = rec.Copies,
                Pages = rec.Pages
            }); } catch { }
        }
    }

}
