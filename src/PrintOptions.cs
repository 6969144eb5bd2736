/*
 * Carries one job's print settings and builds a one-line summary of them. Clone returns a
 * field-by-field copy made with MemberwiseClone.
 */
using System.Drawing.Printing;

namespace BatchPrintCN
{
    /// <summary>一次打印作业的设置（单双面 / 横竖版 / 纸张 / 缩放 / 黑白彩色）</summary>
    public class PrintOptions
    {
        public DuplexMode Duplex;
        public OrientationMode Orientation;
        public ColorMode Color;
        public PageParityMode PageParity;
        public bool Booklet;      // 小册子
        public bool KeepConvertedPdf;   // 保留转换出的 PDF
        public string ConvertOutputDirectory; // 转换 PDF 的输出目录
        public string PrintoutDirectory;
        public string PaperSourceName;          // 打印机纸盒名
        public PaperKind Paper = PaperKind.A4;        // 纸张枚举
        public string PaperDisplayName = "A4";         // 纸张显示名
        public bool FitToPage = true;     // 旧 API：true=缩小到可打印区，false=自定义缩放；仅在 Scale 为 null 时生效
        /// <summary>优先级：Scale → FitToPage。</summary>
        public ScaleMode EffectiveScale => Scale ?? (FitToPage ? ScaleMode.FitPage : ScaleMode.Custom);
        public PrintOptions Clone() => (PrintOptions)MemberwiseClone();
        public int ScalePercent = 100;         // 缩放比例（%）
        public int PagesPerSheet = 1;          // 每张纸的版数
        /// <summary>
        /// Defaults to FitPage rather than null, so FitToPage has no effect until Scale is set to
        /// null.
        /// </summary>
        public ScaleMode? Scale = ScaleMode.FitPage;       // 缩放方式（null=按 FitToPage）
        /// <summary>
        /// Custom, and any mode not listed, prints as the percentage; for example, ScalePercent 75
        /// gives "75%".
        /// </summary>
        public string ScalingText() => EffectiveScale switch
        {
            ScaleMode.FitPage => "缩放到合适页面",
            ScaleMode.None => "不缩放",
            ScaleMode.ShrinkOnly => "缩小适配",
            ScaleMode.StretchFill => "拉伸适配",
            _ => ScalePercent + "%",
        };

        /// <summary>作业摘要文本。</summary>
        public string Summary()
        {
            string duplex = Duplex == DuplexMode.LongEdge ? "双面-长边" : Duplex == DuplexMode.ShortEdge ? "双面-短边" : "单面";
            string orient = Orientation == OrientationMode.Portrait ? "纵向" : Orientation == OrientationMode.Landscape ? "横向" : "自动";
            string color = Color == ColorMode.BlackWhite ? "黑白" : "彩色";
            string scale = ScalingText();
            // Booklet takes precedence over PagesPerSheet. Without booklet, PagesPerSheet 4 adds "
            // / 每页4版" and 1 adds nothing.
            string layout = Booklet ? " / 小册子" : (PagesPerSheet > 1 ? " / 每页" + PagesPerSheet + "版" : "");
            string parity = PageParity == PageParityMode.Odd ? " / 仅奇数页" : PageParity == PageParityMode.Even ? " / 仅偶数页" : "";
            // The tray part is omitted when no tray name is set.
            string tray = string.IsNullOrWhiteSpace(PaperSourceName) ? "" : " / 纸盒:" + PaperSourceName;
            return duplex + " / " + orient + " / " + color + " / " + PaperDisplayName + " / " + scale + layout + parity + tray;
        }
    }
}
