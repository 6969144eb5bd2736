/*
 * Builds the zero-based list of source pages to print. A base set comes first, from explicit
 * indexes, from a parsed range text or from the whole document. With options present, booklet mode
 * then reorders it into sheet order padded with blank slots, or otherwise the odd/even filter
 * narrows it. OutputPageCount gives the matching count of printed sides for progress display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchPrintCN
{
    /// 打印计划：把页码范围过滤、偶/奇过滤与小册重排整合为最终的「源页序列」。
    /// 偶/奇过滤会缩窄基础页集合，小册再把集合重排成打印顺序。
    public static class PrintPlan
    {
        /// 返回该文档打印时使用的源页序列（0 基）。-1 表示重排后的虚拟空白页。
        ///   1) 基础集合：显式 PageIndexes → 按 rangeText 解析 → 全部。
        ///   2) 偶数页过滤：剔除奇数页码；奇数页过滤：剔除偶数页码（仅对基础集合生效）。
        ///   3) 小册模式开启时，把基础集合重排为小册顺序（忽略 Odd/Even）。
        public static int[] PageSequence(int totalPages, string rangeText, int[]? pageIndexes, PrintOptions? opt)
        {
            int[] basePages;
            // Distinct keeps the first occurrence order. With a total of 4, indexes [5, -1, 2, 5]
            // become [2]. If every index is filtered out, the base set stays empty.
            if (pageIndexes != null && pageIndexes.Length > 0)
            {
                // 内部逻辑使用 0-based index，必须先过滤掉负数和超出总页数的异常值，
                // 否则会在流传到 PdfiumNative.Render 时用脏索引（如 -1）进去。
                basePages = pageIndexes
                    .Where(i => i >= 0 && i < totalPages)
                    .Distinct()
                    .ToArray();
                // 用户选了页却一个都不在文档范围内时，不退化成打印整本——
                // 让调用方看到「无可打印页」并据此中止，避免悄悄全打。
            }
            else if (!string.IsNullOrWhiteSpace(rangeText))
            {
                // ParseRange returns zero-based indexes here, like the other branches.
                basePages = BatchPrinter.ParseRange(rangeText, totalPages);
                // 页码范围全部超出文档实际页数时 ParseRange 返回空，
                // 此时回退打印整本，而不是静默跳过该文档。
                if (basePages.Length == 0) basePages = Enumerable.Range(0, totalPages).ToArray();
            }
            else
            {
                basePages = Enumerable.Range(0, totalPages).ToArray();
            }

            // Without options, the base set is returned as is, with no parity filter and no
            // booklet.
            if (opt == null) return basePages;

            // An empty base set in booklet mode gives a sequence where every slot is -1.
            if (opt.Booklet)
            {
                // 小册重排的是整本（4 的倍数），若再叠加奇偶过滤，小册的页会被剔除，
                // 导致页数与预期不符。因此直接忽略奇偶设置。
                return BookletSequence(basePages, totalPages);
            }

            // 偶数页（双面纸反面）/ 奇数页（双面纸正面）：仅在基础集合上过滤。
            if (opt.PageParity == PageParityMode.Odd)
                basePages = basePages.Where(i => (i + 1) % 2 == 1).ToArray();
            else if (opt.PageParity == PageParityMode.Even)
                basePages = basePages.Where(i => (i + 1) % 2 == 0).ToArray();

            // Parity tests the one-based page number. Odd keeps indexes 0, 2, 4 and Even keeps 1,
            // 3, 5.
            return basePages;
        }

        /// 小册（骑马钉）打印顺序：把总页数补到 4 的倍数 frames，依次输出对页
        /// (frames,1)、(2,frames-1)、(frames-2,3)、(4,frames-3)…，每两对为一张纸的正反面。
        /// 不在基础集合中或超出总页数的页用 -1 标记（输出空白页）。
        public static int[] BookletSequence(int[] basePages, int totalPages)
        {
            // The total is rounded up to a multiple of 4, so 5 pages give 8 frames.
            int frames = ((totalPages + 3) / 4) * 4;
            var keep = new HashSet<int>(basePages.Where(i => i >= 0));
            var seq = new List<int>(frames);
            // For 8 frames and base pages 0–4, the pairs (8,1), (2,7), (6,3), (4,5) become -1,0,
            // 1,-1, -1,2, 3,4. Here the frame pages 6–8 are not in the base set.
            for (int i = 0; i < frames / 2; i++)
            {
                int s1 = i % 2 == 0 ? frames - i : i + 1;
                int s2 = i % 2 == 0 ? i + 1 : frames - i;
                seq.Add(keep.Contains(s1 - 1) ? s1 - 1 : -1);
                seq.Add(keep.Contains(s2 - 1) ? s2 - 1 : -1);
            }
            return seq.ToArray();
        }

        /// 将输出的实体印刷页数（供进度/ETA 显示）。小册产出 frames/2 个印刷页，
        /// 其它情况为 ceil(totalPages / pagesPerSheet)。
        public static int OutputPageCount(int totalPages, PrintOptions? opt)
        {
            // Booklet mode counts the padded frames in half: 10 pages give 12 frames and 6 printed
            // pages. Otherwise the division rounds up: 10 pages at 4 per sheet gives 3. A
            // PagesPerSheet of 0 or less is treated as 1.
            if (opt != null && opt.Booklet) return (((totalPages + 3) / 4) * 4) / 2;
            int pps = Math.Max(1, opt?.PagesPerSheet ?? 1);
            return (totalPages + pps - 1) / pps;
        }
    }
}
