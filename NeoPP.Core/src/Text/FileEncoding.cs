namespace NeoPP.Core.Text;

/// <summary>Codierung einer Datei; die BOM-Varianten schreiben beim Speichern ihr BOM.</summary>
public enum FileEncoding
{
    Utf8,
    Utf8Bom,
    Utf16LeBom,
    Utf16BeBom,
    Ansi,
}

/// <summary>Zeilenumbruch-Stil einer Datei.</summary>
public enum LineEnding
{
    CrLf,
    Lf,
    Cr,
}
