/*
 * Tests MultiEdit's multi-cursor operations through marked text. Parse turns a string with caret
 * and selection marks into a StringTextBuffer and Selections, the operation runs, and Show writes
 * the resulting selections back as marks for comparison. Selections are (anchor, caret) offsets in
 * UTF-16 code units, so the cases also pin down that a CRLF or a surrogate pair is handled as one
 * unit.
 */
using System.Text;
using NeoPP.Core.MultiCursor;

namespace NeoPP.Core.Tests;

/// <summary>Markierte Texte: '|' Cursor, "[..]" Auswahl mit Cursor hinten, "{..}" mit Cursor vorn.</summary>
public class MultiEditTests
{
    /// <summary>
    /// Each mark's offset is the length of the text built so far, so marks take no space. Only one
    /// bracket pair can be open at a time, because open holds a single start.
    /// </summary>
    private static (StringTextBuffer, List<Selection>) Parse(string marked)
    {
        var text = new StringBuilder();
        var sels = new List<Selection>();
        var open = 0;
        foreach (var c in marked)
        {
            var p = text.Length;
            switch (c)
            {
                case '|': sels.Add(Selection.At(p)); break;
                case '[' or '{': open = p; break;
                case ']': sels.Add(new(open, p)); break;
                case '}': sels.Add(new(p, open)); break;
                default: text.Append(c); break;
            }
        }
        return (new StringTextBuffer(text.ToString()), sels);
    }

    private static string Show(ITextBuffer b, IEnumerable<Selection> sels)
    {
        // Bei gleichem Offset: schließende Marke vor Cursor vor öffnender.
        var marks = sels.SelectMany(s => s.IsEmpty ? [(s.Caret, 1, '|')]
            : s.Caret > s.Anchor ? new[] { (s.Start, 2, '['), (s.End, 0, ']') } : [(s.Start, 2, '{'), (s.End, 0, '}')]);
        var sb = new StringBuilder(b.GetText(0, b.Length));
        // Marks are inserted from the highest offset down so that earlier offsets stay valid. At
        // equal offsets the higher rank goes in first and is pushed right by the later ones, which
        // gives the order stated above.
        foreach (var (at, _, c) in marks.OrderByDescending(m => m.Item1).ThenByDescending(m => m.Item2)) sb.Insert(at, c);
        return sb.ToString();
    }

    private static string Apply(string marked, Func<ITextBuffer, List<Selection>, List<Selection>> op)
    {
        var (b, sels) = Parse(marked);
        return Show(b, op(b, sels));
    }

