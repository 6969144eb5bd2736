/*
 * Declares pdfium entry points for page boxes and bitmaps, and uses them to rasterise a
 * rectangular region of an already loaded page into a managed byte array. Render sizes the bitmap
 * from the region and dpi, caps the pixel count, fills the bitmap white, draws the page positioned
 * relative to the region, copies the buffer out and frees the native bitmap. PageRaster is a plain
 * holder for such pixels together with their sizes.
 */
using System;
using System.Runtime.InteropServices;

namespace BatchPrintCN
{
    internal static class PdfiumProbeNative
    {
        const string Dll = "pdfium.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_GetPageBoundingBox(IntPtr page, [Out] float[] leftTopRightBottom);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int width, int height, int rotate, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        /// <summary>对页的 [left,bottom,right,top]（pt，y 向上）区域渲染为 width×height 位图；返回像素拷贝 byte[]（行跨度经 stride 返回）。</summary>
        public static byte[] Render(IntPtr page, double leftPt, double bottomPt, double rightPt, double topPt,
            double dpi, out int width, out int height, out int stride)
        {
            // Size in pixels is points × dpi / 72, rounded up; for example, a 612×792 pt region at
            // 150 dpi gives 1275×1650.
            width = Math.Max(1, (int)Math.Ceiling((rightPt - leftPt) * dpi / 72.0));
            height = Math.Max(1, (int)Math.Ceiling((topPt - bottomPt) * dpi / 72.0));
            long px = (long)width * height;
            const long maxPx = 6000000L; // 单 tile 上限（~6M 像素，约 2400×2400@300dpi ≈ 23MB byte[]）
            // Both sides are scaled by sqrt(cap/px), keeping the aspect ratio while bringing the
            // area down to about the cap. For example, 4000×3000 (12M px) scales by about 0.707 to
            // 2828×2121.
            if (px > maxPx) { double sc = Math.Sqrt(maxPx / (double)px); width = Math.Max(1, (int)(width * sc)); height = Math.Max(1, (int)(height * sc)); }
            stride = 0;
            IntPtr bmp = FPDFBitmap_Create(width, height, 0); // alpha=0
            if (bmp == IntPtr.Zero) return null;
            try
            {
                FPDFBitmap_FillRect(bmp, 0, 0, width, height, uint.MaxValue); // 白底
                // The page's visible box is placed relative to the requested region, so a region
                // that differs from it is neither stretched nor shifted.
                var bb = new float[4];
                // Without a bounding box, the requested region itself is used, so the page fills
                // the whole bitmap. The array order is left, top, right, bottom.
                if (FPDF_GetPageBoundingBox(page, bb) == 0) { bb[0] = (float)leftPt; bb[1] = (float)topPt; bb[2] = (float)rightPt; bb[3] = (float)bottomPt; }
                // sx and sy are pixels per point, taken after any cap reduction. The y offset is
                // measured down from topPt, because PDF y grows upward while bitmap rows grow
                // downward.
                double sx = width / (rightPt - leftPt), sy = height / (topPt - bottomPt);
                FPDF_RenderPageBitmap(bmp, page, (int)Math.Round((bb[0] - leftPt) * sx), (int)Math.Round((topPt - bb[1]) * sy),
                    (int)Math.Round((bb[2] - bb[0]) * sx), (int)Math.Round((bb[1] - bb[3]) * sy), 0, PdfiumNative.FPDF_ANNOT); // 带批注
                stride = FPDFBitmap_GetStride(bmp);
                IntPtr buf = FPDFBitmap_GetBuffer(bmp);
                // Null means the buffer or stride could not be read, and callers must handle it.
                // The copy includes every row's full stride, padding included.
                if (buf == IntPtr.Zero || stride <= 0) return null;
                byte[] pixels = new byte[stride * height];
                Marshal.Copy(buf, pixels, 0, pixels.Length);
                return pixels;
            }
            finally { FPDFBitmap_Destroy(bmp); }
        }
    }

    /// <summary>
    /// Holds a rendered raster's pixel size, row stride and byte buffer alongside its size in
    /// points; the class has no behaviour of its own.
    /// </summary>
    public sealed class PageRaster
    {
        public int Width, Height, Stride;
        public double WidthPt, HeightPt;
        public byte[] Pixels;
    }
}
