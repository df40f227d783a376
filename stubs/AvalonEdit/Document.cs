// Stand-in for AvalonEdit's document model (ICSharpCode.AvalonEdit.Document), written from Neo++'s callers.
using System.ComponentModel;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of the text by offset.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A free segment. Setting EndOffset sets the length from StartOffset, so set StartOffset first.</summary>
public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset { get => StartOffset + Length; set => Length = value - StartOffset; }
    int ISegment.Offset => StartOffset;
}

/// <summary>Line and column, both counted from 1.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>One change: at Offset, RemovalLength characters gave way to InsertionLength new ones.</summary>
public sealed class DocumentChangeEventArgs(int offset, int removalLength, int insertionLength) : EventArgs
{
    public int Offset => offset;
    public int RemovalLength => removalLength;
    public int InsertionLength => insertionLength;
}

/// <summary>
/// A line of the line table. It is a snapshot: after a change the document hands out new lines,
/// while lines taken before keep their old numbers and offsets.
/// </summary>
public sealed class DocumentLine : ISegment
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document, int lineNumber, int offset, int length, int delimiterLength)
    {
        _document = document;
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    /// <summary>Length without the delimiter.</summary>
    public int Length { get; }
    /// <summary>0 on the last line, 2 for "\r\n", else 1.</summary>
    public int DelimiterLength { get; }
    public int EndOffset => Offset + Length;
    public DocumentLine? PreviousLine => LineNumber > 1 ? _document.GetLineByNumber(LineNumber - 1) : null;
}

/// <summary>
/// The text and its line table. Every change goes through Replace: it is recorded on the undo
/// stack and raises Changed; TextChanged follows once per change, or once at the outermost
/// EndUpdate for the changes made since BeginUpdate.
/// </summary>
public sealed class TextDocument
{
    private string _text = "";
    private List<DocumentLine>? _lines; // built on demand, dropped on every change
    private int _updates;
    private bool _changedInUpdate;

    public TextDocument() => UndoStack = new UndoStack(this);

    public UndoStack UndoStack { get; }
    public event EventHandler<DocumentChangeEventArgs>? Changed;
    public event EventHandler? TextChanged;

    /// <summary>Setting the text is one undoable replace of the whole text.</summary>
    public string Text { get => _text; set => Replace(0, _text.Length, value); }
    public int TextLength => _text.Length;
    public int LineCount => Lines.Count;

    public char GetCharAt(int offset) => _text[offset];
    public string GetText(int offset, int length) => _text.Substring(offset, length);
    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);
    public void Insert(int offset, string text) => Replace(offset, 0, text);
    public void Remove(int offset, int length) => Replace(offset, length, "");
    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text)
    {
        // Substring rejects a range outside the text before anything changes.
        var removed = _text.Substring(offset, length);
        if (length == 0 && text.Length == 0) return;
        UndoStack.Push(offset, removed, text);
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lines = null;
        Changed?.Invoke(this, new DocumentChangeEventArgs(offset, length, text.Length));
        if (_updates > 0) _changedInUpdate = true;
        else TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Changes up to the matching EndUpdate form one undo step. Calls may nest.</summary>
    public void BeginUpdate()
    {
        if (_updates++ == 0) UndoStack.StartGroup();
    }

    public void EndUpdate()
    {
        if (_updates == 0) throw new InvalidOperationException("EndUpdate without BeginUpdate.");
        if (--_updates > 0) return;
        UndoStack.EndGroup();
        if (!_changedInUpdate) return;
        _changedInUpdate = false;
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public DocumentLine GetLineByNumber(int number) => Lines[number - 1];

    /// <summary>The line holding the offset; an offset inside a delimiter belongs to the line it ends.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)offset, (uint)_text.Length, nameof(offset));
        var lines = Lines;
        int low = 0, high = lines.Count - 1;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (lines[mid].Offset <= offset) low = mid; else high = mid - 1;
        }
        return lines[low];
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    /// <summary>Line and column are clamped to the text, so a column past the line end gives the line end.</summary>
    public int GetOffset(TextLocation location)
    {
        var line = GetLineByNumber(Math.Clamp(location.Line, 1, LineCount));
        return line.Offset + Math.Clamp(location.Column - 1, 0, line.Length);
    }

    private List<DocumentLine> Lines => _lines ??= BuildLines();

    // Delimiters are "\r\n", "\r" and "\n"; the last line has none.
    private List<DocumentLine> BuildLines()
    {
        var lines = new List<DocumentLine>();
        var start = 0;
        while (true)
        {
            var length = _text.AsSpan(start).IndexOfAny('\r', '\n');
            if (length < 0)
            {
                lines.Add(new DocumentLine(this, lines.Count + 1, start, _text.Length - start, 0));
                return lines;
            }
            var end = start + length;
            var delimiter = _text[end] == '\r' && end + 1 < _text.Length && _text[end + 1] == '\n' ? 2 : 1;
            lines.Add(new DocumentLine(this, lines.Count + 1, start, length, delimiter));
            start = end + delimiter;
        }
    }
}

