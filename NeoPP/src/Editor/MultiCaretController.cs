/*
 * Adds multiple carets and selections to an AvalonEdit editor. The primary caret stays in
 * AvalonEdit's own caret and selection, and the extra ones are kept in Secondary. Each gesture
 * works the same way: All() joins the extra selections with the primary, a MultiEdit operation
 * turns that list into a new one, and Set() splits the result back into the primary and the extras
 * and redraws. Edits made through Apply are flagged so that the document-change handler does not
 * treat them as outside edits. Any other change to the document removes every extra caret.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using NeoPP.Core.MultiCursor;
using Selection = NeoPP.Core.MultiCursor.Selection;

namespace NeoPP.Editor
{
    /// <summary>
    /// Owns the secondary selections layered over AvalonEdit. Gestures carry the Core
    /// model semantics; this class only routes them and renders what is stored.
    /// </summary>
    public sealed class MultiCaretController
    {
        /// <summary>
        /// Extra selections only; the primary is never stored here and is rebuilt from AvalonEdit
        /// on each All() call.
        /// </summary>
        private readonly TextEditor _editor;
        private readonly DocumentBuffer _buffer;
        /// <summary>
        /// True only while Apply runs, so the edits Apply itself makes do not trigger the
        /// clear-on-change handler.
        /// </summary>
        private bool _applying;

        public List<Selection> Secondary { get; } = new List<Selection>();
        public event Action Changed;

        public MultiCaretController(TextEditor editor)
        {
            _editor = editor;
            _buffer = new DocumentBuffer(editor.Document);
            editor.TextArea.TextView.BackgroundRenderers.Add(new MultiCaretRenderer(this));
            editor.TextArea.PreviewKeyDown += OnPreviewKeyDown;
            editor.TextArea.TextEntering += OnTextEntering;
            editor.TextArea.PreviewMouseLeftButtonDown += OnMouseDown;
            // Offsets in Secondary are not adjusted here when the text changes, so any edit not
            // routed through Apply (a plain single-caret edit or an undo) drops the extra carets
            // instead of leaving them at the wrong offsets.
            editor.Document.Changed += (_, _) => { if (!_applying && Secondary.Count > 0) Clear(); };
        }

        public bool Active => Secondary.Count > 0;

        private List<Selection> All()
        {
            var area = _editor.TextArea;
            // The anchor is the end of the selection opposite the caret: for a selection from 10
            // to 15 with the caret at 10, this gives Selection(15, 10).
            var primary = area.Selection.IsEmpty
                ? Selection.At(area.Caret.Offset)
                : new Selection(area.Caret.Offset == area.Selection.SurroundingSegment.Offset
                    ? area.Selection.SurroundingSegment.EndOffset
                    : area.Selection.SurroundingSegment.Offset, area.Caret.Offset);

            // The primary goes last, which matches the default primaryIndex of -1 in Set.
            return [.. Secondary, primary];
        }

        private void Set(List<Selection> all, int primaryIndex = -1)
        {
            all = MultiEdit.Normalize(all);
            // If normalization leaves nothing, the current carets and selection are left as they
            // are.
            if (all.Count == 0) return;

            // An index out of range, including the default -1, picks the last normalized entry as
            // the primary.
            var primaryNormalized = primaryIndex >= 0 && primaryIndex < all.Count
                ? primaryIndex
                : all.Count - 1;
            var primary = all[primaryNormalized];

            Secondary.Clear();
            for (var index = 0; index < all.Count; index++)
                if (index != primaryNormalized) Secondary.Add(all[index]);

            var area = _editor.TextArea;
            area.Caret.Offset = primary.Caret;
            area.Selection = primary.IsEmpty
                ? ICSharpCode.AvalonEdit.Editing.Selection.Create(area, primary.Caret, primary.Caret)
                : ICSharpCode.AvalonEdit.Editing.Selection.Create(area, primary.Anchor, primary.Caret);
            area.Caret.BringCaretToView();
            // The extra carets are drawn by MultiCaretRenderer, so the caret layer has to be
            // redrawn after each change.
            area.TextView.InvalidateLayer(KnownLayer.Caret);
            Changed?.Invoke();
        }

        public void Clear()
        {
            if (Secondary.Count == 0) return;
            Secondary.Clear();
            _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Caret);
            Changed?.Invoke();
        }

        public void AddNextOccurrence() => Set(MultiEdit.AddNextOccurrence(_buffer, All(), true));

        public void SelectAllOccurrences() => Set(MultiEdit.SelectAllOccurrences(_buffer, All(), true));

        /// <summary>
        /// Passes index 0 so the first normalized entry becomes the primary, where the other
        /// gestures keep the last one.
        /// </summary>
        public void AddCaretAbove() => Set(MultiEdit.AddCaretVertical(_buffer, All(), -1), 0);

        public void AddCaretBelow() => Set(MultiEdit.AddCaretVertical(_buffer, All(), +1));

        public void CaretsAtLineEnds()
        {
            var area = _editor.TextArea;
            // Needs a non-empty primary selection; only that selection is read, not the extra
            // ones.
            if (area.Selection.IsEmpty) return;

            var doc = _editor.Document;
            var first = doc.GetLineByOffset(area.Selection.SurroundingSegment.Offset).LineNumber;
            // A selection that ends at the very start of a line still counts that line, so it gets
            // a caret too.
            var last = doc.GetLineByOffset(area.Selection.SurroundingSegment.EndOffset).LineNumber;
            var list = new List<Selection>();
            for (var line = first; line <= last; line++)
            {
                var l = doc.GetLineByNumber(line);
                list.Add(Selection.At(l.EndOffset));
            }
            // The existing selections are replaced rather than added to, and the caret at the last
            // line becomes the primary.
            Set(list);
        }

        // ------------------------------------------------------------------
        // Input routing.
        // ------------------------------------------------------------------

        private void Apply(Func<List<Selection>, List<Selection>> op)
        {
            // The flag is set before BeginUpdate and cleared only after EndUpdate, so it stays on
            // for every change the operation makes. BeginUpdate groups those changes into one undo
            // step.
            _applying = true;
            try
            {
                _editor.Document.BeginUpdate();
                try { Set(op(All())); }
                finally { _editor.Document.EndUpdate(); }
            }
            finally { _applying = false; }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var mods = Keyboard.Modifiers;
            // Only a single click with Ctrl and no other modifier acts here; double-clicks and
            // other modifier combinations fall through to the code below.
            if (mods == ModifierKeys.Control && e.ClickCount == 1)
            {
                var position = _editor.GetPositionFromPoint(e.GetPosition(_editor));
                // A click that doesn't land on a text position does nothing and is left for
                // AvalonEdit to handle.
                if (position == null) return;
                var offset = _editor.Document.GetOffset(position.Value.Location);

                var list = All();
                var existing = list.FindIndex(s => s.IsEmpty && s.Caret == offset);
                // Ctrl-click toggles a caret: clicking an existing empty caret removes it, unless
                // it is the only selection left; otherwise a caret is added at that spot.
                if (existing >= 0 && list.Count > 1) list.RemoveAt(existing);
                else list.Add(Selection.At(offset));
                Set(list);
                e.Handled = true;
                return;
            }

            // A plain click with extra carets clears them and is not marked handled, so AvalonEdit
            // still moves the primary caret.
            if (Active && mods == ModifierKeys.None) Clear();
        }

        private void OnTextEntering(object sender, TextCompositionEventArgs e)
        {
            if (!Active || string.IsNullOrEmpty(e.Text)) return;
            // A typed CR or LF is replaced with the document's own line ending, so every caret
            // inserts the same newline.
            var text = e.Text == "\r" || e.Text == "\n"
                ? _editor.Options.NewLineForCurrentDocument(_editor.Document)
                : e.Text;
            Apply(s => MultiEdit.Insert(_buffer, s, text));
            // Marked handled because the primary caret is already part of the list Apply edited;
            // letting AvalonEdit insert too would type the text twice at it.
            e.Handled = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!Active) return;

            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            var word = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // Ctrl+Up and Ctrl+Down map to no move, so they fall through to AvalonEdit's own
            // handling. Ctrl only changes Left and Right into word moves.
            CaretMove? move = e.Key switch
            {
                Key.Left => word ? CaretMove.WordLeft : CaretMove.Left,
                Key.Right => word ? CaretMove.WordRight : CaretMove.Right,
                Key.Up when !word => CaretMove.Up,
                Key.Down when !word => CaretMove.Down,
                Key.Home => CaretMove.Home,
                Key.End => CaretMove.End,
                _ => null
            };

            // Shift extends each selection instead of collapsing it.
            if (move is { } m)
            {
                Set(MultiEdit.Move(_buffer, All(), m, shift));
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                case Key.Back:
                    Apply(s => MultiEdit.Backspace(_buffer, s));
                    e.Handled = true;
                    break;
                case Key.Delete:
                    Apply(s => MultiEdit.DeleteForward(_buffer, s));
                    e.Handled = true;
                    break;
                case Key.Enter:
                    var nl = _editor.Options.NewLineForCurrentDocument(_editor.Document);
                    Apply(s => MultiEdit.Insert(_buffer, s, nl));
                    e.Handled = true;
                    break;
                case Key.Tab:
                    Apply(s => MultiEdit.Insert(_buffer, s, _editor.Options.IndentationString));
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Clear();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Distributes a copied multi-selection back across the session, line by line,
        /// when the copy count matches the caret count: the idiomatic paste.
        /// </summary>
        public bool Paste(string text)
        {
            if (!Active) return false;
            var list = All();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // A trailing newline leaves one extra empty piece: with 2 carets, "a\nb\n" splits into
            // ["a","b",""], which is cut down to ["a","b"].
            if (lines.Length == list.Count + 1 && lines[^1].Length == 0)
                lines = lines[..^1];

            // When the line count matches the caret count, each selection gets its own line by
            // index; otherwise every caret gets the whole text.
            Apply(s => lines.Length == list.Count
                ? MultiEdit.Insert(_buffer, s, i => lines[i])
                : MultiEdit.Insert(_buffer, s, text));
            return true;
        }

        public string CopyText()
        {
            // Returns null when there are no extra carets.
            if (!Active) return null;
            var doc = _editor.Document;
            // Each selection's text is joined with a line break, so copying three selections gives
            // three lines that Paste can later spread back over three carets. Empty selections
            // give empty lines.
            return string.Join(Environment.NewLine,
                MultiEdit.Normalize(All()).ConvertAll(s => doc.GetText(s.Start, s.Length)));
        }
    }

    internal static class OptionsExtensions
    {
        public static string NewLineForCurrentDocument(this TextEditorOptions _,
            ICSharpCode.AvalonEdit.Document.TextDocument doc)
        {
            // Documents with a single line have no delimiter to copy, so the system line ending is
            // used for them.
            if (doc.LineCount <= 1) return Environment.NewLine;
            var line = doc.GetLineByNumber(1);
            // Otherwise the first line's delimiter sets the newline for the whole document.
            return doc.GetText(line.EndOffset, line.DelimiterLength);
        }
    }
}
