/*
 * Command-line example that prints the files named after the printer argument as one batch,
 * writing every log line to both the console and the log file. AppPaths.Init runs before anything
 * is logged, and engine detection runs before the batch. Files the classifier rejects are skipped
 * with a message rather than failing the run. The exit code is 2 for too few arguments, 0 when no
 * file failed and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BatchPrintCN.Examples
{
    /// <summary>
    /// 示例：像主程序一样串起核心库，在终端里批量打印文件并显示每一行日志。
    /// 用法：PrintFiles &lt;打印机&gt; &lt;文件&gt;...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("用法：PrintFiles <打印机> <文件>..."); return 2; }
            AppPaths.Init();
            EngineDetector.Detect();
            Console.WriteLine(EngineDetector.Describe());

            var jobs = new List<PrintJob>();
            for (int i = 1; i < args.Length; i++)
            {
                PrintJob job = FileClassifier.CreateJob(args[i]);
                if (job == null) Console.WriteLine("不支持的文件（类型或内容不符），已跳过：" + args[i]);
                else jobs.Add(job);
            }

            BatchPrinter.LogHandler log = line => { Console.WriteLine(line); FileLogger.Write(line); };
            var printer = new BatchPrinter(args[0], new PrintOptions(), log, null, AskPassword) { ConverterEngine = "auto" };
            printer.Progress = p => Console.WriteLine("[进度] " + p.Stage + "：" + p.FileName + "（引擎 " + p.Engine
                + "，份数 " + p.Copies + "，页数 " + p.Pages + (p.Reason != null ? "，原因 " + p.Reason : "") + "）");
            PrintRunResult result = printer.Run(jobs);
            Console.WriteLine("成功 " + result.Ok + " 个，失败 " + result.Fail + " 个。");
            return result.Fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Called for an encrypted PDF; whatever line is typed is returned as the password.
        /// </summary>
        private static string AskPassword(string file)
        {
            Console.Write("PDF 已加密，请输入密码（" + Path.GetFileName(file) + "）：");
            return Console.ReadLine();
        }
    }
}
