/*
 * Starts the blood search tool. It registers the code-page encodings and opens a file log that is
 * safe to use from several threads. It then tries to fetch race cards for the default display
 * range through RaceDataService, and falls back to the local store if the fetch throws. Horse
 * profiles and a PedigreeService feed a BloodSearchService, and attention bloods and sire colors
 * are loaded alongside. ApplyAttention, OpenRace and OpenPedigree share the captured window, race
 * window, grid and shown race, and they reach BloodSearchWindow as callbacks. Saving the attention
 * list re-marks the open race. The search window becomes the main window, and a desktop shortcut
 * is offered after it is shown.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JraVanRaceCardViewer;
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace BloodSearch;

/// <summary>
/// 血統検索ツールの起動。JV-Link から出馬表を取り込み（取れなければ手元のデータベースから読み）、
/// 血統条件検索の窓を主の窓として出す。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Gives every name an empty list of other spellings, so attention matching here uses only the
    /// names as stored in the pedigree.
    /// </summary>
    private static readonly Func<string, IReadOnlyList<string>> NoSpellings = _ => Array.Empty<string>();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // JV-Data と TARGET のファイルは Shift-JIS
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var logPath = Path.Combine(AppPaths.Root, "BloodSearch.log");
        // Every write goes through this one lock, so lines from the fetch thread and the UI thread
        // never interleave inside the log file.
        var logGate = new object();
        // JV-Link の取得は別スレッドから書くので、1行ずつ順に足す
        Action<string> log = message =>
        {
            lock (logGate)
            {
                // An IOException while appending, such as a locked file, is dropped so that a
                // logging failure of that kind does not interrupt startup or a fetch.
                try { File.AppendAllText(logPath, $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} {message}{Environment.NewLine}"); }
                catch (IOException) { }
            }
        };

        var settings = JvLinkRuntimeSettings.Load(log);
        var data = new RaceDataService(new JvDataFileStore(), settings, log);
        // The same from..to range is used for the fetch and for the fallback read.
        var (from, to) = RaceDataService.DefaultDisplayRange();
        IReadOnlyList<RaceCard> cards;
        try
        {
            cards = await data.FetchAsync(from, to, rebuildDatabase: false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // JV-Link が無い・利用キーが無い・サーバーが止まっている時も、前に取り込んだ分は調べられる
            log("JV-Linkから取得できませんでした。ローカルDBから読み込みます: " + ex.Message);
            // Reached when the fetch throws for any reason; the cards come from whatever the store
            // already holds for the range.
            cards = await data.LoadFromStoreAsync(from, to, CancellationToken.None);
        }
        // Profiles are loaded after either path, so the search works the same whichever source
        // supplied the cards.
        var profiles = await data.GetProfilesAsync(CancellationToken.None);
        var search = new BloodSearchService(new PedigreeService(data.Store, log), profiles);
        var attention = AttentionBloods.Load(log);
        var colors = new TargetSireColorService(log);

        // The window is assigned further down, but the local functions capture the variable now;
        // they run only as callbacks from that window, by which time it is set.
        BloodSearchWindow window = null!;
        Window? raceWindow = null;
        DataGrid? raceGrid = null;
        RaceCard? shownRace = null;

        // 開いているレースの各馬に注目血統を付け直す
        void ApplyAttention()
        {
            // With no race open there are no entries to mark.
            if (shownRace is null) return;
            var race = shownRace.Summary;
            // One tree is built per entry in the same order as Entries, so each entry is matched
            // with its own pedigree against the race's track, course and date.
            attention.Apply(shownRace.Entries, shownRace.Entries.Select(search.GetTree).ToList(), NoSpellings,
                race.TrackName, race.CourseType, race.RaceDate);
            // Makes the grid re-read the rows so the new attention text shows.
            raceGrid?.Items.Refresh();
        }

        // このツールに出馬表の窓は無いので、レースは検索の窓が持つ小さな窓1つに出して使い回す
        void OpenRace(string raceKey)
        {
            // An unknown key leaves shownRace null and opens nothing.
            shownRace = cards.FirstOrDefault(x => x.Summary.RaceKey == raceKey);
            if (shownRace is null) return;
            // The small race window and its grid are built once and reused; each later call only
            // swaps the title and rows.
            if (raceWindow is null || raceGrid is null)
            {
                raceGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
                foreach (var (header, path) in new[]
                         {
                             ("馬番", "HorseNumberText"), ("馬名", "HorseName"), ("注目", "AttentionText"), ("単勝", "WinOdds"),
                             ("人気", "PopularityText"), ("着順", "FinishText"), ("着差", "MarginText"),
                         })
                    raceGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
                raceWindow = new Window { Owner = window, Width = 560, Height = 480, Content = raceGrid };
                // Closing the window clears both references, so the next OpenRace builds a fresh
                // window instead of showing a closed one.
                raceWindow.Closed += (_, _) => (raceWindow, raceGrid) = (null, null);
            }
            raceWindow.Title = shownRace.Summary.DisplayName;
            raceGrid.ItemsSource = shownRace.Entries;
            ApplyAttention();
            raceWindow.Show();
        }

        void OpenPedigree(RaceCardEntry entry)
        {
            var root = search.GetTree(entry);
            if (root is null) return;
            // The sire color file is re-read only when it has changed, before each pedigree table
            // opens.
            colors.ReloadIfChanged();
            var race = shownRace?.Summary;
            // With no race open, highlighting uses an empty track and course and no date.
            var highlights = attention.HighlightPaths(root, NoSpellings, race?.TrackName ?? "", race?.CourseType ?? "", race?.RaceDate);
            new PedigreeTableWindow(root, colors, highlights) { Owner = window }.Show();
        }

        window = new BloodSearchWindow(cards, search, null, OpenRace, OpenPedigree) { Attention = attention };
        window.AttentionChanged = () =>
        {
            // The list is saved first, then the open race is re-marked with the changed
            // conditions.
            attention.Save(log);
            ApplyAttention();
        };
        MainWindow = window;
        window.Show();
        DesktopShortcut.Offer(window, log);
    }
}
