/*
 * Searches the pedigrees of the entries in the race cards already held by the caller for blood
 * conditions, and lets the user add those conditions to a shared attention-bloods list. The date,
 * track and surface selections narrow the cards through TargetCards. The same filtered races feed
 * a cached name index, used by the blood box, the extra condition rows and BuildConditionsAsync,
 * and also the search itself, which runs on a worker thread behind the progress panel. Both the
 * search button and the check button start from BuildConditionsAsync. The attention container
 * comes in through the Attention property, changes are reported back through AttentionChanged, and
 * the window listens to the container's collection changes until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JraVanRaceCardViewer.Controls;
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;
namespace JraVanRaceCardViewer;
/// <summary>血統条件検索の窓。出馬表取得に使ったデータベースの中のレースだけを調べる。</summary>
public partial class BloodSearchWindow : Window
{
    /// <summary>芝ダ障の絞り込み。ひとつめはすべてという意味で、残りは記号で引く。</summary>
    private static readonly (string Label, string Mark)[] Surfaces =
    {
        ("すべて", ""), ("芝", "芝"), ("ダート", "ダ"), ("障害", "障"),
    };

    /// <summary>
    /// Every race card the window was given; TargetCards filters this list, and the date and track
    /// choices are built from it.
    /// </summary>
    private readonly IReadOnlyList<RaceCard> _cards;
    /// <summary>
    /// Supplies the pedigree trees, profiles and kana map for the name index, and runs the search
    /// itself.
    /// </summary>
    private readonly BloodSearchService _search;
    /// <summary>
    /// Callbacks into the owning window: one opens a race by its key, the other shows an entry's
    /// pedigree.
    /// </summary>
    private readonly Action<string> _openRace;
    private readonly Action<RaceCardEntry> _openPedigree;
    /// <summary>「血」の欄の候補の素。日付・場・芝ダ障を変えるまで使い回す。</summary>
    private Task<BloodNameIndex?>? _nameIndexTask;
    /// <summary>場の絞りで「すべて」を表す項目。</summary>
    private const string AllTracks = "すべて";
    /// <summary>言い換え一覧のファイルの名前。アプリと同じ場所に置く。</summary>
    private const string AliasFileName = "blood_aliases.csv";
    /// <summary>
    /// Filled on first use through the Kuni property, so the keyword file is read at most once per
    /// window.
    /// </summary>
    private KuniNameCatalog? _kuni;
    /// <summary>注目血統の入れ物。アプリの窓と同じ物を渡す。</summary>
    private AttentionBloods? _attention;
    /// <summary>
    /// The day the attention list was last built, so that Window_Activated can tell when the day
    /// has rolled over since then.
    /// </summary>
    private DateOnly _attentionListDay;
    /// <summary>
    /// Set only while SyncResultCheckBox changes the checkbox, so that ShowResultCheckBox_Changed
    /// ignores that change.
    /// </summary>
    private bool _syncingResultCheckBox;
    /// <summary>候補の素を引く。絞りに合うレースの血統から作り、作っている間の進み具合を出す。失敗したら次に引く時に作り直す。</summary>
    private Task<BloodNameIndex?> GetNameIndexAsync()
    {
        // A cached task is returned even while it is still running, so the blood box, the
        // condition rows and the buttons all share one build.
        if (_nameIndexTask is not null) return _nameIndexTask;
        // The cards and entries are read here, on the UI thread, because TargetCards reads combo
        // box selections that the worker thread inside Task.Run cannot touch.
        var cards = TargetCards();
        // When there are no target races, the result is null and is not cached, so a later call
        // checks the filters again.
        if (cards.Count == 0) return Task.FromResult<BloodNameIndex?>(null);
        var entries = cards.SelectMany(x => x.Entries).ToList();
        var aliasPath = Path.Combine(AppContext.BaseDirectory, AliasFileName);
        var progress = NewProgress();
        // The task is stored before any await, so a second caller arriving during the build gets
        // this same task instead of starting another one.
        _nameIndexTask = BuildNameIndexAsync();
        return _nameIndexTask;

        async Task<BloodNameIndex?> BuildNameIndexAsync()
        {
            try
            {
                // The build runs on a worker thread. Progress reports go to a Progress created on
                // the UI thread, so the callbacks update the panel there.
                return await Task.Run(() =>
                {
                    var trees = new List<PedigreeNode>(entries.Count);
                    for (var i = 0; i < entries.Count; i++)
                    {
                        // Reports before each entry, so for 200 entries the bar moves from 0 of
                        // 200 up to 199 of 200.
                        progress.Report(LoadProgress.Of("血統を読み込み中", i, entries.Count));
                        var tree = _search.GetTree(entries[i]);
                        // Entries that have no pedigree tree are left out of the index instead of
                        // failing the build.
                        if (tree is not null) trees.Add(tree);
                    }
                    return BloodNameIndex.Build(trees, aliasPath, _search.Profiles.Values, progress, _search.KanaByEnglishName);
                });
            }
            catch { _nameIndexTask = null; throw; }
            finally { HideProgress(); }
        }
    }
    /// <summary>キーワードのファイル。最初に使う時に読む。</summary>
    private KuniNameCatalog Kuni => _kuni ??= KuniNameCatalog.Load(Path.Combine(AppContext.BaseDirectory, KuniNameCatalog.FileName));
    /// <summary>
    /// Fills the filter choices, picks the starting date and wires the blood box, the column
    /// toggling and the activation check.
    /// </summary>
    public BloodSearchWindow(IReadOnlyList<RaceCard> cards, BloodSearchService search, DateOnly? initialDate,
        Action<string> openRace, Action<RaceCardEntry> openPedigree)
    {
        InitializeComponent();
        _cards = cards;
        _search = search;
        _openRace = openRace;
        _openPedigree = openPedigree;
        PositionComboBox.ItemsSource = BloodPositionOption.Shown;
        PositionComboBox.SelectedIndex = 0;
        // The only generation limits offered are 5 and 9; index 0 makes 5 the default, the same
        // fallback BuildConditionsAsync uses.
        ScopeComboBox.ItemsSource = new[] { 5, 9 };
        ScopeComboBox.SelectedIndex = 0;
        SurfaceComboBox.ItemsSource = Surfaces.Select(x => x.Label).ToList();
        SurfaceComboBox.SelectedIndex = 0;
        // One option per distinct race date, newest first. With no cards the list is empty and no
        // date ends up selected.
        var dates = _cards.Select(x => x.Summary.RaceDate).Distinct().OrderByDescending(x => x)
            .Select(x => new DateOption(x)).ToList();
        DateComboBox.ItemsSource = dates;
        // 開いた時に見ていた日付を既定にする。なければ新しい日付
        DateComboBox.SelectedItem = dates.FirstOrDefault(x => initialDate is not null && x.Date == initialDate)
                                    ?? dates.FirstOrDefault();
        // SyncResultCheckBox is passed as the callback, so hiding or showing a column from the
        // grid side keeps the result checkbox in step.
        DataGridColumnToggle.Attach(HitsGrid, "BloodSearchHits", SyncResultCheckBox);
        Activated += Window_Activated;
        // 閉じた窓が注目血統の入れ物の通知で残り続けないよう、閉じた時に外す
        Closed += (_, _) => { if (_attention is not null) _attention.Items.CollectionChanged -= AttentionItems_Changed; };
        // The blood box gets the same cached index as the condition rows, so typing in any of them
        // shares one build.
        BloodBox.IndexProvider = GetNameIndexAsync;
        BloodBox.Failed += (_, message) => SummaryTextBlock.Text = "候補を出せませんでした: " + message;
        BloodBox.FocusInput();
    }

    //──────────────── 絞り ／ 対象 ────────────────

    /// <summary>検索の対象。絞りの日付・場・芝ダ障に合うレースを、場とレース番号の順に並べる。</summary>
    private IReadOnlyList<RaceCard> TargetCards()
    {
        // With no date selected, the result is empty, which the callers treat as no target races.
        if (DateComboBox.SelectedItem is not DateOption date) return [];
        // A null or empty track, or the all-tracks entry, means no track filter.
        var track = TrackComboBox.SelectedItem as string;
        // Index 0 is the all entry and maps to an empty mark, meaning no surface filter; index 2,
        // for example, keeps only races whose course type is the dirt mark.
        var surface = SurfaceComboBox.SelectedIndex > 0 ? Surfaces[SurfaceComboBox.SelectedIndex].Mark : "";
        // Sorted by ordinal track name and then race number, so the search and the index always
        // see the races in the same order.
        return _cards
            .Where(x => x.Summary.RaceDate == date.Date)
            .Where(x => string.IsNullOrEmpty(track) || track == AllTracks || x.Summary.TrackName == track)
            .Where(x => surface.Length == 0 || x.Summary.CourseType == surface)
            .OrderBy(x => x.Summary.TrackName, StringComparer.Ordinal)
            .ThenBy(x => x.Summary.RaceNumber)
            .ToList();
    }

    /// <summary>
    /// Rebuilds the track choices for the newly selected date and drops the cached index.
    /// </summary>
    private void DateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no date, the track list is cleared and the cache is left as it is.
        if (DateComboBox.SelectedItem is not DateOption date) { TrackComboBox.ItemsSource = null; return; }
        // その日に開催のある場だけを並べる
        var tracks = new List<string> { AllTracks };
        // Blank track names are skipped, and the all-tracks entry always stays first, ahead of the
        // ordinally sorted names.
        tracks.AddRange(_cards.Where(x => x.Summary.RaceDate == date.Date)
            .Select(x => x.Summary.TrackName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal));
        TrackComboBox.ItemsSource = tracks;
        TrackComboBox.SelectedIndex = 0;
        _nameIndexTask = null;   // 候補の素を開催に合わせて取り直す
    }

    /// <summary>
    /// Any track change drops the cached index, so the next request builds it from the new set of
    /// races.
    /// </summary>
    private void TrackComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => _nameIndexTask = null;

    //──────────────── 条件の入力 ────────────────

    private void PositionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the cross position shows the minimum-count panel.
        if (PositionComboBox.SelectedItem is not BloodPositionOption position) return;
        var cross = position.Kind == AptitudePositionKind.Cross;
        CrossPanel.Visibility = cross ? Visibility.Visible : Visibility.Collapsed;
        // Sire, dam-sire and exact-path positions do not use a generation limit, so the limit control
        // is hidden for them.
        var scope = position.Kind is AptitudePositionKind.Sire or AptitudePositionKind.DamSire or AptitudePositionKind.ExactPath;
        ScopeLabel.Visibility = ScopeComboBox.Visibility = scope ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>検索の条件の並びを組む。入力が足りない時は理由を出して null。
    /// 血の名前は候補の素で正式な名に引き直し、別の綴りも添える。引き直した分は添え書きにして返す。</summary>
    private async Task<(List<BloodSearchCondition> Conditions, string Renamed)?> BuildConditionsAsync()
    {
        // The main blood name is required. The extra rows are checked after it, so a missing main
        // name is reported first.
        var first = BloodBox.Text.Trim();
        if (first.Length == 0)
        {
            SummaryTextBlock.Text = "血の名前を入れてください。";
            HitsGrid.ItemsSource = null;
            return null;
        }
        if (PositionComboBox.SelectedItem is not BloodPositionOption position) return null;
        // The default of 2 is what non-cross conditions carry. For a cross, input such as "1", "x"
        // or an empty box is rejected, while "3" is accepted.
        var minCount = 2;
        if (position.Kind == AptitudePositionKind.Cross
            && (!int.TryParse(MinCountTextBox.Text.Trim(), out minCount) || minCount < 2))
        {
            SummaryTextBlock.Text = "クロスの本数は2以上の数字で入れてください。";
            HitsGrid.ItemsSource = null;
            return null;
        }
        var conditions = new List<BloodSearchCondition>
        {
            new() { Blood = first, Position = position.Kind, ExactPath = position.ExactPath,
                Scope = ScopeComboBox.SelectedItem is int scope ? scope : 5, MinCount = minCount,
                BothSides = BothSidesCheckBox.IsChecked == true },
        };
        // Each extra row builds its own condition. The first row that reports a message stops the
        // whole build, and a row that returns no condition is skipped.
        foreach (var row in ExtraRows())
        {
            var condition = row.Build(out var message);
            if (message is not null)
            {
                SummaryTextBlock.Text = message;
                HitsGrid.ItemsSource = null;
                return null;
            }
            if (condition is not null) conditions.Add(condition);
        }
        // キーワードはファイルの一覧で引き、それ以外は候補の素で引き直す
        var renamed = new List<string>();
        // This may wait for a full index build. When there are no target races, names is null and
        // the names are searched exactly as typed. A failed build is shown here, not thrown to the
        // click handlers.
        BloodNameIndex? names;
        // Awaited after every input check has passed, so invalid input never starts an index
        // build.
        try { names = await GetNameIndexAsync(); }
        catch (Exception ex)
        {
            SummaryTextBlock.Text = "候補を出せませんでした: " + ex.Message;
            HitsGrid.ItemsSource = null;
            return null;
        }
        // Each condition is rewritten in place, because records are replaced using with
        // expressions rather than changed.
        for (var i = 0; i < conditions.Count; i++)
        {
            var w = conditions[i];
            // A keyword from the catalog is kept as typed and gets the catalog's names as its
            // other spellings; the name index is not consulted for it.
            if (Kuni.IsKuniKeyword(w.Blood))
            {
                renamed.Add(Kuni.DescribeOf(w.Blood));
                conditions[i] = w with { OtherSpellings = Kuni.NamesOf(w.Blood).ToList() };
                continue;
            }
            // A name the index resolves is swapped for the resolved name and recorded as "typed →
            // resolved" for the note.
            if (names is not null && names.TryResolve(w.Blood, out var renamedBlood))
            {
                renamed.Add(w.Blood + " → " + renamedBlood);
                w = w with { Blood = renamedBlood };
            }
            if (names is not null)
            {
                // The other spellings are looked up for the resolved name, not for the name as it
                // was typed.
                var others = names.OtherSpellingsOf(w.Blood);
                if (others.Count > 0) w = w with { OtherSpellings = others };
            }
            conditions[i] = w;
        }
        // The note is empty when nothing was rewritten; otherwise two rewrites A→B and C→D become
        // one bracketed text joined by a middle dot.
        var note = renamed.Count == 0 ? "" : "（" + string.Join("・", renamed) + " で検索）";
        return (conditions, note);
    }

    //──────────────── 注目血統 ────────────────

    /// <summary>開催の窓が持っている注目血統の入れ物。渡した時から画面に出す（なければ畳んでおく）。</summary>
    public AttentionBloods? Attention
    {
        // The setter moves the change subscription from the old container to the new one, so only
        // one container feeds this window at a time.
        get => _attention;
        set
        {
            if (_attention is not null) _attention.Items.CollectionChanged -= AttentionItems_Changed;
            _attention = value;
            if (value is not null) value.Items.CollectionChanged += AttentionItems_Changed;
            // A null container collapses the attention panel and hides the check button, since the
            // check has nowhere to add to.
            var shown = value is null ? Visibility.Collapsed : Visibility.Visible;
            AttentionPanel.Visibility = shown;
            CheckButton.Visibility = shown;   // 入れ物がない時はチェックそのものをしない
            // Each time a container is set, the period pickers go back to the usual week and the
            // list is redrawn.
            ResetAttentionPeriod();
            RefreshAttentionList();
        }
    }

    /// <summary>注目血統を変えた時に呼ぶ。開催の窓はここで色を付け直す。</summary>
    public Action? AttentionChanged { get; set; }

    /// <summary>入れる期間の初期値。出馬表の日付から決まるいつもの週。</summary>
    private AttentionBloods.Period UsualPeriod => AttentionBloods.DefaultPeriod(AttentionBloods.Today, _cards.Select(x => x.Summary.RaceDate));
    /// <summary>
    /// Midnight of the date, in the form the date pickers take.
    /// </summary>
    private static DateTime ToDateTime(DateOnly d) => new(d.Year, d.Month, d.Day);

    private void ResetAttentionPeriod()
    {
        var period = UsualPeriod;
        AttentionFromPicker.SelectedDate = ToDateTime(period.From);
        AttentionToPicker.SelectedDate = ToDateTime(period.To);
    }

    /// <summary>入れる期間の日付の選び。範囲が逆になっていたら向き直す。</summary>
    private AttentionBloods.Period? InputPeriod
    {
        get
        {
            // If either picker is empty, there is no period, and the context menu and check
            // actions refuse to add.
            if (AttentionFromPicker.SelectedDate is not { } from || AttentionToPicker.SelectedDate is not { } to) return null;
            var a = DateOnly.FromDateTime(from);
            var b = DateOnly.FromDateTime(to);
            // A reversed range is swapped, so a from date after the to date still gives a period
            // whose start is the earlier day.
            return b < a ? new AttentionBloods.Period(b, a) : new AttentionBloods.Period(a, b);
        }
    }

    /// <summary>選んだ日付を画面に出す形へ。いつもの週と同じ選び方の時だけ「今週の開催」を添える。</summary>
    private void AttentionPeriod_Changed(object sender, SelectionChangedEventArgs e)
    {
        // 始まりが終わりを追い越したら、動かしていない方を合わせる
        if (AttentionFromPicker.SelectedDate is { } from && AttentionToPicker.SelectedDate is { } to && from > to)
        {
            // The picker the user did not move is set to match the other, so moving From past To
            // pulls To along with it.
            if (ReferenceEquals(sender, AttentionFromPicker)) AttentionToPicker.SelectedDate = from;
            else AttentionFromPicker.SelectedDate = to;
        }
        // The note is shown only when the chosen range equals the usual week exactly.
        AttentionPeriodNote.Text = InputPeriod is { } period && period == UsualPeriod ? "（今週の開催）" : "";
    }

    /// <summary>
    /// Any add, remove or other change to the shared container redraws the list.
    /// </summary>
    private void AttentionItems_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshAttentionList();

    /// <summary>いま入っている注目血統を一覧に出す。終わったものはチェックを入れた時だけ出し、件数を添える。</summary>
    private void RefreshAttentionList()
    {
        // With no container, the list is emptied and nothing is counted.
        if (_attention is null)
        {
            AttentionList.ItemsSource = null;
            return;
        }
        var today = AttentionBloods.Today;
        // Recording the day lets Window_Activated redraw the list once the date moves on.
        _attentionListDay = today;
        var items = _attention.Items.ToList();
        // Items whose period is over are counted against today. Finished items are shown only when
        // at least one exists and the box is ticked.
        var over = items.Count(x => x.IsOver(today));
        var showOver = over > 0 && ShowOverCheckBox.IsChecked == true;
        AttentionList.ItemsSource = AttentionBloods.Grouped(items, today, UsualPeriod, showOver).SelectMany(x => x.Cells).ToList();
        // The count shows live items only; with 7 items and 2 finished, it reads 5, and the
        // checkbox reads 2.
        AttentionCountRun.Text = $"（{items.Count - over}本）";
        ShowOverCheckBox.Content = $"終わった注目も出す（{over}本）";
        ShowOverCheckBox.Visibility = over > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>終わりの括りは今日で変わる。窓に戻った時に前の日の括りのまま出さない。</summary>
    private void Window_Activated(object? sender, EventArgs e)
    {
        // Redraws only when a container exists and the day has changed, so ordinary activations
        // cost nothing.
        if (_attention is not null && _attentionListDay != AttentionBloods.Today) RefreshAttentionList();
    }

    private void ShowOver_Click(object sender, RoutedEventArgs e) => RefreshAttentionList();

    /// <summary>
    /// The check is done by the owning window through the callback, not here.
    /// </summary>
    private void AttentionCheck_Click(object sender, RoutedEventArgs e) => AttentionChanged?.Invoke();

    /// <summary>血の見出しの×。一覧に出している注目血統を外す。</summary>
    private void AttentionRemove_Click(object sender, RoutedEventArgs e)
    {
        // The cell's data context carries the item. AttentionChanged is raised only when Remove
        // reports that the item was actually removed; the list redraws through the change
        // subscription.
        if (_attention is null) return;
        // 入れ物は開催の窓と共有なので、外したら向こうにも知らせる
        if ((sender as FrameworkElement)?.DataContext is AttentionBloods.Cell { Item: { } item } && _attention.Items.Remove(item))
            AttentionChanged?.Invoke();
    }

    /// <summary>血の見出しの右クリック。入れる期間が決まっていれば、その期間にも入れる項目を出す。</summary>
    private void AttentionCell_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Only a context menu whose first item is a MenuItem is updated; that item becomes the
        // copy command.
        if (sender is not FrameworkElement { ContextMenu.Items: [MenuItem item, ..] }) return;
        var period = InputPeriod;
        item.Header = period is { } p ? p.Text + " にも入れる" : "（上の「チェックで入れる期間」を入れてください）";
        // Without a period, the item stays visible but disabled, and its header tells the user to
        // fill in the dates.
        item.IsEnabled = period is not null;
    }

    /// <summary>右クリックの項目。この注目血統を入れる期間へ写して足す。</summary>
    private void AttentionCopy_Click(object sender, RoutedEventArgs e)
    {
        // Needs both a container and a complete period; otherwise the click does nothing.
        if (_attention is null || InputPeriod is not { } period) return;
        if ((sender as FrameworkElement)?.DataContext is not AttentionBloods.Cell { Item: { } source }) return;
        var (result, item) = _attention.AddCopy(source, period);
        // A source with neither venue nor surface is described as all races; otherwise its where
        // header is used.
        var where = source.Venue.Length == 0 && source.Surface.Length == 0 ? "すべての" : source.WhereHeader + "の";
        SummaryTextBlock.Text = AttentionAddMessage(result, item, period, where);
        // The list is redrawn here as well as through the change subscription, and the owner is
        // told only when something was added or extended.
        RefreshAttentionList();
        if (result is AttentionBloods.AddResult.Added or AttentionBloods.AddResult.Extended) AttentionChanged?.Invoke();
    }

    /// <summary>足した結果の一言。</summary>
    private static string AttentionAddMessage(AttentionBloods.AddResult result, AttentionBloods.Item? item, AttentionBloods.Period period, string where) =>
        result switch
        {
            AttentionBloods.AddResult.Added => $"注目血統に入れました（{where}レースで、{period.Text}のあいだ出馬表の「注目」列に出ます）",
            AttentionBloods.AddResult.Extended => $"同じ注目血統が入っていたので、期間をつないで {item?.Period.Text} にしました",
            AttentionBloods.AddResult.Exists => $"同じ注目血統がもう入っています（期間 {item?.Period.Text}）",
            _ => "注目血統に入れられる条件がありません（「除く」だけでは入れられません）",
        };

    /// <summary>入れる期間と上の条件で注目血統へ入れる。場と芝ダ障の絞りもそのまま付いて入る。</summary>
    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        // With no container, the check button is hidden, so this return only guards a stray click.
        if (_attention is null) return;
        if (InputPeriod is not { } period)
        {
            SummaryTextBlock.Text = "「チェックで入れる期間」の日付を入れてください。";
            return;
        }
        // If the inputs are not valid, BuildConditionsAsync has already written the reason, so the
        // click simply stops.
        if (await BuildConditionsAsync() is not (var conditions, var renamed)) return;
        var track = TrackComboBox.SelectedItem as string;
        // All tracks is stored as an empty venue, the same empty value that AttentionCopy_Click
        // reads as all races.
        var where = string.IsNullOrEmpty(track) || track == AllTracks ? "" : track;
        var surface = SurfaceComboBox.SelectedIndex > 0 ? Surfaces[SurfaceComboBox.SelectedIndex].Mark : "";
        var (result, item) = _attention.AddSearch(conditions, where, surface, period);
        // Joins the track and the surface label that are set, so track T with surface index 1
        // gives "T・芝"; with neither set, the message says all races.
        var appliedWhere = string.Join("・", new[] { where, SurfaceComboBox.SelectedIndex > 0 ? Surfaces[SurfaceComboBox.SelectedIndex].Label : "" }.Where(x => x.Length > 0));
        SummaryTextBlock.Text = AttentionAddMessage(result, item, period, appliedWhere.Length > 0 ? appliedWhere + "の" : "すべての") + renamed;
        RefreshAttentionList();
        if (result is AttentionBloods.AddResult.Added or AttentionBloods.AddResult.Extended) AttentionChanged?.Invoke();
    }

    //──────────────── 検索 ────────────────

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled from the click, through the name index wait, until the search
        // ends, so only one search runs at a time.
        SearchButton.IsEnabled = false;
        // Every early return turns the button back on; otherwise it would stay disabled after a
        // validation message.
        if (await BuildConditionsAsync() is not (var conditions, var renamed)) { SearchButton.IsEnabled = true; return; }
        var cards = TargetCards();
        if (cards.Count == 0)
        {
            // An empty result is explained by the surface filter when one is set, and otherwise by
            // the data not being fetched yet.
            SummaryTextBlock.Text = SurfaceComboBox.SelectedIndex > 0
                ? "この日付・場に" + Surfaces[SurfaceComboBox.SelectedIndex].Label + "のレースはありません。"
                : "対象のレースがありません。先にデータを取得してください。";
            HitsGrid.ItemsSource = null;
            SearchButton.IsEnabled = true;
            return;
        }
        SummaryTextBlock.Text = "探しています…";
        try
        {
            var progress = NewProgress();
            IReadOnlyList<BloodSearchHit> hits;
            // The search runs on a worker thread with no way to cancel it. The inner finally hides
            // the progress panel even when the search throws.
            try { hits = await Task.Run(() => _search.Search(cards, conditions, CancellationToken.None, progress)); }
            finally { HideProgress(); }
            HitsGrid.ItemsSource = hits;
            UpdateResultHint(hits);
            var description = DescribeConditions(conditions);
            // The totals count every entry in the target races, not only the hits.
            var entryCount = cards.Sum(x => x.Entries.Count);
            if (hits.Count == 0)
            {
                SummaryTextBlock.Text = $"{description}{renamed} … 該当なし（{cards.Count}レース {entryCount}頭を確認）";
                return;
            }
            // Hits are grouped by race key, so 5 horses in 3 races read as 3 races and 5 horses.
            var raceCount = hits.Select(x => x.RaceKey).Distinct().Count();
            SummaryTextBlock.Text = $"{description}{renamed} … {raceCount}レースに{hits.Count}頭"
                                    + $"（{cards.Count}レース {entryCount}頭中）";
        }
        catch (Exception ex)
        {
            SummaryTextBlock.Text = "検索に失敗しました: " + ex.Message;
            HitsGrid.ItemsSource = null;
        }
        finally
        {
            // Runs after success, an empty result or a failure alike.
            SearchButton.IsEnabled = true;
        }
    }

    //──────────────── 追加の条件 ────────────────

    private IEnumerable<BloodConditionRow> ExtraRows() => ExtraConditionsPanel.Children.OfType<BloodConditionRow>();

    private void AddConditionButton_Click(object sender, RoutedEventArgs e)
    {
        // Each new row shares the cached name index through the same provider.
        var row = new BloodConditionRow { IndexProvider = GetNameIndexAsync };
        row.Removed += (s, _) =>
        {
            // Removing the last row collapses the panel, so an empty area is never left showing.
            if (s is BloodConditionRow sender) ExtraConditionsPanel.Children.Remove(sender);
            if (ExtraConditionsPanel.Children.Count == 0) ExtraConditionsPanel.Visibility = Visibility.Collapsed;
        };
        ExtraConditionsPanel.Children.Add(row);
        ExtraConditionsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>条件を一続きに読める題にする。除く条件は後ろにまとめる。</summary>
    private static string DescribeConditions(IReadOnlyList<BloodSearchCondition> conditions)
    {
        // Included conditions show their other spellings, while excluded ones show only their
        // label. A and B included with C excluded gives "A かつ B ／ C を除く".
        var includes = conditions.Where(x => !x.Exclude).Select(x => x.Label + x.OtherSpellingsLabel).ToList();
        var excludes = conditions.Where(x => x.Exclude).Select(x => x.Label).ToList();
        var text = string.Join(" かつ ", includes);
        if (excludes.Count > 0) text += " ／ " + string.Join("・", excludes) + " を除く";
        return text;
    }

    /// <summary>人気・着順・着差の列をまとめて出す・畳む。</summary>
    private void ShowResultCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Without this guard, showing a single column from the grid would tick the box and this
        // handler would then show all three columns.
        if (_syncingResultCheckBox) return;
        var shown = ShowResultCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PopularityColumn.Visibility = shown;
        FinishColumn.Visibility = shown;
        MarginColumn.Visibility = shown;
    }

    /// <summary>表の側で列を出し入れした時に、チェックの見た目を合わせる。</summary>
    private void SyncResultCheckBox()
    {
        // The box counts as ticked when any one of the three columns is visible.
        var shown = PopularityColumn.Visibility == Visibility.Visible
                    || FinishColumn.Visibility == Visibility.Visible
                    || MarginColumn.Visibility == Visibility.Visible;
        // If the box already matches, it is left alone, so no change event fires.
        if (ShowResultCheckBox.IsChecked == shown) return;
        _syncingResultCheckBox = true;
        try { ShowResultCheckBox.IsChecked = shown; }
        finally { _syncingResultCheckBox = false; }
    }

    /// <summary>結果の列の添え書き。先の開催を調べると結果はまだ出ていない。</summary>
    private void UpdateResultHint(IReadOnlyList<BloodSearchHit> hits)
    {
        // Counts the hits that have a result. With 4 hits and 1 result, the note names 1 horse;
        // with none or all, a fixed text is used.
        ResultHintTextBlock.Text = hits.Count == 0 ? ""
            : hits.Count(x => x.HasResult) is 0 ? "（結果が出ている馬はいません）"
            : hits.Count(x => x.HasResult) == hits.Count ? "（全頭の結果が出ています）"
            : $"（うち{hits.Count(x => x.HasResult)}頭は結果が出ています）";
    }

    //──────────────── 進み具合 ────────────────

    private IProgress<LoadProgress> NewProgress()
    {
        // Shows the panel at once. The Progress is created on the UI thread, so each report is
        // applied there.
        LoadingPanel.Visibility = Visibility.Visible;
        return new Progress<LoadProgress>(p =>
        {
            LoadingText.Text = p.Text;
            LoadingBar.IsIndeterminate = p.IsIndeterminate;
            // Percent is applied only to a determinate bar; an indeterminate report keeps the last
            // value.
            if (!p.IsIndeterminate) LoadingBar.Value = p.Percent;
        });
    }

    /// <summary>
    /// Called from finally blocks, so the panel goes away on failure as well.
    /// </summary>
    private void HideProgress() => LoadingPanel.Visibility = Visibility.Collapsed;

    //──────────────── その他 ────────────────

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>通番を押したら、その馬のレースをメインの窓で開く。この窓は開いたままにする。</summary>
    private void RaceNumber_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BloodSearchHit hit) return;
        // Marking the event handled stops the click from travelling further up, for example to the
        // grid.
        e.Handled = true;
        // This window stays open; the race opens through the owner's callback.
        _openRace(hit.RaceKey);
    }

    /// <summary>馬名を押したら、レースを開いてこの馬の血統を出す。</summary>
    private void HorseName_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BloodSearchHit hit) return;
        e.Handled = true;
        // The race is opened first, and then the pedigree callback gets the hit's entry.
        _openRace(hit.RaceKey);
        _openPedigree(hit.Entry);
    }

    /// <summary>
    /// Date choice whose record equality compares the date; its label shows the date and the
    /// weekday name in the current culture.
    /// </summary>
    private sealed record DateOption(DateOnly Date)
    {
        public string Label => Date.ToString("yyyy/MM/dd (ddd)");
    }
}
