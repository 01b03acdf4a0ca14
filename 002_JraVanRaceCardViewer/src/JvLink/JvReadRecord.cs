/*
 * Holds one JVRead record as raw text, with the data spec and file name it came from.
 */
using System.Text.Json;

namespace JraVanRaceCardViewer.JvLink;

/// <summary>
/// JVRead で取得した1レコードを保持します。
/// </summary>
public sealed class JvReadRecord
{
    /// <summary>
    /// Raw text shorter than two characters gives an empty type.
    /// </summary>
    public string RecordType => Raw.Length >= 2 ? Raw.Substring(0, 2) : "";

    public string DataSpec { get; init; } = "";

    public string FileName { get; init; } = "";

    public string Raw { get; init; } = "";
}
