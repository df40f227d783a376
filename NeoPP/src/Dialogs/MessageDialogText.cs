/*
 * A resizable dialog with no owner that shows long text in a read-only monospaced box for reading
 * and copying. It is capped at 1100 by 720, and scrollbars appear inside the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace NeoPP.Dialogs;

/// <summary>Längerer Text schreibgeschützt in Festbreitenschrift, zum Lesen und Kopieren.</summary>
public sealed class MessageDialogText : DialogWindow
{
    public MessageDialogText(string title, string text) : base(null, title, double.NaN)
    {
        MaxWidth = 1100;
        MaxHeight = 720;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        var box = Themed(new TextBox
        {
            Text = text,
            IsReadOnly = true,
            FontFamily = Mono,
            MinWidth = 360,
            Padding = new Thickness(8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        AddButton("Schließen", isDefault: true);
        SetBody(box);
        // Focus goes to the box only after the window has loaded, so keyboard scrolling and
        // copying work straight away.
        Loaded += (_, _) => box.Focus();
    }
}
