/*
 * Holds one selection as anchor and caret offsets, and Start, End and Length ignore drag
 * direction: Anchor 10, Caret 4 gives Start 4, Length 6.
 */
namespace NeoPP.Core.MultiCursor;

/// <summary>Auswahl: Anker = Startpunkt des Ziehens, Caret = blinkende Einfuegemarke.</summary>
public readonly record struct Selection(int Anchor, int Caret)
{
    public int Start => Math.Min(Anchor, Caret);
    public int End => Math.Max(Anchor, Caret);
    public int Length => End - Start;
    public bool IsEmpty => Anchor == Caret;

    public static Selection At(int offset) => new(offset, offset);
}
