/*
 * Contract that returns the race cards for a span of dates and can be cancelled.
 */
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>指定した期間のレース一覧を取得する。</summary>
public interface IRaceCardProvider
{
    Task<IReadOnlyList<RaceCard>> FetchRaceCardsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
}
