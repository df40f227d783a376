/*
 * Wraps a language-server completion entry as an AvalonEdit completion item. Each read of Content
 * builds a fresh list row from a kind glyph, the label and a dimmed detail, and the tooltip shows
 * the documentation, or the detail when there is none. When the user picks the item, Complete
 * writes text into the document. If the entry carries a text edit, its LSP range is turned into
 * offsets through LspManager.ToOffset; otherwise the segment AvalonEdit tracked is replaced with
 * InsertText.
 */
namespace NeoPP.Editor;

using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using NeoPP.Core.Lsp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// AvalonEdit completion item backed by an LSP completion entry. Icons are drawn
/// with vector glyphs (no image assets required).
/// </summary>
public sealed class LspCompletionData(CompletionEntry entry) : ICompletionData {
    private readonly CompletionEntry _entry = entry;
    public ImageSource? Image => null;
    public string Text => _entry.Label;
    public object Content {
        get {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            p.Children.Add(new TextBlock {
                Text     = KindGlyph(_entry.Kind),
                Width    = 22,
                Foreground = KindBrush(_entry.Kind),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            p.Children.Add(new TextBlock { Text = _entry.Label });
            p.Children.Add(new TextBlock {
                Text   = _entry.Detail is null ? "" : "  " + _entry.Detail,
                Opacity = .55, MaxWidth = 380, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            return p;
        }
    }
    public object? Description => _entry.Documentation ?? _entry.Detail;
    /// <summary>
    /// Every item returns the same priority, so priority never favours one entry over another.
    /// </summary>
    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs) {
        if (_entry.Edit is { } edit) {
            var doc = textArea.Document;
            int start = LspManager.ToOffset(doc, edit.Range.Start);
            // The end is the larger of the edit's end and the tracked segment's end, so text typed
            // after the server computed the range is replaced too: an edit ending at offset 10
            // while the user has typed to 13 removes up to 13.
            int end   = Math.Max(LspManager.ToOffset(doc, edit.Range.End), completionSegment.EndOffset);
            doc.Replace(start, end - start, edit.NewText);
        } else {
            textArea.Document.Replace(completionSegment, _entry.InsertText);
        }
    }

    /// <summary>
    /// Kind numbers are grouped as the trailing comments label them; any unlisted kind falls back
    /// to the variable glyph.
    /// </summary>
    private static string KindGlyph(int kind) => kind switch {
        2 or 3 or 4        => "\uE8C1",   // method
        5 or 10            => "\uE8EC",   // field/property
        6                  => "\uE943",   // variable
        7 or 8 or 22       => "\uE7B8",   // class/interface/struct
        9                  => "\uE8B7",   // module
        13 or 20           => "\uE8FD",   // enum
        14                 => "\uE8D7",   // keyword
        15                 => "\uE8C8",   // snippet
        16 or 17           => "\uE8A5",   // color/file
        _                  => "\uE943",
    };
    /// <summary>
    /// Only method, type and keyword kinds get their own colour; every other kind uses the
    /// grey-blue default, and each call builds a new brush.
    /// </summary>
    private static Brush KindBrush(int kind) => kind switch {
        2 or 3 or 4     => new SolidColorBrush(Color.FromRgb(0x2B, 0xFF, 0xA3)),
        7 or 8 or 22    => new SolidColorBrush(Color.FromRgb(0x7C, 0x4D, 0xFF)),
        14              => new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
        _               => new SolidColorBrush(Color.FromRgb(0x9A, 0xAB, 0xC7)),
    };
}
