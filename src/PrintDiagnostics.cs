namespace BatchPrintCN;

/// <summary>
/// 一个文件回来的打印诊断——文件页超出版心了没。
///
/// 没有这层,状态列报完成、运行日志报成功,用户收到的是残缺打印还不知道。
/// </summary>
public sealed class PrintDiagnostics
{
    /// <summary>
    /// 转换引擎名(WPS/Office/LibreOffice)。也会拼进 ConversionDone 日志文本。
    /// </summary>
    public string EngineName;
    /// <summary>
    /// 转换耗时。拼进 ConversionDone 日志文本。
    /// </summary>
    public double ConvertSeconds;
    /// <summary>
    /// 打印后的版面体检。null 表示没法检测,不算有超界。
    /// </summary>
    public OverflowScan Overflow;
    /// <summary>
    /// 源文档本身的版面体检(0.8.0 v7.8 加)。
    ///
    /// 与 Overflow 的区别:Overflow 查输出 PDF 页墨迹超页,此值查源文档某表格版心超宽。
    /// null 表示没检查(非 Word 格式)。
    /// </summary>
    public SourceLayoutFinding SourceLayout;
    /// <summary>
    /// 文件页数。
    /// </summary>
    public int Pages;
    /// <summary>
    /// 是否没有弹打印机选择框便直接发出。
    /// </summary>
    public bool Silent;

    /// <summary>
    /// 这一份文件超界了。JobOk=true 的时候这条防漏印,会被 summary 里那一行「成功」带过去。
    /// </summary>
    public bool HasOverflow => Overflow != null && Overflow.HasOverflow || SourceLayout != null && SourceLayout.Found;

    /// <summary>
    /// 超出页数。
    /// </summary>
    public int OverflowPageCount => Overflow != null ? Overflow.OverflowPageCount : 0;
}
