/*
 * Tests that Office documents are converted to PDF by the worker and then printed, kept, or
 * converted only for preview, plus engine selection and display names. The constructor runs
 * AppPaths.Init so the temp folder checked after each conversion is set up; no Office/WPS is found
 * on this host, so the automatic choice lands on MiniPdf.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BatchPrintCN.Tests
{
    /// <summary>作业 5、6：Office 文档经 BatchPrintCNWorker.exe 转 PDF 后打印，或只转换供预览。</summary>
    public class OfficeTests
    {
        private readonly string _dir = TestFiles.NewDir();

        public OfficeTests() { AppPaths.Init(); }

        [Theory]
        [InlineData("two.docx", "Word", 2)]
        [InlineData("sheet.xlsx", "Excel", 1)]
        [InlineData("slides.pptx", "PPT", 1)]
        public void OfficeFilePrintsThroughTheWorkerWithItsPageCount(string name, string kindText, int pages)
        {
            string path = Path.Combine(_dir, name);
            if (name.EndsWith(".docx")) TestFiles.TwoPageDocx(path);
            else if (name.EndsWith(".xlsx")) TestFiles.Xlsx(path);
            else TestFiles.Pptx(path);
            var log = new List<string>();
            // Each document type takes the same batch path: the printed page count must match the
            // document's, the log must name MiniPdf as the resolved automatic engine, and no
            // office-*.pdf temp file may remain.
            var r = TestFiles.PrintBatch(log, new PrintOptions(), null, TestFiles.FilePrinter, FileClassifier.CreateJob(path));
            Assert.Equal(pages, TestFiles.PrintedPages(TestFiles.Printed()));
            Assert.Equal(1, r.Ok);
            Assert.Equal(pages, r.Records[0].Pages);
            Assert.Contains(log, l => l.StartsWith("转换完成：" + name + "（引擎 MiniPdf，耗时 ") && l.Contains("共 " + pages + " 页"));
            Assert.Contains(log, l => l.StartsWith("完成：" + name + "（" + kindText + "，引擎 MiniPdf（minipdf(自动-未检测到Office/WPS)），" + pages + " 页")
                && l.EndsWith("：成功"));
            Assert.Empty(Directory.GetFiles(AppPaths.TmpDir, "office-*.pdf"));
        }

        [Fact]
        public void KeepConvertedPdfLeavesItInTheOutputFolder()
        {
            string outDir = Path.Combine(_dir, "kept");
            var opt = new PrintOptions { KeepConvertedPdf = true, ConvertOutputDirectory = outDir };
            var log = new List<string>();
            TestFiles.PrintBatch(log, opt, null, TestFiles.FilePrinter, FileClassifier.CreateJob(TestFiles.TwoPageDocx(Path.Combine(_dir, "keep.docx"))));
            TestFiles.Printed();
            // The kept copy is named from the source stem plus the engine id, so keep.docx becomes
            // keep.minipdf.pdf in the chosen folder, while the temp copy is still removed.
            string kept = Path.Combine(outDir, "keep.minipdf.pdf");
            Assert.Contains("已保留转换产物（引擎 minipdf）：" + kept, log);
            using (var pdf = PdfiumFile.Open(kept)) Assert.Equal(2, pdf.PageCount);
            Assert.Empty(Directory.GetFiles(AppPaths.TmpDir, "office-*.pdf"));
        }

        [Fact]
        public void PreviewConversionGivesAPdfWithoutPrinting()
        {
            var job = FileClassifier.CreateJob(TestFiles.TwoPageDocx(Path.Combine(_dir, "preview.docx")));
            // The empty delegate discards log lines; the caller owns the returned PDF and deletes
            // it, and the job's diagnostics record the engine's display name.
            string pdf = OfficeComPrinter.ConvertToPdfForPreview(job, "minipdf", delegate { });
            using (var f = PdfiumFile.Open(pdf)) Assert.Equal(2, f.PageCount);
            Assert.Equal("MiniPdf", job.Diag.EngineName);
            File.Delete(pdf);
        }

        [Fact]
        public void LegacyFileOnTheComEngineFailsOnlyThatFile()
        {
            string doc = Path.Combine(_dir, "old.doc");
            // The classifier accepts this ten-byte .doc, so it reaches conversion rather than
            // being skipped.
            File.WriteAllBytes(doc, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0 });
            var log = new List<string>();
            // Forcing the com engine on a host without COM makes only this file fail; the next PDF
            // still prints one page, and the failed record keeps the engine id.
            var bp = new BatchPrinter(TestFiles.FilePrinter, new PrintOptions(), log.Add, null) { ConverterEngine = "com" };
            if (File.Exists(TestFiles.PrintedPath)) File.Delete(TestFiles.PrintedPath);
            var r = bp.Run(new[] { FileClassifier.CreateJob(doc), FileClassifier.CreateJob(TestFiles.Pdf(Path.Combine(_dir, "next.pdf"), 1)) });
            Assert.Equal((1, 1), (r.Ok, r.Fail));
            Assert.False(r.Records[0].Success);
            Assert.Equal("com", r.Records[0].Engine);
            Assert.Contains("失败：old.doc → 文档转换或打印失败，请用 Office/WPS 打开检查文件是否正常。", log);
            Assert.Equal(1, TestFiles.PrintedPages(TestFiles.Printed()));
        }

        [Theory]
        [InlineData("minipdf", "a.docx", "minipdf")]
        [InlineData("minipdf", "a.doc", "com(回退)")]
        [InlineData("COM", "a.docx", "com")]
        [InlineData("auto", "a.xlsx", "minipdf(自动-未检测到Office/WPS)")]
        [InlineData("auto", "a.ppt", "无COM不可转")]
        public void EngineIsResolvedFromPreferenceAndFormat(string pref, string file, string engine)
        {
            // Traced cases: a legacy .doc falls back to com even when minipdf is preferred, the
            // preference ignores case, auto picks minipdf for .xlsx without Office/WPS, and auto
            // has no converter for legacy .ppt.
            Assert.Equal(engine, OfficeComPrinter.ResolveEngine(pref, file));
        }

        [Fact]
        public void WorkerEngineIdsHaveDisplayNames()
        {
            // EngineDisplayName trims and lowercases, so " MINIPDF " maps to MiniPdf, and a blank
            // id gives null.
            Assert.Equal(new[] { "WPS", "Office", "MiniPdf", null }, new[] { "wps", "office", " MINIPDF ", " " }.Select(OfficeExport.EngineDisplayName));
        }
    }
}
