/*
 * Wraps a failed JV-Link data read as an InvalidOperationException, keeping the request's data
 * spec, from-time, option and return code alongside the message and optional inner exception.
 */
using System;

namespace JraVanRaceCardViewer.JvLink;

/// <summary>
/// JV-Linkの実データ取得失敗を表します。
/// </summary>
public sealed class JvLinkReadException : InvalidOperationException
{
    public JvLinkReadException(string dataSpec, string fromTime, int option, int returnCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        DataSpec = dataSpec;
        FromTime = fromTime;
        Option = option;
        ReturnCode = returnCode;
    }

    public string DataSpec { get; }
    public string FromTime { get; }
    public int Option { get; }
    public int ReturnCode { get; }
}
