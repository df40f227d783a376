/*
 * Checks the text tools on short inputs: LineTools on whole lines, CaseTools on letters, each
 * ConvertTools encoder against its decoder, JSON and XML formatting, and HashTools over one known
 * text. The cases compare exact strings, so line endings, trailing breaks and spacing are part of
 * what is fixed.
 */
using System.Text.Json;
using System.Xml;
using NeoPP.Core.Tools;

namespace NeoPP.Core.Tests;

public class ToolsTests
{
    /// <summary>
    /// Each line tool keeps whether the text ends with a break and which break it uses, as the desc
    /// case with CRLF and no final break shows. Numeric sort reads a leading number with a decimal
    /// comma, so -1,5 &lt; 2 &lt; 10 x, and lines without a number go last. Whitespace-only lines
    /// count as empty, and duplicates keep their first occurrence.
    /// </summary>
    [Theory]
    [InlineData("asc", "b\na\nc\n", "a\nb\nc\n")]
    [InlineData("desc", "a\r\nc\r\nb", "c\r\nb\r\na")]
    [InlineData("num", "10 x\nohne\n2\n-1,5\n", "-1,5\n2\n10 x\nohne\n")]
    [InlineData("dup", "a\nb\na\nb\n", "a\nb\n")]
    [InlineData("empty", "a\n\n  \nb\n", "a\nb\n")]
    [InlineData("join", "a\nb\nc\n", "a b c\n")]
    [InlineData("tabs", "\tx\tab\tc\n", "    x   ab  c\n")]
    [InlineData("lead", "      x\n \ty\t \n", "\t  x\n\ty\t \n")]
    public void LineTools_KeepFinalBreakAndLineEnding(string tool, string text, string expected)
    {
        // With width 4, tabs advance to the next multiple of 4, so \tx\tab\tc expands into 4, 3
        // and 2 spaces. In lead, six leading spaces become a tab plus two spaces, space-then-tab
        // becomes one tab, and whitespace after the text is kept.
        Func<string, string> f = tool switch
        {
            "asc" => LineTools.SortAscending,
            "desc" => LineTools.SortDescending,
            "num" => LineTools.SortNumeric,
            "dup" => LineTools.RemoveDuplicates,
            "empty" => LineTools.RemoveEmptyLines,
            "join" => t => LineTools.Join(t, " "),
            "tabs" => t => LineTools.TabsToSpaces(t, 4),
            _ => t => LineTools.LeadingSpacesToTabs(t, 4),
        };
        Assert.Equal(expected, f(text));
    }

    /// <summary>
    /// Title uppercases the first letter of each word, also after a hyphen but not after an
    /// apostrophe, and leaves other letters alone, so STOP stays. Sentence uppercases the first
    /// letter of each line and of text after ., ? or ! plus a space, so the b in z.b. stays lower.
    /// Invert swaps case, umlauts included.
    /// </summary>
    [Theory]
    [InlineData("title", "hallo welt, don't STOP-zeichen", "Hallo Welt, Don't STOP-Zeichen")]
    [InlineData("sentence", "  erst. dann? ja!\nneu z.b. so", "  Erst. Dann? Ja!\nNeu z.b. So")]
    [InlineData("invert", "aBc Äö", "AbC äÖ")]
    public void CaseTools_ChangeOnlyTheirLetters(string tool, string text, string expected)
    {
        Func<string, string> f = tool switch
        {
            "title" => CaseTools.Title,
            "sentence" => CaseTools.Sentence,
            _ => CaseTools.Invert,
        };
        Assert.Equal(expected, f(text));
    }

    /// <summary>
    /// Each encoder must produce the expected string and its decoder must restore the original. Hex
    /// and URL encoding work on UTF-8 bytes with uppercase hex digits, URL escapes space as %20 and
    /// also / and +, and HTML escapes double quotes.
    /// </summary>
    [Theory]
    [InlineData("base64", "Grüße", "R3LDvMOfZQ==")]
    [InlineData("hex", "Hi ä", "486920C3A4")]
    [InlineData("url", "a b&ü/+", "a%20b%26%C3%BC%2F%2B")]
    [InlineData("html", "<a href=\"x\">&</a>", "&lt;a href=&quot;x&quot;&gt;&amp;&lt;/a&gt;")]
    public void ConvertTools_EncodeAndDecodeRoundTrip(string kind, string plain, string encoded)
    {
        (Func<string, string> enc, Func<string, string> dec) = kind switch
        {
            "base64" => (ConvertTools.Base64Encode, ConvertTools.Base64Decode),
            "hex" => (ConvertTools.ToHex, ConvertTools.FromHex),
            "url" => (ConvertTools.UrlEncode, ConvertTools.UrlDecode),
            _ => ((Func<string, string>)ConvertTools.HtmlEncode, (Func<string, string>)ConvertTools.HtmlDecode),
        };
        Assert.Equal(encoded, enc(plain));
        Assert.Equal(plain, dec(encoded));
    }

    /// <summary>
    /// JsonFormat indents by two spaces and keeps a duplicate key, the number text 2.50 and an
    /// unescaped ä, and JsonMinify restores the exact input. XmlFormat keeps the declaration, drops
    /// whitespace-only text between elements and writes empty elements with " /&gt;". Line endings
    /// are normalized before comparing, so the newline sequence itself is not fixed.
    /// </summary>
    [Fact]
    public void ConvertTools_FormatJsonAndXml_InvalidThrows()
    {
        const string json = "{\"a\":[1,2.50],\"a\":\"ä\"}";
        var pretty = ConvertTools.JsonFormat(json);
        Assert.Equal("{\n  \"a\": [\n    1,\n    2.50\n  ],\n  \"a\": \"ä\"\n}", pretty.ReplaceLineEndings("\n"));
        Assert.Equal(json, ConvertTools.JsonMinify(pretty));
        Assert.Equal("<?xml version=\"1.0\"?>\n<r>\n  <a x=\"1\" />\n  <b>t</b>\n</r>",
            ConvertTools.XmlFormat("<?xml version=\"1.0\"?><r><a x=\"1\"/>  <b>t</b></r>").ReplaceLineEndings("\n"));
        Assert.ThrowsAny<JsonException>(() => ConvertTools.JsonFormat("{\"a\":}"));
        Assert.Throws<XmlException>(() => ConvertTools.XmlFormat("<a><b></a>"));
    }

    /// <summary>
    /// HashTools.All returns (name, lowercase hex digest) pairs in the order MD5, SHA-1, SHA-256,
    /// SHA-384, SHA-512 for the text abc.
    /// </summary>
    [Fact]
    public void HashTools_AllFiveOfKnownText()
    {
        Assert.Equal(
        [
            ("MD5", "900150983cd24fb0d6963f7d28e17f72"),
            ("SHA-1", "a9993e364706816aba3e25717850c26c9cd0d89d"),
            ("SHA-256", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"),
            ("SHA-384", "cb00753f45a35e8bb5a03d699ac65007272c32ab0eded1631a8b605a43ff5bed8086072ba1e7cc2358baeca134c825a7"),
            ("SHA-512", "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f"),
        ], HashTools.All("abc"));
    }
}
