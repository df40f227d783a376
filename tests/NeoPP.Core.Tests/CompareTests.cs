/*
 * Checks the line diff built by Compare.Lines. It yields one DiffLine per output row with 1-based
 * line numbers, and uses 0 and null for the side a line is missing from.
 */
using NeoPP.Core.Tools;

namespace NeoPP.Core.Tests;

public class CompareTests
{
    [Fact]
    public void Lines_pairs_removed_and_added_within_a_run_showing_originals()
    {
        // Within one run of differing lines, removed and added lines pair up in order as Changed
        // (b with X), and leftovers stay Removed or Added. Rows show the original text even though
        // whitespace and case were ignored, and both CRLF and LF split lines.
        DiffLine[] expected =
        [
            new(DiffKind.Same, 1, "a", 1, "A"),
            new(DiffKind.Changed, 2, "b", 2, "X"),
            new(DiffKind.Removed, 3, "c", 0, null),
            new(DiffKind.Removed, 4, "d", 0, null),
            new(DiffKind.Same, 5, "e f", 3, " e  f"),
            new(DiffKind.Added, 0, null, 4, "g"),
        ];
        Assert.Equal(expected, Compare.Lines("a\nb\nc\nd\ne f", "A\r\nX\r\n e  f\r\ng", ignoreWhitespace: true, ignoreCase: true));
    }

    /// <summary>
    /// Each row is reduced to the first letter of its kind. Two empty texts still compare as one
    /// Same line.
    /// </summary>
    [Theory]
    [InlineData("a\nb", "a\nb\nc", false, false, "SSA")]
    [InlineData("a\nb\nc", "a\nc", false, false, "SRS")]
    [InlineData("a\nb\nc", "x\nb\ny", false, false, "CSC")]
    [InlineData("a  b\nc", "a b \nc", false, false, "CS")]
    [InlineData("a  b\nc", "a b \nc", true, false, "SS")]
    [InlineData("ABC", "abc", false, false, "C")]
    [InlineData("ABC", "abc", false, true, "S")]
    [InlineData("", "", false, false, "S")]
    public void Lines_kinds(string left, string right, bool ignoreWhitespace, bool ignoreCase, string kinds)
        => Assert.Equal(kinds, string.Concat(Compare.Lines(left, right, ignoreWhitespace, ignoreCase).Select(d => d.Kind.ToString()[0])));
}
