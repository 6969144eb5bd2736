/*
 * Holds one document's print stage, names, reason, copies and pages as plain fields.
 */
namespace BatchPrintCN
{
    /// 纯数据模型：当前文档的阶段、文件名、引擎、原因、份数与页数。
    public sealed class PrintProgress
    {
        public PrintStage Stage;
        public string? FileName;
        public string? Engine;
        public string? Reason;
        public int Copies;
        public int Pages;
    }
}
