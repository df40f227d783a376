/*
 * Checks how Languages picks a language from a file path: only the last extension counts, case is
 * ignored, some dot-file names map directly, and anything unknown falls back to plain text.
 */
using NeoPP.Core.Text;

namespace NeoPP.Core.Tests;

public class LanguagesTests
{
    [Theory]
    [InlineData("src/Main.CS", "C#")]
    [InlineData("x.h", "C")]
    [InlineData("ui/App.xaml", "XML")]
    [InlineData(".gitignore", "INI / TOML")]
    [InlineData(".editorconfig", "INI / TOML")]
    [InlineData("Dockerfile", "Normaler Text")]
    [InlineData("a.tar.gz", "Normaler Text")]
    [InlineData("README", "Normaler Text")]
    public void ForFile_by_name_and_last_extension(string path, string name)
        => Assert.Equal(name, Languages.ForFile(path).Name);

    /// <summary>
    /// The name lookup is case-sensitive, so python finds nothing and yields the plain-text entry
    /// with LSP id plaintext.
    /// </summary>
    [Theory]
    [InlineData("Python", "python")]
    [InlineData("python", "plaintext")]
    [InlineData("Cobol", "plaintext")]
    public void ByName_exact_or_plain_text(string name, string lspId)
        => Assert.Equal(lspId, Languages.ByName(name).LspId);
}
