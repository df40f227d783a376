using System.Windows;
using System.Windows.Input;
using NeoPP.Plugins;

namespace NeoPP
{
    public partial class MainWindow : Window, IEditorHost
    {
        private sealed partial class PluginScope : IEditorHost
        {
            /// <summary>
            /// Splits on '+' and reads tokens case-insensitively, so "Ctrl+Shift+S" gives (Key.S,
            /// Control|Shift), and the German "Strg" and "Umschalt" work as aliases. A token that
            /// is not a modifier or a Key name is ignored; a digit stands for its number key, so
            /// "Strg+1" gives Key.D1. If several key tokens appear, the last one wins. With no key
            /// at all the result is null, even if modifiers were given.
            /// </summary>
            private static (Key Key, ModifierKeys Mod)? ParseShortcut(string s)
            {
                var mod = ModifierKeys.None;
                Key? key = null;
                foreach (var part in s.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    switch (part.ToLowerInvariant())
                    {
                        case "ctrl": case "strg": mod |= ModifierKeys.Control; break;
                        case "alt": mod |= ModifierKeys.Alt; break;
                        case "shift": case "umschalt": mod |= ModifierKeys.Shift; break;
                        default:
                            if (Enum.TryParse(part.All(char.IsDigit) ? "D" + part : part, true, out Key k)) key = k;
                            break;
                    }
                }
                return key is { } ? (key.Value, mod) : null;
            }
        }
    }
}
