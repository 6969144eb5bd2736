/*
 * Wraps a native PDFium document handle. Open loads a file and turns load failures into
 * exceptions, with a separate exception type for password errors. The page queries load and close
 * a page on every call. RenderPage converts a page's point size at the requested dpi into a pixel
 * bitmap, within per-side and total-area caps. The instance owns the handle, and Dispose releases
 * it once; later calls do nothing.
 */
using System;
using System.Drawing;
using System.IO;

namespace BatchPrintCN
{
    /// 基于 PDFium 的 PDF 文档封装：打开文档、取页数与页面尺寸、按 dpi 渲染页面位图。
    public sealed class PdfiumFile : IDisposable
    {
        /// <summary>
        /// Set to zero once Dispose has closed the document.
        /// </summary>
        private nint _doc;
        private bool _disposed;

        private PdfiumFile(nint doc) { _doc = doc; }

        public static PdfiumFile Open(string path) => Open(path, null);

        /// 可带密码打开。密码错误/需要密码会抛 PdfPasswordRequiredException，
        /// 以便上层弹窗让用户输入后重试，而不是静默失败。
        public static PdfiumFile Open(string path, string password)
        {
            // A null password is passed through for unencrypted files; only error code 4
            // (FPDF_ERR_PASSWORD) is turned into the password exception the caller can retry on.
            var doc = PdfiumNative.LoadDocument(path, password);
            // A zero handle means the load failed. The error code is read right after, before any
            // other native call.
            if (doc == nint.Zero)
            {
                int err = PdfiumNative.GetLastError();
                if (err == 4)
                    throw new PdfPasswordRequiredException(string.IsNullOrEmpty(password)
                        ? "PDF 已加密，需要密码：" + Path.GetFileName(path)
                        : "PDF 密码不正确或已加密（权限不足）：" + Path.GetFileName(path));
                if (err == 5)
                    throw new Exception("PDF 权限不足（不允许打印/复制）：" + Path.GetFileName(path));
                // For any other code the number is put into the message.
                throw new Exception("无法打开 PDF（可能已损坏）：" + Path.GetFileName(path) + "（错误码 " + err + "）");
            }
            return new PdfiumFile(doc);
        }

        /// <summary>
        /// The count is queried from the native document on every read and is not cached.
        /// </summary>
        public int PageCount => PdfiumNative.GetPageCount(_doc);

        /// 页面原尺寸（点，1pt=1/72 英寸），用于依 PdfPageLayout 选纸张与方向。
        public SizeF GetPageSizePt(int index)
        {
            // Each call loads and closes its own page, so RenderPage opens the page once for its
            // size and the renderer works separately.
            var page = PdfiumNative.LoadPage(_doc, index);
            if (page == nint.Zero) throw new Exception("PDF 页面加载失败");
            try
            {
                return new SizeF(PdfiumNative.GetPageWidth(page), PdfiumNative.GetPageHeight(page));
            }
            finally { PdfiumNative.ClosePage(page); }
        }

        /// 按目标 dpi 渲染单页为位图；尺寸受单边与总像素上限约束。
        public Bitmap RenderPage(int index, float dpi)
        {
            // Points are converted at 72 per inch. A 612×792 pt page at 300 dpi gives 2550×3300
            // pixels, which is under both caps.
            var sz = GetPageSizePt(index);
            int pw = Math.Max(1, (int)Math.Round(sz.Width * dpi / 72f));
            int ph = Math.Max(1, (int)Math.Round(sz.Height * dpi / 72f));

            // 极宽长页容易超过打印机单边最大像素，硬件打印时这类页可能只剩白条或被忽略。
            // 单边钳到 9600 以内，并进一步限制总像素，保证任何幅面都能硬件打印。
            const int DeviceMax = 9600;
            // Both sides are scaled by the same factor, so the aspect ratio is kept while the
            // longer side is brought down to about 9600.
            if (pw > DeviceMax || ph > DeviceMax)
            {
                float shrink = Math.Min((float)DeviceMax / pw, (float)DeviceMax / ph);
                pw = Math.Max(1, (int)(pw * shrink));
                ph = Math.Max(1, (int)(ph * shrink));
            }
            long area = (long)pw * ph;
            const long AreaCap = 12_000_000;
            // The same page at 600 dpi is 5100×6600, or 33.66M pixels. The factor sqrt(12M/33.66M)
            // ≈ 0.597 brings it to 3045×3940, just under 12M.
            if (area > AreaCap)
            {
                double areaShrink = Math.Sqrt((double)AreaCap / area);
                pw = Math.Max(1, (int)(pw * areaShrink));
                ph = Math.Max(1, (int)(ph * areaShrink));
            }

            return PdfiumNative.Render(_doc, index, pw, ph);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_doc != nint.Zero)
            {
                PdfiumNative.CloseDocument(_doc);
                _doc = nint.Zero;
            }
        }
    }
}
