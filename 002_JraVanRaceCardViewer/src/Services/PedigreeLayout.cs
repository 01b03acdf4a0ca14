/*
 * Computes the grid positions of a pedigree chart. Each ancestor is a path of P and M steps from
 * the subject and sits in one column per generation. Build lays out generations 1 to 5 over 32
 * rows, or 1 to 7 over 128 rows, halving the row span each generation. In the larger chart it then
 * adds three single-row columns per seventh-generation row, matching the ten headers.
 */
using System.Collections.Generic;

namespace JraVanRaceCardViewer.Services;

/// <summary>
/// 血統表のレイアウト定義。5代表示と9代表示を切り替え、各馬の枠を列・行・行数で表す。
/// </summary>
public static class PedigreeLayout
{
    /// <summary>9代表示で世代ごとに並べる列数（父/母〜7代）</summary>
    public const int FullColumns = 7;

    /// <summary>表示できる最大の世代数</summary>
    public const int MaxGenerations = 9;

    /// <summary>列見出し。9代表示では8代は父のみ、9代は8代の父と母それぞれの父を並べる。</summary>
    public static IReadOnlyList<string> Headers(bool nineGenerations) =>
        nineGenerations
            ? new[]
            {
                "父/母", "2代", "3代", "4代", "5代", "6代", "7代", "8代(父のみ)", "9代(8代父の父)", "9代(8代母の父)",
            }
            : new[] { "父/母", "2代", "3代", "4代", "5代" };

    /// <summary>
    /// Equals 2 raised to the deepest fully shown generation, 2^5 = 32 and 2^7 = 128, so that
    /// generation gets exactly one row per ancestor.
    /// </summary>
    public static int RowCount(bool nineGenerations) => nineGenerations ? 128 : 32;

    public static IReadOnlyList<Cell> Build(bool nineGenerations)
    {
        var rows = RowCount(nineGenerations);
        var columns = nineGenerations ? FullColumns : 5;
        var cells = new List<Cell>();
        for (var gen = 1; gen <= columns; gen++)
        {
            // Each generation has 2^gen ancestors sharing all rows, so the span halves. With 32
            // rows, generation 1 spans 16 rows, at rows 0 and 16, and generation 5 spans 1 row.
            var span = rows >> gen;
            var paths = PathsOfGeneration(gen);
            for (var i = 0; i < paths.Count; i++)
                cells.Add(new Cell(paths[i], gen - 1, i * span, span));
        }
        if (!nineGenerations) return cells;

        var paths7 = PathsOfGeneration(7);
        // 7代の各馬の行に、8代の父と、9代の父の父・母の父を1行ずつ並べる。
        for (var i = 0; i < paths7.Count; i++)
        {
            var path7 = paths7[i];
            // Columns 7, 8 and 9 follow the seven generation columns. Row i is the row of the i-th
            // seventh-generation ancestor, because that generation spans one row.
            cells.Add(new Cell(path7 + "P", 7, i, 1));
            cells.Add(new Cell(path7 + "PP", 8, i, 1));
            cells.Add(new Cell(path7 + "MP", 9, i, 1));
        }

        return cells;
    }

    public static List<string> PathsOfGeneration(int generation)
    {
        // Starts from the subject's empty path and doubles the list per step, P before M, so
        // generation 2 gives PP, PM, MP, MM. This order is the top-to-bottom row order Build
        // relies on.
        var paths = new List<string> { "" };
        for (var i = 0; i < generation; i++)
        {
            var next = new List<string>(paths.Count * 2);
            foreach (var p in paths)
            {
                next.Add(p + "P");
                next.Add(p + "M");
            }
            paths = next;
        }
        return paths;
    }

    public readonly record struct Cell(string Path, int Column, int Row, int RowSpan)
    {
        /// <summary>
        /// The last step decides IsMare and the first step decides the side, and an empty path is
        /// neither.
        /// </summary>
        public bool IsMare => Path.Length > 0 && Path[^1] == 'M';
        public bool IsPaternal => Path.Length > 0 && Path[0] == 'P';
        /// <summary>
        /// Generation is the path length, so the cells placed in column 8 report generation 9.
        /// </summary>
        public int Generation => Path.Length;
    }
}
