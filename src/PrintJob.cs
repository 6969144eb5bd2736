/*
 * Decides whether a file can be printed and as what kind, then wraps it as a queue entry. GetKind
 * lowercases the extension and reads up to 12 header bytes. For PDF, Office, RTF and most image
 * extensions, the file is accepted only if those bytes start with the expected signature; text,
 * CSV and OpenDocument types are classified by extension alone. CreateJob calls GetKind and
 * records the path, kind and size in a PrintJob, which also carries range, copies, override and
 * diagnostics fields.
 */
using System.Collections.Generic;
using System.IO;

namespace BatchPrintCN
{
    /// <summary>支持打印的文件类型（按扩展名判定）</summary>
    public static class FileClassifier
    {
        private static readonly HashSet<string> Images = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".emf", ".wmf" };

        /// <summary>扩展名+魔数双重确认（纯按后缀会把内容不符的文件也认进来再静默失败）。</summary>
        public static bool IsSupported(string path)
        {
            // Any exception from reading the path or extension becomes false, so callers get a
            // plain yes or no.
            try { return GetKind(path) != null; } catch { return false; }
        }

        public static DocKind? GetKind(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            byte[] h = ReadHead(path, 12);
            // Only the first Read call is used; if it returns fewer than 12 bytes, the rest stay 0
            // and longer signatures fail.
            if (h == null) return null;
            // A file that cannot be opened, or is empty, has already returned null above. So even
            // .txt and the OpenDocument types require a readable, non-empty file.
            if (ext == ".pdf") return HasPrefix(h, 0x25, 0x50, 0x44, 0x46, 0x2D) ? DocKind.Pdf : (DocKind?)null;        // %PDF-
            // DOCX, XLSX and PPTX share the ZIP signature, so only the extension separates them,
            // and any ZIP with that extension is accepted.
            if (ext == ".docx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Word : (DocKind?)null;            // PK（ZIP）
            if (ext == ".xlsx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Excel : (DocKind?)null;
            if (ext == ".pptx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Ppt : (DocKind?)null;
            // The three legacy extensions share the OLE signature and are told apart by extension
            // alone.
            if (ext == ".doc" || ext == ".xls" || ext == ".ppt")
                return HasPrefix(h, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)                                       // D0 CF 11 E0 A1 B1 1A E1（OLE）
                    ? (ext == ".doc" ? DocKind.Word : ext == ".xls" ? DocKind.Excel : DocKind.Ppt) : (DocKind?)null;
            // RTF 不能只按扩展名信任，否则 `.rtf` 假文件也会被当 Word 进入打印/脚本链路。
            if (ext == ".rtf") return HasPrefix(h, 0x7B, 0x5C, 0x72, 0x74, 0x66) ? DocKind.Word : (DocKind?)null;   // {\rtf
            if (ext == ".txt") return DocKind.Text;      // 文本文件没有稳定魔数，只按类型归类
            if (ext == ".csv") return DocKind.Excel;     // CSV 逗号分隔、WPS/Excel 可读的表格
            if (ext == ".odt") return DocKind.Word;      // OpenDocument 文字
            if (ext == ".ods") return DocKind.Excel;     // OpenDocument 表格
            if (ext == ".odp") return DocKind.Ppt;       // OpenDocument 演示
            if (Images.Contains(ext)) return HasImageHeader(ext, h) ? DocKind.Image : (DocKind?)null;                 // 图片按扩展名判、实际值对不上就不认
            return null;
        }

        private static byte[] ReadHead(string path, int count)
        {
            // Opens with ReadWrite sharing, so a file another process has open for writing can
            // still be read. A zero-byte read returns null.
            try { using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { var b = new byte[count]; return fs.Read(b, 0, count) > 0 ? b : null; } }
            catch { return null; }
        }
        private static bool HasPrefix(byte[] head, params byte[] sig)
        {
            // A head shorter than the signature fails instead of indexing out of range.
            if (head == null || head.Length < sig.Length) return false;
            for (int i = 0; i < sig.Length; i++) if (head[i] != sig[i]) return false;
            return true;
        }

        /// <summary>图片真实签名按扩展名分模（.png=89 50 4E 47 / .jpg=FF D8 FF / .bmp=BM / .gif=GIF8 / .tif=II 2A 00 | MM 00 2A / .webp=RIFF....WEBP / 矢量图不验）。</summary>
        private static bool HasImageHeader(string ext, byte[] h)
        {
            if (ext == ".png") return HasPrefix(h, 0x89, 0x50, 0x4E, 0x47);
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif") return HasPrefix(h, 0xFF, 0xD8, 0xFF);
            if (ext == ".bmp") return HasPrefix(h, 0x42, 0x4D);
            if (ext == ".gif") return HasPrefix(h, 0x47, 0x49, 0x46, 0x38);
            if (ext == ".tif" || ext == ".tiff")
                return HasPrefix(h, 0x49, 0x49, 0x2A, 0x00) || HasPrefix(h, 0x4D, 0x4D, 0x00, 0x2A);
            // Needs the 12-byte head that GetKind reads.
            if (ext == ".webp") return HasPrefix(h, 0x52, 0x49, 0x46, 0x46) && h.Length >= 12 && h[8] == 0x57 && h[9] == 0x45 && h[10] == 0x42 && h[11] == 0x50;
            // .emf/.wmf 矢量图这里放过，不另验签名。
            if (ext == ".emf" || ext == ".wmf") return true;
            // Any unlisted extension returns false, although GetKind calls this only for members
            // of the Images set.
            return false;
        }

        public static PrintJob CreateJob(string path)
        {
            DocKind? kind = GetKind(path);
            if (kind == null) return null;
            // Unlike IsSupported, CreateJob does not catch exceptions, so a file removed after the
            // kind check can make FileInfo.Length throw.
            return new PrintJob { FilePath = path, Kind = kind.Value, Size = new FileInfo(path).Length };
        }

        public static string KindText(DocKind k)
        {
            switch (k)
            {
                case DocKind.Pdf: return "PDF";
                case DocKind.Word: return "Word";
                case DocKind.Excel: return "Excel";
                case DocKind.Ppt: return "PPT";
                case DocKind.Text: return "文本";
                case DocKind.Image: return "图片";
                // Any kind not listed here falls back to 其他.
                default: return "其他";
            }
        }
    }

    /// <summary>待打印队列中的一项</summary>
    public class PrintJob
    {
        public string FilePath { get; set; }
        public DocKind Kind { get; set; }
        public long Size { get; set; }
        public string RangeText { get; set; }            // 页码范围（如“1-3,5”，空=全部）
        public int[] PageIndexes { get; set; }            // 页索引（0 基）；null=整本。
        // 份数（默认 1）。
        public int Copies { get; set; } = 1;
        public string DisplayName { get; set; }           // 显示名（文件路径不变）
        public PerFileOverride Override { get; set; }     // 本文件专用的覆盖设置（null=沿用作业默认）
        /// <summary>
        /// Both names are derived from FilePath on each read. Ext is an empty string rather than
        /// null when there is no extension.
        /// </summary>
        public string Name { get { return Path.GetFileName(FilePath); } }
        public string Ext { get { return (Path.GetExtension(FilePath) ?? "").ToLowerInvariant(); } }
        public PrintDiagnostics Diag { get; set; }
    }
}
