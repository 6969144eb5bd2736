/*
 * Holds per-file print-setting overrides as nullable fields and merges them onto the shared
 * baseline. A field takes part only when it has a value; string fields take part only when
 * non-empty. Resolve clones the baseline before applying anything, so the global object is not
 * modified. When nothing is set, Resolve returns the baseline itself. Copies and PageRange are
 * resolved separately against the row's column values: an override copy count below 1 falls back
 * to the column, so 0 with a column value of 3 gives 3.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace BatchPrintCN;

/// <summary>
/// 单文件覆盖项(0.8.0 v7.2 加)。右键只改某几份文件(总表改双面、封面改份数/页范围)而不动公共基线。
///
/// 每个字段都是「纳入本次覆盖」开关;关着用公共基线。打印用「公共基线 clone 后覆盖有值字段」。
/// </summary>
public sealed class PerFileOverride
{
    /// <summary>
    /// 纳入标志。只有有值的字段参与覆盖,其它全部走公共基线。
    /// </summary>
    public DuplexMode? Duplex;
    public ColorMode? Color;
    public PaperKind? Paper;
    /// <summary>
    /// Not counted by HasAny and applied only together with Paper; set alone, it changes nothing.
    /// </summary>
    public string PaperDisplayName;
    public ScaleMode? Scale;
    public int? ScalePercent;
    public int? PagesPerSheet;
    public bool? Booklet;
    public PageParityMode? PageParity;
    /// <summary>
    /// Counts when non-empty, whereas PageRange also ignores whitespace-only text.
    /// </summary>
    public string PaperSourceOverride;
    public int? Copies;
    public string PageRange;

    /// <summary>
    /// 有没有任何一项纳入覆盖。
    /// </summary>
    public bool HasAny =>
        Duplex.HasValue || Color.HasValue || Paper.HasValue ||
        Scale.HasValue || ScalePercent.HasValue ||
        PagesPerSheet.HasValue || Booklet.HasValue || PageParity.HasValue ||
        !string.IsNullOrEmpty(PaperSourceOverride) || Copies.HasValue ||
        !string.IsNullOrWhiteSpace(PageRange);

    /// <summary>
    /// UI 侧标签数组:纳入覆盖的字段名。供面板摘要「含 N 项自定义」。
    /// </summary>
    public List<string> CustomFields(Func<string, string> localize)
    {
        // Labels follow a fixed order. Scale and ScalePercent share one label, so the list can be
        // shorter than the number of fields set.
        var list = new List<string>();
        if (Duplex.HasValue) list.Add(localize("s.PsDuplex"));
        if (Color.HasValue) list.Add(localize("s.PsColorMode"));
        if (Paper.HasValue) list.Add(localize("s.PsPaper"));
        if (Scale.HasValue || ScalePercent.HasValue) list.Add(localize("s.PsScaleMode"));
        if (PagesPerSheet.HasValue) list.Add(localize("s.PsPagesPerSheet"));
        if (Booklet.HasValue) list.Add(localize("s.PsBooklet"));
        if (PageParity.HasValue) list.Add(localize("s.PsParity"));
        if (!string.IsNullOrEmpty(PaperSourceOverride)) list.Add(localize("s.PsPaperSource"));
        if (Copies.HasValue) list.Add(localize("s.ColCopies"));
        if (!string.IsNullOrWhiteSpace(PageRange)) list.Add(localize("s.ColRange"));
        return list;
    }
}

/// <summary>
/// 打印计划的「实际生效选项」组装(0.8.0 v7.2 加)。
/// 覆盖项非 null 时覆盖公共基线,其余继承 global;每张产生一个新的 PrintOptions,不污染 global。
/// </summary>
public static class EffectiveOptions
{
    /// <summary>
    /// 用公共基线 + 覆盖项组装一张文件的实际打印选项。
    /// </summary>
    public static PrintOptions Resolve(PrintOptions global, PerFileOverride ov)
    {
        // A null baseline is replaced by default options.
        if (global == null) global = new PrintOptions();
        // The result can be the very same object as global; only an override with at least one set
        // field yields a clone. An override holding only Copies or PageRange still produces an
        // unchanged clone.
        if (ov == null || !ov.HasAny) return global;

        var o = global.Clone();
        if (ov.Duplex.HasValue) o.Duplex = ov.Duplex.Value;
        if (ov.Color.HasValue) o.Color = ov.Color.Value;
        if (ov.Paper.HasValue)
        {
            o.Paper = ov.Paper.Value;
            // Without a display name, the enum name is used, so PaperKind.A4 becomes "A4".
            o.PaperDisplayName = string.IsNullOrWhiteSpace(ov.PaperDisplayName) ? ov.Paper.Value.ToString() : ov.PaperDisplayName;
        }
        if (ov.Scale.HasValue)
        {
            o.Scale = ov.Scale;
            // FitToPage is kept in step with Scale and is true only for FitPage.
            o.FitToPage = ov.Scale.Value == ScaleMode.FitPage;
        }
        if (ov.ScalePercent.HasValue) o.ScalePercent = ov.ScalePercent.Value;
        if (ov.PagesPerSheet.HasValue) o.PagesPerSheet = ov.PagesPerSheet.Value;
        if (ov.Booklet.HasValue) o.Booklet = ov.Booklet.Value;
        if (ov.PageParity.HasValue) o.PageParity = ov.PageParity.Value;
        // The override is stored as PaperSourceName on the result.
        if (!string.IsNullOrEmpty(ov.PaperSourceOverride)) o.PaperSourceName = ov.PaperSourceOverride;
        // Copies and PageRange are not applied here; the Copies and RangeText methods handle them.
        return o;
    }

    /// <summary>
    /// 份数解析:覆盖项非 null 用覆盖值,否则用展开时的列值。
    /// </summary>
    public static int Copies(PerFileOverride ov, int columnValue)
        => ov != null && ov.Copies.HasValue && ov.Copies.Value >= 1 ? ov.Copies.Value : columnValue;

    /// <summary>
    /// 页范围解析:覆盖项非空用覆盖文本,否则用列文本。
    /// </summary>
    public static string RangeText(PerFileOverride ov, string columnText)
        => ov != null && !string.IsNullOrWhiteSpace(ov.PageRange) ? ov.PageRange : columnText;
}
