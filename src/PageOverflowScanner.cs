/*
 * Measures how close each page's ink comes to the page edges. Scan opens the document once, runs
 * ScanPage on up to MaxPages pages, and folds the reports into one OverflowScan, using the first
 * report's size to detect mixed sizes. ScanPage renders the MediaBox, InkBounds finds the box of
 * non-white pixels, and that box is mapped back to PDF points as four gaps. Over and Into then
 * turn the gaps into amounts. Pages that fail to load or render, or that have no ink, are left out
 * of ScannedPages.
 */
using System;

namespace BatchPrintCN
{
    /// <summary>
    /// 扫描 PDF 的「出界」状态：逐页渲染，取墨迹外接矩形，量每页各边超出/侵入量，再写入 OverflowScan。
    /// 最多扫描 OverflowScan.MaxPages 页。
    /// </summary>
    public static class PageOverflowScanner
    {
        /// <summary>
        /// Converts points to millimetres: a 595 pt width gives 595 × 25.4 / 72 ≈ 209.9 mm.
        /// </summary>
        private const double PtToMm = 25.4 / 72.0;

        public static OverflowScan Scan(string pdfPath)
        {
            if (string.IsNullOrEmpty(pdfPath) || !System.IO.File.Exists(pdfPath))
                return OverflowScan.Fail("文件不存在");

            IntPtr doc = IntPtr.Zero;
            try
            {
                doc = PdfiumNative.LoadDocument(pdfPath);
                if (doc == IntPtr.Zero)
                    return OverflowScan.Fail("无法打开 PDF（错误码 " + PdfiumNative.GetLastError() + "）");

                var r = new OverflowScan();
                r.Scanned = true;
                r.PageCount = PdfiumNative.GetPageCount(doc);
                // A 75-page file gives cap 60 and sets Truncated; a 12-page file has all 12 pages
                // scanned.
                int cap = Math.Min(r.PageCount, OverflowScan.MaxPages);
                r.Truncated = r.PageCount > cap;
                double? w0 = null, h0 = null;

                for (int i = 0; i < cap; i++)
                {
                    var rep = ScanPage(doc, i);
                    // A null report (unloadable, unrenderable or blank page) neither sets the
                    // reference size nor counts as scanned.
                    if (rep == null) continue;
                    // The reference size comes from the first page that produced a report. A later
                    // page that differs by more than 1 mm in either dimension sets MixedSizes.
                    if (r.ScannedPages == 0) { w0 = rep.WidthMm; h0 = rep.HeightMm; }
                    else if (Math.Abs(rep.WidthMm - w0.Value) > 1 || Math.Abs(rep.HeightMm - h0.Value) > 1)
                        r.MixedSizes = true;
                    r.ScannedPages++;
                    if (rep.HasOverflow) r.Pages.Add(rep);
                }

                // This is also reached when every page was blank, because blank pages yield no
                // report.
                if (r.ScannedPages == 0)
                    return OverflowScan.Fail("PDF 没有可扫描的页面");

                r.WidthMm  = w0 ?? 0;
                r.HeightMm = h0 ?? 0;
                return r;
            }
            catch (Exception ex) { return OverflowScan.Fail(ex.Message); }
            finally { if (doc != IntPtr.Zero) PdfiumNative.CloseDocument(doc); }
        }

