/*
 * Checks a page-range text against a document's page total and records the kept one-based pages,
 * the valid and ignored counts, a mark, and whether full-width characters were typed. PageList
 * turns a sorted page list back into compact text by merging consecutive runs.
 */
using System;
using System.Collections.Generic;

namespace BatchPrintCN
{
    public sealed class RangeVerdict
    {
        public RangeMark Mark;
        public int Total;
        public List<int> Pages;
        public int Valid;
        public int Ignored;
        public bool FullWidth;

        public bool TotalKnown => Total > 0;

        public static RangeVerdict Build(string rangeText, int total)
        {
            var v = new RangeVerdict
            {
                Total = total,
                Pages = new List<int>(),
                FullWidth = BatchPrinter.UsesFullWidthInput(rangeText),
            };
            // Blank text means the whole document. Valid is the total, or 0 when the total is
            // unknown.
            if (string.IsNullOrWhiteSpace(rangeText)) { v.Mark = RangeMark.Empty; v.Valid = total > 0 ? total : 0; return v; }

            var parsed = BatchPrinter.ParsedPages(rangeText);
            // When the total is unknown (0 or less), every parsed page is kept, and the mark only
            // shows whether anything parsed.
            if (total <= 0) { v.Mark = parsed.Count > 0 ? RangeMark.UnknownOk : RangeMark.UnknownBad; v.Pages = parsed; v.Valid = parsed.Count; return v; }

            // Pages above the total are dropped and counted as ignored. With total 10 and parsed
            // [3, 12], the result is Valid 1, Ignored 1, Partial.
            foreach (var p in parsed) if (p <= total) v.Pages.Add(p);
            v.Valid = v.Pages.Count;
            v.Ignored = parsed.Count - v.Valid;
            v.Mark = v.Valid == 0 ? RangeMark.Invalid : v.Ignored > 0 ? RangeMark.Partial : RangeMark.Ok;
            return v;
        }

        public static string PageList(List<int> pages, string sep, int max)
        {
            var parts = new List<string>();
            int i = 0;
            while (i < pages.Count)
            {
                // Extends j across a run of consecutive numbers. [1,2,3,5,7,8] becomes "1", "3",
                // "5", "7-8" parts as "1-3", "5", "7-8".
                int j = i;
                while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1) j++;
                parts.Add(j == i ? pages[i].ToString() : pages[i] + "-" + pages[j]);
                i = j + 1;
            }
            // Once there are more runs than max, only the first max are kept and "…" is added.
            // With max 2 the example gives "1-3,5,…".
            if (parts.Count <= max) return string.Join(sep, parts);
            return string.Join(sep, parts.GetRange(0, max)) + sep + "…";
        }
    }
}
