/*
 * Pins down TextFile's encoding detection and round trip. Decode picks an encoding from a BOM or
 * the bytes and strips the BOM, and Save then Load keeps encoding and BOM. The line-ending
 * helpers, CanRepresent and LooksBinary are checked on small inputs, with bytes given as hex.
 */
using System.Text;
using NeoPP.Core.Text;

namespace NeoPP.Core.Tests;

public class TextFileTests
{
    /// <summary>
    /// Without a BOM, input of at least 8 bytes with NULs in alternate positions is taken as
    /// UTF-16, and the side the NULs fall on gives the byte order. Valid UTF-8 stays Utf8 even when
    /// cut short at the end, which decodes as U+FFFD. Bytes invalid as UTF-8, overlong forms
    /// included, fall back to Ansi, and empty input is Utf8 with empty text.
    /// </summary>
    [Theory]
    [InlineData("EFBBBF68C3A4", FileEncoding.Utf8Bom, "hä")]
    [InlineData("FFFE6800E400", FileEncoding.Utf16LeBom, "hä")]
    [InlineData("FEFF006800E4", FileEncoding.Utf16BeBom, "hä")]
    [InlineData("61000A00620063006400", FileEncoding.Utf16LeBom, "a\nbcd")]
    [InlineData("00610062006300640065", FileEncoding.Utf16BeBom, "abcde")]
    [InlineData("6100620063", FileEncoding.Utf8, "a\0b\0c")] // unter 8 Bytes kein UTF-16-Raten
    [InlineData("4772C3BCC39F65", FileEncoding.Utf8, "Grüße")]
    [InlineData("61E282", FileEncoding.Utf8, "a\uFFFD")] // am Ende abgeschnitten
    [InlineData("4772FCDF6580", FileEncoding.Ansi, "Grüße€")]
    [InlineData("C0AF", FileEncoding.Ansi, "À¯")] // überlange Form
    [InlineData("", FileEncoding.Utf8, "")]
    public void Decode_detects_encoding_and_skips_bom(string hex, FileEncoding encoding, string text)
    {
        var loaded = TextFile.Decode(Convert.FromHexString(hex));
        Assert.Equal((encoding, text), (loaded.Encoding, loaded.Text));
    }

    [Theory]
    [InlineData(FileEncoding.Utf8, "")]
    [InlineData(FileEncoding.Utf8Bom, "EFBBBF")]
    [InlineData(FileEncoding.Utf16LeBom, "FFFE")]
    [InlineData(FileEncoding.Utf16BeBom, "FEFF")]
    [InlineData(FileEncoding.Ansi, "")]
    public void Save_then_Load_keeps_encoding_and_bom(FileEncoding encoding, string bom)
    {
        // Saving twice checks that an existing file is overwritten and that no temporary file is
        // left beside it. The load must report LF and false as its last value, and Ansi must carry
        // ü, ß and €.
        var dir = Directory.CreateTempSubdirectory("neopp-test").FullName;
        try
        {
            var path = Path.Combine(dir, "a.txt");
            TextFile.Save(path, "alt", encoding);
            TextFile.Save(path, "Grüße\n€\n", encoding); // überschreibt die vorhandene Datei
            Assert.Equal([path], Directory.GetFiles(dir)); // keine Temp-Datei bleibt liegen
            Assert.StartsWith(bom, Convert.ToHexString(File.ReadAllBytes(path)));
            Assert.Equal(new LoadedText("Grüße\n€\n", encoding, LineEnding.Lf, false), TextFile.Load(path));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Each break kind is counted, with CRLF counted once rather than as CR plus LF, and the most
    /// common kind wins. Ties go to CRLF over LF and LF over CR, text without breaks reports CrLf,
    /// and mixed turns true once two kinds occur.
    /// </summary>
    [Theory]
    [InlineData("abc", LineEnding.CrLf, false)]
    [InlineData("a\nb\n", LineEnding.Lf, false)]
    [InlineData("a\r\nb\nc\r\n", LineEnding.CrLf, true)]
    [InlineData("a\nb\r\n", LineEnding.CrLf, true)]
    [InlineData("a\nb\r", LineEnding.Lf, true)]
    [InlineData("a\rb\r\nc\r", LineEnding.Cr, true)]
    public void DetectLineEnding_counts_crlf_once(string text, LineEnding ending, bool mixed)
        => Assert.Equal((ending, mixed), TextFile.DetectLineEnding(text));

    /// <summary>
    /// The input's \r\r counts as two breaks, so every target leaves an empty line between c and d.
    /// </summary>
    [Theory]
    [InlineData(LineEnding.Lf, "a\nb\nc\n\nd")]
    [InlineData(LineEnding.CrLf, "a\r\nb\r\nc\r\n\r\nd")]
    [InlineData(LineEnding.Cr, "a\rb\rc\r\rd")]
    public void ConvertLineEndings_unifies_all_breaks(LineEnding target, string expected)
        => Assert.Equal(expected, TextFile.ConvertLineEndings("a\r\nb\nc\r\rd", target));

    /// <summary>
    /// Ansi accepts ü, ß and € but not the Japanese characters; Utf8 accepts those and an emoji as
    /// well.
    /// </summary>
    [Theory]
    [InlineData("Grüße €", FileEncoding.Ansi, true)]
    [InlineData("日本", FileEncoding.Ansi, false)]
    [InlineData("日本😀", FileEncoding.Utf8, true)]
    public void CanRepresent_rejects_non_ansi_characters(string text, FileEncoding encoding, bool expected)
        => Assert.Equal(expected, TextFile.CanRepresent(text, encoding));

    /// <summary>
    /// A NUL byte marks the data as binary unless the bytes look like UTF-16 with or without a BOM.
    /// The five-byte case with a single NUL counts as binary.
    /// </summary>
    [Theory]
    [InlineData("48656C6C6F", false)]
    [InlineData("6100620063006400", false)] // UTF-16 ohne BOM
    [InlineData("FFFE0000", false)]
    [InlineData("89504E470D0A1A0A0000000D", true)]
    [InlineData("6162630064", true)]
    public void LooksBinary_on_nul_bytes_except_utf16(string hex, bool expected)
        => Assert.Equal(expected, TextFile.LooksBinary(Convert.FromHexString(hex)));
}
