/*
 * Contract for reading JV-Link records by data spec, handing each one to a callback as it is read.
 */
namespace JraVanRaceCardViewer.JvLink;

/// <summary>
/// JV-Link からデータ種別ごとにレコードを読み出す窓口。
/// </summary>
public interface IJvLinkClient : IDisposable
{
    /// <summary>
    /// Prepares the client before any reads.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>読めたレコードを1件ずつ onRecord へ渡し、渡した件数を返す。</summary>
    Task<int> ReadDataSpecStreamingAsync(
        string dataSpec,
        string fromTime,
        int option,
        Func<JvReadRecord, ValueTask> onRecord,
        CancellationToken cancellationToken = default,
        bool useSavedTimestamp = true,
        ISet<string>? recordTypes = null);
}
