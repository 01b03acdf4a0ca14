/*
 * Holds a load phase and a 0–1 ratio, where a negative ratio means the progress is unknown.
 */
using System;

namespace JraVanRaceCardViewer.Models;

/// <summary>読み込み進捗。Ratio &lt; 0 は進捗不定</summary>
public readonly record struct LoadProgress(string Phase, double Ratio = -1)
{
    public bool IsIndeterminate => Ratio < 0;
    public int Percent => Ratio < 0 ? 0 : (int)Math.Round(Math.Min(Math.Max(Ratio, 0), 1) * 100);
    public string Text => Ratio < 0 ? Phase : $"{Phase} {Percent}%";

    /// <summary>
    /// A total of zero or less gives -1 (indeterminate) instead of dividing by zero.
    /// </summary>
    public static LoadProgress Of(string phase, int done, int total) =>
        new(phase, total > 0 ? (double)done / total : -1);
}
