/*
 * Builds one row for each language that has a server command, prefilled from
 * settings.LanguageServers, plus a global on/off check box. Nothing touches the settings until OK,
 * which copies the check box and every row back in a single pass.
 */
using System.Windows;
using System.Windows.Controls;
using NeoPP.Core.Text;
using NeoPP.Services;

namespace NeoPP.Dialogs;

/// <summary>
/// LSP an/aus und je Sprache mit Server eine eigene Kommandozeile. Leer gilt der Befehl der
/// Sprache selbst (LspManager.CommandFor). OK schreibt in die Einstellungen; speichern tut der Aufrufer.
/// </summary>
public sealed class ServerConfigDialog : DialogWindow
{
    public ServerConfigDialog(AppSettings settings) : base(null, "Language-Server einrichten", 600)
    {
        var enabled = Themed(new CheckBox { Content = "Language-Server verwenden", IsChecked = settings.LspEnabled, Margin = new Thickness(0, 0, 0, 6) });
        var list = new StackPanel();
        var boxes = new List<(LanguageInfo Lang, TextBox Box)>();
        foreach (var lang in Languages.All.Where(l => l.ServerCommand is not null))
        {
            // A language with no entry leaves line null, which shows as an empty box.
            settings.LanguageServers.TryGetValue(lang.Name, out var line);
            var name = TextLine(lang.Name);
            name.Width = 100;
            DockPanel.SetDock(name, Dock.Left);
            var box = Themed(new TextBox { Text = line ?? "", FontFamily = Mono, Padding = new Thickness(3, 2, 3, 2) });
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(name);
            row.Children.Add(box);
            // The hint shows the default command line. With ServerCommand "srv" and null
            // ServerArgs it reads "leer: srv", because TrimEnd drops the blank left by the empty
            // arguments.
            var hint = TextLine($"leer: {lang.ServerCommand} {lang.ServerArgs}".TrimEnd()
                + (lang.ServerHint is null ? "" : "  ·  " + lang.ServerHint), "TextMute");
            hint.FontSize = 11;
            // The 100-unit left margin matches the width of the name column, so the hint sits
            // under the text box.
            hint.Margin = new Thickness(100, 1, 0, 0);
            list.Children.Add(row);
            list.Children.Add(hint);
            boxes.Add((lang, box));
        }
        AddButton("OK", () =>
        {
            settings.LspEnabled = enabled.IsChecked == true;
            foreach (var (lang, box) in boxes)
            {
                // A blank box removes the entry so that the language's own command applies again;
                // any other text is stored trimmed.
                if (string.IsNullOrWhiteSpace(box.Text)) settings.LanguageServers.Remove(lang.Name);
                else settings.LanguageServers[lang.Name] = box.Text.Trim();
            }
            DialogResult = true;
        }, isDefault: true);
        AddButton("Abbrechen");
        SetBody(Stack(enabled,
            TextLine("Eigene Kommandozeile je Sprache, z. B. \"C:\\Tools\\clangd.exe\" --log=error. " +
                "Ein Programmpfad mit Leerzeichen steht in Anführungszeichen.", "TextMute"),
            new ScrollViewer { Content = list, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
    }
}
