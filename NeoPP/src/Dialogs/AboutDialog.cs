/*
 * Shows a modal About box with the program name, the version, and the data folder, with a label
 * that depends on whether the app runs portable.
 */
using System.Windows;
using NeoPP.Services;

namespace NeoPP.Dialogs;

/// <summary>Name, Version und Datenordner.</summary>
public static class AboutDialog
{
    public static void Show(Window owner)
    {
        var window = new DialogWindow(owner, "Über Neo++", 420);
        var name = DialogWindow.TextLine("Neo++", "Accent");
        name.FontSize = 24;
        name.FontWeight = FontWeights.Bold;
        // Root zuerst: IsPortable wird erst beim ersten Lesen von Root bestimmt.
        var root = AppPaths.Root;
        var folder = DialogWindow.TextLine(root, "TextDim");
        folder.Margin = new Thickness(0, 0, 0, 2);
        // OK is added without an action, so it closes the window. As the default button, it also
        // responds to Enter.
        window.AddButton("OK", isDefault: true);
        window.SetBody(DialogWindow.Stack(name,
            DialogWindow.TextLine("Version " + UpdateService.DisplayVersion),
            DialogWindow.TextLine(AppPaths.IsPortable ? "Portabel – Daten neben dem Programm:" : "Datenordner:", "TextMute"),
            folder));
        // Blocks until the dialog is closed, either with OK or with Esc.
        window.ShowDialog();
    }
}
