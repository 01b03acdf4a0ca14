/*
 * Wraps a late-bound JV-Link COM object. InitializeAsync must run first: it creates the object
 * from the first ProgID that works and calls JVInit. The read methods then open a data spec, call
 * JVRead until it returns 0, and close again. Stored reads use JVOpen, an optional download wait
 * and a timestamp saved in JvLinkStateStore for each data spec and option, while realtime reads
 * use JVRTOpen and re-decode each buffer as cp932. Records reach the caller one at a time through
 * an async callback, optionally filtered by their two-character type prefix, and JV-Link failures
 * become JvLinkReadException with code text and hints.
 */
using System.Runtime.InteropServices;
using System.Text;
using JraVanRaceCardViewer.Infrastructure;

namespace JraVanRaceCardViewer.JvLink;

public sealed class JvLinkComClient : IJvLinkClient
{
    /// <summary>
    /// Late-bound COM instance; it stays null until InitializeAsync creates it, and each read
    /// method checks it first.
    /// </summary>
    private dynamic? _jvLink;
    /// <summary>
    /// Defaults to a no-op delegate, so the many logging calls never need a null check.
    /// </summary>
    private readonly Action<string> _log;
    private readonly JvLinkRuntimeSettings _settings;
    private readonly JvLinkStateStore _stateStore;

    /// <summary>
    /// Convenience constructor that loads settings through JvLinkRuntimeSettings.Load and starts a
    /// new state store.
    /// </summary>
    public JvLinkComClient(Action<string>? log = null)
        : this(JvLinkRuntimeSettings.Load(log), new JvLinkStateStore(), log)
    {
    }

    public JvLinkComClient(JvLinkRuntimeSettings settings, JvLinkStateStore stateStore, Action<string>? log = null)
    {
        _settings = settings;
        _stateStore = stateStore;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; it throws if no ProgID yields an object or
    /// if JVInit returns anything other than 0.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Tried in order. A ProgID that is not registered is skipped without recording an error,
        // and the loop stops at the first successful CreateInstance.
        var candidates = new[] { "JVDTLab.JVLink", "JVDTLabLib.JVLink", "JVDTLabLib.JVLinkClass" };
        Exception? lastError = null;

        foreach (var progId in candidates)
        {
            try
            {
                var type = Type.GetTypeFromProgID(progId);
                if (type == null) continue;
                _jvLink = Activator.CreateInstance(type);
                _log($"COM作成成功: {progId}");
                break;
            }
            catch (Exception ex)
            {
                // Only the last creation failure is kept as the inner exception; if no ProgID was
                // registered at all, the inner exception is null.
                lastError = ex;
            }
        }

        if (_jvLink is null)
        {
            throw new InvalidOperationException(
                "JV-Link COMを作成できません。JV-Linkのインストール、x86ビルド、利用キー設定を確認してください。",
                lastError);
        }

        var sid = _settings.BuildSid();
        // Only the masked form of the sid reaches the log.
        _log($"JVInit sid={MaskSoftwareId(sid)}");
        int ret = _jvLink.JVInit(sid);
        _log($"JVInit={ret}");

        if (ret != 0)
        {
            throw new InvalidOperationException($"JVInit failed: {ret} ({JvErrorText(ret)})");
        }

        return Task.CompletedTask;
    }


    /// <summary>
    /// Collects the streaming reader's output into a list. No type filter is passed, so every
    /// record is kept, and the returned list stays in JVRead order.
    /// </summary>
    public async Task<IReadOnlyList<JvReadRecord>> ReadDataSpecAsync(
        string dataSpec,
        string fromTime,
        int option,
        CancellationToken cancellationToken = default,
        bool useSavedTimestamp = true)
    {
        var records = new List<JvReadRecord>();
        await ReadDataSpecStreamingAsync(dataSpec, fromTime, option, record =>
        {
            records.Add(record);
            return default;
        }, cancellationToken, useSavedTimestamp);
        return records;
    }

