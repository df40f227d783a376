/*
 * Supplies the pieces that let AvalonEdit show multi-cursor, highlight and diagnostic state.
 * DocumentBuffer forwards the core ITextBuffer calls straight to a TextDocument, so the
 * multi-cursor engine edits the editor's own text. Three background renderers each paint on their
 * own layer: secondary carets and selections read from a MultiCaretController, bookmark bands with
 * mark and smart-match spans, and wavy diagnostic underlines. Each renderer reads its lists only
 * when it draws, so callers fill them and then need the text view to redraw before changes appear.
 */
namespace NeoPP.Editor;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using NeoPP.Core.Lsp;
using NeoPP.Core.MultiCursor;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Adapts AvalonEdit's <see cref="TextDocument"/> to the core <see cref="ITextBuffer"/>
/// abstraction so the multi-cursor engine works on this editor's native buffer.
/// </summary>
public sealed class DocumentBuffer(TextDocument doc) : ITextBuffer {
    public int Length => doc.TextLength;
    public char CharAt(int offset) => doc.GetCharAt(offset);
    public string GetText(int offset, int length) => doc.GetText(offset, length);
    public void Replace(int offset, int length, string text) => doc.Replace(offset, length, text);
    public int LineCount => doc.LineCount;
    /// <summary>
    /// Line numbers are 1-based. The returned length excludes the line delimiter, whose size is
    /// given separately: 2 for CRLF, 1 for LF, 0 on the last line.
    /// </summary>
    public (int Start, int Length, int NewlineLength) GetLine(int line) {
        var l = doc.GetLineByNumber(line); return (l.Offset, l.Length, l.DelimiterLength);
    }
    public int LineOfOffset(int offset) => doc.GetLineByOffset(Math.Clamp(offset, 0, doc.TextLength)).LineNumber;
}

/// <summary>Paints secondary caret bars (the real caret is drawn by AvalonEdit).</summary>
public sealed class MultiCaretRenderer(MultiCaretController owner) : IBackgroundRenderer {
    public KnownLayer Layer => KnownLayer.Caret;
    public void Draw(TextView textView, DrawingContext dc) {
        // Only the extra carets in Secondary are painted here, so with none there is nothing to
        // draw.
        if (owner.Secondary.Count == 0) return;
        var accent = (Application.Current.TryFindResource("AccentColor") as Color?) ?? Colors.Cyan;
        // An alpha of 0x46 out of 255 makes the selection fill a faint tint of the accent colour.
        // The brush and pen are rebuilt and frozen on every Draw call.
        var fill   = new SolidColorBrush(Color.FromArgb(0x46, accent.R, accent.G, accent.B)); fill.Freeze();
        var pen    = new Pen(new SolidColorBrush(accent), 2); pen.Freeze();
        var doc    = textView.Document;

        foreach (var sel in owner.Secondary) {
            // Selections reaching past the document's end are skipped, because both the geometry
            // builder and GetLocation need offsets inside the text.
            if (sel.End > doc.TextLength) continue;
            // Selection highlight
            if (!sel.IsEmpty) {
                var geo = new BackgroundGeometryBuilder { AlignToWholePixels = true, CornerRadius = 2 };
                geo.AddSegment(textView, new TextSegment { StartOffset = sel.Start, EndOffset = sel.End });
                var g = geo.CreateGeometry();
                if (g is not null) dc.DrawGeometry(fill, null, g);
            }
            // Caret bar from line top to line bottom.
            var loc = doc.GetLocation(sel.Caret);
            // Visual positions are relative to the document, so subtracting ScrollOffset moves
            // them into view coordinates. The line top and bottom share the same X, so the bar is
            // a vertical line of full line height.
            var top = textView.GetVisualPosition(new TextViewPosition(loc), VisualYPosition.LineTop) - textView.ScrollOffset;
            var bot = textView.GetVisualPosition(new TextViewPosition(loc), VisualYPosition.LineBottom) - textView.ScrollOffset;
            dc.DrawLine(pen, new Point(top.X, top.Y), new Point(bot.X, bot.Y));
        }
    }
}

