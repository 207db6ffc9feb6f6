/*
 * Builds a minimal PDF as ASCII text: object 1 is the catalog, object 2 the page tree, and each
 * page adds a page object and its content stream. The page tree is filled in last, once every page
 * reference is known. Objects are then written in order, with their offsets kept for the
 * cross-reference table.
 */
using System.Globalization;
using System.Text;

namespace WelnoZa.Tests;

/// <summary>Writes small PDFs for the tests: every page, of the given size in points, holds a red box over its middle 80%.</summary>
internal static class TestPdf
{
    public static string Scrivi(string path, int pagine, double w = 595.28, double h = 841.89)
    {
        // Invariant culture with at most two decimals keeps the numbers valid in PDF; for example
        // 59.528 becomes "59.53".
        string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        var obj = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        for (int i = 0; i < pagine; i++)
        {
            // Object numbers are 1-based, so the first page is object 3 with its stream 4, and the
            // next page is 5 with 6.
            kids.Add($"{obj.Count + 1} 0 R");
            var box = $"1 0 0 rg {N(w * 0.1)} {N(h * 0.1)} {N(w * 0.8)} {N(h * 0.8)} re f";
            obj.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] /Contents {obj.Count + 2} 0 R >>");
            obj.Add($"<< /Length {box.Length} >>\nstream\n{box}\nendstream");
        }
        obj[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pagine} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < obj.Count; i++)
        {
            // Character counts equal byte offsets because the file is written as ASCII.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{obj[i]}\nendobj\n");
        }
        int xref = sb.Length;
        // Entry 0 is the head of the free list, and every entry is a 20-byte line.
        sb.Append($"xref\n0 {obj.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {obj.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }
}
