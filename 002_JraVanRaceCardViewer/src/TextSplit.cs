/*
 * Extension helpers that split on separator characters, trim every piece and, by default, drop
 * empty ones.
 */
using System.Linq;

namespace JraVanRaceCardViewer;

public static class TextSplit
{
    public static string[] SplitTrimmed(this string text, char separator, bool removeEmptyEntries = true)
    {
        return SplitTrimmed(text, new[] { separator }, removeEmptyEntries);
    }

    public static string[] SplitTrimmed(this string text, char[] separators, bool removeEmpty)
    {
        var parts = text.Split(separators).Select(x => x.Trim());
        // Trimming comes first, so whitespace-only pieces are dropped too.
        return (removeEmpty ? parts.Where(x => x.Length > 0) : parts).ToArray();
    }
}
