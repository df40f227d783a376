using Microsoft.Win32;

namespace NeoPP.Services;

/// <summary>
/// Kontextmenü im Windows-Explorer – ohne Administratorrechte.
///
/// Der Eintrag liegt unter HKEY_CURRENT_USER im Verb-Schlüssel für alle
/// Dateien (*); der Befehl steht im Unterschlüssel "command".
/// </summary>
public static class ShellIntegration
{
    /// <summary>
    /// The * key applies the verb to every file type. Under HKEY_CURRENT_USER no admin rights are
    /// needed.
    /// </summary>
    private const string KeyPath = @"Software\Classes\*\shell\NeoPP";

    public static bool IsRegistered
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key is not null;
        }
    }

    public static void Register()
    {
        // Falls back to the bare file name when the process path is unknown.
        var exe = Environment.ProcessPath ?? "Neo++.exe";
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("MUIVerb", "Mit Neo++ bearbeiten");
        key.SetValue("Icon", $"\"{exe}\",0");
        key.SetValue("MultiSelectModel", "Player");
        using var command = key.CreateSubKey("command");
        // The unnamed default value of "command" is the command line. Both exe and %1 are quoted
        // so paths with spaces stay one argument.
        command.SetValue(null, $"\"{exe}\" \"%1\"");
    }

    /// <summary>
    /// false: removing an absent key is not an error.
    /// </summary>
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
}