/// <summary>
/// IDE-style enhancements: bookmark-line background, "mark" occurrences of a word
/// and smart-select match highlight, tinted with the theme's accent colors.
/// </summary>
public sealed class HighlightRenderer : IBackgroundRenderer {
    public HashSet<int> BookmarkLines { get; } = [];
    public List<(int Start, int Len)> Marks        { get; } = [];
    public List<(int Start, int Len)> SmartMatches { get; } = [];

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext dc) {
        // VisualLines can only be read while valid, so drawing waits for the next pass.
        if (!textView.VisualLinesValid) return;
        var accent = (Application.Current.TryFindResource("AccentColor") as Color?) ?? Colors.Cyan;
        var c3     = (Application.Current.TryFindResource("Accent3Color") as Color?) ?? Colors.Magenta;
        var c2     = (Application.Current.TryFindResource("Accent2Color") as Color?) ?? Colors.MediumPurple;
        var bookmark = Brush(Color.FromArgb(40, c2.R, c2.G, c2.B));
        var mark  = Brush(Color.FromArgb(90, c3.R, c3.G, c3.B));
        var match = Brush(Color.FromArgb(45, accent.R, accent.G, accent.B));
        var doc   = textView.Document;

        foreach (var vl in textView.VisualLines) {
            if (BookmarkLines.Contains(vl.FirstDocumentLine.LineNumber)) {
                var top = vl.VisualTop - textView.ScrollOffset.Y;
                // HorizontalOffset is added to the width so the band still reaches the right edge
                // when scrolled sideways. A 3-pixel strip in the solid colour then marks the left
                // edge.
                dc.DrawRectangle(bookmark, null, new Rect(0, top, textView.ActualWidth + textView.HorizontalOffset, vl.Height));
                dc.DrawRectangle(Brush(c2), null, new Rect(0, top, 3, vl.Height));
            }
        }
        // Smart matches are painted first, so marks draw over them where the two overlap.
        DrawSegments(textView, dc, SmartMatches, match, doc);
        DrawSegments(textView, dc, Marks, mark, doc);
    }

    private static void DrawSegments(TextView tv, DrawingContext dc, List<(int Start, int Len)> items, Brush brush, TextDocument doc) {
        if (items.Count == 0) return;
        // from and to bound the text of the visible lines. Spans entirely outside that range are
        // skipped, as are spans running past the document end: with offsets 100–400 visible, a
        // mark at (50, 20) ends at 70 and is not drawn.
        int from = tv.VisualLines[0].FirstDocumentLine.Offset;
        int to   = tv.VisualLines[^1].LastDocumentLine.EndOffset;
        foreach (var (s, l) in items) {
            if (s + l < from || s > to || s + l > doc.TextLength) continue;
            var geo = new BackgroundGeometryBuilder { CornerRadius = 2 };
            geo.AddSegment(tv, new TextSegment { StartOffset = s, Length = l });
            var g = geo.CreateGeometry();
            if (g is not null) dc.DrawGeometry(brush, null, g);
        }
    }

    private static SolidColorBrush Brush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}

/// <summary>
/// IDE-style squiggly diagnostics (red/yellow/blue wavy underlines) for
/// language-server diagnostics. Items are (startOffset, endOffset, severity, message).
/// </summary>
public sealed class DiagnosticRenderer : IBackgroundRenderer {
    /// <summary>
    /// Start and End are document offsets; Message is ignored when drawing.
    /// </summary>
    public List<(int Start, int End, DiagnosticSeverity Severity, string Message)> Items { get; } = [];

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext dc) {
        if (Items.Count == 0 || !textView.VisualLinesValid) return;
        var doc  = textView.Document;
        int from = textView.VisualLines[0].FirstDocumentLine.Offset;
        int to   = textView.VisualLines[^1].LastDocumentLine.EndOffset;
        foreach (var (start, end, sev, _) in Items) {
            // A diagnostic may run past the document end here, because End is clamped below
            // instead of being skipped.
            if (end < from || start > to || start > doc.TextLength) continue;
            var col = sev switch {
                DiagnosticSeverity.Error   => Color.FromRgb(0xFF, 0x4D, 0x6D),
                DiagnosticSeverity.Warning => Color.FromRgb(0xFF, 0xC2, 0x4D),
                _                          => Color.FromRgb(0x4D, 0x9C, 0xFF),
            };
            var pen = new Pen(new SolidColorBrush(col), 1.2); pen.Freeze();
            // The segment is at least one character long and stops at the document end. An empty
            // diagnostic at 10–10 draws over 10–11, and one at 98–120 in a 100-character text
            // draws over 98–100.
            var seg = new TextSegment { StartOffset = start, EndOffset = Math.Min(doc.TextLength, Math.Max(end, start + 1)) };
            var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, seg);
            foreach (var r in rects) {
                double y = r.Bottom - 1;          // baseline-ish
                // Zigzag along the bottom of the rect.
                var g = new StreamGeometry();
                using (var ctx = g.Open()) {
                    ctx.BeginFigure(new Point(r.Left, y), false, false);
                    bool up = true;
                    // x steps by 2 while y alternates between 2 px above the baseline and the
                    // baseline itself. A rect from 0 to 6 gives the points (2,y-2), (4,y),
                    // (6,y-2), (8,y), so the wave runs slightly past the right edge.
                    for (double x = r.Left + 2; x <= r.Right + 2; x += 2) {
                        ctx.LineTo(new Point(x, up ? y - 2 : y), true, true);
                        up = !up;
                    }
                }
                g.Freeze();
                // The wave is only stroked with the severity pen and has no fill.
                dc.DrawGeometry(null, pen, g);
            }
        }
    }
}