    public async Task<int> ReadDataSpecStreamingAsync(
        string dataSpec,
        string fromTime,
        int option,
        Func<JvReadRecord, ValueTask> onRecord,
        CancellationToken cancellationToken = default,
        bool useSavedTimestamp = true,
        ISet<string>? recordTypes = null)
    {
        if (_jvLink is null)
            throw new InvalidOperationException("JV-Link is not initialized.");

        // May replace the caller's fromTime with the saved point, and the replaced value is what
        // JVOpen, the log and any error message see.
        fromTime = ResolveFromTime(dataSpec, fromTime, option, useSavedTimestamp);

        cancellationToken.ThrowIfCancellationRequested();

        var readCount = 0;
        var downloadCount = 0;
        string? lastFileTimestamp = null;
        // JVOpen reports through its ref and out arguments how many files must be downloaded and
        // the timestamp of its last file. Both are used later: the count by the download wait and
        // the timestamp by the finally block.
        int openRet = _jvLink.JVOpen(dataSpec, fromTime, option, ref readCount, ref downloadCount, out lastFileTimestamp);
        _log($"JVOpen=(ret:{openRet}) dataSpec={dataSpec}, fromtime={fromTime}, option={option}");

        var incrementalRecordCount = 0;
        var readToEnd = false;
        try
        {
            // The check sits inside the try, so a failed open still goes through SafeClose.
            if (openRet < 0)
            {
                throw BuildJvException(dataSpec, fromTime, option, openRet);
            }

            await WaitForDownloadAsync(downloadCount, cancellationToken);

            // Return codes of JVRead: positive means a record, -1 asks for another call, 0 ends
            // the loop, and any other negative value throws with the file name attached.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                object? buffObj = null;
                var filename = string.Empty;
                var size = 0;
                int readRet = _jvLink.JVRead(out buffObj, out size, out filename);

                if (readRet > 0)
                {
                    var buff = buffObj?.ToString() ?? string.Empty;
                    // The first two characters are the record type; a buffer shorter than two
                    // characters gets "??", which a filter set will not match unless it contains
                    // "??".
                    var recordType = buff.Length >= 2 ? buff[..2] : "??";

                    if (recordTypes == null || recordTypes.Contains(recordType))
                    {
                        // Counts only records passed to onRecord, so the returned total excludes
                        // records dropped by the filter.
                        incrementalRecordCount++;
                        _log($"JVRead ret={readRet}, new recordCount={incrementalRecordCount}, type={recordType}, size={size}, filename={filename}");
                        await onRecord(new JvReadRecord
                        {
                            DataSpec = dataSpec,
                            FileName = filename,
                            Raw = buff
                        });
                    }
                }
                else if (readRet == -1)
                {
                    continue;
                }
                else if (readRet == 0)
                {
                    _log("JVRead ret=0: 読込対象は終了しました。");
                    break;
                }
                else
                {
                    throw BuildJvException(dataSpec, fromTime, option, readRet, $"filename={filename}");
                }
            }
            // Reached only through the ret=0 break, so an exception or cancellation leaves this
            // false.
            readToEnd = true;
        }
        finally
        {
            SafeClose();
            // The timestamp from JVOpen is saved only when every record was read, so a read that
            // fails or is cancelled resumes from the old point; it is stored per data spec and
            // option, the key the next differential read looks up.
            if (readToEnd && !string.IsNullOrWhiteSpace(lastFileTimestamp))
            {
                _stateStore.SetLastFileTimestamp(dataSpec, option, lastFileTimestamp);
                _log($"JVGetLastFileTimestamp={lastFileTimestamp}");
            }
            // Logged whether or not SafeClose's own JVClose log line appeared.
            _log("JVClose呼び出しを試行しました（ログ確認）。");
        }

