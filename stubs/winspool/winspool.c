/*
 * winspool.drv 的 Linux 替身（stub）：只实现 PrinterQueue 调用的 OpenPrinter / EnumJobs / SetJob /
 * ClosePrinter 四个函数，转交 CUPS（libcups）完成。不是 Windows 打印后台程序本身。
 * 字符串按 CharSet.Unicode 以 UTF-16 传入；EnumJobs 只支持 level 1（JOB_INFO_1，字符串指针置空）。
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

/* 与 PrinterQueue.JobInfo1 的封送布局一致。 */
typedef struct
{
    DWORD JobId;
    uint16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

#define JOB_CONTROL_CANCEL 3
#define JOB_CONTROL_DELETE 5

/* UTF-16 → UTF-8（含代理对），调用方 free。 */
static char *Utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* 句柄就是 CUPS 打印机名（UTF-8）；CUPS 不认识的打印机打开失败。 */
BOOL OpenPrinter(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (!pPrinterName || !phPrinter) { errno = EINVAL; return 0; }
    char *name = Utf8(pPrinterName);
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest) { free(name); errno = ENOENT; return 0; }
    cupsFreeDests(1, dest);
    *phPrinter = name;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    free(hPrinter);
    return 1;
}

/* 与 Windows 相同：缓冲区不够时返回 FALSE 并给出所需大小；没有作业时返回 TRUE、所需大小 0。 */
BOOL EnumJobs(void *hPrinter, DWORD firstJob, DWORD noJobs, DWORD level, uint8_t *pJob, DWORD cbBuf,
              DWORD *pcbNeeded, DWORD *pcReturned)
{
    *pcbNeeded = 0;
    *pcReturned = 0;
    if (!hPrinter || level != 1) { errno = EINVAL; return 0; }
    cups_job_t *jobs;
    int total = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, (const char *)hPrinter, 0, CUPS_WHICHJOBS_ACTIVE);
    if (total < 0) { errno = EIO; return 0; }
    DWORD count = firstJob >= (DWORD)total ? 0 : (DWORD)total - firstJob;
    if (count > noJobs) count = noJobs;
    *pcbNeeded = count * (DWORD)sizeof(JOB_INFO_1W);
    if (cbBuf < *pcbNeeded || (count > 0 && !pJob))
    {
        cupsFreeJobs(total, jobs);
        errno = ENOBUFS;
        return 0;
    }
    JOB_INFO_1W *out = (JOB_INFO_1W *)pJob;
    for (DWORD i = 0; i < count; i++)
    {
        memset(&out[i], 0, sizeof(JOB_INFO_1W));
        out[i].JobId = (DWORD)jobs[firstJob + i].id;
        out[i].Priority = (DWORD)jobs[firstJob + i].priority;
        out[i].Position = firstJob + i + 1;
    }
    *pcReturned = count;
    cupsFreeJobs(total, jobs);
    return 1;
}

/* 3 = 取消作业，5 = 删除作业（purge）；其它命令不支持。 */
BOOL SetJob(void *hPrinter, DWORD jobId, DWORD level, uint8_t *pJob, DWORD command)
{
    (void)level; (void)pJob;
    if (!hPrinter || (command != JOB_CONTROL_CANCEL && command != JOB_CONTROL_DELETE)) { errno = EINVAL; return 0; }
    return cupsCancelJob2(CUPS_HTTP_DEFAULT, (const char *)hPrinter, (int)jobId,
                          command == JOB_CONTROL_DELETE) == IPP_STATUS_OK;
}
