// Stand-in for AvalonEdit's completion window (ICSharpCode.AvalonEdit.CodeCompletion), written from Neo++'s callers.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>An entry of a completion list; Complete inserts it in place of the segment.</summary>
public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object Content { get; }
    object? Description { get; }
    double Priority { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

/// <summary>The entries in a plain list box, shown by their text.</summary>
public sealed class CompletionList
{
    public CompletionList()
    {
        ListBox.ItemsSource = CompletionData;
        ListBox.DisplayMemberPath = nameof(ICompletionData.Text);
    }

    public ListBox ListBox { get; } = new();
    public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

    /// <summary>Selects the first entry starting with the text, ignoring case; none if no entry does.</summary>
    public void SelectItem(string text)
    {
        var item = CompletionData.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        ListBox.SelectedItem = item;
        if (item is not null) ListBox.ScrollIntoView(item);
    }
}

/// <summary>
/// Completion for the text from StartOffset to the caret. The text area keeps the focus: Up and
/// Down choose, Enter or Tab (or a double click) insert, Escape closes; typing narrows the choice,
/// and moving the caret before StartOffset closes the window.
/// </summary>
public class CompletionWindow : Window
{
    private readonly TextArea _area;

    public CompletionWindow(TextArea textArea)
    {
        _area = textArea;
        StartOffset = textArea.Caret.Offset;
        Content = CompletionList.ListBox;
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxHeight = 300;
        ShowActivated = false;
        ShowInTaskbar = false;
        CompletionList.ListBox.MouseDoubleClick += (_, e) => Complete(e);
        textArea.PreviewKeyDown += OnKeyDown;
        textArea.Caret.PositionChanged += OnCaretMoved;
        Closed += (_, _) =>
        {
            textArea.PreviewKeyDown -= OnKeyDown;
            textArea.Caret.PositionChanged -= OnCaretMoved;
        };
    }

    public CompletionList CompletionList { get; } = new();
    public int StartOffset { get; set; }
    /// <summary>Closes the window also when the caret comes back to StartOffset.</summary>
    public bool CloseWhenCaretAtBeginning { get; set; }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var list = CompletionList.ListBox;
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Enter or Key.Tab when list.SelectedItem is not null: Complete(e); break;
            case Key.Up or Key.Down when list.Items.Count > 0:
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.Key == Key.Up ? -1 : 1), 0, list.Items.Count - 1);
                list.ScrollIntoView(list.SelectedItem);
                break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnCaretMoved(object? sender, EventArgs e)
    {
        var caret = _area.Caret.Offset;
        if (caret < StartOffset || caret == StartOffset && CloseWhenCaretAtBeginning) Close();
        else CompletionList.SelectItem(_area.Document.GetText(StartOffset, caret - StartOffset));
    }

    // Closes first, so the caret moving with the inserted text no longer reaches this window.
    private void Complete(EventArgs e)
    {
        var segment = new TextSegment { StartOffset = StartOffset, EndOffset = _area.Caret.Offset };
        var item = CompletionList.ListBox.SelectedItem as ICompletionData;
        Close();
        item?.Complete(_area, segment, e);
    }
}
