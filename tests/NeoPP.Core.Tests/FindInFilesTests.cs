/*
 * Runs FindInFiles over a temporary folder whose files exercise the pattern filter, a subfolder,
 * binary content, a size limit and a UTF-16 file with BOM. The constructor builds the tree before
 * every test and Dispose deletes it, so a Replace in one test cannot affect another.
 */
using System.Text;
using NeoPP.Core.Text;
using NeoPP.Core.Tools;

namespace NeoPP.Core.Tests;

public sealed class FindInFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("neopp-fif-").FullName;

    public FindInFilesTests()
    {
        Write("a.cs", "int foo = 1;\r\nFoo(foo);\r\nfoobar();\r\n");
        Write("b.txt", "x\rfoo\n");
        Write("c.md", "foo");                                   // nicht im Filter
        Write("sub/d.cs", "// foo\n");
        // The NUL byte marks this file as binary, so it is neither searched nor rewritten.
        File.WriteAllBytes(Path.Combine(_dir, "bin.cs"), "foo\0foo"u8.ToArray());
        Write("big.txt", "foo" + new string('x', 200));         // über der Größe
        File.WriteAllBytes(Path.Combine(_dir, "u16.txt"), TextFile.Encode("foo bar\r\n", FileEncoding.Utf16LeBom));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private void Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The filter list is split on ';' and matched regardless of case, so *.TXT also takes b.txt.
    /// The last argument is the size limit that big.txt exceeds.
    /// </summary>
    private static FindInFiles.Options Opts(string query, bool regex, bool matchCase, bool word, bool recursive = true) =>
        new(query, regex, matchCase, word, "*.cs; *.TXT", recursive, 100);

    [Theory]
    // Ganzes Wort und Groß-/Kleinschreibung: "Foo" und "foobar" fallen weg.
    [InlineData("foo", false, true, true, true,
        "a.cs:1:5:3:int foo = 1;|a.cs:2:5:3:Foo(foo);|b.txt:2:1:3:foo|sub/d.cs:1:4:3:// foo|u16.txt:1:1:3:foo bar")]
    // Muster ohne Groß-/Kleinschreibung, nur der oberste Ordner.
    [InlineData(@"f(o)\1\w*\(", true, false, false, false, "a.cs:2:1:4:Foo(foo);|a.cs:3:1:7:foobar();")]
    public void Search_FiltersFoldersAndSkipsBinaryAndOversized(string query, bool regex, bool matchCase, bool word, bool recursive, string expected)
    {
        var hits = FindInFiles.Search(_dir, Opts(query, regex, matchCase, word, recursive));
        // Hits are rendered as path:line:column:length:text with 1-based line and column, then
        // sorted ordinally so folder enumeration order does not matter. The regex case searches
        // only the top folder; its backreference pattern matches Foo( with length 4 and foobar(
        // with length 7.
        Assert.Equal(expected, string.Join("|", hits
            .Select(h => $"{Path.GetRelativePath(_dir, h.Path).Replace('\\', '/')}:{h.Line}:{h.Column}:{h.Length}:{h.LineText}")
            .Order(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Replace returns (files changed, replacements). With f(o+)\b, foobar is skipped because no
    /// word boundary follows oo, which leaves 5 matches in a.cs, b.txt, sub/d.cs and u16.txt.
    /// Literal foo also hits foobar, giving 6, and inserts $1 unchanged.
    /// </summary>
    [Theory]
    [InlineData(@"f(o+)\b", true, "<$1>", "<oo> bar\r\n", 5)]
    [InlineData("foo", false, "<$1>", "<$1> bar\r\n", 6)]  // auch in "foobar"
    public void Replace_GroupsOnlyInRegexMode_KeepsEncoding(string query, bool regex, string replacement, string expected, int count)
    {
        Assert.Equal((4, count), FindInFiles.Replace(_dir, Opts(query, regex, true, false), replacement));
        // The UTF-16 file must come back in the same encoding with its FF FE BOM, and the
        // filtered-out and binary files must stay untouched.
        var u16 = Path.Combine(_dir, "u16.txt");
        var loaded = TextFile.Load(u16);
        Assert.Equal((expected, FileEncoding.Utf16LeBom), (loaded.Text, loaded.Encoding));
        Assert.Equal([0xFF, 0xFE], File.ReadAllBytes(u16)[..2]);
        Assert.Equal("foo", File.ReadAllText(Path.Combine(_dir, "c.md")));
        Assert.StartsWith("foo\0", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_dir, "bin.cs"))));
    }
}
