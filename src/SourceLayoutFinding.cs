/*
 * Holds the outcome of checking a source document's own page setup: page size, margins, text
 * width, table widths, orientation and sections. Two derived properties turn this into how far the
 * widest table exceeds the text width and into a readable page description.
 */
using System;
using System.IO.Compression;

namespace BatchPrintCN
{
    // ============================================================
    //  源文档版面诊断：判断印刷纸上的超幅是否源自源文档版面。
    // ============================================================

    public sealed class SourceLayoutFinding
    {
        /// <summary>
        /// This is one static instance, so any write to its public fields is seen through every
        /// reference to it.
        /// </summary>
        public static readonly SourceLayoutFinding NotApplicable = new()
        {
            Checked = false,
            Error = "该格式暂不体检源文档版面",
        };

        public bool Found;
        public bool Checked;
        public string? Error;

        public double PageWidthMm;
        public double PageHeightMm;
        public double MarginLeftMm;
        public double MarginRightMm;
        public double TextWidthMm;
        public int TableCount;
        public double WidestTableMm;
        public bool Landscape;
        public bool MultipleSections;
        public int OffendingTable = -1; // -1 = 未定位

        /// <summary>
        /// The value is 0 unless the check ran and found an overflow. For example, a widest table
        /// of 180.26 mm against 165 mm of text width gives 15.3.
        /// </summary>
        public double OverMm => !Checked || !Found ? 0 : Math.Round(WidestTableMm - TextWidthMm, 1);
        public string PageText => !Checked
            ? "未体检"
            : $"{OverflowScan.CommonName(PageWidthMm, PageHeightMm) ?? "自定义"} {(Landscape ? "横版" : "竖版")}（{OverflowScan.MmText(PageWidthMm)}×{OverflowScan.MmText(PageHeightMm)}mm）";
    }

}
