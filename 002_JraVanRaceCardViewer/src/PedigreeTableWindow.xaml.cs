/*
 * Shows one horse's pedigree as a grid that toggles between a 5- and 9-generation layout. Render
 * updates the labels, then rebuilds the header and body grids from PedigreeLayout. Each layout
 * cell's path is walked from the root node to find the ancestor to show. Colours come from the
 * sire-group colour service unless the cell's path is in the highlights map, which takes over.
 * Both grids are cleared on every render, so repeated toggles replace cells rather than stacking
 * them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer;

public partial class PedigreeTableWindow : Window
{
    public const int MaxGenerations = 9;

    private readonly PedigreeNode _root;
    private readonly TargetSireColorService _colors;
    /// <summary>
    /// False means the 5-generation layout; flipped by the generation button and read during Render
    /// to choose headers, row count, row height and layout cells.
    /// </summary>
    private bool _nineGenerations;
    /// <summary>系統の着眼点として図表上で強調する枠の経路表記と注目理由。</summary>
    private readonly IReadOnlyDictionary<string, string> _highlights;

    public PedigreeTableWindow(PedigreeNode root, TargetSireColorService colors,
        IReadOnlyDictionary<string, string>? highlights = null)
    {
        InitializeComponent();
        _root = root;
        _colors = colors;
        // A null map becomes an empty one so Place can call TryGetValue without a null check.
        _highlights = highlights ?? new Dictionary<string, string>();
        Title = $"血統表 - {root.Profile.DisplayName}";
        HorseNameTextBlock.Text = root.Profile.DisplayName;
        // The first render runs once the window has loaded; later renders come only from the
        // generation toggle.
        Loaded += (_, _) => Render();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void GenerationButton_Click(object sender, RoutedEventArgs e)
    {
        _nineGenerations = !_nineGenerations;
        Render();
    }

    private void Render()
    {
        GenerationButton.Content = _nineGenerations ? "5代に切り替え" : "9代に切り替え";
        SubTextBlock.Text = _nineGenerations ? "9代血統表" : "5代血統表";
        NoteTextBlock.Text = _nineGenerations
            ? "8代は父のみ、9代はその父の父と、7代馬の母の父です。牝馬は色を変えています。空欄はJV-Dataに登録が無い箇所です。"
            : "上が父方、下が母方。牝馬は色を変えています。空欄はJV-Dataに登録が無い箇所です。";

        var headers = PedigreeLayout.Headers(_nineGenerations);
        int rows = PedigreeLayout.RowCount(_nineGenerations);
        // Place also reads this height, so 16-unit rows get a smaller font.
        double rowHeight = _nineGenerations ? 16 : 26;

        BuildHeader(headers);
        BuildBody(headers.Count, rows, rowHeight);
        HeaderBorder.Margin = new Thickness(0, 10, SystemParameters.VerticalScrollBarWidth, 0);
    }

    private void BuildHeader(IReadOnlyList<string> headers)
    {
        // Clearing first keeps a second render from adding another set of columns and cells.
        HeaderGrid.Children.Clear();
        HeaderGrid.ColumnDefinitions.Clear();
        for (int c = 0; c < headers.Count; c++)
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The last column gets no right-hand divider.
            var cell = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(144, 144, 144)),
                BorderThickness = new Thickness(0, 0, c == headers.Count - 1 ? 0 : 1, 0),
                Child = new TextBlock
                {
                    Text = headers[c],
                    FontSize = 11,
                    Margin = new Thickness(4, 3, 4, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            Grid.SetColumn(cell, c);
            HeaderGrid.Children.Add(cell);
        }
    }

    private void BuildBody(int columns, int rows, double rowHeight)
    {
        PedigreeGrid.Children.Clear();
        PedigreeGrid.ColumnDefinitions.Clear();
        PedigreeGrid.RowDefinitions.Clear();

        for (int c = 0; c < columns; c++)
            PedigreeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < rows; r++)
            PedigreeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });

        // Every layout cell is placed, even when no ancestor is found, so gaps show as empty
        // cells.
        foreach (var cell in PedigreeLayout.Build(_nineGenerations))
            Place(NodeAt(cell.Path), cell, rowHeight);
    }

    /// <summary>読み込んだ生ツリーの経路表記から、図表と同じ枠の血統馬を辿る。</summary>
    private PedigreeNode? NodeAt(string path)
    {
        PedigreeNode? node = _root;
        foreach (char letter in path)
        {
            // 'P' moves to the sire and any other letter to the dam, so "PD" gives the sire's dam;
            // a missing ancestor ends the walk with null, and an empty path returns the root.
            node = letter == 'P' ? node?.Sire : node?.Dam;
            if (node is null) return null;
        }
        return node;
    }

    private void Place(PedigreeNode? node, PedigreeLayout.Cell cell, double rowHeight)
    {
        string name = node?.Profile.DisplayName ?? "";
        // Blank names skip the colour lookup entirely.
        var match = string.IsNullOrWhiteSpace(name) ? null : _colors.Find(name);

        // Cells spanning four or more rows use 12pt; otherwise 10pt in 16-unit rows and 11pt in
        // 26-unit rows. Mares get a fixed colour, so the service foreground applies only to
        // stallions, falling back to black.
        var nameText = new TextBlock
        {
            Text = name,
            FontSize = cell.RowSpan >= 4 ? 12 : (rowHeight <= 16 ? 10 : 11),
            Foreground = cell.IsMare
                ? new SolidColorBrush(Color.FromRgb(128, 48, 48))
                : ToBrush(match?.Foreground) ?? Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 2, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (!string.IsNullOrWhiteSpace(name))
            nameText.ToolTip = match is null ? name : $"{name}（{match.GroupName}）";

        // 系統の『注目血統』はセル全体を薄紫で塗り、太字と太枠で他の血統と一目で区別する。
        string? highlight = string.IsNullOrWhiteSpace(name) || !_highlights.TryGetValue(cell.Path, out var why)
            ? null : why;
        // A highlight replaces the foreground, including the mare colour, and appends its reason
        // to the tooltip; blank cells are never highlighted.
        if (highlight is not null)
        {
            nameText.FontWeight = FontWeights.Bold;
            nameText.Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x14, 0x9E));
            nameText.ToolTip = $"{nameText.ToolTip}\n注目血統: {highlight}";
        }

        // The background uses the highlight tint first, then the service background, then white
        // for paternal or off-white for maternal cells. Highlighted borders are 2 on all sides;
        // others draw only right and bottom lines, so neighbours share a single line.
        var cellBorder = new Border
        {
            Background = highlight is not null ? new SolidColorBrush(Color.FromRgb(0xEE, 0xDD, 0xFF))
                : ToBrush(match?.Background) ?? (cell.IsPaternal ? Brushes.White : new SolidColorBrush(Color.FromRgb(250, 250, 245))),
            BorderBrush = highlight is not null ? new SolidColorBrush(Color.FromRgb(0x8A, 0x2B, 0xE2))
                : new SolidColorBrush(Color.FromRgb(208, 208, 208)),
            BorderThickness = highlight is not null ? new Thickness(2) : new Thickness(0, 0, 1, 1),
            Child = nameText
        };

        Grid.SetColumn(cellBorder, cell.Column);
        Grid.SetRow(cellBorder, cell.Row);
        if (cell.RowSpan > 1) Grid.SetRowSpan(cellBorder, cell.RowSpan);
        PedigreeGrid.Children.Add(cellBorder);
    }

    /// <summary>
    /// Blank, "Transparent" or unparseable values give null, so callers fall back through ??.
    /// </summary>
    private static Brush? ToBrush(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "Transparent") return null;
        try { return (Brush?)new BrushConverter().ConvertFromString(value); }
        catch { return null; }
    }
}
