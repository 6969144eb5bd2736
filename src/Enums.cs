/*
 * Declares the option enums used across the batch printer: colour, document kind, duplex,
 * orientation, overflow edge and kind, page parity, print stage, range mark and scale mode. Every
 * member has an explicit value starting at 0.
 */
namespace BatchPrintCN {
    public enum ColorMode {
        Color = 0,
        BlackWhite = 1,
    }

    /// <summary>
    /// SourceLayoutProbe acts only on Word, and then only for .docx files; every other kind gets
    /// NotApplicable.
    /// </summary>
    public enum DocKind {
        Pdf = 0,
        Word = 1,
        Excel = 2,
        Ppt = 3,
        Text = 4,
        Image = 5,
    }

    public enum DuplexMode {
        Simplex = 0,
        LongEdge = 1,
        ShortEdge = 2,
    }

    public enum OrientationMode {
        Auto = 0,
        Portrait = 1,
        Landscape = 2,
    }

    public enum OverflowEdge {
        Right = 0,
        Left = 1,
        Top = 2,
        Bottom = 3,
    }

    public enum PageOverflowKind {
        None = 0,
        NearEdge = 1,
        BeyondPage = 2,
    }

    public enum PageParityMode {
        All = 0,
        Odd = 1,
        Even = 2,
    }

    public enum PrintStage {
        Started = 0,
        Completed = 1,
        Failed = 2,
    }

    public enum RangeMark {
        Empty = 0,
        Ok = 1,
        Partial = 2,
        Invalid = 3,
        UnknownOk = 4,
        UnknownBad = 5,
    }

    public enum ScaleMode {
        FitPage = 0,
        None = 1,
        ShrinkOnly = 2,
        StretchFill = 3,
        Custom = 4,
    }
}
