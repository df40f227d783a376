using System.Text;

namespace NeoPP.Core.Text;

/// <summary>
/// Ergebnis des Dekodierens: Text plus erkannte Codierung und Zeilenumbruch-Stil.
/// Diese Infos bestimmen beim Speichern die Byte-Repraesentation (immer implizit).
/// </summary>
public sealed record LoadedText(string Text, FileEncoding Encoding, LineEnding LineEnding, bool HadMixedLineEndings);

public static class TextFile
{
    /// <summary>
    /// Registers the code-page provider before any member runs; without it, GetEncoding(1252)
    /// throws on .NET 8.
    /// </summary>
    static TextFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Notepads Ansi = System-ANSI = Windows-1252 (West-Europa).</summary>
    public static Encoding Ansi => Encoding.GetEncoding(1252);

    /// <summary>
    /// Any value not listed, including Ansi, falls to the ANSI label.
    /// </summary>
    public static string Label(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 => "UTF-8",
        FileEncoding.Utf8Bom => "UTF-8 mit BOM",
        FileEncoding.Utf16LeBom => "UTF-16 LE",
        FileEncoding.Utf16BeBom => "UTF-16 BE",
        _ => "ANSI (Windows-1252)",
    };

    public static string Label(LineEnding e) => e switch
    {
        LineEnding.CrLf => "Windows (CR LF)",
        LineEnding.Lf => "Unix (LF)",
        _ => "Macintosh (CR)",
    };

    public static string Sequence(LineEnding e) => e switch
    {
        LineEnding.CrLf => "\r\n",
        LineEnding.Lf => "\n",
        _ => "\r",
    };

    // ----------------------------------------------------------- laden

    public static LoadedText Decode(byte[] data)
    {
        // The BOM is skipped so it does not decode into a leading U+FEFF.
        var (enc, bomLen) = Detect(data);
        var text = Get(enc).GetString(data, bomLen, data.Length - bomLen);
        // Runs on the decoded text, so CR and LF are counted correctly for UTF-16 as well.
        var (le, mixed) = DetectLineEnding(text);
        return new LoadedText(text, enc, le, mixed);
    }

    public static LoadedText Load(string path) => Decode(File.ReadAllBytes(path));

    // ----------------------------------------------------------- speichern

    /// <summary>BOM wird implizit kodiert: Utf8Bom erhaelt wieder das UTF-8-BOM.</summary>
    public static byte[] Encode(string text, FileEncoding encoding)
    {
        var enc = Get(encoding);
        // Get never emits a preamble, so the BOM is added here only; Utf8 gets none and Utf8Bom
        // gets one.
        byte[] bom = encoding switch
        {
            FileEncoding.Utf8Bom => [0xEF, 0xBB, 0xBF],
            FileEncoding.Utf16LeBom => [0xFF, 0xFE],
            FileEncoding.Utf16BeBom => [0xFE, 0xFF],
            _ => [],
        };
        var body = enc.GetBytes(text);
        if (bom.Length == 0) return body;
        var all = new byte[bom.Length + body.Length];
        bom.CopyTo(all, 0);
        body.CopyTo(all, bom.Length);
        return all;
    }

