/*
 * Defines the contract between an editor host and its plugins. A plugin gives a name and
 * description and receives the host in Initialize. Through the host it can register commands,
 * create or open documents, show messages and prompts, and subscribe to document lifecycle events.
 * Each event delivers the affected document wrapped in DocumentEventArgs.
 */
using System;
using System.Collections.Generic;

namespace NeoPP.Plugins;

public sealed class DocumentEventArgs : EventArgs
{
    /// <summary>
    /// Stores the given document as is, with no null check.
    /// </summary>
    public DocumentEventArgs(IEditorDocument document)
    {
        Document = document;
    }

    public IEditorDocument Document { get; }
}

public interface IEditorDocument
{
    string? FilePath { get; }
    string Title { get; }
    string Language { get; set; }
    bool IsModified { get; }
    string Text { get; set; }
    string SelectedText { get; set; }
    int CaretOffset { get; set; }
    int SelectionStart { get; }
    int SelectionLength { get; }
    int CaretLine { get; }
    /// <summary>
    /// Takes a start and a length, the same pair SelectionStart and SelectionLength report, not an
    /// end offset.
    /// </summary>
    void Select(int start, int length);
    void Insert(int offset, string text);
    void BeginUpdate();
    void EndUpdate();
    void Save();
}

public interface IEditorHost
{
    string Version { get; }
    IEditorDocument? ActiveDocument { get; }
    IReadOnlyList<IEditorDocument> Documents { get; }
    void AddCommand(string title, Action action, string? shortcut = null);
    IEditorDocument NewDocument(string text, string? language = null);
    IEditorDocument Open(string path);
    void ShowStatus(string message);
    void ShowMessage(string title, string message);
    /// <summary>
    /// The result is nullable, so callers must handle null as well as text.
    /// </summary>
    string? Prompt(string title, string label, string defaultValue = "");
    string DataFolder { get; }
    event EventHandler<DocumentEventArgs>? DocumentOpened;
    event EventHandler<DocumentEventArgs>? DocumentSaved;
    event EventHandler<DocumentEventArgs>? DocumentActivated;
    event EventHandler<DocumentEventArgs>? DocumentClosed;
}

public interface INeoPlugin
{
    string Name { get; }
    string Description { get; }
    /// <summary>
    /// Only this member receives the host, so a plugin must keep the reference here to use the host
    /// later.
    /// </summary>
    void Initialize(IEditorHost host);
}
