/*
 * Computes fold regions for curly braces in one pass over the text, keeping a stack of open-brace
 * offsets and ignoring braces inside line comments, block comments and quoted strings, then hands
 * the sorted regions to the folding manager.
 */
namespace NeoPP.Editor;

using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

/// <summary>Klammer-Regionen: { } per Zaehler, mit String/Kommentar-Erkennung.
/// Nach Strategie-Schnittstelle (Richtung AvalonEdit FoldingStrategy) umgesetzt.</summary>
public sealed class BraceFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var newFoldings = new List<NewFolding>();
        var stack = new Stack<int>();
        var text = document.Text;
        // At most one of these modes is active at a time, and braces are counted only while none
        // is set.
        bool inString = false, inLine = false, inBlock = false;
        char quote = '\0';

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var n = i + 1 < text.Length ? text[i + 1] : '\0';

            if (inLine) { if (c == '\n') inLine = false; continue; }
            if (inBlock) { if (c == '*' && n == '/') { inBlock = false; i++; } continue; }
            if (inString)
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                if (c == '\\') { i++; continue; }
                // A newline also ends a string, so an unterminated quote affects only its own
                // line.
                if (c == quote || c == '\n') inString = false;
                continue;
            }

            if (c == '/' && n == '/') { inLine = true; continue; }
            if (c == '/' && n == '*') { inBlock = true; i++; continue; }
            if (c is '"' or '\'' or '`')
            {
                inString = true;
                quote = c;
                continue;
            }

            // An unmatched closing brace is ignored, and opening braces left on the stack produce
            // no region.
            if (c == '{') stack.Push(i);
            else if (c == '}' && stack.Count > 0)
            {
                var start = stack.Pop();
                var end = i + 1;
                // nur Regionen, die mehr als eine Zeile umfassen
                if (document.GetLineByOffset(start).LineNumber < document.GetLineByOffset(i).LineNumber)
                    newFoldings.Add(new NewFolding(start, end));
            }
        }

        // AvalonEdit erwartet die Regionen nach Startoffset sortiert.
        newFoldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        manager.UpdateFoldings(newFoldings, -1);
    }
}
