using System;
using System.Collections.Generic;

namespace BatchPrintCN;

/// <summary>
/// WPS/Office 探测结果。
/// StartupScreen 得知道到底有没有才能说人话(0.8.0 v7.20)。没有时原来走 Shell,
/// 裸 Shell 走系统默认打印机——对方没装 Office 也没设默认打印机就直接失败。
/// </summary>
public static class EngineDetector
{
    /// <summary>
    /// 探测 WPS 和 Office 的 COM 组件。
    /// WPS 的 ProgID 是 Kwps、Ket(表格)、Kwpp(演示)。
    /// Office 的 ProgID 是 Word、Excel、PowerPoint。
    /// </summary>
    private static readonly string[] ComIds = {
        "Kwps.Application", "Word.Application", "Ket.Application",
        "Excel.Application", "Kwpp.Application", "PowerPoint.Application",
    };

    /// <summary>
    /// These statics are written without locking; Detect is expected to be called from one thread
    /// at a time.
    /// </summary>
    private static bool _checked;
    private static bool _hasCom;
    private static string _detectedId = "";

    /// <summary>
    /// 有 Office/WPS 的 COM 组件可用。
    /// </summary>
    public static bool HasCom => _hasCom;

    /// <summary>
    /// 探测到的 ProgID(按 ComIds 顺序取第一个可用的)。
    /// </summary>
    public static string DetectedId => _detectedId;

    /// <summary>
    /// 是否已经探测过。没探测过时 StartupScreen 不该提前出文案。
    /// </summary>
    public static bool Checked => _checked;

    /// <summary>
    /// 探测 Office/WPS。每次调用都重新探测。
    /// </summary>
    public static void Detect()
    {
        // Reset first so a repeat call that finds nothing does not keep the previous result.
        _hasCom = false;
        _detectedId = "";

        try
        {
            // Order matters: WPS ProgIDs come before the matching Office ones, so a machine with
            // both reports WPS.
            foreach (var id in ComIds)
            {
                var type = Type.GetTypeFromProgID(id);
                if (type != null) { _hasCom = true; _detectedId = id; break; }
            }
        }
        catch { }

        // Set even when probing throws, so Describe then reports "not detected" instead of staying
        // silent.
        _checked = true;
    }

    /// <summary>
    /// 说人话的一行:装了什么。没探测过时返回空串——别抢在探测前出「未检测到」,那是说谎。
    /// </summary>
    public static string Describe()
    {
        if (!_checked) return "";
        if (!_hasCom) return "未检测到 Office/WPS";
        // Only the "Kw" prefix marks WPS; any other ProgID in ComIds is reported as Microsoft
        // Office.
        if (_detectedId.StartsWith("Kw", StringComparison.OrdinalIgnoreCase)) return "已检测到：WPS Office（将用 COM）";
        return "已检测到：Microsoft Office（将用 COM）";
    }

    /// <summary>
    /// 拿到探测到的所有 ProgID。
    /// </summary>
    public static List<string> DetectedIds()
    {
        var list = new List<string>();
        foreach (var id in ComIds)
        {
            // Unlike Detect, this probes every ProgID on each call and does not touch the cached
            // state.
            try { if (Type.GetTypeFromProgID(id) != null) list.Add(id); } catch { }
        }
        return list;
    }
}
