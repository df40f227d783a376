using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace NeoPP.Dialogs;

/// <summary>
/// Gemeinsame Hülle der Dialoge: Besitzer, Titel, Theme-Farben (DynamicResource, folgen dem
/// Themenwechsel) und der Inhalt über einer Schaltflächenzeile. Esc schließt.
/// </summary>
public class DialogWindow : Window
{
    /// <summary>Dieselbe Festbreitenschrift wie im Editor.</summary>
    public static readonly FontFamily Mono = new("Cascadia Code, Cascadia Mono, Consolas, Courier New");

    private readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 14, 0, 0),
    };

    /// <summary>Eine Breite NaN passt das Fenster auch in der Breite dem Inhalt an.</summary>
    public DialogWindow(Window? owner, string title, double width = 460)
    {
        // WPF refuses an owner that has not been shown yet, as the main window while its
        // constructor opens the files of the command line; the dialog then opens centred on the screen.
        bool unshown = owner is not null && PresentationSource.FromVisual(owner) is null;
        Owner = unshown ? null : owner;
        Title = title;
        Width = width;
        SizeToContent = double.IsNaN(width) ? SizeToContent.WidthAndHeight : SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = unshown ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Themed(this);
        SetResourceReference(FontFamilyProperty, "UiFont");
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    /// <summary>Setzt den Inhalt über die Schaltflächenzeile.</summary>
    public void SetBody(UIElement body)
    {
        var dock = new DockPanel { Margin = new Thickness(18, 16, 18, 14) };
        DockPanel.SetDock(_buttons, Dock.Bottom);
        dock.Children.Add(_buttons);
        dock.Children.Add(body);
        Content = dock;
    }

    /// <summary>Schaltfläche rechts in der Zeile; ohne Aktion schließt sie das Fenster.</summary>
    public Button AddButton(string text, Action? click = null, bool isDefault = false)
    {
        var button = Themed(new Button
        {
            Content = text,
            IsDefault = isDefault,
            MinWidth = 90,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
        });
        button.Click += (_, _) =>
        {
            if (click is null) Close();
            else click();
        };
        _buttons.Children.Add(button);
        return button;
    }

    /// <summary>Fenster auf Bg1, Felder und Schaltflächen auf Bg0, Text und Rahmen aus dem Theme.</summary>
    public static T Themed<T>(T control) where T : Control
    {
        control.SetResourceReference(BackgroundProperty, control is Window ? "Bg1" : "Bg0");
        control.SetResourceReference(ForegroundProperty, "Text");
        control.SetResourceReference(BorderBrushProperty, "LineBright");
        if (control is TextBoxBase box) box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Text");
        return control;
    }

    /// <summary>Umbrechender Text in einer Theme-Farbe.</summary>
    public static TextBlock TextLine(string text, string brush = "Text")
    {
        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        line.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return line;
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }
}
