namespace NeoPP.Core.MultiCursor;

/// <summary>Text, auf dem MultiEdit arbeitet: Zeichen per Offset, Zeilen 1-basiert.</summary>
public interface ITextBuffer
{
    int Length { get; }
    char CharAt(int offset);
    string GetText(int offset, int length);
    void Replace(int offset, int length, string text);
    int LineCount { get; }
    /// <summary>Start, Länge ohne Umbruch und Länge des Umbruchs der Zeile (1-basiert).</summary>
    (int Start, int Length, int NewlineLength) GetLine(int line);
    int LineOfOffset(int offset);
}

/// <summary>Cursorbewegungen für <see cref="MultiEdit.Move"/>.</summary>
public enum CaretMove
{
    Left,
    Right,
    Up,
    Down,
    Home,
    End,
    WordLeft,
    WordRight,
}