        // ——— 单页：渲染后按墨迹外接矩形量四边留白 ———
        private static PageBoundsReport ScanPage(IntPtr doc, int index)
        {
            IntPtr page = PdfiumNative.LoadPage(doc, index);
            if (page == IntPtr.Zero) return null;
            try
            {
                float lx, by, rx, ty;
                // When the MediaBox call fails or returns an empty or inverted box, the code falls
                // back to the page width and height with origin (0,0).
                if (PdfiumProbeNative.FPDFPage_GetMediaBox(page, out lx, out by, out rx, out ty) == 0
                    || rx <= lx || ty <= by)
                {
                    lx = 0; by = 0; rx = PdfiumNative.GetPageWidth(page); ty = PdfiumNative.GetPageHeight(page);
                }

                // 纸张尺寸（pt → mm）。页面边界永远从 PDF 读，不按横竖版猜。
                var rep = new PageBoundsReport
                {
                    Page = index + 1, Index = index,
                    WidthMm  = (rx - lx) * PtToMm,
                    HeightMm = (ty - by) * PtToMm
                };

                int w, h, stride;
                var px = PdfiumProbeNative.Render(page, lx, by, rx, ty, OverflowScan.ScanDpi, out w, out h, out stride);
                // Bitmaps narrower or shorter than 3 pixels are treated as unusable.
                if (px == null || w < 3 || h < 3) return null;
                int minX, maxX, minY, maxY;
                if (!InkBounds(px, w, h, stride, out minX, out maxX, out minY, out maxY)) return null;

                // 墨迹像素 → PDF 用户坐标（左缘 lx、下缘 by）。
                double scaleX = (rx - lx) / w, scaleY = (ty - by) / h;
                // Each pixel spans (rx−lx)/w points. If a 595 pt page renders 1190 px wide, one
                // pixel is 0.5 pt, so minX 20 puts the ink 10 pt (≈3.5 mm) inside the left edge.
                // Rows count down from the top, which is why the vertical values subtract from ty.
                double inkLeft   = lx + minX * scaleX;
                double inkRight  = lx + maxX * scaleX;
                double inkTop    = ty - minY * scaleY;
                double inkBottom = ty - maxY * scaleY;

                // 墨迹到页面四边的留白（mm，负=越界）。
                rep.GapLeftMm   = (inkLeft   - lx) * PtToMm;
                rep.GapRightMm  = (rx - inkRight)   * PtToMm;
                rep.GapTopMm    = (ty - inkTop)     * PtToMm;
                rep.GapBottomMm = (inkBottom - by)  * PtToMm;

                // Over receives the negated gap, so only a negative gap can produce an overflow
                // amount.
                rep.OverLeftMm   = Over(-rep.GapLeftMm);
                rep.OverRightMm  = Over(-rep.GapRightMm);
                rep.OverTopMm    = Over(-rep.GapTopMm);
                rep.OverBottomMm = Over(-rep.GapBottomMm);
                rep.IntoLeftMm   = Into(rep.GapLeftMm);
                rep.IntoRightMm  = Into(rep.GapRightMm);
                rep.IntoTopMm    = Into(rep.GapTopMm);
                rep.IntoBottomMm = Into(rep.GapBottomMm);
                return rep;
            }
            finally { PdfiumNative.ClosePage(page); }
        }

        // 墨迹超出页面这一侧的量（不足 OverflowScan.ToleranceMm 的归 0）。
        private static double Over(double mmBeyond)
        { if (mmBeyond <= 0) return 0; return mmBeyond < OverflowScan.ToleranceMm ? 0 : Math.Round(mmBeyond, 1); }

        // 墨迹离页边不足 5 mm 的量（不足 OverflowScan.ToleranceMm 的归 0）。
        private static double Into(double gapMm)
        {
            // Example: a 3.2 mm gap gives 1.8 mm.
            double inv = OverflowScan.UnprintableBandMm - gapMm;
            if (inv <= 0) return 0;
            // A 4.7 mm gap leaves 0.3 mm, which is under the tolerance, so the result is 0. A 1.47
            // mm shortfall rounds to 1.5.
            return inv < OverflowScan.ToleranceMm ? 0 : Math.Round(inv, 1);
        }

        /// <summary>非纯白像素的外接矩形（每像素 4 字节）；整页无墨返回 false。</summary>
        private static bool InkBounds(byte[] px, int w, int h, int stride,
                                      out int minX, out int maxX, out int minY, out int maxY)
        {
            // Minima start at w and h and maxima at −1, so the first ink pixel sets all four
            // bounds. If maxX is still −1 at the end, the page had no ink.
            minX = w; maxX = -1; minY = h; maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int row = y * stride;
                for (int x = 0; x < w; x++)
                {
                    // Only the first three of each pixel's four bytes are tested, so the fourth
                    // byte never makes a pixel count as ink.
                    int q = row + x * 4;
                    // Stops the current row once a pixel's colour bytes would run past the end of
                    // the buffer.
                    if (q + 2 >= px.Length) break;
                    // Only an exact 255,255,255 counts as background, so any near-white pixel
                    // counts as ink.
                    if (px[q] == 255 && px[q + 1] == 255 && px[q + 2] == 255) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            return maxX >= 0;
        }
    }
}
