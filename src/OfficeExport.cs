namespace BatchPrintCN;

/// <summary>
/// 转换子进程 BatchPrintCNWorker.exe 回报的引擎标识(ENGINE=...)→ 日志里的引擎显示名。
/// </summary>
public static class OfficeExport
{
    /// <summary>
    /// wps → WPS,office → Office,minipdf → MiniPdf;空值返回 null,未知标识原样返回。
    /// </summary>
    public static string? EngineDisplayName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        switch (id.Trim().ToLowerInvariant())
        {
            case "wps": return "WPS";
            case "office": return "Office";
            case "minipdf": return "MiniPdf";
            default: return id.Trim();
        }
    }
}
