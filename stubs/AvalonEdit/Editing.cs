// Stand-in for AvalonEdit's editing area (ICSharpCode.AvalonEdit.Editing), written from Neo++'s callers.
using System.Windows.Controls;
using System.Windows.Documents;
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
    private readonly TextEditor _editor;
    private Selection _selection;

    internal TextArea(TextEditor editor)
    {
        _editor = editor;
        Document = editor.Document;
        TextView = new TextView(Document);
        Caret = new Caret(this);
        _selection = Selection.Create(this, 0, 0);
        Document.Changed += (_, e) => Set(Shift(Caret.Offset, e, true),
            Selection.Create(this, Shift(_selection.Start, e), Shift(_selection.End, e)));
        AddEditingCommands();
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
    public void PerformTextInput(string text) =>
        PerformTextInput(new TextCompositionEventArgs(Keyboard.PrimaryDevice, new TextComposition(InputManager.Current, this, text))
        {
            RoutedEvent = TextInputEvent,
        });

    private void PerformTextInput(TextCompositionEventArgs e)
    {
        TextEntering?.Invoke(this, e);
        if (e.Handled) return;
        ReplaceSelection(e.Text);
        TextEntered?.Invoke(this, e);
    }

    /// <summary>
    /// Typed text goes the way of PerformTextInput. Control characters (Enter, Backspace, Escape,
    /// Tab) are no text here: their keys reach the editing commands.
    /// </summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || _editor.IsReadOnly || e.Text.Length == 0 || char.IsControl(e.Text[0])) return;
        PerformTextInput(e);
        e.Handled = true;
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
    // inside the removed text go to its start. A caret where text is inserted ends up behind it.
    private static int Shift(int offset, DocumentChangeEventArgs e, bool caret = false) =>
        offset < e.Offset || offset == e.Offset && !caret ? offset
        : offset >= e.Offset + e.RemovalLength ? offset + e.InsertionLength - e.RemovalLength
        : e.Offset;

    /// <summary>The document's own line break: its first line's delimiter, else the platform's.</summary>
    internal string NewLine => Document.LineCount <= 1 ? Environment.NewLine
        : Document.GetText(Document.GetLineByNumber(1).EndOffset, Document.GetLineByNumber(1).DelimiterLength);

    // The editing commands, reached by their own key gestures and by a macro's replay.
    private void AddEditingCommands()
    {
        Move(EditingCommands.MoveLeftByCharacter, EditingCommands.SelectLeftByCharacter, CharacterLeft);
        Move(EditingCommands.MoveRightByCharacter, EditingCommands.SelectRightByCharacter, CharacterRight);
        Move(EditingCommands.MoveLeftByWord, EditingCommands.SelectLeftByWord, WordLeft);
        Move(EditingCommands.MoveRightByWord, EditingCommands.SelectRightByWord, WordRight);
        Move(EditingCommands.MoveUpByLine, EditingCommands.SelectUpByLine, o => LineDown(o, -1));
        Move(EditingCommands.MoveDownByLine, EditingCommands.SelectDownByLine, o => LineDown(o, 1));
        Move(EditingCommands.MoveUpByPage, EditingCommands.SelectUpByPage, o => LineDown(o, -PageLines));
        Move(EditingCommands.MoveDownByPage, EditingCommands.SelectDownByPage, o => LineDown(o, PageLines));
        Move(EditingCommands.MoveToLineStart, EditingCommands.SelectToLineStart, o => Document.GetLineByOffset(o).Offset);
        Move(EditingCommands.MoveToLineEnd, EditingCommands.SelectToLineEnd, o => Document.GetLineByOffset(o).EndOffset);
        Move(EditingCommands.MoveToDocumentStart, EditingCommands.SelectToDocumentStart, _ => 0);
        Move(EditingCommands.MoveToDocumentEnd, EditingCommands.SelectToDocumentEnd, _ => Document.TextLength);
        Edit(EditingCommands.Backspace, () => Delete(CharacterLeft));
        Edit(EditingCommands.Delete, () => Delete(CharacterRight));
        Edit(EditingCommands.DeletePreviousWord, () => Delete(WordLeft));
        Edit(EditingCommands.DeleteNextWord, () => Delete(WordRight));
        Edit(EditingCommands.EnterParagraphBreak, () => ReplaceSelection(NewLine));
        Edit(EditingCommands.TabForward, () => ReplaceSelection(_editor.Options.IndentationString));
        Edit(EditingCommands.TabBackward, Unindent);
    }

    // Moves the caret to where the offset function takes it; selecting keeps the selection's anchor.
    private void Move(RoutedUICommand move, RoutedUICommand select, Func<int, int> to)
    {
        CommandBindings.Add(new CommandBinding(move, (_, _) => { var o = to(Caret.Offset); Set(o, Selection.Create(this, o, o)); }));
        CommandBindings.Add(new CommandBinding(select, (_, _) =>
        {
            var anchor = _selection.IsEmpty ? Caret.Offset : Caret.Offset == _selection.Start ? _selection.End : _selection.Start;
            var o = to(Caret.Offset);
            Set(o, Selection.Create(this, anchor, o));
        }));
    }

    private void Edit(RoutedUICommand command, Action action) =>
        CommandBindings.Add(new CommandBinding(command, (_, _) => action(), (_, e) => e.CanExecute = !_editor.IsReadOnly));

    // Removes the selection, or else the text between the caret and where the offset function takes it.
    private void Delete(Func<int, int> to)
    {
        if (!_selection.IsEmpty) { ReplaceSelection(""); return; }
        var o = to(Caret.Offset);
        Document.Remove(Math.Min(o, Caret.Offset), Math.Abs(o - Caret.Offset));
    }

    // A line break counts as one character.
    private int CharacterLeft(int offset) =>
        Document.GetLineByOffset(offset) is { PreviousLine: { } previous } line && offset == line.Offset ? previous.EndOffset : Math.Max(0, offset - 1);

    private int CharacterRight(int offset) =>
        Document.GetLineByOffset(offset) is var line && offset == line.EndOffset ? offset + line.DelimiterLength : offset + 1;

    // A word is a run of letters, digits and '_', or a run of other signs; white space lies between.
    private int WordLeft(int offset)
    {
        while (offset > 0 && Kind(offset - 1) == 0) offset--;
        var kind = offset > 0 ? Kind(offset - 1) : 0;
        while (offset > 0 && Kind(offset - 1) == kind) offset--;
        return offset;
    }

    private int WordRight(int offset)
    {
        var kind = offset < Document.TextLength ? Kind(offset) : 0;
        while (offset < Document.TextLength && Kind(offset) == kind) offset++;
        while (offset < Document.TextLength && Kind(offset) == 0) offset++;
        return offset;
    }

    private int Kind(int offset) => Document.GetCharAt(offset) is var c && char.IsWhiteSpace(c) ? 0 : char.IsLetterOrDigit(c) || c == '_' ? 1 : 2;

    // The same column some lines up or down, or the line's end where it is shorter.
    private int LineDown(int offset, int lines)
    {
        var location = Document.GetLocation(offset);
        return Document.GetOffset(new TextLocation(location.Line + lines, location.Column));
    }

    /// <summary>As many lines as fit in the text area's height at the editor's font size.</summary>
    private int PageLines => Math.Max(1, (int)(ActualHeight / (_editor.FontFamily.LineSpacing * _editor.FontSize)));

    // Takes one indentation step (a tab, or up to IndentationSize spaces) from the front of each
    // line that the caret or the selection touches, as one undo step.
    private void Unindent()
    {
        var first = Document.GetLineByOffset(_selection.IsEmpty ? Caret.Offset : _selection.Start).LineNumber;
        var last = Document.GetLineByOffset(_selection.IsEmpty ? Caret.Offset : _selection.End).LineNumber;
        Document.BeginUpdate();
        for (var number = first; number <= last; number++)
        {
            var line = Document.GetLineByNumber(number);
            var text = Document.GetText(line);
            var length = text.StartsWith('\t') ? 1 : text.Length - text.TrimStart(' ').Length;
            Document.Remove(line.Offset, Math.Min(length, _editor.Options.IndentationSize));
        }
        Document.EndUpdate();
    }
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
