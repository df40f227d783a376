/*
 * Edits and moves many selections at once on an ITextBuffer. Each edit first passes the selections
 * through Normalize, which sorts them and merges overlaps. It then works from the last selection
 * to the first, so earlier offsets stay valid, and finally rebuilds caret positions and normalizes
 * them again. Insert computes its carets with Shift, Backspace and DeleteForward share Delete, and
 * Move uses Target for one caret step. The search and vertical helpers only add or replace
 * selections without touching the text, and lines are numbered from 1 as the buffer's GetLine and
 * LineOfOffset expect.
 */
namespace NeoPP.Core.MultiCursor;

/// <summary>
/// Edit an mehreren Cursorn: jede Bearbeitung wird von HINTEN nach VORN angewandt, damit die
/// Offsets der anderen Auswahlen gültig bleiben.
/// </summary>
public static class MultiEdit
{
    /// <summary>Sortiert nach Anchor und führt sich überschneidende Auswahlen zusammen.</summary>
    public static List<Selection> Normalize(IEnumerable<Selection> selections)
    {
        var sorted = selections.OrderBy(s => s.Start).ThenBy(s => s.End).ToList();
        var merged = new List<Selection>(sorted.Count);
        foreach (var sel in sorted)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                // Overlapping selections merge; touching ones merge only if one is an empty caret,
                // so [2,4) and [4,6) stay apart but a caret at 4 joins [2,4). Example: [2,5) and
                // [4,8) become [2,8).
                if (sel.Start < last.End || (sel.Start == last.End && (sel.IsEmpty || last.IsEmpty)))
                {
                    // Zusammenführen; die Richtung der vorderen Auswahl bleibt erhalten.
                    var start = Math.Min(last.Start, sel.Start);
                    var end = Math.Max(last.End, sel.End);
                    // The merged selection keeps the direction of the one already kept; the
                    // constructor takes anchor first, so (end, start) puts the caret at the front.
                    merged[^1] = last.Caret >= last.Anchor ? new Selection(start, end) : new Selection(end, start);
                    continue;
                }
            }
            merged.Add(sel);
        }
        return merged;
    }

    public static List<Selection> Insert(ITextBuffer buffer, IReadOnlyList<Selection> selections, string text)
        => Insert(buffer, selections, _ => text);

    public static List<Selection> Insert(ITextBuffer buffer, IReadOnlyList<Selection> selections, Func<int, string> textFor)
    {
        // Normalized first so each merged selection is edited once; textFor receives the index
        // into this normalized list, not into the caller's.
        var ordered = Normalize(selections);
        var afterLocal = new Selection[ordered.Count];
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            var sel = ordered[i];
            var text = textFor(i);
            // Going from back to front leaves the Start of every earlier selection untouched.
            buffer.Replace(sel.Start, sel.Length, text);
            // The caret lands after the inserted text, in offsets that reflect only this edit and
            // later ones; Shift adds the change made by earlier ones.
            afterLocal[i] = Selection.At(sel.Start + text.Length);
        }
        // textFor runs again here for each index, so it must return the same text both times.
        // Example: "abcdef" with [2,4) and a caret at 6, text "X", becomes "abXefX" with local
        // carets 3 and 7, and the first edit's net -1 moves the second caret to 6.
        return Shift(afterLocal, ordered, (_, s) => s.Length, (i, _) => textFor(i).Length);
    }

    public static List<Selection> Backspace(ITextBuffer buffer, IReadOnlyList<Selection> selections)
        => Delete(buffer, selections, s =>
        {
            // A non-empty selection deletes exactly itself.
            if (!s.IsEmpty) return (s.Start, s.Length);
            if (s.Caret == 0) return (0, 0);
            // CRLF ist EIN Zeichen: Backspace hinter "\r\n" löscht nur das "\n", sonst steht der
            // Cursor danach zwischen "\r" und "\n" – eine Position, die keine Zeile kennt.
            var n = s.Caret >= 2 && buffer.CharAt(s.Caret - 1) == '\n' && buffer.CharAt(s.Caret - 2) == '\r' ? 2 : 1;
            // A low surrogate before the caret takes its pair with it, two UTF-16 units, so no
            // half pair is left.
            if (n == 1 && char.IsLowSurrogate(buffer.CharAt(s.Caret - 1)) && s.Caret >= 2) n = 2;
            return (s.Caret - n, n);
        });

    public static List<Selection> DeleteForward(ITextBuffer buffer, IReadOnlyList<Selection> selections)
        => Delete(buffer, selections, s =>
        {
            if (!s.IsEmpty) return (s.Start, s.Length);
            // At the end of the buffer the range is empty and Delete makes no edit.
            if (s.Caret >= buffer.Length) return (s.Caret, 0);
            // Mirrors Backspace: a CRLF or a surrogate pair after the caret goes as one unit.
            var n = s.Caret + 1 < buffer.Length && buffer.CharAt(s.Caret) == '\r' && buffer.CharAt(s.Caret + 1) == '\n'
                ? 2
                : 1;
            if (n == 1 && char.IsHighSurrogate(buffer.CharAt(s.Caret)) && s.Caret + 1 < buffer.Length) n = 2;
            return (s.Caret, n);
        });

    private static List<Selection> Delete(ITextBuffer buffer, IReadOnlyList<Selection> selections,
        Func<Selection, (int Offset, int Length)> range)
    {
        var ordered = Normalize(selections);
        // Every range is computed on the untouched buffer, before any deletion.
        var ranges = ordered.Select(range).ToList();
        for (var i = ranges.Count - 1; i >= 0; i--)
        {
            var (offset, length) = ranges[i];
            // Überschneiden sich Löschbereiche, gewinnt der jeweils vordere.
            if (i + 1 < ranges.Count && offset + length > ranges[i + 1].Offset)
                length = Math.Max(0, ranges[i + 1].Offset - offset);
            if (length > 0) buffer.Replace(offset, length, "");
            // The trimmed length is stored back so the caret pass below subtracts only what was
            // really removed.
            ranges[i] = (offset, length);
        }
        var inserted = new List<Selection>(ranges.Count);
        var removedSoFar = 0;
        for (var i = 0; i < ranges.Count; i++)
        {
            // Each caret sits at its range start minus everything removed in front of it; ranges
            // (2,1) and (5,1) give carets 2 and 4. Normalize then merges carets that meet.
            inserted.Add(Selection.At(ranges[i].Offset - removedSoFar));
            removedSoFar += ranges[i].Length;
        }
        return Normalize(inserted);
    }

    private static List<Selection> Shift(Selection[] afterLocal, List<Selection> before,
        Func<int, Selection, int> removed, Func<int, Selection, int> inserted)
    {
        var shift = 0;
        var result = new List<Selection>(afterLocal.Length);
        for (var i = 0; i < afterLocal.Length; i++)
        {
            // afterLocal already includes this selection's own edit, so only the running total of
            // earlier changes is added.
            result.Add(new Selection(afterLocal[i].Anchor + shift, afterLocal[i].Caret + shift));
            // The net length change of selection i, inserted minus removed, moves every later
            // selection.
            shift += inserted(i, before[i]) - removed(i, before[i]);
        }
        return Normalize(result);
    }

    /// <summary>Bewegt alle Cursor; <paramref name="extend"/> zieht den Anchor mit (Shift).</summary>
    public static List<Selection> Move(ITextBuffer buffer, IReadOnlyList<Selection> selections,
        CaretMove move, bool extend)
    {
        var moved = new List<Selection>(selections.Count);
        foreach (var sel in selections)
        {
            // Ohne Shift kollabiert eine Auswahl bei Links/Rechts auf ihr vorderes/hinteres Ende.
            var collapse = !extend && !sel.IsEmpty && move is CaretMove.Left or CaretMove.Right;
            var target = collapse
                ? (move == CaretMove.Left ? sel.Start : sel.End)
                : Target(buffer, sel.Caret, move);
            // With extend the anchor stays and only the caret moves; otherwise the selection
            // becomes a caret.
            moved.Add(extend ? sel with { Caret = target } : Selection.At(target));
        }
        return Normalize(moved);
    }

    private static int Target(ITextBuffer b, int caret, CaretMove move)
    {
        switch (move)
        {
            case CaretMove.Left:
                if (caret == 0) return 0;
                // CRLF is stepped over as one unit, here and in Right.
                return caret >= 2 && b.CharAt(caret - 1) == '\n' && b.CharAt(caret - 2) == '\r'
                    ? caret - 2 : caret - 1;
            case CaretMove.Right:
                if (caret >= b.Length) return b.Length;
                return caret + 1 < b.Length && b.CharAt(caret) == '\r' && b.CharAt(caret + 1) == '\n'
                    ? caret + 2 : caret + 1;
            case CaretMove.Up:
            case CaretMove.Down:
            {
                // Die Spalte merkt sich der Aufrufer (Selection) nicht – sie ergibt sich aus der
                // Position innerhalb der Zeile.
                var line = b.LineOfOffset(caret);
                var (start, _, _) = b.GetLine(line);
                var column = caret - start;
                var target = move == CaretMove.Up ? line - 1 : line + 1;
                if (target < 1) return 0;
                if (target > b.LineCount) return b.Length;
                var (tStart, tLength, _) = b.GetLine(target);
                // An der Zielzeile bleiben, nie in den Zeilenumbruch rutschen.
                return tStart + Math.Min(column, tLength);
            }
            case CaretMove.Home:
            {
                var (lineStart, lineLength, _) = b.GetLine(b.LineOfOffset(caret));
                // Erst die erste sichtbare Stelle, steht der Cursor schon dort, die Spalte 0.
                var firstVisible = lineStart;
                while (firstVisible < lineStart + lineLength &&
                       b.CharAt(firstVisible) is ' ' or '\t') firstVisible++;
                // Example: on a line "    foo" starting at 0, Home from 7 goes to 4, and from 4 to
                // 0.
                return caret != firstVisible ? firstVisible : lineStart;
            }
            case CaretMove.End:
            {
                var (s, l, _) = b.GetLine(b.LineOfOffset(caret));
                // End lands before the line break, since the line length excludes it.
                return s + l;
            }
            case CaretMove.WordLeft:
            {
                // Skips whitespace, line breaks included, then a run of word characters or a
                // single other character; in "foo  bar" from 5 it lands at 0.
                var p = caret;
                while (p > 0 && char.IsWhiteSpace(b.CharAt(p - 1))) p--;
                if (p > 0 && IsWordChar(b.CharAt(p - 1))) while (p > 0 && IsWordChar(b.CharAt(p - 1))) p--;
                else if (p > 0) p--;
                return p;
            }
            // Any move not named above is handled as WordRight.
            default: // WordRight
            {
                // Moves over a word run or one non-space character, then over spaces and tabs but
                // not a line break; in "foo  bar" from 0 it lands at 5.
                var p = caret;
                if (p < b.Length && IsWordChar(b.CharAt(p))) while (p < b.Length && IsWordChar(b.CharAt(p))) p++;
                else if (p < b.Length && !char.IsWhiteSpace(b.CharAt(p))) p++;
                while (p < b.Length && char.IsWhiteSpace(b.CharAt(p)) && b.CharAt(p) != '\n' && b.CharAt(p) != '\r') p++;
                return p;
            }
        }
    }

    /// <summary>
    /// Letters, digits and underscore count as word characters for WordAt and the word moves.
    /// </summary>
    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>Wortgrenzen um <paramref name="offset"/> (Doppelklick, Ctrl+D).</summary>
    public static Selection WordAt(ITextBuffer b, int offset)
    {
        // If neither neighbour of offset is a word character, start equals end and the selection
        // is empty.
        var start = offset;
        var end = offset;
        while (start > 0 && IsWordChar(b.CharAt(start - 1))) start--;
        while (end < b.Length && IsWordChar(b.CharAt(end))) end++;
        return new Selection(start, end);
    }

    /// <summary>
    /// Ctrl+D: ohne Auswahl wird das Wort unter dem Cursor ausgewählt, sonst das Vorkommen der
    /// letzten Auswahl dazugenommen.
    /// </summary>
    public static List<Selection> AddNextOccurrence(ITextBuffer b, IReadOnlyList<Selection> selections,
        bool matchCase = true)
    {
        var result = Normalize(selections);
        if (result.Count == 0) return result;
        var last = result[^1];
        if (last.IsEmpty)
        {
            // On an empty caret the word under it is selected and nothing is searched.
            result[^1] = WordAt(b, last.Caret);
            return Normalize(result);
        }
        var needle = b.GetText(last.Start, last.Length);
        var haystack = b.GetText(0, b.Length);
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The search starts after the furthest selection end and, on the second pass, at the
        // buffer start; a match equal to an existing selection is skipped by retrying one
        // character further, so matches may overlap. Without a new match the normalized list comes
        // back unchanged.
        var from = result.Max(s => s.End);
        // Ab der letzten Auswahl, dann, falls nötig, von vorn.
        for (var pass = 0; pass < 2; pass++)
        {
            var index = haystack.IndexOf(needle, from, comparison);
            while (index >= 0)
            {
                var candidate = new Selection(index, index + needle.Length);
                if (result.All(s => s.Start != candidate.Start || s.End != candidate.End))
                {
                    result.Add(candidate);
                    // A match that overlaps an existing selection is merged with it here.
                    return Normalize(result);
                }
                index = haystack.IndexOf(needle, index + 1, comparison);
            }
            from = 0;
        }
        return result;
    }

    /// <summary>Ctrl+Shift+L: alle Vorkommen der (letzten) Auswahl.</summary>
    public static List<Selection> SelectAllOccurrences(ITextBuffer b, IReadOnlyList<Selection> selections,
        bool matchCase = true)
    {
        var result = Normalize(selections);
        if (result.Count == 0) return result;
        // An empty last selection is replaced by its word; if that word is empty too, the input
        // comes back unchanged.
        var last = result[^1].IsEmpty ? WordAt(b, result[^1].Caret) : result[^1];
        if (last.IsEmpty) return result;
        var needle = b.GetText(last.Start, last.Length);
        var haystack = b.GetText(0, b.Length);
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The result holds only the matches; the previous selections are dropped.
        var all = new List<Selection>();
        var index = haystack.IndexOf(needle, comparison);
        while (index >= 0)
        {
            all.Add(new Selection(index, index + needle.Length));
            // Stepping past the whole match keeps matches apart: "aa" in "aaaa" gives [0,2) and
            // [2,4).
            index = haystack.IndexOf(needle, index + needle.Length, comparison);
        }
        return Normalize(all);
    }

    /// <summary>
    /// Alt+Shift+Hoch/Runter: je einen Cursor über/unter der obersten bzw. untersten Auswahl,
    /// an der Spalte der Auswahl am anderen Ende.
    /// </summary>
    public static List<Selection> AddCaretVertical(ITextBuffer b, IReadOnlyList<Selection> selections, int direction)
    {
        var result = Normalize(selections);
        if (result.Count == 0) return result;
        // A negative direction extends from the topmost selection, any other from the bottommost;
        // the column comes from the caret of the selection at the opposite end.
        var pick = direction < 0 ? result[0] : result[^1];
        var anchorSel = direction < 0 ? result[^1] : result[0];
        var column = anchorSel.Caret - b.GetLine(b.LineOfOffset(anchorSel.Caret)).Start;
        var line = b.LineOfOffset(pick.Caret) + Math.Sign(direction);
        // No caret is added above the first line or below the last.
        if (line < 1 || line > b.LineCount) return result;
        var (start, length, _) = b.GetLine(line);
        // Clamped to the line length: column 10 on a 3-character line gives start + 3.
        result.Add(Selection.At(start + Math.Min(column, length)));
        return Normalize(result);
    }

    /// <summary>Rechteckauswahl (Alt+Shift+Maus): je eine Auswahl pro Zeile zwischen den Spalten.</summary>
    public static List<Selection> FromRectangle(ITextBuffer b, int anchorLine, int anchorColumn,
        int caretLine, int caretColumn)
    {
        var result = new List<Selection>();
        var from = Math.Min(anchorLine, caretLine);
        var to = Math.Max(anchorLine, caretLine);
        for (var line = from; line <= to; line++)
        {
            var (start, length, _) = b.GetLine(line);
            // Both columns are clamped to each line's length, so a short line gets a caret or a
            // shorter selection; each points from anchor to caret, and both line numbers must lie
            // within the buffer.
            var a = start + Math.Min(anchorColumn, length);
            var c = start + Math.Min(caretColumn, length);
            result.Add(new Selection(a, c));
        }
        return Normalize(result);
    }
}
