/*
 * End-to-end print tests on the CUPS test printers: each batch runs through BatchPrinter, and the
 * assertions read the printer's PostScript output to count pages and find options. They cover page
 * ranges, layout options, per-file overrides and copies, stopping a batch, an unknown printer,
 * encrypted PDFs and image printing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BatchPrintCN.Tests
{
    /// <summary>作业 2、3、4：在 CUPS 打印机上打印 PDF、加密 PDF 与图片。</summary>
    public class PrintTests
    {
        private readonly string _dir = TestFiles.NewDir();

        /// <summary>
        /// Classifies the file into a job and sets its page-range text; the default null leaves the
        /// whole document selected.
        /// </summary>
        private PrintJob Job(string path, string range = null)
        {
            var job = FileClassifier.CreateJob(path);
            job.RangeText = range;
            return job;
        }

        [Fact]
        public void PrintsThePdfPagesOfTheRangeAndRecordsTheFile()
        {
            var log = new List<string>();
            var r = TestFiles.PrintBatch(log, new PrintOptions(), null, TestFiles.FilePrinter,
                Job(TestFiles.Pdf(Path.Combine(_dir, "three.pdf"), 3), "1,3"));
            // Range 1,3 prints two pages, yet the record's Pages holds the document's three.
            Assert.Equal(2, TestFiles.PrintedPages(TestFiles.Printed()));
            Assert.Equal((1, 0), (r.Ok, r.Fail));
            var rec = Assert.Single(r.Records);
            Assert.True(rec.Success);
            Assert.Equal(3, rec.Pages);
            Assert.Contains(log, l => l.StartsWith("完成：three.pdf（PDF，引擎 不涉及转换，3 页 A4") && l.EndsWith("BatchPrintCN_File）：成功"));
        }

        [Theory]
        [InlineData(2, false, PageParityMode.All, 3)]
        [InlineData(1, true, PageParityMode.All, 4)]
        [InlineData(1, false, PageParityMode.Odd, 3)]
        public void LayoutOptionsChangeThePrintedPagesAsThePlanSays(int perSheet, bool booklet, PageParityMode parity, int sheets)
        {
            // For five pages, two per sheet gives ceil(5/2) = 3; a booklet pads to 8 slots, which
            // is 4 sides; odd pages 1, 3 and 5 give 3.
            var opt = new PrintOptions { PagesPerSheet = perSheet, Booklet = booklet, PageParity = parity };
            TestFiles.PrintBatch(new List<string>(), opt, null, TestFiles.FilePrinter, Job(TestFiles.Pdf(Path.Combine(_dir, "five.pdf"), 5)));
            Assert.Equal(sheets, TestFiles.PrintedPages(TestFiles.Printed()));
        }

        [Fact]
        public void PerFileOverrideAndCopiesReachThePrinter()
        {
            var job = Job(TestFiles.Pdf(Path.Combine(_dir, "five.pdf"), 5));
            job.Copies = 2;
            // Four per sheet puts five pages on 2 sheets, each printed twice; the unknown tray
            // falls back to the printer default with a log line, and long-edge duplex appears as
            // DuplexNoTumble in the output.
            job.Override = new PerFileOverride { PagesPerSheet = 4, Duplex = DuplexMode.LongEdge, PaperSourceOverride = "NoTray" };
            var log = new List<string>();
            TestFiles.PrintBatch(log, new PrintOptions(), null, TestFiles.FilePrinter, job);
            string ps = TestFiles.Printed();
            Assert.Equal(2 * 2, TestFiles.PrintedPages(ps));   // 2 张 × 2 份
            Assert.Contains(log, l => l.Contains("本文件自定义参数：双面-长边") && l.Contains("每页4版 / 纸盒:NoTray"));
            Assert.Contains("未找到纸盒「NoTray」，使用打印机默认纸盒。", log);
            Assert.Contains("*Duplex DuplexNoTumble", ps);
        }

        [Fact]
        public void StopRequestLeavesTheOtherJobsRemaining()
        {
            var jobs = Enumerable.Range(1, 3).Select(i => Job(TestFiles.Pdf(Path.Combine(_dir, i + ".pdf"), 1))).ToArray();
            var log = new List<string>();
            var bp = new BatchPrinter(TestFiles.FilePrinter, new PrintOptions(), log.Add, null);
            // Setting CancelRequested from the first progress event lets the current file finish
            // but sends none of the rest, which come back in Remaining in their order.
            bp.Progress = p => bp.CancelRequested = true;
            var r = bp.Run(jobs);
            Assert.Equal(1, r.Ok);
            Assert.Single(r.Records);
            Assert.Equal(new[] { "2.pdf", "3.pdf" }, r.Remaining.Select(j => j.Name));
            Assert.Contains("已由用户请求停止，剩余任务不再发送。", log);
            TestFiles.Printed();
        }

        [Fact]
        public void UnknownPrinterFailsEachFileAndTheBatchGoesOn()
        {
            var log = new List<string>();
            // An unknown printer fails each file with the same message, and the batch still goes
            // on to the second file.
            var r = TestFiles.PrintBatch(log, new PrintOptions(), null, "NoSuchPrinter",
                Job(TestFiles.Pdf(Path.Combine(_dir, "a.pdf"), 1)), Job(TestFiles.Pdf(Path.Combine(_dir, "b.pdf"), 1)));
            Assert.Equal((0, 2), (r.Ok, r.Fail));
            Assert.All(r.Records, rec => Assert.False(rec.Success));
            Assert.Equal(2, log.Count(l => l == "失败：a.pdf → 找不到打印机：NoSuchPrinter" || l == "失败：b.pdf → 找不到打印机：NoSuchPrinter"));
        }

        [Fact]
        public void EncryptedPdfAsksOnceAndFailsOnlyThatFileWithoutTheRightPassword()
        {
            string enc = TestFiles.Encrypt(TestFiles.Pdf(Path.Combine(_dir, "plain.pdf"), 2), Path.Combine(_dir, "secret.pdf"));
            int asked = 0;
            var log = new List<string>();
            // The password callback runs once for the encrypted file; later batches reuse the same
            // log list, so each Contains check also sees earlier lines.
            var r = TestFiles.PrintBatch(log, new PrintOptions(), f => { asked++; return "user"; }, TestFiles.FilePrinter, Job(enc));
            Assert.Equal((1, 1), (r.Ok, asked));
            Assert.Equal(2, TestFiles.PrintedPages(TestFiles.Printed()));

            // Without a callback only the encrypted file fails, and the plain file after it still
            // prints.
            r = TestFiles.PrintBatch(log, new PrintOptions(), null, TestFiles.FilePrinter, Job(enc), Job(Path.Combine(_dir, "plain.pdf")));
            Assert.Equal((1, 1), (r.Ok, r.Fail));
            Assert.False(r.Records[0].Success);
            Assert.Contains("失败：secret.pdf → PDF 已加密，需要密码才能打印：secret.pdf", log);
            TestFiles.Printed();

            // An empty password counts as cancelling and a wrong one as a password or permission
            // failure; each fails only that file.
            r = TestFiles.PrintBatch(log, new PrintOptions(), f => "", TestFiles.FilePrinter, Job(enc));
            Assert.Equal(1, r.Fail);
            Assert.Contains("失败：secret.pdf → 已取消打印加密 PDF：secret.pdf", log);

            r = TestFiles.PrintBatch(log, new PrintOptions(), f => "wrong", TestFiles.FilePrinter, Job(enc));
            Assert.Equal(1, r.Fail);
            Assert.Contains("失败：secret.pdf → PDF 密码不正确或已加密（权限不足）：secret.pdf", log);
        }

        [Theory]
        [InlineData(ColorMode.Color)]
        [InlineData(ColorMode.BlackWhite)]
        public void ImagePrintsOnePage(ColorMode color)
        {
            // A 40×30 image is one page in both color modes.
            var job = Job(TestFiles.Png(Path.Combine(_dir, "red.png"), 40, 30));
            Assert.Equal(DocKind.Image, job.Kind);
            var r = TestFiles.PrintBatch(new List<string>(), new PrintOptions { Color = color }, null, TestFiles.FilePrinter, job);
            Assert.Equal(1, r.Records[0].Pages);
            Assert.Equal(1, TestFiles.PrintedPages(TestFiles.Printed()));
        }

        [Fact]
        public void BlackWhiteImageLeavesTransparentAreasWhite()
        {
            // A fully transparent image printed in black and white must use no ink: Ghostscript's
            // inkcov device prints coverage per channel, and all four values of the first page
            // must be zero.
            var job = Job(TestFiles.Png(Path.Combine(_dir, "clear.png"), 30, 40, System.Drawing.Color.Transparent));
            TestFiles.PrintBatch(new List<string>(), new PrintOptions { Color = ColorMode.BlackWhite }, null, TestFiles.FilePrinter, job);
            TestFiles.Printed();
            Assert.StartsWith("0.00000  0.00000  0.00000  0.00000", TestFiles.Run("gs", "-q", "-o", "-", "-sDEVICE=inkcov", TestFiles.PrintedPath).Trim());
        }

        [Fact]
        public void GlobalCustomScalePrintsSmallerThanFit()
        {
            string png = TestFiles.Png(Path.Combine(_dir, "tall.png"), 30, 40);   // 竖图：按纵向打印
            // Prints with the given options and returns the bounding box width, urx − llx, from
            // the %%PageBoundingBox line, taking fields 3 and 1 after the keyword at 0.
            int Width(PrintOptions opt)
            {
                TestFiles.PrintBatch(new List<string>(), opt, null, TestFiles.FilePrinter, Job(png));
                var box = TestFiles.Printed().Split('\n').First(l => l.StartsWith("%%PageBoundingBox:")).Split(' ');
                return int.Parse(box[3]) - int.Parse(box[1]);
            }
            int fit = Width(new PrintOptions()), half = Width(new PrintOptions { Scale = ScaleMode.Custom, ScalePercent = 50 });
            // At 50% the image must come out between 40% and 60% of its fit-to-page width, which
            // leaves room for rounding of the box.
            Assert.InRange(half, fit * 0.4, fit * 0.6);
        }
    }
}
