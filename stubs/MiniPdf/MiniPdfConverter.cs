// MiniPdf 转换库的替身（stub）：只有 BatchPrintCNWorker 调用的成员，
// 把 .docx/.xlsx/.pptx 交给 Debian 的 LibreOffice（soffice --headless --convert-to pdf）真实转换。
using System;
using System.Diagnostics;
using System.IO;

namespace MiniPdf
{
    public static class MiniPdfConverter
    {
        /// <summary>把 Office 文档转成 PDF 写到 outputPdf；失败抛出异常。</summary>
        public static void ConvertToPdf(string inputPath, string outputPdf)
        {
            // 每次转换用独立的 LibreOffice 配置目录和输出目录，并发转换互不抢锁。
            string work = Path.Combine(Path.GetTempPath(), "minipdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var psi = new ProcessStartInfo("soffice")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(work, "profile")).AbsoluteUri);
                psi.ArgumentList.Add("--headless");
                psi.ArgumentList.Add("--convert-to"); psi.ArgumentList.Add("pdf");
                psi.ArgumentList.Add("--outdir"); psi.ArgumentList.Add(work);
                psi.ArgumentList.Add(inputPath);
                using (var p = Process.Start(psi))
                {
                    var errors = p.StandardError.ReadToEndAsync();   // 两路输出同时读，避免管道写满卡住
                    string log = p.StandardOutput.ReadToEnd() + errors.Result;
                    p.WaitForExit();
                    string pdf = Path.Combine(work, Path.GetFileNameWithoutExtension(inputPath) + ".pdf");
                    if (p.ExitCode != 0 || !File.Exists(pdf))
                        throw new Exception("LibreOffice 转换失败（退出码 " + p.ExitCode + "）：" + log.Trim());
                    File.Copy(pdf, outputPdf, true);
                }
            }
            finally { try { Directory.Delete(work, true); } catch { } }
        }
    }
}
