/*
 * Lets a right-click on a DataGrid column header show or hide columns. Hidden columns are stored
 * in UiStateStore under the given key by their header text and are hidden again on Attach. The
 * changed callback runs once after that restore and after every toggle, so the caller's own checks
 * can follow the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using JraVanRaceCardViewer.Infrastructure;

namespace JraVanRaceCardViewer.Controls;

// 表の列見出しを右クリックすると、列を出す・隠すを選べる。隠した列は見出しの名前で覚えておく。
public static class DataGridColumnToggle
{
    public static void Attach(DataGrid grid, string key, Action changed)
    {
        // Columns with the same header text share one saved state, and a null header counts as "".
        var hidden = UiStateStore.GetList(key) ?? [];
        foreach (var column in grid.Columns)
            if (hidden.Contains(HeaderOf(column))) column.Visibility = Visibility.Collapsed;

        var menu = new ContextMenu { PlacementTarget = grid };
        grid.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (!IsInHeader(e.OriginalSource as DependencyObject)) return;
            // The menu is rebuilt on every open so each check mark shows the column's current
            // visibility.
            menu.Items.Clear();
            foreach (var column in grid.Columns)
            {
                var item = new MenuItem { Header = HeaderOf(column), IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
                item.Click += (_, _) =>
                {
                    column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                    // Saves the full list of hidden headers each time, not just the one that
                    // changed.
                    UiStateStore.SetList(key, grid.Columns.Where(x => x.Visibility != Visibility.Visible).Select(HeaderOf));
                    changed();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
            // Marks the click handled so it does not travel further after the menu opens.
            e.Handled = true;
        };
        // 覚えていた列を戻したので、呼び出し側のチェックを合わせる
        changed();
    }

    private static string HeaderOf(DataGridColumn column) => column.Header?.ToString() ?? "";

    /// <summary>
    /// Returns true only when the click came from inside a column header, so clicks on cells never
    /// open the menu.
    /// </summary>
    private static bool IsInHeader(DependencyObject? node)
    {
        // Only visuals have visual parents; a header's text is always inside one.
        for (var n = node; n is Visual; n = VisualTreeHelper.GetParent(n))
            if (n is DataGridColumnHeader) return true;
        return false;
    }
}
