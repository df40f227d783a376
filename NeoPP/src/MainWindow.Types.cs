/*
 * Supports the main window with small helper types and static helpers. A nested symbol tree is
 * flattened into an indented outline list, menu items are built around plain actions, and small
 * records hold search hits, completion words, outline entries and recorded macro keystrokes.
 * PluginScope pairs one window with one loaded plugin and gives plugins a host that forwards
 * documents, dialogs, status text and commands to that window. Its event accessors add and remove
 * handlers directly on the window's events, so plugins get the same notifications as the window
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using NeoPP.Controls;
using NeoPP.Core.Lsp;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Plugins;
using NeoPP.Services;

namespace NeoPP;

/// <summary>Main window: editor tabs, side panels, plugins.</summary>
public partial class MainWindow : Window, IEditorHost
{
    /// <summary>
    /// Walks the tree depth-first and appends each entry before its children, so parents always
    /// come before their descendants in the list. The range start is turned into a document offset
    /// through LspManager.ToOffset.
    /// </summary>
    private static void AddSymbols(IEnumerable<DocumentSymbolEntry> items, int depth, List<FunctionItem> list, TextDocument document)
    {
        foreach (DocumentSymbolEntry entry in items)
        {
            list.Add(new FunctionItem(entry.Name, entry.Kind.ToString(), LspManager.ToOffset(document, entry.Range.Start), depth));
            // Children are one level deeper, so a method inside a class gets depth 1 when the
            // class has depth 0.
            AddSymbols(entry.Children, depth + 1, list, document);
        }
    }

    /// <summary>
    /// The gesture string is only shown as menu text and binds no key. A null gesture becomes an
    /// empty string.
    /// </summary>
    internal static MenuItem Cmd(string header, Action action, string gesture = null)
    {
        MenuItem menuItem = new MenuItem();
        menuItem.Header = header;
        menuItem.InputGestureText = gesture ?? "";
        menuItem.Click += delegate
        {
            action();
        };
        return menuItem;
    }
}
partial class MainWindow
{
	/// <summary>
	/// ToString returns only Text, so a list showing these items displays the hit text rather than
	/// the record's fields.
	/// </summary>
	private sealed record ResultItem(string Path, int Line, int Column, int Length, string Text, Brush Color = null)
	{
		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>A one-word completion entry.</summary>
	private sealed class WordCompletion : ICompletionData
	{
		private string _word;

		public ImageSource Image => null;

		public string Text => _word;

		public object Content => _word;

		public object Description => null;

		public double Priority => 0.0;

		/// <summary>
		/// Replaces the whole typed segment with the full word, so typing "pri" and choosing
		/// "print" leaves "print".
		/// </summary>
		public void Complete(TextArea textArea, ISegment completionSegment, EventArgs e)
		{
			textArea.Document.Replace(completionSegment, _word);
		}

		public WordCompletion(string word)
		{
			_word = word;
		}
	}

	private sealed record FunctionItem(string Name, string Kind, int Offset, int Depth)
	{
		public override string ToString()
		{
			// Indents by three spaces per level, so an item at Depth 2 gets six leading spaces.
			return new string(' ', Depth * 3) + Name;
		}
	}

	private sealed record MacroStep(string Text, Key Key, ModifierKeys Modifiers);

	private sealed partial class PluginScope : IEditorHost
	{
		private MainWindow _window;

		private LoadedPlugin _plugin;

		public string Version => UpdateService.DisplayVersion;

		public IEditorDocument ActiveDocument => _window.ActiveDoc;

		/// <summary>
		/// Builds a new list on each read, so callers get a snapshot that later tab changes do not
		/// alter.
		/// </summary>
		public IReadOnlyList<IEditorDocument> Documents => _window.Docs.Cast<IEditorDocument>().ToList();

		public event EventHandler<DocumentEventArgs> DocumentOpened
		{
			add
			{
				_window.DocumentOpened += value;
			}
			remove
			{
				_window.DocumentOpened -= value;
			}
		}

		public event EventHandler<DocumentEventArgs> DocumentSaved
		{
			add
			{
				_window.DocumentSaved += value;
			}
			remove
			{
				_window.DocumentSaved -= value;
			}
		}

		public event EventHandler<DocumentEventArgs> DocumentActivated
		{
			add
			{
				_window.DocumentActivated += value;
			}
			remove
			{
				_window.DocumentActivated -= value;
			}
		}

		public event EventHandler<DocumentEventArgs> DocumentClosed
		{
			add
			{
				_window.DocumentClosed += value;
			}
			remove
			{
				_window.DocumentClosed -= value;
			}
		}

		public void AddCommand(string title, Action action, string shortcut = null)
		{
			// The command is always recorded. Its shortcut is registered with the window only when
			// the string parses into a key and modifiers.
			_plugin.Commands.Add((title, action, shortcut));
			if (shortcut != null && ParseShortcut(shortcut) is (var key, var modifiers))
			{
				_window._pluginShortcuts.Add((key, modifiers, action));
			}
		}

		public IEditorDocument NewDocument(string text, string language = null)
		{
			return _window.NewDocument(text, language);
		}

		public IEditorDocument Open(string path)
		{
			return _window.OpenFile(path, true);
		}

		public void ShowStatus(string message)
		{
			_window.Flash(message, 6.0);
		}

		public void ShowMessage(string title, string message)
		{
			MessageDialog.Show(_window, title, message, MessageBoxButton.OK, DialogIcon.Info);
		}

		public string Prompt(string title, string label, string defaultValue = "")
		{
			return InputDialog.Show(_window, title, label, defaultValue, null, false);
		}

		public string DataFolder
		{
			get
			{
				// Names the folder after the plugin file without its extension, so a plugin at
				// "Foo.dll" gets "Foo-Daten" inside the plugin folder.
				string text = Path.Combine(PluginLoader.Folder, Path.GetFileNameWithoutExtension(_plugin.Path) + "-Daten");
				// Runs on every read, so the folder exists before the path is returned. It has no
				// effect when the folder is already there.
				Directory.CreateDirectory(text);
				return text;
			}
		}

		public PluginScope(MainWindow w, LoadedPlugin plugin)
		{
			_window = w;
			_plugin = plugin;
		}
	}
}
