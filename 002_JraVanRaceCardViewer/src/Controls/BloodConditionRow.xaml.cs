/*
 * Provides one removable row of the blood condition search. The constructor fills the position
 * choices and offers generation scopes of 5 and 9. Choosing a position shows or hides the scope
 * and cross inputs. Build turns the inputs into a BloodSearchCondition or explains why it cannot.
 * Removed only signals the click, and the row is taken out by the caller.
 */
using System.Windows;
using System.Windows.Controls;
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Controls;

// 血統条件検索の「条件を足す」で並ぶ1行（かつ／除く・血・位置・代・クロスの本数）。
public partial class BloodConditionRow : UserControl
{
    public BloodConditionRow()
    {
        InitializeComponent();
        // The first position and a scope of 5 are preselected, so a row built without touching
        // them still has valid choices.
        PositionComboBox.ItemsSource = BloodPositionOption.Shown;
        PositionComboBox.SelectedIndex = 0;
        ScopeComboBox.ItemsSource = new[] { 5, 9 };
        ScopeComboBox.SelectedIndex = 0;
    }

    /// <summary>血の欄の候補の素。最初の行と同じものを渡す。</summary>
    public Func<Task<BloodNameIndex?>>? IndexProvider
    {
        // Passes straight through to the blood box, which draws its suggestions from this
        // provider.
        get => BloodBox.IndexProvider;
        set => BloodBox.IndexProvider = value;
    }

    /// <summary>×を押した時。行を外すのは呼び出し側。</summary>
    public event EventHandler? Removed;

    private void PositionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PositionComboBox.SelectedItem is not BloodPositionOption position) return;
        // The scope and cross inputs appear only for positions that use them.
        ScopePanel.Visibility = position.NeedsScope ? Visibility.Visible : Visibility.Collapsed;
        CrossPanel.Visibility = position.NeedsCross ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e) => Removed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// この行の条件。血が空なら null で理由もなし（飛ばす行）。クロスの本数が読めなければ null と理由。
    /// </summary>
    public BloodSearchCondition? Build(out string? message)
    {
        message = null;
        var blood = BloodBox.Text.Trim();
        // A blank blood returns null with a null message, which the caller treats as a row to skip
        // rather than an error.
        if (blood.Length == 0 || PositionComboBox.SelectedItem is not BloodPositionOption position) return null;
        // Stays 2 when the position needs no cross count.
        var minCount = 2;
        // For a cross, "3" gives 3, while "1" or "abc" gives null and a message.
        if (position.NeedsCross && (!int.TryParse(MinCountTextBox.Text.Trim(), out minCount) || minCount < 2))
        {
            message = "クロスの本数は2以上の数字で入れてください。";
            return null;
        }
        // Exclude is set when the second mode item is chosen, and scope falls back to 5 if nothing
        // is selected.
        return new BloodSearchCondition
        {
            Blood = blood, Exclude = ModeComboBox.SelectedIndex == 1, Position = position.Kind, ExactPath = position.ExactPath,
            Scope = ScopeComboBox.SelectedItem is int scope ? scope : 5, MinCount = minCount,
            BothSides = BothSidesCheckBox.IsChecked == true,
        };
    }
}
