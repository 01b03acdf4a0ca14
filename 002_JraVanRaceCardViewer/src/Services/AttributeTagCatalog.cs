/*
 * Loads a comma-separated file of tag and name pairs into an ordinal dictionary that maps each tag
 * to its names in file order, then answers lookups by trimmed tag. A missing file gives an empty
 * catalog with no errors. Bad lines are recorded in Errors with their 1-based line number, and the
 * remaining lines still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JraVanRaceCardViewer.Services
{
    /// <summary>
    /// タグから属性名の一覧を引く辞書です（attr_tags.csv から構築します）。
    ///
    /// ・ファイルがなくてもエラーにしません（タグ機能が使えないだけ）。
    /// ・「タグ,名前」の形になっていない行は読み飛ばし、エラーに記録します。
    /// </summary>
    public sealed class AttributeTagCatalog
    {
        public const string FileName = "attr_tags.csv";

        /// <summary>
        /// The ordinal comparer makes tags match case-sensitively. A repeated tag appends to its
        /// existing list, so the lines "A,x" and "A,y" give A → [x, y].
        /// </summary>
        private readonly Dictionary<string, List<string>> _members =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();

        /// <summary>辞書に登録したタグの数です（読めなかったタグは数えません）。</summary>
        public int TagCount => _members.Count;

        public static AttributeTagCatalog Load(string path)
        {
            var catalog = new AttributeTagCatalog();
            var errors = new List<string>();

            if (!File.Exists(path))
            {
                catalog.Errors = errors;
                return catalog;
            }

            var lineNo = 0;
            foreach (var raw in File.ReadLines(path, Encoding.UTF8))
            {
                // The counter rises before the skip checks, so blank, comment and header lines
                // still count toward the reported line number.
                lineNo++;
                var line = raw.TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("タグ,")) continue;

                // Quoting is not handled, and any columns after the second are ignored, so "A,x,y"
                // stores only x.
                var cols = line.Split(',');
                if (cols.Length < 2 || cols[0].Trim().Length == 0 || cols[1].Trim().Length == 0)
                {
                    errors.Add($"{FileName} {lineNo}行目: 「タグ,名前」の形で書いてください");
                    continue;
                }

                var blood = cols[0].Trim();
                if (!catalog._members.TryGetValue(blood, out var names))
                {
                    names = new List<string>();
                    catalog._members[blood] = names;
                }
                names.Add(cols[1].Trim());
            }

            catalog.Errors = errors;
            return catalog;
        }

        /// <summary>タグの属性名一覧を返します。タグが辞書になければ false です。</summary>
        public bool TryGetMembers(string blood, out IReadOnlyList<string> members)
        {
            // A null tag is looked up as an empty string. The list returned on success is the
            // catalog's own list.
            if (_members.TryGetValue((blood ?? "").Trim(), out var names))
            {
                members = names;
                return true;
            }
            // A miss yields an empty list rather than null, so callers can iterate without a
            // check.
            members = Array.Empty<string>();
            return false;
        }
    }
}
