/*
 * Clears a Windows print queue through winspool. It opens the printer by name, asks EnumJobs for
 * the buffer size, and reads up to 99 JOB_INFO_1 entries into unmanaged memory. For each job it
 * tries Cancel first and then Delete. Every exit, including early returns and exceptions, frees
 * the buffer and closes the printer handle. The result is the number of jobs on which one SetJob
 * call succeeded.
 */
using System;
using System.Runtime.InteropServices;

namespace BatchPrintCN
{
    /// 打印机作业队列控制：枚举指定打印机上的作业并逐个取消（取消失败则删除）。
    public static class PrinterQueue
    {
        /// <summary>
        /// Command codes passed to SetJob, used with level 0 and no job structure.
        /// </summary>
        private const uint JOB_CONTROL_CANCEL = 3;
        private const uint JOB_CONTROL_DELETE = 5;
        /// <summary>
        /// Each call enumerates at most this many jobs starting at job 0. Jobs beyond that are not
        /// handled by one call.
        /// </summary>
        private const uint MAX_JOBS = 99; // a printer never realistically has more than a handful

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level,
            IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool SetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint command);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        // JOB_INFO_1 结构。
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JobInfo1
        {
            /// <summary>
            /// The field order and types must match the native JOB_INFO_1 layout, because entries
            /// are read at SizeOf strides with PtrToStructure.
            /// </summary>
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pMachineName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pUserName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pDocument;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            public SystemTime Submitted;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            /// <summary>
            /// Eight 16-bit fields, matching the native SYSTEMTIME that closes each JOB_INFO_1
            /// entry.
            /// </summary>
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        /// 释放指定打印机上的所有打印作业（Cancel，兜底 Delete），返回被处理的作业数。
        /// 打印机不存在或 API 失败时*不会抛出*。
        public static int CancelAllJobs(string printerName)
        {
            // A blank name, or a printer that cannot be opened, returns 0 without touching any
            // queue.
            if (string.IsNullOrWhiteSpace(printerName)) return 0;
            IntPtr h;
            if (!OpenPrinter(printerName, out h, IntPtr.Zero)) return 0;
            int done = 0;
            try
            {
                // 先尝试取消，失败再删除。
                uint need, count;
                // First call with no buffer only asks for the required byte count; it returns false
                // whenever jobs are queued, so only need is read, and 0 means nothing to do.
                EnumJobs(h, 0, MAX_JOBS, 1, IntPtr.Zero, 0, out need, out count);
                if (need == 0) return 0;
                // The size from the first call is used as the buffer length for the second.
                IntPtr buf = Marshal.AllocHGlobal((int)need);
                try
                {
                    // If the second enumeration fails, 0 is returned, and the finally blocks still
                    // free the buffer and close the handle.
                    if (!EnumJobs(h, 0, MAX_JOBS, 1, buf, need, out need, out count)) return 0;
                    int jobSize = Marshal.SizeOf(typeof(JobInfo1));
                    for (uint i = 0; i < count; i++)
                    {
                        // Entry i starts at buf + i × SizeOf(JobInfo1). The string fields point
                        // into the same buffer and are copied out here.
                        var ji = (JobInfo1)Marshal.PtrToStructure(IntPtr.Add(buf, (int)(i * (uint)jobSize)), typeof(JobInfo1))!;
                        // Short-circuit order means Delete is tried only when Cancel fails. A job
                        // counts once if either call succeeds.
                        if (SetJob(h, ji.JobId, 0, IntPtr.Zero, JOB_CONTROL_CANCEL) ||
                            SetJob(h, ji.JobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE))
                            done++;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                // Jobs that failed both commands are not counted. An exception part way through
                // returns the count so far.
                return done;
            }
            catch { return done; }
            finally { ClosePrinter(h); }
        }
    }
}