/// <summary>
/// The document's changes in undo steps, and the step at which the text equals the file on disk.
/// </summary>
public sealed class UndoStack : INotifyPropertyChanged
{
    private readonly record struct Change(int Offset, string Removed, string Inserted);

    private readonly TextDocument _document;
    private readonly List<List<Change>> _undo = [], _redo = [];
    private List<Change>? _open; // the step a running update adds to, once it has a change
    private bool _grouping, _replaying, _wasOriginal = true;
    private int _original;       // number of undo steps at which the text is the file's; -1 when lost

    internal UndoStack(TextDocument document) => _document = document;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True while the text is the one last marked; undo and redo can return to it.</summary>
    public bool IsOriginalFile => _undo.Count == _original;

    public void MarkAsOriginalFile()
    {
        _original = _undo.Count;
        Notify();
    }

    /// <summary>No state of the text counts as the file's any more.</summary>
    public void DiscardOriginalFileMarker()
    {
        _original = -1;
        Notify();
    }

    /// <summary>Forgets all steps. The marker survives only if it stood at the current text.</summary>
    public void ClearAll()
    {
        _original = IsOriginalFile ? 0 : -1;
        _undo.Clear();
        _redo.Clear();
        _open = null;
        Notify();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var step = Move(_undo, _redo);
        Replay(Enumerable.Reverse(step).Select(c => (c.Offset, c.Inserted.Length, c.Removed)));
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var step = Move(_redo, _undo);
        Replay(step.Select(c => (c.Offset, c.Removed.Length, c.Inserted)));
    }

    internal void StartGroup() => _grouping = true;

    internal void EndGroup()
    {
        _grouping = false;
        _open = null;
    }

    internal void Push(int offset, string removed, string inserted)
    {
        if (_replaying) return;
        if (_open is null)
        {
            // A new step drops the redo steps; a marker among them can no longer be reached.
            if (_original > _undo.Count) _original = -1;
            _redo.Clear();
            _undo.Add(_open = []);
        }
        else if (_original == _undo.Count) _original = -1; // marked in the middle of this step
        _open.Add(new Change(offset, removed, inserted));
        if (!_grouping) _open = null;
        Notify();
    }

    private static List<Change> Move(List<List<Change>> from, List<List<Change>> to)
    {
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(step);
        return step;
    }

    private void Replay(IEnumerable<(int Offset, int Length, string Text)> edits)
    {
        _replaying = true;
        _document.BeginUpdate();
        try
        {
            foreach (var (offset, length, text) in edits) _document.Replace(offset, length, text);
        }
        finally
        {
            _replaying = false;
            _document.EndUpdate();
        }
        Notify();
    }

    private void Notify()
    {
        if (_wasOriginal == IsOriginalFile) return;
        _wasOriginal = !_wasOriginal;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOriginalFile)));
    }
}
