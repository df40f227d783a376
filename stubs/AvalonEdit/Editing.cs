// Stand-in for AvalonEdit's editing area (ICSharpCode.AvalonEdit.Editing), written from Neo++'s callers.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>
/// The editing surface over a document: caret, selection and text input. Caret and selection
/// move with the text in front of them. It draws nothing.
/// </summary>
public sealed class TextArea : Control
{
    private Selection _selection;

    internal TextArea(TextDocument document)
    {
        Document = document;
        TextView = new TextView(document);
        Caret = new Caret(this);
        _selection = Selection.Create(this, 0, 0);
        document.Changed += (_, e) => Set(Shift(Caret.Offset, e),
            Selection.Create(this, Shift(_selection.Start, e), Shift(_selection.End, e)));
    }

    public TextDocument Document { get; }
    public TextView TextView { get; }
    public Caret Caret { get; }
    public Selection Selection { get => _selection; set => Set(Caret.Offset, value); }
    public double SelectionCornerRadius { get; set; }
    public bool OverstrikeMode { get; set; }
    public Brush? SelectionBrush { get; set; }
    public Pen? SelectionBorder { get; set; }
    public Brush? SelectionForeground { get; set; }

    public event TextCompositionEventHandler? TextEntering;
    public event TextCompositionEventHandler? TextEntered;
    public event EventHandler? SelectionChanged;

    /// <summary>Text as if typed: TextEntering may handle it; otherwise it replaces the selection, then TextEntered follows.</summary>
    public void PerformTextInput(string text)
    {
        var e = new TextCompositionEventArgs(Keyboard.PrimaryDevice, new TextComposition(InputManager.Current, this, text))
        {
            RoutedEvent = TextInputEvent,
        };
        TextEntering?.Invoke(this, e);
        if (e.Handled) return;
        ReplaceSelection(text);
        TextEntered?.Invoke(this, e);
    }

    /// <summary>Puts the text in place of the selection (or at the caret) and the caret after it.</summary>
    internal void ReplaceSelection(string text)
    {
        var start = _selection.IsEmpty ? Caret.Offset : _selection.Start;
        Document.Replace(start, _selection.IsEmpty ? 0 : _selection.End - start, text);
        Set(start + text.Length, Selection.Create(this, start + text.Length, start + text.Length));
    }

    /// <summary>Sets caret and selection together, then raises the events of what changed.</summary>
    internal void Set(int caret, Selection selection)
    {
        caret = Math.Clamp(caret, 0, Document.TextLength);
        var moved = caret != Caret.Position;
        var reselected = selection.Start != _selection.Start || selection.End != _selection.End;
        Caret.Position = caret;
        _selection = selection;
        if (reselected) SelectionChanged?.Invoke(this, EventArgs.Empty);
        if (moved) Caret.OnPositionChanged();
    }

    // Offsets before a change stay, offsets after it move by the difference in length, offsets
    // inside the removed text go to its start.
    private static int Shift(int offset, DocumentChangeEventArgs e) =>
        offset <= e.Offset ? offset
        : offset >= e.Offset + e.RemovalLength ? offset + e.InsertionLength - e.RemovalLength
        : e.Offset;
}

/// <summary>The caret: an offset, read also as line and column (from 1).</summary>
public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    internal int Position { get; set; }

    /// <summary>Clamped to the text. A caret moved off both ends of the selection clears it.</summary>
    public int Offset
    {
        get => Position;
        set
        {
            var s = _area.Selection;
            _area.Set(value, s.IsEmpty || value == s.Start || value == s.End ? s : Selection.Create(_area, value, value));
        }
    }

    public TextLocation Location
    {
        get => _area.Document.GetLocation(Position);
        set => Offset = _area.Document.GetOffset(value);
    }

    public int Line => Location.Line;
    public int Column => Location.Column;
    public Brush? CaretBrush { get; set; }
    public event EventHandler? PositionChanged;

    /// <summary>Nothing is laid out, so there is nothing to scroll.</summary>
    public void BringCaretToView() { }

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>The selected range; the order of the two offsets given does not matter.</summary>
public sealed class Selection
{
    private Selection(int start, int end) => (Start, End) = (Math.Min(start, end), Math.Max(start, end));

    internal int Start { get; }
    internal int End { get; }
    public bool IsEmpty => Start == End;
    public ISegment SurroundingSegment => new TextSegment { StartOffset = Start, EndOffset = End };

    public static Selection Create(TextArea textArea, int startOffset, int endOffset) => new(startOffset, endOffset);
}
