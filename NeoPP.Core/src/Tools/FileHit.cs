namespace NeoPP.Core.Tools;

/// <summary>
/// Fundstelle einer Suche in einem Ordnerbaum — für die Datei-Liste
/// „Suche in Dateien“ beim Finden-und-Ersetzen.
/// </summary>
public sealed record FileHit(
    string Path,
    int Line,
    int Column,
    int Length,
    string LineText);
