/*
 * Gives one-shot access to single PDF pages. Each method opens the document, loads the page, reads
 * or renders it, and closes the page and document in finally blocks, so no native handle outlives
 * a call. Rasterize and PageSize apply the same MediaBox rule as the overflow scanner, so their
 * sizes agree with its measurements. Any exception becomes null, false or 0.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using Serilog;


namespace BatchPrintCN
{
    /// <summary>
    /// 把 PDF 单页渲染成栅格，并提供页尺寸与页数查询。
    /// </summary>
    public static class PdfRaster
    {
        /// <summary>渲染单页为 PageRaster；文件不可用返回 null。</summary>
        public static PageRaster Rasterize(string pdfPath, int pageIndex, double dpi)
        {
            // Missing files are rejected before any native call is made.
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return null;
            IntPtr doc = IntPtr.Zero;
            try
            {
                doc = PdfiumNative.LoadDocument(pdfPath);
                if (doc == IntPtr.Zero) return null;
                IntPtr page = PdfiumNative.LoadPage(doc, pageIndex);
                // An out-of-range index gives a zero handle and a null result, the same as a
                // missing file.
                if (page == IntPtr.Zero) return null;
                try
                {
                    // 页面以 MediaBox 为准，渲染原点取其左下角；取不到或无效则退回页面宽高，原点取 (0,0)。
                    float lx, by, rx, ty;
                    if (PdfiumProbeNative.FPDFPage_GetMediaBox(page, out lx, out by, out rx, out ty) == 0
                        || rx <= lx || ty <= by)
                    { lx = 0; by = 0; rx = PdfiumNative.GetPageWidth(page); ty = PdfiumNative.GetPageHeight(page); }

                    int w, h, stride;
                    // Renders the full MediaBox at the requested dpi. The result stores the box
                    // size in points next to the pixel size, so callers can convert between the
                    // two.
                    var pixels = PdfiumProbeNative.Render(page, lx, by, rx, ty, dpi, out w, out h, out stride);
                    if (pixels == null) return null;
                    return new PageRaster { Width = w, Height = h, Stride = stride, Pixels = pixels,
                                            WidthPt = rx - lx, HeightPt = ty - by };
                }
                finally { PdfiumNative.ClosePage(page); }
            }
            catch { return null; }
            finally { if (doc != IntPtr.Zero) PdfiumNative.CloseDocument(doc); }
        }

        /// <summary>取单页尺寸（pt），不渲染。</summary>
        public static bool PageSize(string pdfPath, int pageIndex, out double widthPt, out double heightPt)
        {
            // Outputs are zeroed first, so the early false returns leave them at 0.
            widthPt = heightPt = 0;
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return false;
            IntPtr doc = IntPtr.Zero;
            try
            {
                doc = PdfiumNative.LoadDocument(pdfPath);
                if (doc == IntPtr.Zero) return false;
                IntPtr page = PdfiumNative.LoadPage(doc, pageIndex);
                if (page == IntPtr.Zero) return false;
                try
                {
                    // 取盒规则与 Rasterize 一致。
                    float lx, by, rx, ty;
                    if (PdfiumProbeNative.FPDFPage_GetMediaBox(page, out lx, out by, out rx, out ty) == 0
                        || rx <= lx || ty <= by)
                    { lx = 0; by = 0; rx = PdfiumNative.GetPageWidth(page); ty = PdfiumNative.GetPageHeight(page); }
                    widthPt = rx - lx; heightPt = ty - by;
                    // The fallback sizes are not checked above, so a zero page width or height is
                    // caught here.
                    return widthPt > 0 && heightPt > 0;
                }
                finally { PdfiumNative.ClosePage(page); }
            }
            catch { return false; }
            finally { if (doc != IntPtr.Zero) PdfiumNative.CloseDocument(doc); }
        }

        /// <summary>PDF 总页数；文件不可用返回 0。</summary>
        public static int PageCount(string pdfPath)
        {
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return 0;
            IntPtr doc = IntPtr.Zero;
            try
            {
                doc = PdfiumNative.LoadDocument(pdfPath);
                // A failed open gives 0, the same as a missing file, so callers cannot tell the
                // two cases apart.
                return doc == IntPtr.Zero ? 0 : PdfiumNative.GetPageCount(doc);
            }
            catch { return 0; }
            finally { if (doc != IntPtr.Zero) PdfiumNative.CloseDocument(doc); }
        }
    }
}
