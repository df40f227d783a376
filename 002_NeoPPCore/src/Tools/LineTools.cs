namespace NeoPP.Core.Tools;

/// <summary>Zeilenwerkzeuge: arbeiten auf dem Text der Auswahl oder des Dokuments.</summary>
public static class LineTools
{
    /// <summary>
    /// Zerlegt an CRLF, LF und CR. <paramref name="newline"/> ist der erste Umbruch des Textes
    /// (CRLF, wenn keiner vorkommt). "a\n" gibt ["a", ""].
    /// </summary>
    public static string[] Split(string text, out string newline)
    {
        var i = text.IndexOfAny(['\r', '\n']);
        newline = i < 0 ? "\r\n" : text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : text[i].ToString();
        return text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
    }
}
