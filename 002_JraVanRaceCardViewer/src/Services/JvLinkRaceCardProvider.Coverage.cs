/*
 * Reads coverage records under the configured spec and stores them through the given writer. If
 * JV-Link refuses the spec with -111 and settings allow it, the read is retried once with the
 * legacy spec.
 */
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Infrastructure;

namespace JraVanRaceCardViewer.Services;

public sealed partial class JvLinkRaceCardProvider
{
    /// <summary>
    /// 補てん情報を取得して保存する。現行仕様の RCVN が dataSpec 不正(-111)で断られたら、設定で許す時だけ旧環境の RCOV を試す。
    /// </summary>
    private async Task<int> ReadRaceCoverageAsync(string fromTime, int option, JvDataFileStore.JvDataFileWriter writer, CancellationToken cancellationToken)
    {
        try
        {
            _log($"JVOpen設定: {_settings.CoverageDataSpec} option={option}(補てん情報), fromtime={fromTime}");
            return await ReadAndStoreAsync($"補てん情報 {_settings.CoverageDataSpec}", _settings.CoverageDataSpec, fromTime, option, writer, cancellationToken, true, TargetRecordTypes);
        }
        catch (JvLinkReadException exception) when (exception.ReturnCode == -111 && _settings.AllowLegacyCoverageFallback)
        {
            _log($"補てん情報 {_settings.CoverageDataSpec} はこの環境で利用できませんでした ({exception.ReturnCode})。{_settings.LegacyCoverageDataSpec} を試します。");
            // An exception from this legacy read is not caught here; any other error, or -111 with
            // the fallback off, reaches the caller from the first read.
            return await ReadAndStoreAsync($"補てん情報 {_settings.LegacyCoverageDataSpec}", _settings.LegacyCoverageDataSpec, fromTime, option, writer, cancellationToken, true, TargetRecordTypes);
        }
    }
}