        return incrementalRecordCount;
    }

    /// <summary>
    /// Undoes a realtime buffer that arrived as single-byte characters. A char at or below 0xFF
    /// becomes that byte, and a higher char is looked up in the Windows-1252 reverse map, for
    /// example '€' (U+20AC) back to 0x80. The bytes are then decoded as cp932. If any char is above
    /// 0xFF and absent from the map, the input is returned unchanged rather than partly converted.
    /// </summary>
    internal static string FromRealtimeBytes(string raw)
    {
        var (cp932, windows1252ControlBytes) = RealtimeEncodings.Value;
        var bytes = new byte[raw.Length];
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (ch <= 0xFF)
            {
                bytes[i] = (byte)ch;
                continue;
            }

            if (!windows1252ControlBytes.TryGetValue(ch, out var source))
                return raw;

            bytes[i] = source;
        }

        return cp932.GetString(bytes);
    }

    /// <summary>
    /// Built once on first use. It maps each char that Windows-1252 decodes from bytes 0x80–0x9F
    /// back to its byte. A byte is skipped when it decodes to itself, to U+FFFD or to '?', because
    /// such chars either fall within 0xFF or cannot be reversed unambiguously.
    /// </summary>
    private static readonly Lazy<(Encoding Cp932, Dictionary<char, byte> Windows1252ControlBytes)> RealtimeEncodings = new(() =>
    {
        var windows1252 = Encoding.GetEncoding(1252);
        var reverseMap = new Dictionary<char, byte>();
        for (var source = 0x80; source <= 0x9F; source++)
        {
            var decoded = windows1252.GetString([(byte)source]);
            if (decoded.Length != 1 || decoded[0] == source || decoded[0] == '\uFFFD' || decoded[0] == '?')
                continue;

            reverseMap[decoded[0]] = (byte)source;
        }

        return (Encoding.GetEncoding(932), reverseMap);
    });

    /// <summary>
    /// Differs from the stored reader: it does not wait for downloads, does not save a timestamp,
    /// and passes every record's Raw through FromRealtimeBytes.
    /// </summary>
    public async Task<int> ReadRealtimeDataSpecStreamingAsync(
        string dataSpec,
        string key,
        Func<JvReadRecord, ValueTask> onRecord,
        CancellationToken cancellationToken = default,
        ISet<string>? recordTypes = null)
    {
        if (_jvLink is null)
            throw new InvalidOperationException("JV-Link is not initialized.");

        cancellationToken.ThrowIfCancellationRequested();
        int openRet = _jvLink.JVRTOpen(dataSpec, key);
        _log($"JVRTOpen=(ret:{openRet}) dataSpec={dataSpec}, key={key}");

        // This check comes before the try, so a failed JVRTOpen throws without calling JVClose.
        // Because the key travels in the fromTime slot, the exception shows it there with option
        // 0.
        if (openRet < 0)
            throw BuildJvException(dataSpec, key, 0, openRet);

        var incrementalRecordCount = 0;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                object? buffObj = null;
                var filename = string.Empty;
                var size = 0;
                int readRet = _jvLink.JVRead(out buffObj, out size, out filename);
                if (readRet > 0)
                {
                    var buffer = buffObj?.ToString() ?? string.Empty;
                    var recordType = buffer.Length >= 2 ? buffer[..2] : "??";
                    if (recordTypes == null || recordTypes.Contains(recordType))
                    {
                        incrementalRecordCount++;
                        _log($"JVRead ret={readRet}, new recordCount={incrementalRecordCount}, type={recordType}, size={size}");
                        await onRecord(new JvReadRecord
                        {
                            DataSpec = dataSpec,
                            FileName = filename,
                            Raw = FromRealtimeBytes(buffer)
                        });
                    }
                }
                else if (readRet == -1)
                {
                    continue;
                }
                else if (readRet == 0)
                {
                    _log("JVRead ret=0: 速報オッズ対象データは終了しました。");
                    break;
                }
                else
                {
                    throw BuildJvException(dataSpec, string.Empty, 0, readRet);
                }
            }
        }
        finally
        {
            SafeClose();
            _log("JVClose呼び出しを試行しました（速報オッズ）。");
        }

        return incrementalRecordCount;
    }

    /// <summary>
    /// The saved point wins only when the caller allows it, the settings enable differential reads,
    /// and a non-blank value exists for this data spec and option; otherwise the requested time is
    /// returned as is.
    /// </summary>
    private string ResolveFromTime(
        string dataSpec,
        string requestedFromTime,
        int option,
        bool useSavedTimestamp)
    {
        if (useSavedTimestamp && _settings.UseDifferentialTimestamp)
        {
            var saved = _stateStore.GetLastFileTimestamp(dataSpec, option);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                _log($"{dataSpec}: 保存済み差分取得ポイントを使用します ({saved})");
                return saved;
            }
        }

        return requestedFromTime;
    }

    /// <summary>
    /// Polls JVStatus every 500 ms until it reaches downloadCount. A count of zero or below returns
    /// immediately.
    /// </summary>
    private async Task WaitForDownloadAsync(int downloadCount, CancellationToken cancellationToken)
    {
        if (downloadCount <= 0)
        {
            return;
        }

        var started = DateTime.UtcNow;
        // Two limits come from one setting. With DownloadTimeoutSeconds=120 the timeout is 120 s
        // and the status wait is 30 s; with 10 they are 30 s and 10 s; with 2 they are 30 s and 5
        // s.
        var timeout = TimeSpan.FromSeconds(Math.Max(30, _settings.DownloadTimeoutSeconds));
        // JVRead itself also waits when the local download cache is insufficient.
        // JVStatus can remain below downloadCount while valid historical files are
        // still being prepared, so do not fail the read just because this status
        // check exceeds a few seconds.
        var statusWaitLimit = TimeSpan.FromSeconds(Math.Min(30, Math.Max(5, _settings.DownloadTimeoutSeconds)));

        var lastStatus = int.MinValue;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int status;
            try
            {
                status = _jvLink!.JVStatus();
            }
            catch
            {
                // Some JV-Link builds throw while polling while downloading.
                await Task.Delay(500, cancellationToken);
                if (DateTime.UtcNow - started > timeout)
                {
                    throw new TimeoutException("JV-Linkのダウンロード完了待ちがタイムアウトしました。");
                }

                continue;
            }

            // Logs only when the status changes, so a long wait does not repeat the same line
            // every 500 ms.
            if (status != lastStatus)
            {
                _log($"JVStatus={status}/{downloadCount}");
                lastStatus = status;
            }

            // Checked before the negative test; with downloadCount above zero, a negative status
            // can never satisfy it.
            if (status >= downloadCount)
            {
                return;
            }

            if (status < 0)
            {
                throw new InvalidOperationException($"JVStatus failed: {status} ({JvErrorText(status)})");
            }

            if (DateTime.UtcNow - started > statusWaitLimit)
            {
                _log("JVStatusの完了待ちをいったん終了し、JVRead側でダウンロード完了を待ちます。");
                return;
            }

            if (DateTime.UtcNow - started > timeout)
            {
                throw new TimeoutException("JV-Linkのダウンロード完了待ちがタイムアウトしました。");
            }

            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// Swallows exceptions, so calling it from a finally block cannot replace the exception that is
    /// already propagating.
    /// </summary>
    private void SafeClose()
    {
        try
        {
            // A null COM object logs JVClose=0 without making a call.
            int closeRet = _jvLink?.JVClose() ?? 0;
            _log($"JVClose={closeRet}");
        }
        catch
        {
            // ignore close errors
        }
    }

    /// <summary>
    /// The message carries the data spec, fromtime, option and code with its text, then the
    /// optional extra on a new line. A hint follows for known code groups; for example, -112 adds
    /// the note about fromtime formats, and codes outside the groups add nothing.
    /// </summary>
    private static JvLinkReadException BuildJvException(string dataSpec, string fromTime, int option, int ret, string? extra = null)
    {
        var rootMessage = $"JV-Link error. dataSpec={dataSpec}, fromtime={fromTime}, option={option}, ret={ret} ({JvErrorText(ret)})";
        if (!string.IsNullOrWhiteSpace(extra))
        {
            rootMessage += Environment.NewLine + extra;
        }

        var detail = rootMessage + ret switch
        {
            -103 or -102 or -101 => Environment.NewLine + "ソフトウェアIDが不正です。appsettings.production.json の jvLink.authorId と jvLink.softwareId を確認してください。",
            -111 => Environment.NewLine + "dataSpecが不正です。現行仕様では補てん情報は RCVN、旧環境では RCOV を試します。",
            -112 or -113 => Environment.NewLine + "fromtimeが不正です。今週データ初回は 00000000000000、差分取得は lastFileTimestamp を使用します。",
            -115 or -116 => Environment.NewLine + "option と dataSpec の組み合わせが不正です。今週データは option=2 を使用します。",
            -303 or -302 or -301 or -305 => Environment.NewLine + "利用キーまたは利用規約の状態を確認してください。JV-Link設定でData Lab.利用キーを登録します。",
            -411 or -412 or -413 or -421 or -431 or -504 => Environment.NewLine + "JRA-VAN側サーバーまたはメンテナンスの可能性があります。時間を置いて再試行してください。",
            _ => string.Empty
        };

        return new JvLinkReadException(dataSpec, fromTime, option, ret, detail);
    }

    /// <summary>
    /// Maps JV-Link return codes to short Japanese descriptions; any unlisted code gets the generic
    /// fallback text.
    /// </summary>
    private static string JvErrorText(int ret) => ret switch
    {
        -101 => "sidパラメータがセットされていない",
        -102 => "sidパラメータが64byteを超えている",
        -103 => "sidパラメータが不正",
        -111 => "dataspecパラメータが不正",
        -112 => "fromtime開始時刻が不正",
        -113 => "fromtime終了時刻が不正",
        -115 => "optionパラメータが不正",
        -116 => "dataspecとoptionの組み合わせが不正",
        -201 => "JVInit未実行",
        -202 => "前回OpenがCloseされていない",
        -203 => "JVOpen未実行",
        -301 => "認証エラー",
        -302 => "利用キー有効期限切れ",
        -303 => "利用キー未設定",
        -305 => "利用規約未同意",
        -411 => "サーバーエラー 404",
        -412 => "サーバーエラー 403",
        -413 => "サーバーエラー",
        -421 => "サーバー応答不正",
        -431 => "サーバー内部エラー",
        -502 => "ダウンロード失敗",
        -503 => "ファイルが見つからない",
        -504 => "サーバーメンテナンス中",
        -1 => "該当データ無し",
        _ => "詳細未定義"
    };

    private static string MaskSoftwareId(string sid)
    {
        if (sid.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return "UNKNOWN";
        var parts = sid.Split('/');
        for (var i = 0; i < parts.Length && i < 2; i++)
        {
            parts[i] = parts[i].Length <= 4
                ? "****"
                : parts[i][..2] + "***" + parts[i][^2..];
        }

        return string.Join("/", parts);
    }

    /// <summary>
    /// Closes once more, ignoring errors, and then releases the COM object; FinalReleaseComObject
    /// runs only when the instance really is a COM object.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_jvLink is not null)
            {
                _jvLink.JVClose();
            }
        }
        catch
        {
            // ignore close errors
        }

        if (_jvLink is not null && Marshal.IsComObject(_jvLink))
        {
            Marshal.FinalReleaseComObject(_jvLink);
        }
    }
}
