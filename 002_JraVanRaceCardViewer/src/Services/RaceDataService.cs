/*
 * Loads race cards in two ways: live through a COM client on a dedicated STA thread, or from a
 * local record store. It also keeps a shared cache of horse profiles. FetchAsync builds the client
 * and provider inside RunOnStaThreadAsync, so both are created, used and disposed on that worker
 * thread. LoadFromStoreAsync reads the record types in RaceCardRecordTypes on a thread-pool
 * thread, then parses, filters and sorts them. GetProfilesAsync loads profiles once behind a
 * semaphore, and InvalidateProfiles clears that cache so the next call loads them again.
 */
using System.Collections.Concurrent;
using System.Windows.Threading;
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

public sealed class RaceDataService
{
    /// <summary>
    /// Record types read from the store to assemble race cards. The ordinal comparer makes matching
    /// exact and case-sensitive.
    /// </summary>
    public static readonly ISet<string> RaceCardRecordTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "RA",
        "SE",
        "O1"
    };

    private readonly JvDataFileStore _store;
    private readonly JvLinkRuntimeSettings _settings;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _profileLock = new(1, 1);
    /// <summary>
    /// Stays null until a profile load succeeds, and InvalidateProfiles sets it back to null.
    /// </summary>
    private IReadOnlyDictionary<string, HorseProfile>? _profileCache;

    public RaceDataService(JvDataFileStore store, JvLinkRuntimeSettings settings, Action<string>? log = null)
    {
        _store = store;
        _settings = settings;
        // A no-op logger replaces a null one, so later calls never need a null check.
        _log = log ?? (_ => { });
    }

    public JvDataFileStore Store => _store;

    public JvLinkRuntimeSettings Settings => _settings;

    public Task<IReadOnlyList<RaceCard>> FetchAsync(DateOnly from, DateOnly to, bool rebuildDatabase, CancellationToken cancellationToken, IProgress<LoadProgress>? progress = null)
    {
        // A ratio of -1 is reported at steps where no fraction of progress is tracked, as
        // LoadFromStoreAsync does before assembling.
        progress?.Report(new LoadProgress("JV-Linkから取得中", -1));
        return RunOnStaThreadAsync(async ct =>
        {
            // The client is disposed when the action ends, which is still on the STA worker
            // thread.
            using var client = new JvLinkComClient(_settings, new JvLinkStateStore(), _log);
            var provider = new JvLinkRaceCardProvider(client, new JvDataParser(_log), _log, _settings, _store, rebuildDatabase);
            return await provider.FetchRaceCardsAsync(from, to, ct);
        }, cancellationToken);
    }

    public Task<List<RaceCard>> LoadFromStoreAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken, IProgress<LoadProgress>? progress = null)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var parser = new JvDataParser(_log);
            // Wraps the caller's progress so read ratios from the store arrive as labelled
            // LoadProgress values. It is null when the caller passed no progress.
            var readProgress = progress == null
                ? null
                : new Progress<double>(ratio => progress.Report(new LoadProgress("出馬表を読み込み中", ratio)));
            var records = _store.ReadRecordsCached(RaceCardRecordTypes, readProgress);
            progress?.Report(new LoadProgress("出馬表を組み立て中", -1));
            // All cached records are parsed first, then filtered to the inclusive date range.
            // Results are ordered by date, then track name (ordinal), then race number.
            return parser.Parse(records)
                .Where(x => x.Summary.RaceDate >= from && x.Summary.RaceDate <= to)
                .OrderBy(x => x.Summary.RaceDate)
                .ThenBy(x => x.Summary.TrackName, StringComparer.Ordinal)
                .ThenBy(x => x.Summary.RaceNumber)
                .ToList();
        }, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<string, HorseProfile>> GetProfilesAsync(CancellationToken cancellationToken, IProgress<LoadProgress>? progress = null)
    {
        // Once the cache is set, callers return here without touching the semaphore.
        if (_profileCache is not null)
        {
            return _profileCache;
        }

        await _profileLock.WaitAsync(cancellationToken);
        try
        {
            // The ??= checks the cache again after the lock is taken, so callers that waited reuse
            // the first load instead of repeating it. If the load throws or is cancelled, the
            // cache stays null and the next call retries; the finally block always releases the
            // lock.
            _profileCache ??= await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bloodProgress = progress == null
                    ? null
                    : new Progress<double>(ratio => progress.Report(new LoadProgress("血統データを読み込み中", ratio)));
                return new PedigreeService(_store, _log).LoadHorseProfiles(bloodProgress);
            }, cancellationToken);
            return _profileCache;
        }
        finally
        {
            _profileLock.Release();
        }
    }

    public void InvalidateProfiles()
    {
        _profileCache = null;
    }

    /// <summary>
    /// Runs an async action on a new background STA thread and returns a task that ends with the
    /// action's result, its cancellation or its exception.
    /// </summary>
    public static Task<T> RunOnStaThreadAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        // Continuations of callers awaiting the returned task are kept off the worker thread, so
        // they never run inside its dispatcher frame.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // A token already cancelled skips the action entirely and goes to the cancellation
                // catch.
                cancellationToken.ThrowIfCancellationRequested();
                // The thread runs its own dispatcher until the async action ends, so every await
                // inside it resumes on this thread and the COM client never leaves it.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
                var task = action(cancellationToken);
                var frame = new DispatcherFrame();
                // The continuation runs on the thread pool once the task ends in any state.
                // Setting Continue to false makes PushFrame return.
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
                // GetResult rethrows the action's own exception rather than an AggregateException,
                // so a cancellation reaches the OperationCanceledException handler.
                tcs.TrySetResult(task.GetAwaiter().GetResult());
            }
            catch (OperationCanceledException ex)
            {
                tcs.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            // As a background thread, it does not keep the process alive on exit.
            IsBackground = true,
            Name = "JV-Link worker"
        };
        // The apartment state has to be set before Start for it to take effect.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    public static (DateOnly From, DateOnly To) DefaultDisplayRange()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Covers one year back through one month ahead of the local date.
        return (today.AddYears(-1), today.AddMonths(1));
    }
}
