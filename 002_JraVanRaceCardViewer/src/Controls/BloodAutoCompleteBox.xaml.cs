/*
 * Keeps a two-way bindable Text in step with an inner text box, and on each user edit asks an
 * awaited name index for up to 20 matches to show in a popup list. Text pushed in from outside is
 * copied into the box under the _suppress flag, so it starts no lookup. Keyboard and mouse
 * handlers move focus between the box and the list. Apply writes the chosen candidate's name back
 * through Text and then raises Committed, while lookup exceptions close the popup and are reported
 * through Failed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Controls;

// 名前入力フィールド + 絞り込みサジェスト窓 (血統情報一時入力用)。
// Enter で補完候補を名前欄へ入れ、保存は呼び出し側が普通のキーで行う構成
// (補完と保存の競合を回避するため、このコントロールは外側にボタンを持たない)。
public partial class BloodAutoCompleteBox : UserControl
{
    /// <summary>
    /// Binds two way by default, so edits typed into InputBox flow back to the bound source through
    /// InputBox_TextChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(BloodAutoCompleteBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    /// <summary>
    /// True only while OnTextChanged copies an outside value into InputBox, so the TextChanged
    /// handler this triggers skips the suggestion lookup.
    /// </summary>
    private bool _suppress;

    public BloodAutoCompleteBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Awaited on every non-blank edit; while it is null, or it returns null, no suggestions are
    /// shown.
    /// </summary>
    public Func<Task<BloodNameIndex?>>? IndexProvider { get; set; }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not BloodAutoCompleteBox box) return;
        var s = (string)(e.NewValue ?? "");
        // Stops the loop when the change came from InputBox_TextChanged itself, whose SetValue
        // arrives here with equal text.
        if (box.InputBox.Text == s) return;
        box._suppress = true;
        box.InputBox.Text = s;
        // The caret goes to the end so that typing continues after the inserted name.
        box.InputBox.CaretIndex = s.Length;
        box._suppress = false;
        box.SuggestPopup.IsOpen = false;
    }

    // 補完を確定して名前欄に入れたとき
    public event EventHandler<string>? Committed;
    public event EventHandler? TextChanged;
    public event EventHandler<string>? Failed;

    public void FocusInput() => InputBox.Focus();

    public TextBox Input => InputBox;

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (Text != InputBox.Text)
            SetValue(TextProperty, InputBox.Text);
        // Raised for every change, including programmatic ones made under _suppress, before the
        // suggestion step is skipped.
        TextChanged?.Invoke(this, EventArgs.Empty);
        if (_suppress) return;
        // Not awaited, so several lookups can overlap; UpdateSuggestionsAsync drops any result
        // whose query text no longer matches the box.
        _ = RunSuggestionsAsync();
    }

    private async Task RunSuggestionsAsync()
    {
        try
        {
            await UpdateSuggestionsAsync();
        }
        catch (Exception ex)
        {
            // Only the message reaches Failed listeners; the exception goes no further than this
            // handler.
            SuggestPopup.IsOpen = false;
            Failed?.Invoke(this, ex.Message);
        }
    }

    private async Task UpdateSuggestionsAsync()
    {
        var text = InputBox.Text.Trim();
        if (text.Length == 0)
        {
            SuggestPopup.IsOpen = false;
            return;
        }
        if (IndexProvider is null) return;
        var index = await IndexProvider();
        if (index is null) return;
        // 非同期待機中に入力が進んでいたら古い問い合わせ結果は捨てる
        if (!string.Equals(InputBox.Text.Trim(), text, StringComparison.Ordinal)) return;
        var candidates = index.Suggest(text, 20);
        SuggestList.ItemsSource = candidates;
        // The popup stays closed if focus left the box during the wait, even when there are
        // candidates.
        SuggestPopup.IsOpen = candidates.Count > 0 && InputBox.IsKeyboardFocusWithin;
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!SuggestPopup.IsOpen) return;
        if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && SuggestList.Items.Count > 0)
        {
            // 候補窓へ移動し、キー操作（↓↑＋Enter）で選べるようにする
            SuggestList.SelectedIndex = 0;
            SuggestList.Focus();
            // The container can be null when the item has not been generated yet; the list itself
            // still holds focus and selection in that case.
            if (SuggestList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem first)
                first.Focus();
            e.Handled = true;
        }
    }

    // フォーカスが候補窓へ移った場合は閉じない
    private void InputBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Walking up from the new focus target lets the arrow and Enter keys used in the list keep
        // the popup open; focus moving anywhere else closes it.
        if (e.NewFocus is DependencyObject p && IsInsidePopup(p)) return;
        SuggestPopup.IsOpen = false;
    }

    private bool IsInsidePopup(DependencyObject node)
    {
        for (DependencyObject? n = node; n is not null; n = VisualTreeHelper.GetParent(n))
            if (ReferenceEquals(n, SuggestList)) return true;
        return false;
    }

    private void SuggestList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            Apply();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            InputBox.Focus();
            e.Handled = true;
        }
    }

    private void SuggestList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on an item's inner text or border are traced up to their ListBoxItem; clicks
        // outside any item fall through to the list.
        if (VisualUpwardsFindParent<ListBoxItem>(e.OriginalSource as DependencyObject) is not { } item) return;
        SuggestList.SelectedItem = item.DataContext;
        Apply();
        e.Handled = true;
    }

    private static T? VisualUpwardsFindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T result) return result;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void Apply()
    {
        // Does nothing when no candidate is selected, for example when Enter is pressed with an
        // empty selection.
        if (SuggestList.SelectedItem is not BloodNameIndex.Candidate c) return;
        // Setting Text runs OnTextChanged, which fills InputBox under _suppress and closes the
        // popup, so the commit starts no new lookup.
        Text = c.Name;
        InputBox.Focus();
        Committed?.Invoke(this, c.Name);
    }
}
