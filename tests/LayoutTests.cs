/*
 * Tests for page-overflow scanning of PDFs, the log lines built from a scan, the table-width probe
 * on .docx sources, and the preview rasterizer. Each test builds its files in a fresh folder
 * through TestFiles, then edits the PDF text in place to change page boxes or remove the drawing.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BatchPrintCN.Tests
{
    /// <summary>作业 10、11、12：超幅扫描、源文档表格超版心、预览用栅格与页尺寸。</summary>
    public class LayoutTests
    {
        private readonly string _dir = TestFiles.NewDir();

        [Fact]
        public void ContentPastTheRightEdgeIsReportedWithItsPageAndEdge()
        {
            // Page 2's media box is narrowed from 595 to 250 points, so its content crosses the
            // right edge and the two pages no longer share one size.
            string pdf = TestFiles.Pdf(Path.Combine(_dir, "wide.pdf"), 2);
            File.WriteAllText(pdf, File.ReadAllText(pdf).Replace("/MediaBox [0 0 595 842] /Contents 5", "/MediaBox [0 0 250 842] /Contents 5"));
            OverflowScan scan = PageOverflowScanner.Scan(pdf);
            Assert.True(scan.Scanned);
            Assert.Equal((2, 2, true), (scan.PageCount, scan.ScannedPages, scan.MixedSizes));
            PageBoundsReport page = Assert.Single(scan.Pages);
            Assert.Equal((2, OverflowEdge.Right), (page.Page, page.WorstEdge));
            // The paper size comes from the A4 page: 595 × 25.4 / 72 ≈ 209.9mm and 842 → 297.0mm,
            // followed by the mixed-size note.
            Assert.Equal("A4 竖版（209.9×297.0mm），页尺寸不一致", scan.PaperText);
            string warning = Assert.Single(JobLog.OverflowWarnings(scan));
            Assert.StartsWith("⚠ 第 2 页内容已进入右缘约 4.8mm", warning);
            Assert.Null(JobLog.ScanFailedNote("wide.pdf", scan));
            Assert.Equal("版面体检：wide.pdf（共 2 页，页面 A4 竖版（209.9×297.0mm），页尺寸不一致）", JobLog.LayoutProbe("wide.pdf", scan));
            Assert.Equal("转换完成：wide.docx（引擎 未回报，耗时 0.0 秒，共 2 页，页面 A4 竖版（209.9×297.0mm），页尺寸不一致）",
                JobLog.ConversionDone("wide.docx", null, -1, scan));
        }

        [Fact]
        public void ScanThatCannotRunSaysSoInsteadOfPassing()
        {
            // A missing file yields a scan marked as not scanned, which must give a "not
            // completed" note and no warnings, never a pass.
            OverflowScan missing = PageOverflowScanner.Scan(Path.Combine(_dir, "missing.pdf"));
            Assert.False(missing.Scanned);
            Assert.Empty(JobLog.OverflowWarnings(missing));
            Assert.Equal("版面体检未完成：missing.pdf（文件不存在）——不代表没有超界", JobLog.ScanFailedNote("missing.pdf", missing));
            Assert.Equal("版面体检未完成：该文件（无结果）——不代表没有超界", JobLog.ScanFailedNote(null, null));
            string blank = Path.Combine(_dir, "blank.pdf");
            // The drawing operator is overwritten with the same number of spaces, so byte offsets
            // in the file stay unchanged and only the page content is emptied.
            File.WriteAllText(blank, File.ReadAllText(TestFiles.Pdf(blank, 1)).Replace("0 0 1 rg 100 100 200 200 re f", "                             "));
            Assert.Equal("PDF 没有可扫描的页面", PageOverflowScanner.Scan(blank).Error);
        }

        private static string Section(int pageW, int left, int right) =>
            "<w:sectPr><w:pgSz w:w=\"" + pageW + "\" w:h=\"16838\"/><w:pgMar w:top=\"1440\" w:right=\"" + right + "\" w:bottom=\"1440\" w:left=\"" + left + "\"/></w:sectPr>";

        /// <summary>
        /// Builds an auto-width table whose grid columns carry the given widths in twips; the probe
        /// takes the column sum as its width, as 10000 twips → 176.4mm shows in the next test.
        /// </summary>
        private static string Table(params int[] cols) =>
            "<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/></w:tblPr><w:tblGrid>" + string.Concat(cols.Select(c => "<w:gridCol w:w=\"" + c + "\"/>")) + "</w:tblGrid></w:tbl>";

        [Fact]
        public void DocxTableWiderThanItsSectionTextWidthIsFound()
        {
            // 第一节 A4 竖版（版心约 146.5mm）放得下 8000 twips 的表；第二节同样版心却有一张 10000 twips（约 176.4mm）的表。
            string docx = TestFiles.Docx(Path.Combine(_dir, "wide.docx"),
                Table(4000, 4000) + "<w:p><w:pPr>" + Section(11906, 1800, 1800) + "</w:pPr></w:p>" + Table(5000, 5000) + Section(11906, 1800, 1800));
            // Each section's text width is 11906 − 1800 − 1800 = 8306 twips ≈ 146.5mm; the first
            // table (8000 twips ≈ 141.1mm) fits, the second (10000 twips ≈ 176.4mm) is over by
            // 29.9mm.
            SourceLayoutFinding f = SourceLayoutProbe.Probe(docx, DocKind.Word);
            Assert.True(f.Found);
            Assert.Equal((2, 2, 176.4, 29.9, true), (f.TableCount, f.OffendingTable, f.WidestTableMm, f.OverMm, f.MultipleSections));
            Assert.StartsWith("⚠ 源文档版面体检：第 2 张表格宽 176.4mm 超出 A4 竖版（210.0×297.0mm） 版心（146.5mm）约 29.9mm（文档有多个分节",
                JobLog.SourceLayoutWarning(f));

            SourceLayoutFinding fits = SourceLayoutProbe.Probe(TestFiles.Docx(Path.Combine(_dir, "fits.docx"), Table(4000, 4000) + Section(11906, 1800, 1800)), DocKind.Word);
            Assert.Equal((true, false), (fits.Checked, fits.Found));
            Assert.Null(JobLog.SourceLayoutWarning(fits));
        }

        [Fact]
        public void SourceProbeThatCannotJudgeIsNotReadAsNoRisk()
        {
            Assert.Same(SourceLayoutFinding.NotApplicable, SourceLayoutProbe.Probe("a.xlsx", DocKind.Excel));
            Assert.Equal("文件不存在", SourceLayoutProbe.Probe(Path.Combine(_dir, "none.docx"), DocKind.Word).Error);
            // A section with a page size but no margins cannot be judged, so Checked stays false
            // with an error instead of reporting no risk.
            SourceLayoutFinding noMargins = SourceLayoutProbe.Probe(TestFiles.Docx(Path.Combine(_dir, "nomargin.docx"),
                Table(4000) + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/></w:sectPr>"), DocKind.Word);
            Assert.Equal((false, "没取到页面/页边距参数"), (noMargins.Checked, noMargins.Error));
            string notZip = Path.Combine(_dir, "broken.docx");
            File.WriteAllText(notZip, "PK");
            Assert.False(SourceLayoutProbe.Probe(notZip, DocKind.Word).Checked);
        }

        [Fact]
        public void PreviewRasterPageSizeAndCountComeFromThePdf()
        {
            string pdf = TestFiles.Pdf(Path.Combine(_dir, "three.pdf"), 3);
            Assert.Equal(3, PdfRaster.PageCount(pdf));
            Assert.True(PdfRaster.PageSize(pdf, 2, out double w, out double h));
            Assert.Equal((595.0, 842.0), (w, h));
            // At 36 dpi the scale is half of 72 points per inch: 595 × 0.5 = 297.5 becomes 298
            // pixels and 842 × 0.5 = 421, while WidthPt keeps the width in points.
            PageRaster r = PdfRaster.Rasterize(pdf, 0, 36);
            Assert.Equal((298, 421, 595.0), (r.Width, r.Height, r.WidthPt));
            Assert.True(r.Stride >= r.Width * 4 && r.Pixels.Length == r.Stride * r.Height);
            Assert.Null(PdfRaster.Rasterize(pdf, 3, 36));
            // 裁剪框只有左半页：矩形（x 100–300pt）按原位置画出，不被拉满整页。
            File.WriteAllText(pdf, File.ReadAllText(pdf).Replace("/MediaBox [0 0 595 842]", "/MediaBox [0 0 595 842] /CropBox [0 0 300 842]"));
            // The rectangle spans x 100–300pt, pixels 50–150 at half scale, and row 320 lies
            // within its height; the second byte of pixel 75 is 0 under the blue fill, while pixel
            // 200 stays white.
            r = PdfRaster.Rasterize(pdf, 0, 36);
            Assert.Equal((0, 255), (r.Pixels[320 * r.Stride + 75 * 4 + 1], r.Pixels[320 * r.Stride + 200 * 4 + 1]));

            string missing = Path.Combine(_dir, "missing.pdf");
            Assert.Null(PdfRaster.Rasterize(missing, 0, 72));
            Assert.False(PdfRaster.PageSize(missing, 0, out w, out h));
            Assert.Equal((0, 0.0), (PdfRaster.PageCount(missing), w));
        }
    }
}
