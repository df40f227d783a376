// Stand-in for AvalonEdit's search namespace (ICSharpCode.AvalonEdit.Search), written from Neo++'s callers.
namespace ICSharpCode.AvalonEdit.Search;

/// <summary>MainWindow.5.xaml.cs imports this namespace but uses none of it; the window has its own find panel.</summary>
public sealed class SearchPanel
{
    private SearchPanel() { }
}
