/*
 * Holds the result of an ink-bounds scan of one PDF. PageBoundsReport carries one page's four edge
 * gaps and the overflow and near-edge amounts derived from them. OverflowScan gathers only the
 * problem pages, plus the page count and the paper size. Every summary (Kind, MaxMm, WorstEdge,
 * HasOverflow, PaperText, BeyondPageCount) is recomputed from the raw fields on each read, so
 * nothing has to be kept in sync by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BatchPrintCN
{
    /// <summary>
    /// 单页墨迹相对页面四边的位置（毫米）。
    ///  Over*（&gt;0）= 墨迹超出页面这一侧；Into*（&gt;0）= 墨迹离这一侧页边不足 5 mm。
    /// </summary>
    public sealed class PageBoundsReport
    {
        public int    Page;            // 1 基页号
        public int    Index;           // 0 基索引
        public double WidthMm;         // 该页纸张宽（mm，来自 PDF，与横竖版无关）
        public double HeightMm;        // 该页纸张高

        // ——— 超出页面 ———
        public double OverRightMm;
        public double OverLeftMm;
        public double OverTopMm;
        public double OverBottomMm;

        // ——— 离页边不足 5 mm ———
        public double IntoRightMm;
        public double IntoLeftMm;
        public double IntoTopMm;
        public double IntoBottomMm;

        public double GapRightMm;      // 右缘墨迹到页面右缘的留白（mm，负=越界）
        public double GapLeftMm;
        public double GapTopMm;
        public double GapBottomMm;

        /// <summary>按最大超出量与侵入量归类。</summary>
        public PageOverflowKind Kind
        { get {
            // Overflow outranks near-edge. Ink that crosses one edge by 1.2 mm and sits 2 mm from
            // another edge gives BeyondPage, even though that edge's Into value of 3.0 is larger.
            if (MaxOverMm > 0) return PageOverflowKind.BeyondPage;
            if (MaxIntoMm > 0) return PageOverflowKind.NearEdge;
            return PageOverflowKind.None;
        } }

        public bool HasOverflow { get { return Kind != PageOverflowKind.None; } }

        /// <summary>四边最大超出量。</summary>
        public double MaxOverMm
        {
            get { return Math.Max(Math.Max(OverRightMm, OverLeftMm), Math.Max(OverTopMm, OverBottomMm)); }
        }
        public double MaxIntoMm
        {
            get { return Math.Max(Math.Max(IntoRightMm, IntoLeftMm), Math.Max(IntoTopMm, IntoBottomMm)); }
        }
        /// <summary>
        /// Reports the overflow amount when any edge overflows, otherwise the near-edge amount,
        /// which matches the ranking Kind uses.
        /// </summary>
        public double MaxMm { get { return MaxOverMm > 0 ? MaxOverMm : MaxIntoMm; } }

        public OverflowEdge WorstEdge
        {
            get
            {
                // Every EdgesOver entry is positive and the list is sorted in descending order, so
                // starting below zero lets the first entry win. With no problem edges the result
                // stays Right.
                double bv = -1; OverflowEdge be = OverflowEdge.Right;
                foreach (var kv in EdgesOver()) if (kv.Value > bv) { bv = kv.Value; be = kv.Key; }
                return be;
            }
        }
        public static string EdgeText(OverflowEdge e)
        {
            switch (e)
            { case OverflowEdge.Right: return "右缘"; case OverflowEdge.Left: return "左缘";
              case OverflowEdge.Top: return "上缘"; default: return "下缘"; }
        }
        public string WorstEdgeText { get { return EdgeText(WorstEdge); } }

        // 有问题的边及其量（超出优先，否则取侵入量），只含量 > 0 的边，按量从大到小排列。
        public List<KeyValuePair<OverflowEdge, double>> EdgesOver()
        {
            var l = new List<KeyValuePair<OverflowEdge, double>>();
            // Each edge contributes its overflow if that is positive, otherwise its near-edge
            // amount. A crossing edge is therefore ranked by how far it crosses, not by its larger
            // Into value.
            Add(l, OverflowEdge.Right,  OverRightMm,  IntoRightMm);
            Add(l, OverflowEdge.Left,   OverLeftMm,   IntoLeftMm);
            Add(l, OverflowEdge.Top,    OverTopMm,    IntoTopMm);
            Add(l, OverflowEdge.Bottom, OverBottomMm, IntoBottomMm);
            l.Sort(delegate(KeyValuePair<OverflowEdge, double> a, KeyValuePair<OverflowEdge, double> b) { return b.Value.CompareTo(a.Value); });
            return l;
        }
        private static void Add(List<KeyValuePair<OverflowEdge, double>> list, OverflowEdge e, double over, double into)
        { double v = over > 0 ? over : into; if (v > 0) list.Add(new KeyValuePair<OverflowEdge, double>(e, v)); }
    }

    /// <summary>
    /// 一份 PDF 的「出界」扫描结果：页尺寸 + 每页各边超出/侵入量。
    /// Pages 只含有问题的页，为空即通过。
    /// </summary>
    public sealed class OverflowScan
    {
        /// <summary>
        /// The scanner reports Over and Into amounts below this as 0.
        /// </summary>
        public const double ToleranceMm = 0.5;
        /// <summary>
        /// A gap smaller than this band makes the edge near-edge; the Into amount is the band minus
        /// the gap.
        /// </summary>
        public const double UnprintableBandMm = 5.0;
        public const double ScanDpi    = 144;
        /// <summary>
        /// Only the first this many pages are scanned; Truncated records that the document had
        /// more.
        /// </summary>
        public const int    MaxPages   = 60;

        public bool    Scanned;
        public string  Error;            // 扫描失败原因（仅 Scanned=false 时有意义）
        public int     PageCount;        // PDF 总页数
        public int     ScannedPages;     // 实际扫描页数（≤ 60）
        public bool    Truncated;        // 页数过多、只扫了前 60 页
        public double  WidthMm, HeightMm; // 纸张尺寸（mm）；多尺寸取首个，MixedSizes 标出
        public bool    MixedSizes;       // 页与页尺寸不一致

        /// <summary>
        /// Only reports with HasOverflow are added. Clean pages count toward ScannedPages but are
        /// not stored.
        /// </summary>
        public readonly List<PageBoundsReport> Pages = new List<PageBoundsReport>();

        /// <summary>
        /// Pages stays empty here, so HasOverflow is false for a failed scan as well as for a clean
        /// one.
        /// </summary>
        public static OverflowScan Fail(string error)
        { var s = new OverflowScan(); s.Scanned = false; s.Error = error; return s; }

        // ——— 由 Pages 派生的属性 ———
        public bool HasOverflow { get { return Pages.Count > 0; } }
        public int OverflowPageCount { get { return Pages.Count; } }
        public int BeyondPageCount { get { int n = 0; foreach (var p in Pages) if (p.Kind == PageOverflowKind.BeyondPage) n++; return n; } }

        /// <summary>纸张常用名 + 方向 + 尺寸，给用户看。</summary>
        public string PaperText
        {
            get
            {
                if (!Scanned) return "未扫描";
                string name = CommonName(WidthMm, HeightMm);
                // The orientation test uses a 0.5 mm tolerance: 210×297 gives 竖版, 297×210 gives
                // 横版, and 200×200.3 gives 方形.
                string dir  = HeightMm > WidthMm + 0.5 ? "竖版" : WidthMm > HeightMm + 0.5 ? "横版" : "方形";
                string size = Mm(WidthMm) + "×" + Mm(HeightMm) + "mm";
                return (name == null ? "自定义" : name) + " " + dir + "（" + size + "）" + (MixedSizes ? "，页尺寸不一致" : "");
            }
        }
        private static string Mm(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        /// <summary>mm → 字符串（一位小数）。</summary>
        public static string MmText(double v) { return Mm(v); }

        // 页尺寸 → 常用纸张名（容差 2 mm，兼容旋转 90°）。
        public static string CommonName(double wMm, double hMm)
        {
            foreach (var n in CommonPaperNames)
            {
                // Each entry is tried in both orientations and the first one within 2 mm wins. For
                // example, 297.5×209.0 matches A4 rotated.
                double nw = double.Parse(n[1], CultureInfo.InvariantCulture), nh = double.Parse(n[2], CultureInfo.InvariantCulture);
                if ((Near(wMm, nw) && Near(hMm, nh)) || (Near(wMm, nh) && Near(hMm, nw))) return n[0];
            }
            return null;
        }
        private static bool Near(double x, double y) { return Math.Abs(x - y) <= 2.0; }

        // 常用纸张名与 (宽,高) mm，供 CommonName 查找。
        private static readonly string[][] CommonPaperNames = new string[][]
        {
            new[] { "A3", "297.0", "420.0" }, new[] { "A4", "210.0", "297.0" }, new[] { "A5", "148.0", "210.0" },
            new[] { "B5", "176.0", "250.0" }, new[] { "Letter", "215.9", "279.4" }, new[] { "Legal", "215.9", "355.6" },
            new[] { "Tabloid", "279.4", "431.8" }
        };

        /// <summary>
        /// This shared instance is built through Fail, so Scanned is false and PaperText reads 未扫描.
        /// </summary>
        public static readonly OverflowScan NotScanned = Fail("未扫描");
    }
}
