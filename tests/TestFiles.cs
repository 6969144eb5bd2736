/*
 * Test helpers that build small input files (PDF, PNG, zip and minimal Office Open XML packages),
 * run command-line tools, and read back what the CUPS file printer produced. Pdf writes a complete
 * PDF by hand, including a byte-accurate xref table. The Office builders all go through Zip, using
 * shared content-type and relationship fragments. PrintBatch first deletes the previous output
 * file, and Printed then polls the queue and that file. Because all tests share one printer queue
 * and one output file, test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrintCN.Tests
{
    /// <summary>测试用文件与 CUPS 打印机（由 setup.sh 添加）。</summary>
    internal static class TestFiles
    {
        /// <summary>
        /// Printed and PrintBatch read and delete the file at PrintedPath, so tests that print must
        /// not overlap.
        /// </summary>
        public const string FilePrinter = "BatchPrintCN_File";
        public const string HoldPrinter = "BatchPrintCN_Hold";
        public const string PrintedPath = "/var/spool/batchprintcn/BatchPrintCN_File.ps";

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call creates a new, empty
            // directory under the temp path.
            string d = Path.Combine(Path.GetTempPath(), "bpcn-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A4 页的 PDF，每页一个填充矩形；extra 为追加到每页的内容流。</summary>
        public static string Pdf(string path, int pages, string extra = "")
        {
            // Index 0 is object 1 (the catalog) and index 1 is object 2, the Pages node, which is
            // filled in after the loop once the kids are known.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            for (int i = 0; i < pages; i++)
            {
                // Each page's rectangle is drawn 10 points higher than the previous one (y = 100,
                // 110, …), so the pages' content differs.
                string content = "0 0 1 rg 100 " + (100 + i * 10) + " 200 200 re f " + extra;
                // The stream Length is content.Length in characters; this equals the byte count
                // only because the file is written as ASCII.
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                // At this point objs.Count is the object number of the stream just added. For the
                // first page the stream is object 3, this page is object 4, and the kid entry is
                // "4 0 R". Two pages give kids "4 0 R 6 0 R".
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents " + (objs.Count) + " 0 R >>");
                kids.Add(objs.Count + " 0 R");
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages + " >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // The StringBuilder length is the byte offset of each object, which the xref
                // needs; this holds because every character is ASCII.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The xref lists objs.Count + 1 entries: the free entry for object 0, then one 20-byte
            // "n" line per object. Size in the trailer uses the same count.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Non-ASCII text passed in extra would be written as '?', one byte per character, so
            // the Length and offsets stay correct.
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }

        /// <summary>用 qpdf 加密（用户密码 user）。</summary>
        public static string Encrypt(string src, string dst)
        {
            // The user password is "user" and the owner password is "owner", with a 256-bit key;
            // Run fails the test if qpdf exits non-zero.
            Run("qpdf", "--encrypt", "user", "owner", "256", "--", src, dst);
            return dst;
        }

        /// <summary>
        /// With no fill colour given, the whole bitmap is cleared to red.
        /// </summary>
        public static string Png(string path, int w, int h, System.Drawing.Color? fill = null)
        {
            using (var bmp = new System.Drawing.Bitmap(w, h))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(fill ?? System.Drawing.Color.Red);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        public static string Zip(string path, params string[] nameAndText)
        {
            // The arguments are read as name/text pairs: even indexes are entry names and the
            // following odd index is that entry's content, written through StreamWriter as UTF-8.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < nameAndText.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(nameAndText[i]).Open())) w.Write(nameAndText[i + 1]);
            return path;
        }

        private const string Rels = "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
        /// <summary>
        /// Defaults cover every .rels and .xml part; the overrides passed in mark the package's
        /// main parts with their Office content types.
        /// </summary>
        private static string Types(string overrides) => "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + overrides + "</Types>";
        private static string Part(string name, string type) => "<Override PartName=\"/" + name + "\" ContentType=\"application/vnd.openxmlformats-officedocument." + type + "+xml\"/>";
        private static string Rel(string id, string type, string target) => "<Relationship Id=\"" + id + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + type + "\" Target=\"" + target + "\"/>";

        /// <summary>最小 .docx：body 为 document.xml 的 w:body 内容。</summary>
        public static string Docx(string path, string body) => Zip(path,
            "[Content_Types].xml", Types(Part("word/document.xml", "wordprocessingml.document.main")),
            "_rels/.rels", Rels + Rel("rId1", "officeDocument", "word/document.xml") + "</Relationships>",
            "word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");

        /// <summary>两页的 .docx（分页符）。</summary>
        public static string TwoPageDocx(string path) => Docx(path,
            "<w:p><w:r><w:t>第一页</w:t></w:r></w:p><w:p><w:r><w:br w:type=\"page\"/><w:t>第二页</w:t></w:r></w:p>");

        /// <summary>
        /// Root relationship → workbook → sheet1 through workbook.xml.rels; the single cell holds
        /// an inline string, so no shared-strings part is needed.
        /// </summary>
        public static string Xlsx(string path) => Zip(path,
            "[Content_Types].xml", Types(Part("xl/workbook.xml", "spreadsheetml.sheet.main") + Part("xl/worksheets/sheet1.xml", "spreadsheetml.worksheet")),
            "_rels/.rels", Rels + Rel("rId1", "officeDocument", "xl/workbook.xml") + "</Relationships>",
            "xl/workbook.xml", "<?xml version=\"1.0\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            "xl/_rels/workbook.xml.rels", Rels + Rel("rId1", "worksheet", "worksheets/sheet1.xml") + "</Relationships>",
            "xl/worksheets/sheet1.xml", "<?xml version=\"1.0\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>表格</t></is></c></row></sheetData></worksheet>");

        /// <summary>
        /// Same chain for a presentation: root → presentation.xml → slide1, with one text box on
        /// the slide.
        /// </summary>
        public static string Pptx(string path) => Zip(path,
            "[Content_Types].xml", Types(Part("ppt/presentation.xml", "presentationml.presentation.main") + Part("ppt/slides/slide1.xml", "presentationml.slide")),
            "_rels/.rels", Rels + Rel("rId1", "officeDocument", "ppt/presentation.xml") + "</Relationships>",
            "ppt/presentation.xml", "<?xml version=\"1.0\"?><p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/></p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>",
            "ppt/_rels/presentation.xml.rels", Rels + Rel("rId1", "slide", "slides/slide1.xml") + "</Relationships>",
            "ppt/slides/slide1.xml", "<?xml version=\"1.0\"?><p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>"
            + "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"t\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"914400\" y=\"914400\"/><a:ext cx=\"4000000\" cy=\"900000\"/></a:xfrm></p:spPr><p:txBody><a:bodyPr/><a:p><a:r><a:t>幻灯片</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>");

        public static string Run(string file, params string[] args)
        {
            // Both streams are redirected so their text can go into the assertion message when the
            // tool fails.
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                // Stdout is read to the end first, then stderr, and the two are joined into one
                // returned string.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " 失败：" + output);
                return output;
            }
        }

        /// <summary>
        /// lpstat -o lists the printer's pending jobs one per line, so an empty string means the
        /// queue is empty.
        /// </summary>
        public static string QueuedJobs(string printer) => Run("lpstat", "-o", printer).Trim();

        /// <summary>等打印机队列清空后读回打印输出（PostScript）。</summary>
        public static string Printed()
        {
            // Polls every 100 ms, at most 600 times (about 60 s), until the queue is empty and the
            // output file exists; PrintBatch deleted any old file, so its existence signals new
            // output.
            for (int i = 0; i < 600 && (QueuedJobs(FilePrinter).Length > 0 || !File.Exists(PrintedPath)); i++) Thread.Sleep(100);
            // If the wait ran out while jobs were still queued, this fails the test instead of
            // reading partial output.
            Assert.Equal("", QueuedJobs(FilePrinter));
            return File.ReadAllText(PrintedPath);
        }

        /// <summary>
        /// Counts DSC "%%Page:" comment lines, one per page in the PostScript output.
        /// </summary>
        public static int PrintedPages(string ps) => ps.Split('\n').Count(l => l.StartsWith("%%Page:"));

        /// <summary>在 BatchPrintCN_File 上跑一批作业，返回结果与日志。</summary>
        public static PrintRunResult PrintBatch(List<string> log, PrintOptions opt, Func<string, string> askPassword,
            string printer, params PrintJob[] jobs)
        {
            // The old output is removed so that Printed cannot return a previous batch's file.
            if (File.Exists(PrintedPath)) File.Delete(PrintedPath);
            // log.Add collects the batch's log lines into the caller's list; the jobs go to the
            // printer passed in, with the converter engine set to "auto".
            var bp = new BatchPrinter(printer, opt, log.Add, null, askPassword) { ConverterEngine = "auto" };
            return bp.Run(jobs);
        }
    }
}
