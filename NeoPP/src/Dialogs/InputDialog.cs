using System.Windows;
using System.Windows.Controls;

namespace NeoPP.Dialogs;

/// <summary>Fragt einen Wert ab; null bei Abbruch.</summary>
public static class InputDialog
{
    /// <param name="validate">Prüft die Eingabe bei OK: ein Fehlertext wird angezeigt und hält den
    /// Dialog offen, null nimmt sie an. Ohne Prüfung gilt jede Eingabe.</param>
    /// <param name="multiline">Mehrzeiliges Feld; Enter bricht dann die Zeile um, statt OK auszulösen.</param>
    public static string? Show(Window owner, string title, string label, string defaultValue = "",
        Func<string, string?>? validate = null, bool multiline = false)
    {
        var window = new DialogWindow(owner, title);
        var box = DialogWindow.Themed(new TextBox
        {
            Text = defaultValue,
            AcceptsReturn = multiline,
            Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, 8, 0, 0),
        });
        if (multiline)
        {
            box.Height = 160;
            box.TextWrapping = TextWrapping.Wrap;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        var error = DialogWindow.TextLine("", "Error");
        error.Visibility = Visibility.Collapsed;
        string? result = null;
        window.AddButton("OK", () =>
        {
            var message = validate?.Invoke(box.Text);
            if (message is null)
            {
                result = box.Text;
                window.Close();
                return;
            }
            error.Text = message;
            error.Visibility = Visibility.Visible;
            box.Focus();
        }, isDefault: true);
        window.AddButton("Abbrechen");
        window.SetBody(DialogWindow.Stack(DialogWindow.TextLine(label), box, error));
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        window.ShowDialog();
        return result;
    }
}
