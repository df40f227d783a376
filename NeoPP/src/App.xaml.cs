using System.Windows;
using NeoPP.Services;

namespace NeoPP;

/// <summary>Start und Ende von Neo++: eine Instanz je Benutzer, Design, Hauptfenster.</summary>
public partial class App : Application
{
    /// <summary>true, solange das Design „Dark“ geladen ist, sonst „Neon“.</summary>
    public static bool IsDark { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var files = e.Args;
        // Läuft schon ein Neo++, hat es die Dateien bekommen – dieser Start endet hier.
        if (!SingleInstance.TryStart(files)) { Shutdown(); return; }
        // Dateien aus späteren Starts kommen auf einem Hintergrund-Thread an.
        SingleInstance.Listen(more => Dispatcher.BeginInvoke(() =>
        {
            if (MainWindow is not NeoPP.MainWindow window) return;
            foreach (var f in more) window.OpenFile(f);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }));
        CompanyBranding.Initialize();
        LoadTheme(AppSettings.Load().Theme);
        UpdateService.CleanupLeftovers();
        new MainWindow(files).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.Release();
        UpdateService.RestartIfPending();
        base.OnExit(e);
    }

    /// <summary>
    /// Ersetzt das Design durch „Neon“ oder „Dark“ (jeder andere Name gilt als Neon); in einer
    /// Firmen-Fassung färbt CompanyBranding es in die Firmenfarben um.
    /// </summary>
    public static void LoadTheme(string name)
    {
        IsDark = name == "Dark";
        var theme = CompanyBranding.LoadTheme(new Uri($"pack://application:,,,/src/Themes/{(IsDark ? "Dark" : "Neon")}.xaml"));
        var merged = Current.Resources.MergedDictionaries;
        merged.Clear();
        merged.Add(theme);
    }
}