    /// <summary>
    /// Each caret receives the text and each selection is replaced by it, with the caret left after
    /// the insertion; a surrogate pair is inserted whole.
    /// </summary>
    [Theory]
    [InlineData("a|b|c", "XY", "aXY|bXY|c")]
    [InlineData("[ab]c{de}f", "😀", "😀|c😀|f")]
    public void Insert_at_every_caret_replacing_selections(string input, string text, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => MultiEdit.Insert(b, s, text)));

    /// <summary>
    /// A caret at the start or end deletes nothing, a CRLF or surrogate pair goes in one step, and
    /// carets that end on the same offset merge into one.
    /// </summary>
    [Theory]
    [InlineData(false, "|a\r\n|b😀|", "|a|b|")]
    [InlineData(false, "a[bc]d", "a|d")]
    [InlineData(false, "a[\r]\n|b", "a|b")] // überlappende Bereiche: der vordere gewinnt
    [InlineData(true, "|a|\r\nb|😀|", "|b|")]
    [InlineData(true, "a{bc}d", "a|d")]
    public void Backspace_and_Delete_take_crlf_and_surrogates_as_one(bool forward, string input, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => forward ? MultiEdit.DeleteForward(b, s) : MultiEdit.Backspace(b, s)));

    /// <summary>
    /// Without extend, a selection collapses to its start for Left and its end for Right; with
    /// extend, the anchor stays. Up and Down keep the column, clamped to the target line, and on
    /// the first or last line go to the text start or end. Home goes to the first non-whitespace
    /// character, or to column 0 when already there, and End stops before the break. WordLeft
    /// crosses a line break to reach the previous word, while WordRight stops at a line break.
    /// </summary>
    [Theory]
    [InlineData("a[bc]d", CaretMove.Left, false, "a|bcd")]
    [InlineData("a{bc}d", CaretMove.Right, false, "abc|d")]
    [InlineData("a|\r\nb", CaretMove.Right, false, "a\r\n|b")]
    [InlineData("a\r\n|b", CaretMove.Left, true, "a{\r\n}b")]
    [InlineData("|a|b", CaretMove.Left, false, "|ab")]
    [InlineData("[a]b", CaretMove.Right, true, "[ab]")]
    [InlineData("abc\r\nx|y", CaretMove.Up, false, "a|bc\r\nxy")]
    [InlineData("ab|c\nx", CaretMove.Down, false, "abc\nx|")]
    [InlineData("a|b", CaretMove.Up, false, "|ab")]
    [InlineData("a|b", CaretMove.Down, false, "ab|")]
    [InlineData(" \ta|b", CaretMove.Home, false, " \t|ab")]
    [InlineData(" \t|ab", CaretMove.Home, false, "| \tab")]
    [InlineData("a|b\r\nc", CaretMove.End, false, "ab|\r\nc")]
    [InlineData("foo.bar  |", CaretMove.WordLeft, false, "foo.|bar  ")]
    [InlineData("a\n  |", CaretMove.WordLeft, false, "|a\n  ")]
    [InlineData("|foo  bar", CaretMove.WordRight, false, "foo  |bar")]
    [InlineData("foo|. \nx", CaretMove.WordRight, false, "foo. |\nx")]
    public void Move_collapses_or_extends(string input, CaretMove move, bool extend, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => MultiEdit.Move(b, s, move, extend)));

    /// <summary>
    /// With only a caret, the word around it is selected first. After that, the next match after
    /// the last selection is added, searching again from the start once the end is passed. With
    /// matchCase, Foo does not match foo and nothing is added.
    /// </summary>
    [Theory]
    [InlineData("f|oo bar foo", true, "[foo] bar foo")]
    [InlineData("[foo] bar foo", true, "[foo] bar [foo]")]
    [InlineData("foo bar [foo]", true, "[foo] bar [foo]")] // Umlauf nach vorn
    [InlineData("[Foo] foo", true, "[Foo] foo")]
    [InlineData("[Foo] foo", false, "[Foo] [foo]")]
    public void AddNextOccurrence_selects_word_then_next_with_wrap(string input, bool matchCase, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => MultiEdit.AddNextOccurrence(b, s, matchCase)));

    /// <summary>
    /// The text of the last selection, or the word at a caret, is searched over the whole buffer.
    /// Matches do not overlap, so aa in aaaaa gives two selections, and a caret in whitespace adds
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("[xy] x|y XY", true, "[xy] [xy] XY")]
    [InlineData("x|y xy XY", false, "[xy] [xy] [XY]")]
    [InlineData("[aa]aaa", true, "[aa][aa]a")]
    [InlineData("a | b", true, "a | b")]
    public void SelectAllOccurrences_of_last_selection(string input, bool matchCase, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => MultiEdit.SelectAllOccurrences(b, s, matchCase)));

    /// <summary>
    /// Direction -1 adds a caret on the line above the topmost selection and 1 on the line below
    /// the bottommost one. The new caret takes the topmost selection's column, clamped to the line
    /// length. Without such a line nothing changes.
    /// </summary>
    [Theory]
    [InlineData("abc\nab|c\nabc", -1, "ab|c\nab|c\nabc")]
    [InlineData("a|bc\nabc|\nabcd", 1, "a|bc\nabc|\na|bcd")] // Spalte der obersten Auswahl
    [InlineData("abc|\na", 1, "abc|\na|")]
    [InlineData("a|b", -1, "a|b")]
    public void AddCaretVertical_adds_caret_on_next_line(string input, int direction, string expected)
        => Assert.Equal(expected, Apply(input, (b, s) => MultiEdit.AddCaretVertical(b, s, direction)));

    [Theory]
    [InlineData(1, 1, 3, 3, "a[bc]d\na[b]\na[bc]d")]
    [InlineData(3, 3, 1, 1, "a{bc}d\na{b}\na{bc}d")]
    [InlineData(1, 3, 2, 4, "abc[d]\nab|\nabcd")]
    public void FromRectangle_one_selection_per_line(int al, int ac, int cl, int cc, string expected)
    {
        var b = new StringTextBuffer("abcd\nab\nabcd");
        Assert.Equal(expected, Show(b, MultiEdit.FromRectangle(b, al, ac, cl, cc)));
    }

    /// <summary>
    /// The pairs are (anchor, caret) offsets into abcdef. Overlapping selections merge, so (0,2)
    /// and (1,3) become abc, while (1,3) and (3,5) only touch and stay separate. A caret on a
    /// selection's edge, or one identical to another caret, is absorbed.
    /// </summary>
    [Theory]
    [InlineData("[abc]def", 0, 2, 1, 3)]
    [InlineData("{abc}def", 2, 0, 1, 3)]
    [InlineData("a[bc][de]f", 3, 5, 1, 3)]
    [InlineData("abc[def]", 3, 6, 3, 3)]
    [InlineData("ab|cdef", 2, 2, 2, 2)]
    public void Normalize_sorts_and_merges(string expected, params int[] pairs)
    {
        var sels = pairs.Chunk(2).Select(p => new Selection(p[0], p[1]));
        Assert.Equal(expected, Show(new StringTextBuffer("abcdef"), MultiEdit.Normalize(sels)));
    }
}
