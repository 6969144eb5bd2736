/*
 * Checks whether any table in a .docx is wider than the text area of the section it sits in. Probe
 * opens the file as a zip, reads word/document.xml as text and passes it to ProbeDocument, which
 * scans it with regular expressions rather than an XML parser. Sizes are converted from twips to
 * millimetres, and tables are matched to sections by character offset. The table that overflows
 * its section most fills the shared finding, and Probe then judges it against a 0.5 mm threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BatchPrintCN {
    /// <summary>
    /// 源档版式的读取 —— 直接读 Word 自己的 OOXML 参数。
    ///
    /// `<w:sectPr>` 里的 `w:pgSz`(页面尺寸)和 `w:pgMar`(页边距)决定"横版"与"内容宽度";
    /// `w:tbl` 的列宽就是表格要的宽度。表宽超出版心即视为有风险。
    /// </summary>
    public static class SourceLayoutProbe {
        /// <summary>
        /// Twips are 1/1440 inch, so 1440 twips is 25.4 mm; for example, 11906 twips is about 210.0
        /// mm.
        /// </summary>
        private const double TwipToMm = 25.4 / 1440.0;

        public static SourceLayoutFinding Probe(string path, DocKind kind) {
            try {
                // A null path becomes an empty extension and returns NotApplicable here.
                // Lower-casing lets .DOCX through, while .doc is not probed.
                var ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
                if (kind != DocKind.Word || ext != ".docx") {
                    return SourceLayoutFinding.NotApplicable;
                }
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                    return new SourceLayoutFinding { Checked = false, Error = "文件不存在" };
                }
                // A missing or empty document part counts as unreadable. A file that is not a
                // valid zip throws and ends in the catch below.
                var xml = ReadEntry(path, "word/document.xml");
                if (string.IsNullOrEmpty(xml)) {
                    return new SourceLayoutFinding { Checked = false, Error = "读不到 word/document.xml" };
                }

                var f = new SourceLayoutFinding { Checked = true };
                ProbeDocument(xml, f);

                // A table must stick out by at least 0.5 mm: a 147.0 mm table against a 146.4 mm
                // text width is flagged, but one of 146.8 mm is not.
                f.Found = f.TextWidthMm > 0 && f.WidestTableMm - f.TextWidthMm >= 0.5;
                // This also covers a document with no sectPr or no tables, because only a table
                // with a section behind it sets TextWidthMm.
                if (!f.Found && f.TextWidthMm <= 0) {
                    // 取不到页面参数 —— 降级成告警,
                    // 否则会把一份"没探到"的结果误报成"无风险"。
                    f.Checked = false;
                    f.Error = "没取到页面/页边距参数";
                }
                return f;
            }
            catch (Exception e) {
                return new SourceLayoutFinding { Checked = false, Error = e.Message };
            }
        }

        /// <summary>
        /// 逐节读页面属性,再逐张表按"它落在哪一节"的版心算宽出量。
        /// 对"正文竖向 + 后附资料横向"的文档,每张表都要按自己所在节的版心判。
        /// sectPr 管它前面的内容(OOXML 语义),这里按位置归属。
        /// </summary>
        private static void ProbeDocument(string xml, SourceLayoutFinding r) {
            var sections = new List<Section>();
            // Lazy matching keeps each sectPr block separate, and its match offset becomes
            // Section.At.
            foreach (Match m in Regex.Matches(xml, "<w:sectPr[\\s\\S]*?</w:sectPr>")) {
                sections.Add(ReadSection(m));
            }
            // Without any sectPr the finding stays zeroed, which Probe reports as unchecked.
            if (sections.Count == 0) return;
            r.MultipleSections = sections.Count > 1;

            var tables = new List<KeyValuePair<int, double>>(); // (位置, 宽 mm)
            // The space or bracket after w:tbl keeps tblPr, tblGrid and tblW from matching as
            // tables.
            foreach (Match t in Regex.Matches(xml, "<w:tbl[ >][\\s\\S]*?</w:tbl>")) {
                var w = 0.0;
                var grid = Regex.Match(t.Value, "<w:tblGrid[ >][\\s\\S]*?</w:tblGrid>");
                if (grid.Success) {
                    foreach (Match gc in Regex.Matches(grid.Value, "<w:gridCol[^>]*w:w=\"(\\d+)\"")) {
                        int twips;
                        if (int.TryParse(gc.Groups[1].Value, out twips)) w += twips * TwipToMm;
                    }
                }
                // 取 tblW 与列宽之和更大者。
                var tblW = AttrInt(t.Value, "w:tblW", "w:w");
                // Only a dxa tblW is in twips; with pct or auto widths the column sum stands.
                if (string.Equals(AttrString(t.Value, "w:tblW", "w:type"), "dxa", StringComparison.OrdinalIgnoreCase)
                    && tblW.HasValue && tblW.Value * TwipToMm > w) {
                    w = tblW.Value * TwipToMm;
                }
                // Rounding to 0.1 mm happens here, so the 0.5 mm test compares a rounded table
                // width with an unrounded text width.
                tables.Add(new KeyValuePair<int, double>(t.Index, Math.Round(w, 1)));
            }
            r.TableCount = tables.Count;

            Section fallback = null;
            var worst = double.MinValue;
            foreach (var t in tables) {
                // A table with no grid and no dxa tblW has zero width and is never judged.
                if (t.Value <= 0) continue;
                Section s = null;
                foreach (var cand in sections) { // 按文档顺序,第一个落在它后面的 sectPr 管它
                    // For example, with sectPr blocks at offsets 500 and 9000, a table at offset
                    // 2000 belongs to the second.
                    if (cand.At >= t.Key) { s = cand; break; }
                }
                if (s == null) s = sections[sections.Count - 1]; // 表在最后一个 sectPr 之后:归最后一节
                if (fallback == null) fallback = s;
                if (!s.Ok) continue;

                var outBy = t.Value - s.TextW; // 表宽有多少**超出版心**
                // worst starts at MinValue, so the first judged table is recorded even if it fits.
                // A later table replaces it only if it overflows strictly more, so a tie keeps the
                // earlier table.
                if (outBy <= worst) continue;
                worst = outBy;
                r.WidestTableMm = t.Value;
                // Keys are distinct match offsets, so this gives the 1-based position among all
                // tables, zero-width ones included.
                r.OffendingTable = tables.FindIndex(x => x.Key == t.Key) + 1;
                r.PageWidthMm = s.PageW;
                r.PageHeightMm = s.PageH;
                r.MarginLeftMm = s.Ml;
                r.MarginRightMm = s.Mr;
                r.TextWidthMm = s.TextW;
                r.Landscape = s.PageW > s.PageH;
            }

            if (r.TextWidthMm <= 0 && fallback != null) {
                // 没有可判的表 —— 至少把第一张表所在节的几何给出来。
                r.PageWidthMm = fallback.PageW;
                r.PageHeightMm = fallback.PageH;
                r.MarginLeftMm = fallback.Ml;
                r.MarginRightMm = fallback.Mr;
                r.TextWidthMm = fallback.TextW;
                r.Landscape = fallback.PageW > fallback.PageH;
                if (tables.Count > 0) {
                    r.WidestTableMm = tables[0].Value;
                    r.OffendingTable = 1;
                }
            }
        }

        private sealed class Section {
            public int At;
            public double PageW, PageH, Ml, Mr, TextW;
            /// <summary>
            /// Margins wider than the page give a negative text width, which makes the section
            /// unusable.
            /// </summary>
            public bool Ok { get { return PageW > 0 && TextW > 0; } }
        }

        private static Section ReadSection(Match m) {
            var x = m.Value;
            var pw = AttrInt(x, "w:pgSz", "w:w");
            var ph = AttrInt(x, "w:pgSz", "w:h");
            var ml = AttrInt(x, "w:pgMar", "w:left");
            var mr = AttrInt(x, "w:pgMar", "w:right");
            var s = new Section { At = m.Index };
            if (pw.HasValue) s.PageW = pw.Value * TwipToMm;
            if (ph.HasValue) s.PageH = ph.Value * TwipToMm;
            if (ml.HasValue) s.Ml = ml.Value * TwipToMm;
            if (mr.HasValue) s.Mr = mr.Value * TwipToMm;
            // This is the text width, page width minus left and right margins; for example, 11906
            // - 1800 - 1800 twips gives about 146.5 mm.
            if (pw.HasValue && ml.HasValue && mr.HasValue) s.TextW = (pw.Value - ml.Value - mr.Value) * TwipToMm;
            return s;
        }

        private static int? AttrInt(string s, string element, string attr) {
            var raw = AttrString(s, element, attr);
            int v;
            // Invariant culture keeps parsing independent of locale; non-numeric or out-of-range
            // text gives null.
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int?)null;
        }

        private static string AttrString(string s, string element, string attr) {
            // Only the first occurrence of the element in s is read.
            var m = Regex.Match(s, "<" + element + "[^>]*>");
            if (!m.Success) return null;
            var a = Regex.Match(m.Value, attr + "\\s*=\\s*\"([^\"]*)\"");
            return a.Success ? a.Groups[1].Value : null;
        }

        private static string ReadEntry(string path, string entry) {
            using (var zip = ZipFile.OpenRead(path)) {
                // The backslash name is tried first, then the standard forward-slash name.
                var e = zip.GetEntry(entry.Replace('/', '\\')) ?? zip.GetEntry(entry);
                if (e == null) return null;
                using (var s = e.Open())
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
    }
}