    /// <summary>Atomar: erst in temporaere Datei, dann Rename - kein Datenverlust bei Absturz.</summary>
    public static void Save(string path, string text, FileEncoding encoding)
    {
        var bytes = Encode(text, encoding);
        // The temp file sits in the target's folder so Move is a rename on the same volume:
        // "notes.txt" gives ".notes.txt.neopp-tmp".
        var tmp = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(path))!,
            "." + Path.GetFileName(path) + ".neopp-tmp");
        File.WriteAllBytes(tmp, bytes);
        try
        {
            if (File.Exists(path))
            {
                // Attributes are read before the move because the temp file brings its own. They
                // are reapplied without ReadOnly.
                var attrs = File.GetAttributes(path);
                File.Move(tmp, path, overwrite: true);
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        catch
        {
            // Delete errors are swallowed so the original exception is what propagates.
            try { File.Delete(tmp); } catch { /* ignore */ }
            throw;
        }
    }

    /// <summary>
    /// Kann der Text in dieser Codierung verlustfrei gespeichert werden?
    /// ANSI = Single-Byte-Windows-1252: Zeichen ausserhalb davon (?, Emoji...) gingen beim
    /// Speichern still als '?' verloren - den Status "Kodieren" (Nicht-ANSI-Zeichen) gibt es
    /// bei Notepad gerade fuer diesen Fall. Vor dem Speichern pruefen und warnen.
    /// </summary>
    public static bool CanRepresent(string text, FileEncoding encoding)
    {
        if (encoding != FileEncoding.Ansi) return true; // UTF-8/UTF-16 kodieren alles Unicode
        // The exception fallback makes a lossy character throw instead of becoming '?'.
        var enc = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        try { enc.GetBytes(text); return true; }            // CA1031: spezifischer Catch-Typ,
        catch (EncoderFallbackException) { return false; }  // nicht die generische Exception abfangen
    }

    // ----------------------------------------------------------- interna

    private static Encoding Get(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 or FileEncoding.Utf8Bom => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        FileEncoding.Utf16LeBom => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
        FileEncoding.Utf16BeBom => new UnicodeEncoding(bigEndian: true, byteOrderMark: false),
        _ => Ansi,
    };

    /// <summary>
    /// Erkennung wie Notepad: BOM hat Vorrang, sonst Heuristik (BOM-lose UTF-16-Dateien
    /// per NUL-Byte-Muster), sonst gueltiges UTF-8 pruefen, sonst Ansi.
    /// </summary>
    public static (FileEncoding Encoding, int BomLength) Detect(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return (FileEncoding.Utf8Bom, 3);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return (FileEncoding.Utf16LeBom, 2);
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return (FileEncoding.Utf16BeBom, 2);

        // Below 8 bytes the NUL pattern is not trusted, so detection falls through to the UTF-8
        // check.
        if (data.Length >= 8)
        {
            int evenNul = 0, oddNul = 0;
            // At most the first 4096 bytes, rounded down to even so data[i + 1] stays in range:
            // 4097 bytes give 4096, 9 give 8.
            int sample = Math.Min(data.Length, 4096) & ~1;
            for (int i = 0; i < sample; i += 2)
            {
                if (data[i] == 0) evenNul++;
                if (data[i + 1] == 0) oddNul++;
            }
            // ASCII text in UTF-16 LE puts a NUL in every odd byte. With 4096 bytes (2048 pairs),
            // this needs more than 1024 odd NULs and at most 102 even ones; 8 bytes allow none.
            if (oddNul > sample / 4 && evenNul <= sample / 40) return (FileEncoding.Utf16LeBom, 0);
            if (evenNul > sample / 4 && oddNul <= sample / 40) return (FileEncoding.Utf16BeBom, 0);
        }

        // Empty input counts as valid UTF-8.
        return IsValidUtf8(data) ? (FileEncoding.Utf8, 0) : (FileEncoding.Ansi, 0);
    }

    /// <summary>UTF-8-Multibyte-Check; ein Multibyte-Sequenz am Dateiende (evtl. abgeschnitten) zaehlt noch als gueltig.</summary>
    private static bool IsValidUtf8(ReadOnlySpan<byte> data)
    {
        int i = 0;
        while (i < data.Length)
        {
            byte b = data[i];
            if (b < 0x80) { i++; continue; }
            int n;
            // C2..DF need 1 continuation byte, E0..EF need 2 and F0..F4 need 3. C0 and C1 start
            // only overlong forms and are rejected, as are 80..BF and F5..FF.
            if ((b & 0xE0) == 0xC0 && b >= 0xC2) n = 1;
            else if ((b & 0xF0) == 0xE0) n = 2;
            else if ((b & 0xF8) == 0xF0 && b <= 0xF4) n = 3;
            else return false;
            // The sequence runs past the buffer. A head cut mid-character still counts as UTF-8 if
            // the bytes that are present are continuation bytes.
            if (i + n >= data.Length)
            {
                // abgeschnitten oder letzte Sequenz am Ende: Folgebytes, soweit vorhanden, pruefen
                for (int j = i + 1; j < data.Length; j++)
                    if ((data[j] & 0xC0) != 0x80) return false;
                return true;
            }
            for (int j = 1; j <= n; j++)
                if ((data[i + j] & 0xC0) != 0x80) return false;
            i += n + 1;
        }
        return true;
    }

    public static (LineEnding LineEnding, bool Mixed) DetectLineEnding(string text)
    {
        int crlf = 0, lf = 0, cr = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                // A CR followed by LF counts as one CRLF, and the LF is skipped so it is not
                // counted again.
                if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
                else cr++;
            }
            else if (text[i] == '\n') lf++;
        }
        int kinds = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
        // Ties prefer CrLf, then Lf. Text without breaks gives CrLf and not mixed; 3 CRLF plus 3
        // LF give CrLf and mixed.
        var le = crlf >= lf && crlf >= cr ? LineEnding.CrLf : lf >= cr ? LineEnding.Lf : LineEnding.Cr;
        return (le, kinds > 1);
    }

    /// <summary>Vereinheitlicht alle Zeilenumbrueche auf die Zielvariante.</summary>
    public static string ConvertLineEndings(string text, LineEnding target)
    {
        var sb = new StringBuilder(text.Length + 16);
        string seq = Sequence(target);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                // CRLF is consumed as one break, so "a\r\nb" becomes "a\nb" instead of two breaks.
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                sb.Append(seq);
            }
            else if (c == '\n')
            {
                sb.Append(seq);
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Heuristik: enthaelt der Dateikopf NUL-Bytes (und kein BOM)? → wahrscheinlich binaer.</summary>
    public static bool LooksBinary(ReadOnlySpan<byte> head)
    {
        var (enc, _) = Detect(head);
        // BOM-less UTF-16 is full of NULs by nature, so it is excluded before counting.
        if (enc is FileEncoding.Utf16LeBom or FileEncoding.Utf16BeBom) return false;
        int nul = 0;
        foreach (var b in head) if (b == 0) nul++;
        // Otherwise a single NUL byte is enough.
        return nul > 0;
    }
}
