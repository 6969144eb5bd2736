/*
 * Tests for file classification by extension and leading bytes, page-range parsing and its
 * verdicts, the page order and sheet count of a print plan, and per-file overrides resolved
 * against global options.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BatchPrintCN.Tests
{
    /// <summary>作业 1、7、8、9：文件分类、页码范围、打印计划、单文件覆盖。</summary>
    public class PlanTests
    {
        private readonly string _dir = TestFiles.NewDir();

        private string Write(string name, params byte[] bytes)
        {
            string p = Path.Combine(_dir, name);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        [Fact]
        public void FilesAreClassifiedByExtensionAndMagicBytes()
        {
            // The extension is matched without regard to case: Ext is lowercase while Name keeps
            // the original, and Size is the six bytes written.
            string pdf = Write("ok.PDF", 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31);
            PrintJob job = FileClassifier.CreateJob(pdf);
            Assert.Equal((DocKind.Pdf, 6L, "ok.PDF", ".pdf"), (job.Kind, job.Size, job.Name, job.Ext));
            Assert.Null(FileClassifier.CreateJob(Write("fake.pdf", 0x3C, 0x68, 0x74, 0x6D, 0x6C)));
            Assert.Equal(DocKind.Word, FileClassifier.GetKind(Write("a.rtf", 0x7B, 0x5C, 0x72, 0x74, 0x66, 0x31)));
            // The same four bytes are rejected for .rtf and .zip but accepted for .pptx, so the
            // content check depends on the extension and .zip is not a supported type.
            Assert.Null(FileClassifier.GetKind(Write("b.rtf", 0x50, 0x4B, 0x03, 0x04)));
            Assert.Equal(DocKind.Ppt, FileClassifier.GetKind(Write("c.pptx", 0x50, 0x4B, 0x03, 0x04)));
            Assert.Equal(DocKind.Excel, FileClassifier.GetKind(Write("d.xls", 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)));
            Assert.Equal(DocKind.Image, FileClassifier.GetKind(Write("e.tif", 0x4D, 0x4D, 0x00, 0x2A)));
            Assert.Null(FileClassifier.GetKind(Write("f.png", 0xFF, 0xD8, 0xFF, 0xE0)));
            Assert.Equal(DocKind.Image, FileClassifier.GetKind(Write("i.webp", 0x52, 0x49, 0x46, 0x46, 4, 0, 0, 0, 0x57, 0x45, 0x42, 0x50)));
            Assert.Equal(DocKind.Text, FileClassifier.GetKind(Write("g.txt", 0x41)));
            Assert.Null(FileClassifier.GetKind(Write("empty.txt")));
            Assert.Null(FileClassifier.GetKind(Write("h.zip", 0x50, 0x4B, 0x03, 0x04)));
            Assert.False(FileClassifier.IsSupported(null));
            Assert.False(FileClassifier.IsSupported(Path.Combine(_dir, "missing.pdf")));
            Assert.Equal("文本", FileClassifier.KindText(DocKind.Text));
        }

        [Fact]
        public void RangeFieldIsParsedAndJudgedAgainstThePageCount()
        {
            Assert.Equal(new List<int> { 1, 2, 3 }, BatchPrinter.ParsedPages("3,1-2,２"));
            Assert.True(BatchPrinter.UsesFullWidthInput("１－３"));
            // Trace: 5-2 expands to 2–5, the full-width separators split items, 0 is dropped, and
            // 1-2-3 and x are discarded whole, since 1 is absent from the result.
            Assert.Equal(new List<int> { 2, 3, 4, 5 }, BatchPrinter.ParsedPages("5-2；0，1-2-3,x"));
            // ParseRange returns zero-based indexes and drops pages past the count: 1 and 3 of 5
            // become 0 and 2, and 7 is gone; a blank field gives null.
            Assert.Equal(new[] { 0, 2 }, BatchPrinter.ParseRange("1,3,7", 5));
            Assert.Null(BatchPrinter.ParseRange(" ", 5));
            Assert.Equal(BatchPrinter.ParsedPageCap, BatchPrinter.ParsedPages("1-999999999").Count);

            // A total of 0 means the page count is unknown, so only the syntax is judged.
            RangeVerdict v = RangeVerdict.Build("3,1-2,２", 0);
            Assert.Equal((RangeMark.UnknownOk, 3, true, false), (v.Mark, v.Valid, v.FullWidth, v.TotalKnown));
            Assert.Equal(RangeMark.UnknownBad, RangeVerdict.Build("abc", 0).Mark);
            // For 1-4 on two pages, pages 1–2 are valid and 3–4 ignored, which marks it Partial; 9
            // alone is Invalid, and an empty field covers all 7 pages.
            v = RangeVerdict.Build("1-4", 2);
            Assert.Equal((RangeMark.Partial, 2, 2), (v.Mark, v.Valid, v.Ignored));
            Assert.Equal(RangeMark.Invalid, RangeVerdict.Build("9", 2).Mark);
            Assert.Equal(RangeMark.Ok, RangeVerdict.Build("2", 2).Mark);
            v = RangeVerdict.Build("", 7);
            Assert.Equal((RangeMark.Empty, 7), (v.Mark, v.Valid));

            var pages = new List<int> { 1, 2, 3, 5, 7, 8 };
            // PageList collapses runs into ranges; its last argument limits the number of items,
            // and an ellipsis marks the rest.
            Assert.Equal("1-3,5,7-8", RangeVerdict.PageList(pages, ",", 3));
            Assert.Equal("1-3、5、…", RangeVerdict.PageList(pages, "、", 2));
        }

        [Fact]
        public void PagePlanFiltersReordersAndCountsSheets()
        {
            // Ten pages pad to twelve slots, the last two blank (-1); each side pairs an outer and
            // an inner slot, 11,0 | 1,10 | 9,2 | 3,8 | 7,4 | 5,6, which gives the expected order
            // once blanks are applied.
            Assert.Equal(new[] { -1, 0, 1, -1, 9, 2, 3, 8, 7, 4, 5, 6 }, PrintPlan.BookletSequence(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, 10));
            Assert.Equal(new[] { 0, 2, 4 }, PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.Odd }));
            Assert.Equal(new[] { 1, 3 }, PrintPlan.PageSequence(5, "", null, new PrintOptions { PageParity = PageParityMode.Even }));
            // 小册忽略奇偶；范围外的页在小册里留空白。
            Assert.Equal(new[] { -1, 0, 1, -1 }, PrintPlan.PageSequence(3, "1-2", null, new PrintOptions { Booklet = true, PageParity = PageParityMode.Even }));
            // 显式页索引先于范围文本，丢弃越界值；全部越界时不退化为整本。
            Assert.Equal(new[] { 2, 0 }, PrintPlan.PageSequence(5, "1-5", new[] { 2, -1, 9, 2, 0 }, null));
            Assert.Empty(PrintPlan.PageSequence(5, null, new[] { 7 }, null));
            // 范围全部超出页数时打印整本。
            Assert.Equal(new[] { 0, 1, 2 }, PrintPlan.PageSequence(3, "8-9", null, null));
            // A booklet of 10 pages pads to 12 and prints two per side, giving 6; 7 pages at four
            // per sheet need ceil(7/4) = 2; a per-sheet value of zero acts as one.
            Assert.Equal(6, PrintPlan.OutputPageCount(10, new PrintOptions { Booklet = true }));
            Assert.Equal(2, PrintPlan.OutputPageCount(7, new PrintOptions { PagesPerSheet = 4 }));
            Assert.Equal(7, PrintPlan.OutputPageCount(7, new PrintOptions { PagesPerSheet = 0 }));
        }

        [Fact]
        public void PerFileOverrideResolvesOnACloneWithLabelsCopiesAndRange()
        {
            var global = new PrintOptions { PaperSourceName = "Cassette" };
            Assert.False(new PerFileOverride().HasAny);
            Assert.Same(global, EffectiveOptions.Resolve(global, new PerFileOverride()));

            var ov = new PerFileOverride { Paper = System.Drawing.Printing.PaperKind.A3, Scale = ScaleMode.Custom, ScalePercent = 80, Booklet = true, Copies = 3, PageRange = "2-3" };
            // A set override yields a new object and leaves the global options at A4 and
            // fit-to-page; a custom scale turns FitToPage off.
            PrintOptions o = EffectiveOptions.Resolve(global, ov);
            Assert.NotSame(global, o);
            Assert.Equal(("A3", false, 80, "单面 / 自动 / 彩色 / A3 / 80% / 小册子 / 纸盒:Cassette"), (o.PaperDisplayName, o.FitToPage, o.ScalePercent, o.Summary()));
            Assert.Equal(("A4", ScaleMode.FitPage), (global.PaperDisplayName, global.EffectiveScale));
            Assert.Equal(new List<string> { "s.PsPaper", "s.PsScaleMode", "s.PsBooklet", "s.ColCopies", "s.ColRange" }, ov.CustomFields(k => k));
            Assert.Equal((3, "2-3"), (EffectiveOptions.Copies(ov, 1), EffectiveOptions.RangeText(ov, "1")));
            // Zero copies and a blank range count as unset and fall back to the given defaults.
            var none = new PerFileOverride { Copies = 0, PageRange = " " };
            Assert.Equal((5, "1"), (EffectiveOptions.Copies(none, 5), EffectiveOptions.RangeText(none, "1")));
            Assert.Equal("双面-短边 / 横向 / 黑白 / A4 / 缩小适配 / 每页4版 / 仅偶数页",
                new PrintOptions { Duplex = DuplexMode.ShortEdge, Orientation = OrientationMode.Landscape, Color = ColorMode.BlackWhite, Scale = ScaleMode.ShrinkOnly, PagesPerSheet = 4, PageParity = PageParityMode.Even }.Summary());
        }
    }
}
