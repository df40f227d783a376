/*
 * Shows two editor documents side by side in a resizable window. Run compares their texts with the
 * two ignore options and turns each diff entry into a Row for the list, and the list's template
 * binds the Row properties by name. Clicking either checkbox reruns the comparison and refreshes
 * the summary of blocks and differing lines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using NeoPP.Core.Tools;
using NeoPP.Dialogs;
using NeoPP.Editor;

namespace NeoPP.Controls;

/// <summary>
/// Zwei Dokumente nebeneinander, Zeile für Zeile ausgerichtet (Compare.Lines), mit Zeilennummern
/// und einer Farbe je DiffKind. Die Optionen vergleichen neu.
/// </summary>
public sealed class DocumentCompareWindow : DialogWindow
{
    /// <summary>Eine Zeile der Ansicht; Nummer leer und Farbe null, wo eine Seite keine Zeile hat.</summary>
    private sealed record Row(string LeftNo, string? Left, Brush? LeftBg, string RightNo, string? Right, Brush? RightBg);

    private readonly EditorDocument _left, _right;
    private readonly CheckBox _whitespace = Themed(new CheckBox { Content = "Leerraum ignorieren", Margin = new Thickness(0, 0, 18, 0) });
    private readonly CheckBox _case = Themed(new CheckBox { Content = "Groß-/Kleinschreibung ignorieren" });
    private readonly TextBlock _count = TextLine("", "TextMute");
    private readonly ListBox _list = Themed(new ListBox
    {
        FontFamily = Mono,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(0, 4, 0, 0),
    });

    public DocumentCompareWindow(MainWindow owner, EditorDocument left, EditorDocument right)
        : base(owner, $"Vergleich: {left.Title} ↔ {right.Title}", 1100)
    {
        _left = left;
        _right = right;
        // Overrides the base dialog's height-only sizing and NoResize, so the window keeps a fixed
        // 720 height and can be resized.
        SizeToContent = SizeToContent.Manual;
        Height = 720;
        ResizeMode = ResizeMode.CanResize;
        // With the horizontal scrollbar off, each row is limited to the list width, so long lines
        // are trimmed with an ellipsis instead of widening the row.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.ItemTemplate = RowTemplate();
        // Each toggle recomputes the whole diff from the current texts of both documents.
        _whitespace.Click += (_, _) => Run();
        _case.Click += (_, _) => Run();

        DockPanel.SetDock(_count, Dock.Right);
        // With LastChildFill off, the checkboxes keep their natural width on the left, and the
        // count, docked right and added first, sits at the right edge.
        var options = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 8) };
        options.Children.Add(_count);
        options.Children.Add(_whitespace);
        options.Children.Add(_case);
        var titles = new UniformGrid { Rows = 1 };
        foreach (var doc in new[] { left, right })
        {
            var title = TextLine(doc.Title, "TextDim");
            // The 58 left margin moves the title past the 48-wide number column and its 8 margin,
            // so it sits roughly over the text column.
            title.Margin = new Thickness(58, 0, 8, 0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.TextWrapping = TextWrapping.NoWrap;
            titles.Children.Add(title);
        }
        var body = new DockPanel();
        DockPanel.SetDock(options, Dock.Top);
        DockPanel.SetDock(titles, Dock.Top);
        body.Children.Add(options);
        body.Children.Add(titles);
        // The list is added last and has no dock, so it takes all the space below the docked
        // options and titles.
        body.Children.Add(_list);
        AddButton("Schließen");
        SetBody(body);
        // Fills the list once before the window is shown.
        Run();
    }

    private void Run()
    {
        var diff = Compare.Lines(_left.Text, _right.Text, _whitespace.IsChecked == true, _case.IsChecked == true);
        // Tint runs once per DiffKind on each run, not once per row. Theme colors are read here,
        // so a theme change only shows after the next comparison.
        var tint = Enum.GetValues<DiffKind>().ToDictionary(k => k, Tint);
        // A line number of 0 shows as empty, and a side without text gets no background, so gap
        // rows stay plain.
        _list.ItemsSource = diff.Select(d => new Row(
            d.LeftNumber > 0 ? d.LeftNumber.ToString() : "", d.Left, d.Left is null ? null : tint[d.Kind],
            d.RightNumber > 0 ? d.RightNumber.ToString() : "", d.Right, d.Right is null ? null : tint[d.Kind])).ToList();
        // Ein Unterschied ist ein Block aufeinanderfolgender nicht gleicher Zeilen.
        var blocks = diff.Where((d, i) => d.Kind != DiffKind.Same && (i == 0 || diff[i - 1].Kind == DiffKind.Same)).Count();
        // Example: kinds Same, Changed, Added, Same, Removed give 2 blocks and 3 lines, shown as
        // "2 Unterschiede · 3 Zeilen". A single block drops the plural e.
        _count.Text = blocks == 0 ? "Keine Unterschiede"
            : $"{blocks} Unterschied{(blocks == 1 ? "" : "e")} · {diff.Count(d => d.Kind != DiffKind.Same)} Zeilen";
    }

    /// <summary>Hinzugefügt grün, entfernt rot, geändert gelb – aus den Farben des Themes, durchscheinend.</summary>
    private static Brush? Tint(DiffKind kind)
    {
        var (key, fallback) = kind switch
        {
            DiffKind.Added => ("SuccessColor", Colors.LimeGreen),
            DiffKind.Removed => ("ErrorColor", Colors.IndianRed),
            DiffKind.Changed => ("WarningColor", Colors.Orange),
            _ => ("", Colors.Transparent),
        };
        // Same gets no brush, so its rows keep the default background.
        if (key.Length == 0) return null;
        // If the resource is missing or is not a Color, the fixed fallback color is used.
        var color = Application.Current.TryFindResource(key) as Color? ?? fallback;
        // An alpha of 0x48 keeps the tint translucent, so the text stays readable over it.
        var brush = new SolidColorBrush(Color.FromArgb(0x48, color.R, color.G, color.B));
        // Freezing makes the brush immutable, so one instance can be shared by every row of its
        // kind.
        brush.Freeze();
        return brush;
    }

    /// <summary>Zwei gleich breite Hälften: Nummer rechtsbündig, dann der Text.</summary>
    private static DataTemplate RowTemplate()
    {
        var halves = new FrameworkElementFactory(typeof(UniformGrid));
        // A single row splits the grid into two equal columns, one for each side.
        halves.SetValue(UniformGrid.RowsProperty, 1);
        foreach (var side in new[] { "Left", "Right" })
        {
            var number = new FrameworkElementFactory(typeof(TextBlock));
            // Binding paths are built from Left or Right plus a suffix. They must match the Row
            // property names, or the cells stay empty.
            number.SetBinding(TextBlock.TextProperty, new Binding(side + "No"));
            number.SetValue(FrameworkElement.WidthProperty, 48.0);
            number.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            number.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            // The number is docked left, and the text, appended after it, fills the remaining
            // width.
            number.SetValue(DockPanel.DockProperty, Dock.Left);
            number.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(side));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            var half = new FrameworkElementFactory(typeof(DockPanel));
            // The background is set on the whole half, so the tint covers both the number and the
            // text.
            half.SetBinding(Panel.BackgroundProperty, new Binding(side + "Bg"));
            half.AppendChild(number);
            half.AppendChild(text);
            halves.AppendChild(half);
        }
        return new DataTemplate { VisualTree = halves };
    }
}
