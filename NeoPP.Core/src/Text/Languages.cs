/*
 * Maps file paths and display names to LanguageInfo records from one fixed table. Each record
 * bundles the highlighter name, comment markers, file extensions and optional language-server
 * command, arguments and install hint. ForFile checks a few special file names first, then matches
 * the lowercased last extension. ByName does an exact name lookup. Both fall back to PlainText, so
 * callers never receive null.
 */
namespace NeoPP.Core.Text;

/// <summary>
/// Statischer Katalog aller unterstuetzten Sprachen. Jede Sprache bringt alles mit:
/// Anzeigename, LSP-Sprach-ID (fuer textDocument/didOpen), Highlighter-Name
/// (AvalonEdit-Built-in), Dateiendungen sowie den Language-Server-Start-Befehl.
/// </summary>
public sealed record LanguageInfo(
    string Name,
    string LspId,
    string Highlighting,
    string? LineComment,
    string? BlockStart,
    string? BlockEnd,
    string[] Extensions,
    string? ServerCommand = null,
    string ServerArgs = "",
    string? ServerHint = null);

/// <summary>
/// All lookups search All in order, so the first entry whose name or extension matches is the one
/// returned.
/// </summary>
public static class Languages
{
    /// <summary>
    /// PlainText has an empty highlighter name and no comment markers or server. It is both the
    /// first entry in All and the fallback instance.
    /// </summary>
    public static readonly LanguageInfo PlainText = new("Normaler Text", "plaintext", "", null, null, null, new[] { "txt", "log" });

    /// <summary>
    /// Entries with a server give command, args and hint positionally, e.g. "--stdio". Entries
    /// without a ServerCommand start no language server, and entries without LineComment have only
    /// block comments or none.
    /// </summary>
    public static readonly IReadOnlyList<LanguageInfo> All = new LanguageInfo[]
    {
        PlainText,
        new("C#", "csharp", "C#", "//", "/*", "*/", new[] { "cs", "csx" }, "csharp-ls", ServerHint: "dotnet tool install -g csharp-ls"),
        new("C", "c", "C++", "//", "/*", "*/", new[] { "c", "h" }, "clangd", ServerHint: "LLVM/clangd installieren"),
        new("C++", "cpp", "C++", "//", "/*", "*/", new[] { "cpp", "cc", "cxx", "hpp", "hh", "hxx", "ino" }, "clangd", ServerHint: "LLVM/clangd installieren"),
        new("Java", "java", "Java", "//", "/*", "*/", new[] { "java" }, "jdtls", ServerHint: "Eclipse JDT Language Server"),
        new("JavaScript", "javascript", "JavaScript", "//", "/*", "*/", new[] { "js", "mjs", "cjs", "jsx" }, "typescript-language-server", "--stdio", "npm i -g typescript-language-server typescript"),
        new("TypeScript", "typescript", "TypeScript", "//", "/*", "*/", new[] { "ts", "tsx", "mts", "cts" }, "typescript-language-server", "--stdio", "npm i -g typescript-language-server typescript"),
        new("JSON", "json", "Json", null, null, null, new[] { "json", "jsonc", "geojson", "webmanifest" }, "vscode-json-language-server", "--stdio", "npm i -g vscode-langservers-extracted"),
        new("HTML", "html", "HTML", null, "<!--", "-->", new[] { "html", "htm", "xhtml" }, "vscode-html-language-server", "--stdio", "npm i -g vscode-langservers-extracted"),
        new("CSS", "css", "CSS", null, "/*", "*/", new[] { "css", "scss", "less" }, "vscode-css-language-server", "--stdio", "npm i -g vscode-langservers-extracted"),
        new("XML", "xml", "XML", null, "<!--", "-->", new[] { "xml", "xaml", "xsd", "xsl", "xslt", "svg", "csproj", "props", "targets", "config", "resx", "nuspec", "plist", "xshd" }),
        new("Python", "python", "Python", "#", null, null, new[] { "py", "pyw", "pyi" }, "pyright-langserver", "--stdio", "npm i -g pyright  (oder: pip install pyright)"),
        new("PowerShell", "powershell", "PowerShell", "#", "<#", "#>", new[] { "ps1", "psm1", "psd1" }),
        new("Batch", "bat", "Batch", "REM ", null, null, new[] { "bat", "cmd" }),
        new("Bash", "shellscript", "Bash", "#", null, null, new[] { "sh", "bash", "zsh" }, "bash-language-server", "start", "npm i -g bash-language-server"),
        new("PHP", "php", "PHP", "//", "/*", "*/", new[] { "php", "phtml" }, "intelephense", "--stdio", "npm i -g intelephense"),
        new("SQL", "sql", "TSQL", "--", "/*", "*/", new[] { "sql" }),
        new("Markdown", "markdown", "MarkDown", null, "<!--", "-->", new[] { "md", "markdown" }, "marksman", ServerHint: "github.com/artempyanykh/marksman"),
        new("Rust", "rust", "Rust", "//", "/*", "*/", new[] { "rs" }, "rust-analyzer", ServerHint: "rustup component add rust-analyzer"),
        new("Go", "go", "Go", "//", "/*", "*/", new[] { "go" }, "gopls", ServerHint: "go install golang.org/x/tools/gopls@latest"),
        new("YAML", "yaml", "YAML", "#", null, null, new[] { "yml", "yaml" }, "yaml-language-server", "--stdio", "npm i -g yaml-language-server"),
        new("INI / TOML", "ini", "INI", ";", null, null, new[] { "ini", "inf", "toml", "cfg", "conf", "properties", "editorconfig", "gitconfig" }),
        new("Lua", "lua", "Lua", "--", "--[[", "]]", new[] { "lua" }, "lua-language-server", ServerHint: "github.com/LuaLS/lua-language-server"),
        new("Visual Basic", "vb", "VB", "'", null, null, new[] { "vb", "vbs" }),
        new("Kotlin", "kotlin", "Java", "//", "/*", "*/", new[] { "kt", "kts" }),
        new("Diff / Patch", "diff", "Patch", null, null, null, new[] { "diff", "patch" }),
    };

    /// <summary>Sprache fuer einen Dateipfad; unbekannt → Normaler Text.</summary>
    public static LanguageInfo ForFile(string path)
    {
        // Only the file name, lowercased, is checked, so directory names cannot match these
        // special cases.
        var name = Path.GetFileName(path).ToLowerInvariant();
        // These names have no extension and are sent straight to plain text.
        if (name is "dockerfile" or "makefile") return PlainText;
        // Catches git dotfiles such as ".gitignore" by prefix; these map to the INI entry through
        // ByName's exact name.
        if (name.StartsWith(".git") || name == ".editorconfig") return ByName("INI / TOML");
        // Only the last extension counts: "Main.Test.TS" gives "ts", which is TypeScript, and a
        // file with no extension gives "", which matches no entry.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Extension comparison is exact against the lowercase lists, so unknown extensions return
        // PlainText.
        return All.FirstOrDefault(l => Array.Exists(l.Extensions, e => e == ext)) ?? PlainText;
    }

    /// <summary>
    /// The match is case-sensitive on the display name. A misspelled name returns PlainText rather
    /// than failing.
    /// </summary>
    public static LanguageInfo ByName(string name)
        => All.FirstOrDefault(l => l.Name == name) ?? PlainText;
}
