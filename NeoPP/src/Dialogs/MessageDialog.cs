/*
 * Shows a modal themed message with a glyph and MessageBox-style buttons, and returns the
 * MessageBoxResult of the button pressed. Each button's action stores its own result in a captured
 * local and closes the window, and once ShowDialog returns that local is the answer.
 */
using System.Windows;
using System.Windows.Controls;

namespace NeoPP.Dialogs;

/// <summary>
/// Picks the glyph shown to the left of the message. Any value not named in the icon switch, Info
/// included, gets the info glyph.
/// </summary>
public enum DialogIcon
{
    Info,
    Warning,
    Error,
    Question,
}

/// <summary>Meldung im Theme mit den Schaltflächen der MessageBox.</summary>
public static class MessageDialog
{
    public static MessageBoxResult Show(Window owner, string title, string message,
        MessageBoxButton buttons = MessageBoxButton.OK, DialogIcon icon = DialogIcon.Info)
    {
        var window = new DialogWindow(owner, title);
        MessageBoxResult[] choices = buttons switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK],
        };
        // Schließen ohne Schaltfläche (Esc, X) gilt als die letzte: OK, Nein oder Abbrechen.
        var result = choices[^1];
        foreach (var choice in choices)
        {
            var text = choice switch
            {
                MessageBoxResult.Yes => "Ja",
                MessageBoxResult.No => "Nein",
                MessageBoxResult.Cancel => "Abbrechen",
                _ => "OK",
            };
            // The first choice becomes the default button, so YesNoCancel answers Yes on Enter.
            // Each lambda captures its own loop variable, so every button reports its own choice.
            window.AddButton(text, () => { result = choice; window.Close(); }, choice == choices[0]);
        }
        var glyph = DialogWindow.TextLine(icon switch
        {
            DialogIcon.Warning => "⚠",
            DialogIcon.Error => "✖",
            DialogIcon.Question => "?",
            _ => "ℹ",
        }, "Accent");
        glyph.FontSize = 26;
        // The negative top margin lifts the larger glyph by 4 units so that it lines up with the
        // first line of text.
        glyph.Margin = new Thickness(0, -4, 14, 0);
        DockPanel.SetDock(glyph, Dock.Left);
        var body = new DockPanel();
        body.Children.Add(glyph);
        body.Children.Add(DialogWindow.TextLine(message));
        window.SetBody(body);
        window.ShowDialog();
        return result;
    }
}
