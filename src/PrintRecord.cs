/*
 * Data holders: PrintRecord logs one printed file's outcome, and PrintRunResult totals successes
 * and failures along with per-file records and remaining jobs.
 */
using System;
using System.Collections.Generic;

namespace BatchPrintCN
{
    public sealed class PrintRecord
    {
        public string Name, Ext; public int Copies, Pages; public bool Success; public DateTime Time;
        public string Printer, Engine, SourceFolder;   // 打印机、打印引擎、源文件夹
    }

    public sealed class PrintRunResult
    {
        public int Ok, Fail;
        public List<PrintJob> Remaining = new List<PrintJob>();
        public List<PrintRecord> Records = new List<PrintRecord>();
    }
}
