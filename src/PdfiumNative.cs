/*
 * Wraps the PDFium C API through P/Invoke with the Cdecl convention. Callers load a document, load
 * pages from it, read sizes or render, and then close the pages before the document. LoadDocument
 * initialises the library once per process through a static flag, so it must run before any other
 * call; the other wrappers pass handles through without checks. Render builds a white-filled
 * 32-bit native bitmap, draws the page with annotations, and copies the bitmap row by row into a
 * managed Bitmap. Nested finally blocks destroy the native bitmap and then close the page.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BatchPrintCN
{
    /// <summary>
    /// PDFium 原生接口（pdfium.dll）。
    /// </summary>
    internal static class PdfiumNative
    {
        private const string Dll = "pdfium.dll";
        internal const int FPDF_ANNOT = 1;               // 注释（批注）照常渲染

        // 首次调用前初始化一次。
        private static bool _init;
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_InitLibrary();
        /// <summary>
        /// Paths and passwords are marshalled as UTF-8, so non-ASCII file names reach PDFium in
        /// that encoding.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)]string path,
                                                       [MarshalAs(UnmanagedType.LPUTF8Str)]string password);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        // 左上 = (startX,startY)，右下 = +(width,height)
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
                                                          int startX, int startY, int width, int height,
                                                          int rotate, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDF_GetLastError();

        public static void EnsureInit()
        {
            // The flag is set only after FPDF_InitLibrary returns, so an init that throws is
            // attempted again on the next load.
            if (_init) return;
            FPDF_InitLibrary();
            _init = true;
        }

        /// <summary>
        /// 文档总页数。
        /// </summary>
        public static int GetPageCount(IntPtr doc)
        {
            return FPDF_GetPageCount(doc);
        }

        /// <summary>
        /// Opens without a password; the null string is marshalled as a null pointer.
        /// </summary>
        public static IntPtr LoadDocument(string path) { return LoadDocument(path, null); }
        public static IntPtr LoadDocument(string path, string password)
        {
            EnsureInit();                                     // 首次打开文档前 init 一次
            // A zero handle means the open failed, and GetLastError then gives PDFium's reason
            // code.
            return FPDF_LoadDocument(path, password);
        }

        public static IntPtr LoadPage(IntPtr doc, int index) { return FPDF_LoadPage(doc, index); }
        public static float GetPageWidth(IntPtr page) { return FPDF_GetPageWidthF(page); }      // PDF 用户空间 pt
        public static float GetPageHeight(IntPtr page) { return FPDF_GetPageHeightF(page); }
        public static void ClosePage(IntPtr page) { FPDF_ClosePage(page); }
        public static void CloseDocument(IntPtr doc) { FPDF_CloseDocument(doc); }
        public static int GetLastError() { return FPDF_GetLastError(); }

        /// <summary>整页渲染到 32 位位图，白底。</summary>
        public static Bitmap Render(IntPtr doc, int index, int width, int height)
        {
            IntPtr page = FPDF_LoadPage(doc, index);
            // Unlike the other wrappers, Render throws on failure and puts PDFium's error code in
            // the message.
            if (page == IntPtr.Zero) throw new Exception("PDF 页面加载失败（错误码 " + FPDF_GetLastError() + "）");
            try
            {
                IntPtr bmp = FPDFBitmap_Create(width, height, 0);           // 0 = 无 Alpha，BGRX
                if (bmp == IntPtr.Zero) throw new Exception("创建渲染位图失败");
                try
                {
                    // Without this fill, areas the page does not paint would keep the bitmap's
                    // initial contents instead of white.
                    FPDFBitmap_FillRect(bmp, 0, 0, width, height, 0xFFFFFFFF);   // 白底
                    // Draws from origin (0,0) across the whole bitmap with rotation 0, so the page
                    // is scaled to exactly width×height.
                    FPDF_RenderPageBitmap(bmp, page, 0, 0, width, height, 0, FPDF_ANNOT);
                    // The copy must finish before the finally destroys the native bitmap, because
                    // its buffer is freed with it.
                    return CopyToManaged(bmp, width, height);
                }
                finally { FPDFBitmap_Destroy(bmp); }
            }
            finally { FPDF_ClosePage(page); }
        }

        private static Bitmap CopyToManaged(IntPtr bmp, int width, int height)
        {
            IntPtr buffer = FPDFBitmap_GetBuffer(bmp);
            int stride = FPDFBitmap_GetStride(bmp);

            // 源与目标的行跨度可能不同，逐行拷贝较短的那一段。
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var dst = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int bgra = dst.Stride;
                // Both rows hold 4 bytes per pixel, so a 1000-pixel width gives 4000 bytes. Taking
                // the minimum keeps each copy inside both rows if the strides differ.
                int rowLen = Math.Min(stride, bgra);
                var line = new byte[rowLen];
                for (int y = 0; y < height; y++)
                {
                    // Each side is addressed with its own stride, so padding in either buffer does
                    // not shift later rows.
                    Marshal.Copy(IntPtr.Add(buffer, y * stride), line, 0, rowLen);
                    Marshal.Copy(line, 0, IntPtr.Add(dst.Scan0, y * bgra), rowLen);
                }
            }
            finally { bitmap.UnlockBits(dst); }
            return bitmap;
        }
    }

    /// <summary>
    /// PDF 需要口令。
    /// </summary>
    public sealed class PdfPasswordRequiredException : Exception
    {
        /// <summary>
        /// Carries only a message and adds no fields to Exception.
        /// </summary>
        public PdfPasswordRequiredException(string message) : base(message) { }
    }
}
