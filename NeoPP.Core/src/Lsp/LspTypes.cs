#nullable enable
using System.Collections.Generic;
using System.Text.Json;

namespace NeoPP.Core.Lsp;

/// <summary>
/// 0-indexed position in a document (matches LSP Position).
/// </summary>
public readonly record struct LspPosition(int Line, int Character);

/// <summary>
/// Range in a document (matches LSP Range).
/// </summary>
public readonly record struct LspRange(LspPosition Start, LspPosition End);

/// <summary>
/// A diagnostic item to push to the editor.
/// </summary>
public sealed record LspDiagnostic(
    LspRange Range,
    DiagnosticSeverity Severity,
    string Message,
    string? Source = null,
    string? Code = null);

/// <summary>
/// A single completion suggestion.
/// </summary>
public sealed record CompletionEntry(
    string Label,
    int Kind,           // CompletionItemKind value
    string? Detail = null,
    string? InsertText = null,
    string? Documentation = null,
    string? SortText = null,
    LspTextEdit? Edit = null);

/// <summary>
/// A text replacement edit.
/// </summary>
public sealed record LspTextEdit(LspRange Range, string NewText);

/// <summary>
/// A location pointing to a range in a document.
/// </summary>
public sealed record LspLocation(string Uri, LspRange Range);

/// <summary>
/// A document symbol (outline entry).
/// </summary>
public sealed record DocumentSymbolEntry(
    string Name,
    int Kind,           // SymbolKind value
    LspRange Range,
    string? Detail = null,
    IReadOnlyList<DocumentSymbolEntry>? Children = null);

/// <summary>
/// Schweregrad einer Diagnose (LSP DiagnosticSeverity).
/// </summary>
public enum DiagnosticSeverity
{
    Error = 1,
    Warning = 2,
    Information = 3,
    Hint = 4,
}
