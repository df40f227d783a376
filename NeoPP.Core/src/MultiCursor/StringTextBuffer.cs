/*
 * Plain ITextBuffer over a StringBuilder; line data is rebuilt by scanning the whole text on each
 * LineCount, GetLine and LineOfOffset call.
 */
namespace NeoPP.Core.MultiCursor;

/// <summary>Einfache Umsetzung für Tests und als Fallback-Puffer.</summary>
public sealed class StringTextBuffer(string text) : ITextBuffer
{
    private readonly System.Text.StringBuilder _sb = new(text);

    public int Length => _sb.Length;

    public char CharAt(int offset) => _sb[offset];

    public string GetText(int offset, int length) => _sb.ToString(offset, length);

    public void Replace(int offset, int length, string text) => _sb.Remove(offset, length).Insert(offset, text);

    public override string ToString() => _sb.ToString();

    private List<(int Start, int Length, int NewlineLength)> Lines()
    {
        // Splits on CR, LF or CRLF; lengths exclude the break, and a final line with break length
        // 0 is always added, so "" has one line and "a\n" two.
        var lines = new List<(int, int, int)>();
        var start = 0;
        for (var i = 0; i < _sb.Length; i++)
        {
            if (_sb[i] is '\r' or '\n')
            {
                var len = _sb[i] == '\r' && i + 1 < _sb.Length && _sb[i + 1] == '\n' ? 2 : 1;
                lines.Add((start, i - start, len));
                i += len - 1;
                start = i + 1;
            }
        }
        lines.Add((start, _sb.Length - start, 0));
        return lines;
    }

    public int LineCount => Lines().Count;

    public (int Start, int Length, int NewlineLength) GetLine(int line) => Lines()[line - 1];

    public int LineOfOffset(int offset)
    {
        var lines = Lines();
        for (var i = 0; i < lines.Count; i++)
            if (offset <= lines[i].Start + lines[i].Length) return i + 1;
        return lines.Count;
    }
}
