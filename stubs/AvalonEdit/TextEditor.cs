// Stand-in for AvalonEdit's editor control (ICSharpCode.AvalonEdit), written from Neo++'s callers.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// The editor control: a document, the editing area over it (its only child, so it can take the
/// keyboard focus) and the options. Display settings are kept as set; nothing is drawn.
/// </summary>
public class TextEditor : Control
{
    public TextEditor()
    {
        TextArea = new TextArea(this);
        AddVisualChild(TextArea);
        Document.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        // The editor's own methods on the commands' usual keys (Strg+C, X, V, Z, Y, A).
        foreach (var (command, action) in new (RoutedUICommand, Action)[]
        {
            (ApplicationCommands.Copy, Copy), (ApplicationCommands.Cut, Cut), (ApplicationCommands.Paste, Paste),
            (ApplicationCommands.Undo, Undo), (ApplicationCommands.Redo, Redo), (ApplicationCommands.SelectAll, SelectAll),
        })
            TextArea.CommandBindings.Add(new CommandBinding(command, (_, _) => action()));
    }

    public TextDocument Document { get; } = new();
    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();
    public bool ShowLineNumbers { get; set; }
    public bool WordWrap { get; set; }
    /// <summary>Blocks typing, cutting, pasting and the editing commands; changes made through the document still go through.</summary>
    public bool IsReadOnly { get; set; }
    public Brush? LineNumbersForeground { get; set; }
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    /// <summary>Nothing is laid out, so this is only what the last scroll call set.</summary>
    public double VerticalOffset { get; private set; }

    /// <summary>Once per change, or once per BeginUpdate/EndUpdate group.</summary>
    public event EventHandler? TextChanged;

    public int CaretOffset { get => TextArea.Caret.Offset; set => TextArea.Caret.Offset = value; }
    public int SelectionStart => TextArea.Selection.IsEmpty ? CaretOffset : TextArea.Selection.SurroundingSegment.Offset;
    public int SelectionLength => TextArea.Selection.SurroundingSegment.Length;

    /// <summary>Setting replaces the selection (or inserts at the caret) and selects the new text.</summary>
    public string SelectedText
    {
        get => Document.GetText(SelectionStart, SelectionLength);
        set
        {
            var start = SelectionStart;
            TextArea.ReplaceSelection(value);
            Select(start, value.Length);
        }
    }

    /// <summary>Selects the range and puts the caret at its end.</summary>
    public void Select(int start, int length)
    {
        TextArea.Selection = Selection.Create(TextArea, start, start + length);
        CaretOffset = start + length;
    }

    public void SelectAll() => Select(0, Document.TextLength);
    public void Undo() => Document.UndoStack.Undo();
    public void Redo() => Document.UndoStack.Redo();

    public void Copy()
    {
        if (CopySegment() is { } segment) Clipboard.SetText(Document.GetText(segment));
    }

    public void Cut()
    {
        if (IsReadOnly || CopySegment() is not { } segment) return;
        Clipboard.SetText(Document.GetText(segment));
        Document.Remove(segment.Offset, segment.Length);
    }

    /// <summary>The clipboard's line breaks become the document's own.</summary>
    public void Paste()
    {
        if (!IsReadOnly && Clipboard.ContainsText())
            TextArea.ReplaceSelection(Regex.Replace(Clipboard.GetText(), "\r\n|\r|\n", TextArea.NewLine));
    }

    public void ScrollToHome() => VerticalOffset = 0;
    public void ScrollToVerticalOffset(double offset) => VerticalOffset = offset;
    public void ScrollToLine(int line) { }
    /// <summary>Nothing is laid out, so no point lies on the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point) => null;

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    // The selection; without one, with CutCopyWholeLine, the caret's line with its delimiter.
    private ISegment? CopySegment()
    {
        if (!TextArea.Selection.IsEmpty) return TextArea.Selection.SurroundingSegment;
        if (!Options.CutCopyWholeLine) return null;
        var line = Document.GetLineByOffset(CaretOffset);
        return line.Length + line.DelimiterLength == 0 ? null
            : new TextSegment { StartOffset = line.Offset, Length = line.Length + line.DelimiterLength };
    }
}

/// <summary>Editing options, kept as set.</summary>
public class TextEditorOptions
{
    public bool EnableRectangularSelection { get; set; }
    public bool EnableTextDragDrop { get; set; }
    public bool HighlightCurrentLine { get; set; }
    public bool ConvertTabsToSpaces { get; set; }
    public int IndentationSize { get; set; } = 4;
    public bool CutCopyWholeLine { get; set; }
    public bool AllowScrollBelowDocument { get; set; }
    public bool EnableHyperlinks { get; set; }
    public bool RequireControlModifierForHyperlinkClick { get; set; }
    public bool ShowColumnRuler { get; set; }
    public bool ShowSpaces { get; set; }
    public bool ShowTabs { get; set; }
    public bool ShowEndOfLine { get; set; }
    /// <summary>One indentation step: IndentationSize spaces, or a tab.</summary>
    public string IndentationString => ConvertTabsToSpaces ? new string(' ', IndentationSize) : "\t";
}

/// <summary>A position in the text view.</summary>
public readonly struct TextViewPosition(TextLocation location)
{
    public TextLocation Location => location;
}
