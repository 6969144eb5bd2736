/*
 * Builds the run-log text for a job: conversion done, layout probe, per-page overflow warnings,
 * the source-table warning, the scan-failure note and the per-file summary. Every method only
 * formats values from OverflowScan, PageBoundsReport, SourceLayoutFinding and PrintOptions. Null
 * scans and options become fallback wording. OverflowWarning, SourceLayoutWarning and
 * ScanFailedNote return null to mean there is nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BatchPrintCN;

/// <summary>
/// 运行日志这一行应该写什么——所有字符串拼接收口在这里。
///
/// 逻辑收到 Core 只做字符串格式化,不依赖 WPF,单测能直接钉住措辞和时长格式。
/// </summary>
public static class JobLog
{
    /// <summary>
    /// Uses invariant culture with one decimal, so 2.36 gives "2.4" and 12 gives "12.0", always
    /// with a '.' separator whatever the system locale.
    /// </summary>
    private static string N(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    public static string ConversionDone(string name, string engineName, double seconds, OverflowScan scan)
    {
        var sb = new StringBuilder();
        // Negative durations are clamped to zero, so -1.2 seconds prints "0.0".
        sb.Append("转换完成：").Append(name)
          .Append("（引擎 ").Append(EngineText(engineName))
          .Append("，耗时 ").Append(N(Math.Max(0, seconds))).Append(" 秒");
        AppendPagesAndSize(sb, scan);
        sb.Append("）");
        return sb.ToString();
    }

    /// <summary>
    /// 不经过转换的普通 PDF 也过检查,这一行留个底。
    /// </summary>
    public static string LayoutProbe(string name, OverflowScan scan)
    {
        var sb = new StringBuilder();
        sb.Append("版面体检：").Append(name).Append("（");
        // Writes the same page text as AppendPagesAndSize but without the leading comma, because
        // nothing precedes it inside the parentheses.
        if (scan != null && scan.Scanned) sb.Append("共 ").Append(scan.PageCount).Append(" 页，页面 ").Append(scan.PaperText);
        else sb.Append("页面尺寸未取到");
        sb.Append("）");
        return sb.ToString();
    }

    private static void AppendPagesAndSize(StringBuilder sb, OverflowScan scan)
    {
        // Starts with a comma because it continues the sentence after the duration.
        if (scan == null || !scan.Scanned) { sb.Append("，页面尺寸未取到"); return; }
        sb.Append("，共 ").Append(scan.PageCount).Append(" 页，页面 ").Append(scan.PaperText);
    }

    /// <summary>
    /// 一页的警告行。没超出返回 null。
    /// </summary>
    public static string OverflowWarning(PageBoundsReport p)
    {
        if (p == null || !p.HasOverflow) return null;
        var edges = p.EdgesOver();
        var sb = new StringBuilder();
        sb.Append("⚠ 第 ").Append(p.Page).Append(" 页内容");
        // BeyondPage means ink lies past the page edges. Any other kind means the ink is still on
        // the page but sits inside the unprintable band, and then the nearest gap is reported.
        if (p.Kind == PageOverflowKind.BeyondPage)
        {
            sb.Append("超出");
            AppendEdges(sb, edges);
            sb.Append("，打印将被裁切（源文档内容宽于页面）");
        }
        else
        {
            sb.Append("已进入");
            AppendEdges(sb, edges);
            // The gap is clamped at zero for display. The band width comes from
            // OverflowScan.UnprintableBandMm.
            sb.Append("（墨迹距页边 ").Append(N(Math.Max(0, GapOf(p)))).Append("mm，落在约 ")
              .Append(N(OverflowScan.UnprintableBandMm)).Append("mm 宽的不可打印带内），这一带多数打印机打不出来");
        }
        return sb.ToString();
    }

    private static void AppendEdges(StringBuilder sb, List<KeyValuePair<OverflowEdge, double>> edges)
    {
        for (int i = 0; i < edges.Count; i++)
        {
            if (i > 0) sb.Append("、");
            // Edges are joined with "、". Two entries of 3.2 and 1.0 produce "<edge>约 3.2mm、<edge>约
            // 1.0mm".
            sb.Append(PageBoundsReport.EdgeText(edges[i].Key)).Append("约 ").Append(N(edges[i].Value)).Append("mm");
        }
    }

    /// <summary>
    /// 离页边最近的那一边——「已进入 X」里的 X 就是这一边。
    /// </summary>
    private static double GapOf(PageBoundsReport p)
    {
        // Takes the smallest of the four gaps. With right 2.0, left 5.0, top 1.5 and bottom 3.0,
        // the result is 1.5.
        double gap = p.GapRightMm;
        if (p.GapLeftMm < gap) gap = p.GapLeftMm;
        if (p.GapTopMm < gap) gap = p.GapTopMm;
        if (p.GapBottomMm < gap) gap = p.GapBottomMm;
        return gap;
    }

    /// <summary>
    /// 源文档本身的表格超版心那页一行。没找到/没查成返回 null。
    /// </summary>
    public static string SourceLayoutWarning(SourceLayoutFinding f)
    {
        // All three conditions must hold. An unchecked finding and a checked finding with nothing
        // found both return null.
        if (f == null || !f.Checked || !f.Found) return null;
        return "⚠ 源文档版面体检：第 " + f.OffendingTable + " 张表格宽 " + N(f.WidestTableMm) + "mm 超出 "
            + f.PageText + " 版心（" + N(f.TextWidthMm) + "mm）约 " + N(f.OverMm) + "mm" + (f.MultipleSections ? "（文档有多个分节，按该表所在节的页面设置算）" : "")
            + "——按原文打印右侧会被裁掉。可在 Word 里选中表格用\"根据窗口调整表格\"，或把列宽合计压进版心。";
    }

    /// <summary>
    /// 超界或抽检没跑完时 JobOk=true(内容确实出去了),这一行保证用户不翻窗口也知道。
    /// 没取到数据的文件返回空列表(调用方单独一行说明没检测成功,两种语义不能混)。
    /// </summary>
    public static List<string> OverflowWarnings(OverflowScan scan)
    {
        var list = new List<string>();
        // An unscanned file yields an empty list, while ScanFailedNote produces a separate note
        // for it, which keeps "no overflow" and "not checked" apart.
        if (scan == null || !scan.Scanned) return list;
        foreach (var p in scan.Pages)
        {
            // OverflowWarning returns null for any page without overflow, and that null is added
            // as is.
            list.Add(OverflowWarning(p));
        }
        // The truncation note always comes last, after the per-page entries.
        if (scan.Truncated) list.Add("⚠ 超界检测只扫了前 " + scan.ScannedPages + " 页（全文 " + scan.PageCount + " 页），后面的页未检测");
        return list;
    }

    public static string ScanFailedNote(string name, OverflowScan scan)
    {
        if (scan != null && scan.Scanned) return null;
        // When no scan object exists at all, the reason shows "无结果"; otherwise the scan's own
        // error text is shown.
        return "版面体检未完成：" + PathName(name) + "（" + (scan == null ? "无结果" : scan.Error) + "）——不代表没有超界";
    }

    private static string PathName(string name) => string.IsNullOrEmpty(name) ? "该文件" : name;

    /// <summary>
    /// 转换日志 "引擎 " + engineName 的空值兜底。engineName 可能是 null(ConvertOutcome.Engine 没设),写成「未回报」。
    /// </summary>
    private static string EngineText(string engineName)
        => string.IsNullOrWhiteSpace(engineName) ? "未回报" : engineName;

    /// <summary>
    /// 一个文件处理完的运行日志:纸张是取到的真实页尺寸(竖横版让人一句话对账,不用再翻窗口),
    /// engineName="-" 表示打印的就是源文件本身(原格式 COM 打印 / 图片包装整页打印 / 不支持类型
    /// 交给系统)。
    /// </summary>
    public static string Summary(string name, string kindText, string engineName, int pages, PrintOptions opt, int copies, string printer, string result)
    {
        var sb = new StringBuilder();
        // Copies below 1 show as 1, an empty result shows "成功", and an engine of "-" shows
        // "不涉及转换".
        sb.Append("完成：").Append(PathName(name))
          .Append("（").Append(kindText ?? "其他")
          .Append("，引擎 ").Append(EngineText(EngineShort(engineName)))
          .Append("，").Append(pages).Append(" 页 ").Append(PaperText(opt))
          .Append("，缩放 ").Append(opt == null ? "未取到" : opt.ScalingText())
          .Append("，").Append(ColorText(opt))
          .Append("，").Append(Math.Max(1, copies)).Append(" 份 → ").Append(PrinterText(printer))
          .Append("）：").Append(string.IsNullOrEmpty(result) ? "成功" : result);
        return sb.ToString();
    }

    private static string EngineShort(string engineName)
    {
        if (string.IsNullOrWhiteSpace(engineName)) return "未回报";
        // Trimming makes " - " match as well.
        return engineName.Trim() == "-" ? "不涉及转换" : engineName;
    }

    public static string PaperText(PrintOptions opt)
    {
        if (opt == null) return "纸张未取到";
        // Any orientation other than Portrait or Landscape is shown as automatic.
        var o = opt.Orientation == OrientationMode.Portrait ? "竖版" : opt.Orientation == OrientationMode.Landscape ? "横版" : "方向自动";
        return (string.IsNullOrWhiteSpace(opt.PaperDisplayName) ? "纸张" : opt.PaperDisplayName) + " " + o;
    }

    public static string ColorText(PrintOptions opt)
        => opt != null && opt.Color == ColorMode.BlackWhite ? "黑白" : "彩色";

    private static string PrinterText(string printer)
        => string.IsNullOrWhiteSpace(printer) ? "系统默认打印机" : printer;
}
