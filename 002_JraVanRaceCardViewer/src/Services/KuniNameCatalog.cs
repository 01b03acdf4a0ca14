/*
 * Loads a two-column CSV of group key and name into lists of names per group, then answers lookups
 * by keyword. A keyword is first mapped through a fixed table of spellings to a short group key,
 * and only then looked up among the loaded groups. Load builds the instance that the lookups read.
 * A missing file gives an empty catalog with no errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JraVanRaceCardViewer.Services;

/// <summary>
/// 「米」「欧」など、国のグループ名にあたる語のキーワードと、その国に属する名前との対応。
/// 対応表は kuni_names.csv で、列は「国」と「名前」の2列で固定している。
/// </summary>
public sealed class KuniNameCatalog
{
    public const string FileName = "kuni_names.csv";

    // 同じ国のグループは「欧州」「欧」などの表記ゆれがありうるので、Keywordsで振り分けてある。
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["米国"] = "米",
        ["米"] = "米",
        ["アメリカ"] = "米",
        ["米国血統"] = "米",
        ["欧州"] = "欧",
        ["欧"] = "欧",
        ["ヨーロッパ"] = "欧",
        ["欧州血統"] = "欧",
        ["日本"] = "日",
        ["日"] = "日",
        ["日本血統"] = "日",
    };

    /// <summary>
    /// Maps each group key from the first column to its names in file order. Keys compare
    /// ordinally, and repeated rows append, so a name can appear twice.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byKuni = new(StringComparer.Ordinal);

    public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();
    public int KuniCount => _byKuni.Count;

    /// <summary>
    /// 対応表を読み込む。ファイルが無ければ空のまま返す。
    /// </summary>
    public static KuniNameCatalog Load(string path)
    {
        var catalog = new KuniNameCatalog();
        var errors = new List<string>();
        if (!File.Exists(path))
        {
            catalog.Errors = errors;
            return catalog;
        }

        var lineNumber = 0;
        foreach (var raw in File.ReadLines(path, Encoding.UTF8))
        {
            lineNumber++;
            // Strips a byte order mark left at the start of the first line, so the header or first
            // group key compares as written.
            var line = raw.TrimStart('\uFEFF').Trim();
            // Blank lines, lines starting with # and the header row are skipped without an error,
            // but they still count toward lineNumber for later messages.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("国,")) continue;

            // Columns after the second are ignored, and a row with no comma, such as "米", is
            // reported and skipped.
            var parts = line.Split(',');
            if (parts.Length < 2)
            {
                errors.Add($"{FileName} {lineNumber}行目: 「国,名前」の形で書いてください");
                continue;
            }
            var kuni = parts[0].Trim();
            var name = parts[1].Trim();
            // Rows with an empty key or name, like "米,", are dropped without any error.
            if (kuni.Length == 0 || name.Length == 0) continue;

            if (!catalog._byKuni.TryGetValue(kuni, out var names))
            {
                names = new List<string>();
                catalog._byKuni[kuni] = names;
            }
            names.Add(name);
        }
        catalog.Errors = errors;
        return catalog;
    }

    /// <summary>
    /// そのキーワードが国のグループ名にあたるか。ここで引っかかるのは対応表に載っているキーワードだけ。
    /// </summary>
    public bool IsKuniKeyword(string text) =>
        Keywords.TryGetValue((text ?? "").Trim(), out var kuni) && _byKuni.ContainsKey(kuni);

    /// <summary>
    /// Returns the stored list itself, or an empty array when the keyword is unknown or its group
    /// has no rows. Null text is treated as empty.
    /// </summary>
    public IReadOnlyList<string> NamesOf(string text) =>
        Keywords.TryGetValue((text ?? "").Trim(), out var kuni) && _byKuni.TryGetValue(kuni, out var names)
            ? names
            : Array.Empty<string>();

    public string DescribeOf(string text)
    {
        var names = NamesOf(text);
        // text.Trim() is reached only when names were found, so null text returns "" first. For
        // example, " 欧州 " with three 欧 rows gives "欧州＝3件の名前で照合".
        return names.Count == 0 ? "" : $"{text.Trim()}＝{names.Count}件の名前で照合";
    }
}
