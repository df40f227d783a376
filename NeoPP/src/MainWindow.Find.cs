/*
 * Search and replace for the bottom panel: within the active document, across all open documents,
 * and in files under a folder. The option check boxes and FindBox are turned into a Regex by
 * BuildPattern, which each in-document command calls afresh. Scope limits matching to the
 * remembered selection when that option is on. File searches run on a worker task and fill
 * _fileResults, which ResultList shows and OpenResult turns back into an editor selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Rendering;
using NeoPP.Controls;
using NeoPP.Dialogs;
using NeoPP.Editor;
using NeoPP.Services;
using NeoPP.Plugins;
using ICSharpCode.AvalonEdit.Document;
using NeoPP.Core.Tools;

namespace NeoPP;

public partial class MainWindow : Window, IEditorHost
{
 /// <summary>
 /// Start and end offsets used as the search range when the selection option is checked. Scope
 /// ignores this range once its end lies beyond the text.
 /// </summary>
 private (int Start, int End)? _selectionScope;
 private CompletionWindow? _wordCompletion;
 private bool _functionTimerHooked, _recording, _playing;
 private static readonly Key[] RecordableKeys =
 [
  Key.A,Key.B,Key.C,Key.D,Key.E,Key.F,Key.G,Key.H,Key.I,Key.J,Key.K,Key.L,Key.M,Key.N,Key.O,Key.P,Key.Q,Key.R,Key.S,Key.T,Key.U,Key.V,Key.W,Key.X,Key.Y,Key.Z,
  Key.D0,Key.D1,Key.D2,Key.D3,Key.D4,Key.D5,Key.D6,Key.D7,Key.D8,Key.D9,
  Key.NumPad0,Key.NumPad1,Key.NumPad2,Key.NumPad3,Key.NumPad4,Key.NumPad5,Key.NumPad6,Key.NumPad7,Key.NumPad8,Key.NumPad9,
  Key.F1,Key.F2,Key.F3,Key.F4,Key.F5,Key.F6,Key.F7,Key.F8,Key.F9,Key.F10,Key.F11,Key.F12,
  Key.Space,Key.Enter,Key.Tab,Key.Back,Key.Delete,Key.Insert,
  Key.Home,Key.End,Key.PageUp,Key.PageDown,Key.Up,Key.Down,Key.Left,Key.Right,
  Key.Add,Key.Subtract,Key.Multiply,Key.Divide,Key.Decimal,Key.OemPeriod,Key.OemComma,Key.OemPlus,Key.OemMinus,Key.OemQuestion,Key.OemSemicolon,Key.OemQuotes,Key.OemBackslash,Key.Oem4,Key.Oem6,Key.OemTilde,Key.Oem3
 ];

 private MenuItem? _recentMenu, _pluginMenu;
 private MenuItem? _languageMenu;
 private Point _tabDragStart;
 private EditorDocument? _tabDragDoc;
 private readonly LspManager _lsp;
 private EditorDocument? _active;
 /// <summary>
 /// _checkingDisk blocks re-entry into CheckDiskChanges. _closingStarted and _closingDone let
 /// OnClosing ask its save questions only once and then let the final Close through.
 /// </summary>
 private bool _checkingDisk, _closingDone, _closingStarted;

 private void ShowBottom(RadioButton tab)
 {
  BottomPanel.Visibility = Visibility.Visible;
  BottomSplitter.Visibility = Visibility.Visible;
  // A collapsed or very small panel, under 120, gets a usable height again; a taller one keeps the
  // height the user dragged it to.
  if (BottomRow.Height.Value < 120)
   BottomRow.Height = new GridLength(tab == TabFind ? 196 : 220);
  tab.IsChecked = true;
  // Called directly because setting IsChecked on a tab that is already checked raises no event.
  OnBottomTab(tab, new RoutedEventArgs());
 }
 private void CloseBottom()
 {
  BottomPanel.Visibility = Visibility.Collapsed;
  BottomSplitter.Visibility = Visibility.Collapsed;
  BottomRow.Height = new GridLength(0);
  ClearMarks();
  _active?.Editor.TextArea.Focus();
 }
 private void OnCloseBottom(object sender, RoutedEventArgs e) => CloseBottom();
 private void OnBottomTab(object sender, RoutedEventArgs e)
 {
  // FindPane can be null if the handler runs before the named elements exist.
  if (FindPane is null) return;
  FindPane.Visibility = TabFind.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  // Results and Problems share ResultList; only its ItemsSource tells them apart.
  ResultList.Visibility = TabResults.IsChecked == true || TabProblems.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  LogBox.Visibility = TabLog.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  if (TabProblems.IsChecked == true) RenderProblems();
  else if (TabResults.IsChecked == true) ResultList.ItemsSource = _fileResults;
 }

 private void ShowFindPanel(bool replace)
 {
  ShowBottom(TabFind);
  if (_active is { } d)
  {
   int len = d.Editor.SelectionLength;
   // Only a short single-line selection of 1 to 199 characters is copied into the search box.
   if (len > 0 && len < 200 && !d.Editor.SelectedText.Contains('\n'))
    FindBox.Text = d.Editor.SelectedText;
  }
  // The replace box gets focus only when there is already something to search for.
  var focus = replace && FindBox.Text.Length > 0 ? (Control)ReplaceBox : FindBox;
  // Deferred to input priority, so focus moves only after the panel made visible above has been
  // laid out.
  Dispatcher.BeginInvoke(() => { focus.Focus(); if (focus is TextBox t) t.SelectAll(); }, DispatcherPriority.Input);
 }

 private void OpenFindInFiles()
 {
  if (string.IsNullOrWhiteSpace(FolderBox.Text))
   FolderBox.Text = _active?.FilePath is { } p ? Path.GetDirectoryName(p) ?? "" : _settings.LastFolder;
  ShowFindPanel(false);
 }

 private Regex? BuildPattern(bool showError = true)
 {
  string query = FindBox.Text;
  if (query.Length == 0) return null;
  try
  {
   // Regex mode uses the text as typed. Otherwise the text is matched literally, after Unescape
   // when extended mode is on, so "a.b" finds only a real dot.
   string rx = OptRegex.IsChecked == true ? query : Regex.Escape(OptExtended.IsChecked == true ? Unescape(query) : query);
   // The group keeps an alternation whole, so in "a|b" either branch needs a word boundary on both
   // sides.
   if (OptWord.IsChecked == true) rx = $@"\b(?:{rx})\b";
   var opts = RegexOptions.Multiline | RegexOptions.CultureInvariant;
   if (OptCase.IsChecked != true) opts |= RegexOptions.IgnoreCase;
   // The three-second limit makes slow patterns throw RegexMatchTimeoutException, which each
   // caller in this class catches.
   return new Regex(rx, opts, TimeSpan.FromSeconds(3));
  }
  catch (ArgumentException ex)
  {
   // While the user types, MarkAll passes false, so a half-typed pattern is not reported.
   if (showError) FindStatus.Text = "Ungültiger Ausdruck: " + ex.Message;
   return null;
  }
 }

 /// <summary>
 /// Turns \n, \r, \t, \0, \\ and \xHH into characters; any other backslash pair, and a trailing
 /// backslash, stay as written. \x needs exactly two hex digits: "\x4A" appends the character 0x4A,
 /// while "\x4" at the end of the text is too short and stays "\x4".
 /// </summary>
 private static string Unescape(string s)
 {
  var sb = new StringBuilder();
  for (int i = 0; i < s.Length; i++)
  {
   char c = s[i];
   if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
   char n = s[++i];
   switch (n)
   {
    case 'n': sb.Append('\n'); continue;
    case 'r': sb.Append('\r'); continue;
    case 't': sb.Append('\t'); continue;
    case '0': sb.Append('\0'); continue;
    case '\\': sb.Append('\\'); continue;
    case 'x':
     if (i + 2 < s.Length && int.TryParse(s.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out int code))
     { sb.Append((char)code); i += 2; continue; }
     break;
   }
   sb.Append('\\').Append(n);
  }
  return sb.ToString();
 }

 /// <summary>
 /// In regex mode the replacement is expanded per match with Match.Result instead.
 /// </summary>
 private string ReplacementText()
  => OptRegex.IsChecked != true && OptExtended.IsChecked == true ? Unescape(ReplaceBox.Text) : ReplaceBox.Text;

 /// <summary>
 /// Example: a stored scope of (10, 50) in a document shortened to 40 characters falls back to the
 /// whole text, (0, 40).
 /// </summary>
 private (int Start, int End) Scope(EditorDocument d)
  => OptSelection.IsChecked == true && _selectionScope is { } s && s.End <= d.Editor.Document.TextLength
   ? s : (0, d.Editor.Document.TextLength);

 private void FindNext(bool forward)
 {
  if (_active is not { } d) return;
  if (FindBox.Text.Length == 0) { ShowFindPanel(false); return; }
  var rx = BuildPattern();
  if (rx is null) return;
  var editor = _active.Editor;
  string text = editor.Document.Text;
  var (scopeStart, scopeEnd) = Scope(_active);
  Match? hit = null;
  try
  {
   if (forward)
   {
    // A forward search starts after the selection, so the match just found is not found again.
    int from = Math.Max(scopeStart, editor.SelectionLength > 0 ? editor.SelectionStart + editor.SelectionLength : editor.CaretOffset);
    // Matching on the text cut at scopeEnd keeps hits inside the scope. An empty match exactly at
    // from is skipped, so repeated presses move on.
    hit = rx.Matches(text[..scopeEnd]).FirstOrDefault(m => m.Index >= from && m.Index >= scopeStart && (m.Length > 0 || m.Index > from));
    if (hit is null && OptWrap.IsChecked == true) hit = rx.Matches(text[..scopeEnd]).FirstOrDefault(m => m.Index >= scopeStart);
   }
   else
   {
    // Backward, the last match starting before the selection or the caret wins; the wrap case
    // takes the last match in the scope.
    int before = Math.Min(scopeEnd, editor.SelectionLength > 0 ? editor.SelectionStart : editor.CaretOffset);
    hit = rx.Matches(text[..scopeEnd]).LastOrDefault(m => m.Index < before && m.Index >= scopeStart);
    if (hit is null && OptWrap.IsChecked == true) hit = rx.Matches(text[..scopeEnd]).LastOrDefault(m => m.Index >= scopeStart);
   }
  }
  catch (RegexMatchTimeoutException)
  {
   FindStatus.Text = "Suche zu aufwendig (Zeitlimit).";
   return;
  }
  if (hit is null)
  {
   FindStatus.Text = "Nicht gefunden: " + FindBox.Text;
   return;
  }
  editor.Select(hit.Index, hit.Length);
  editor.TextArea.Caret.BringCaretToView();
  FindStatus.Text = "";
 }

 private void OnFindKey(object sender, KeyEventArgs e)
 {
  if (e.Key == Key.Enter) { FindNext(Keyboard.Modifiers != ModifierKeys.Shift); e.Handled = true; }
 }
 private void OnReplaceKey(object sender, KeyEventArgs e)
 {
  if (e.Key == Key.Enter) { ReplaceOne(); e.Handled = true; }
 }

 /* -- Suche im Dokument ---------------------------------------------- */

 private void OnFindTextChanged(object sender, TextChangedEventArgs e)
 {
  FindStatus.Text = "";
  // Live marking starts at two characters and stays quiet about invalid patterns.
  if (FindBox.Text.Length >= 2) MarkAll(true); else ClearMarks();
 }
 private void OnFindNext(object sender, RoutedEventArgs e) => FindNext(true);
 private void OnFindPrevious(object sender, RoutedEventArgs e) => FindNext(false);
 private void OnMarkAll(object sender, RoutedEventArgs e) => MarkAll(false);

 private void OnCount(object sender, RoutedEventArgs e)
 {
  if (_active is null || BuildPattern() is not { } rx) return;
  var (start, end) = Scope(_active);
  int n;
  // Counting over the text cut at end, and dropping matches before start, keeps the count within
  // Scope.
  try { n = rx.Matches(_active.Editor.Document.Text[..end]).Count(m => m.Index >= start); }
  catch (RegexMatchTimeoutException) { FindStatus.Text = "Suche zu aufwendig (Zeitlimit)."; return; }
  FindStatus.Text = $"{n:N0} Treffer";
 }

 private void MarkAll(bool quiet)
 {
  if (_active is not { } d) return;
  var rx = BuildPattern(!quiet);
  // Marks are cleared in every open document, not only in the active one.
  ClearMarks();
  if (rx is null) return;
  var (start, end) = Scope(d);
  try
  {
   // Zero-length matches are not marked. The loop stops after more than 20000 marks, so the count
   // shown is at most 20001.
   foreach (Match m in rx.Matches(d.Editor.Document.Text[..end]))
    if (m.Index >= start && m.Length > 0)
    {
     d.Highlights.Marks.Add((m.Index, m.Length));
     if (d.Highlights.Marks.Count > 20000) break;
    }
  }
  catch (RegexMatchTimeoutException) { }
  // On a timeout the marks found so far stay and are counted. The background layer is redrawn so
  // that the marks appear.
  d.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
  FindStatus.Text = $"{d.Highlights.Marks.Count:N0} Treffer markiert";
 }

 private void ClearMarks()
 {
  foreach (var d in _docs)
   if (d.Highlights.Marks.Count > 0)
   {
    d.Highlights.Marks.Clear();
    d.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
   }
 }

 private void OnReplaceOne(object sender, RoutedEventArgs e) => ReplaceOne();
 private void ReplaceOne()
 {
  if (_active is null || BuildPattern() is not { } rx) return;
  var editor = _active.Editor;
  if (editor.SelectionLength > 0)
  {
   Match m;
   try { m = rx.Match(editor.SelectedText); }
   catch (RegexMatchTimeoutException) { FindStatus.Text = "Suche zu aufwendig (Zeitlimit)."; return; }
   // The selection is replaced only if the pattern matches all of it, from its first character to
   // its last. The match runs on the selected text alone, so anchors and lookarounds see only the
   // selection; otherwise the call just moves on to the next hit.
   if (m.Success && m.Index == 0 && m.Length == editor.SelectionLength)
   {
    int start = editor.SelectionStart;
    string repl = OptRegex.IsChecked == true ? m.Result(ReplaceBox.Text) : ReplacementText();
    editor.Document.Replace(start, editor.SelectionLength, repl);
    // Placing the caret after the replacement makes the following FindNext search on from there.
    editor.CaretOffset = start + repl.Length;
   }
  }
  FindNext(true);
 }

 private void OnReplaceAll(object sender, RoutedEventArgs e)
 {
  if (_active is null) return;
  int n = ReplaceAllIn(_active);
  FindStatus.Text = $"{n:N0} ersetzt";
 }

 private int ReplaceAllIn(EditorDocument d)
 {
  var rx = BuildPattern();
  if (rx is null) return 0;
  var doc = d.Editor.Document;
  int start, end;
  // Only the active document honours the selection scope; other documents are replaced in full.
  if (ReferenceEquals(d, _active)) (start, end) = Scope(d); else { (start, end) = (0, doc.TextLength); }
  string text = doc.GetText(start, end - start);
  int count = 0;
  bool useRegex = OptRegex.IsChecked == true;
  string plain = ReplacementText();
  string result;
  try
  {
   // The evaluator counts matches while it builds the new text. The range is written back with a
   // single Replace, and only when something matched.
   result = rx.Replace(text, m => { count++; return useRegex ? m.Result(ReplaceBox.Text) : plain; });
  }
  catch (RegexMatchTimeoutException) { FindStatus.Text = "Zeitlimit beim Ersetzen."; return 0; }
  if (count > 0) doc.Replace(start, end - start, result);
  return count;
 }

 private void OnReplaceAllDocs(object sender, RoutedEventArgs e)
 {
  // docs counts only documents with at least one replacement.
  int total = 0, docs = 0;
  foreach (var d in _docs)
  {
   int n = ReplaceAllIn(d);
   total += n;
   if (n > 0) docs++;
  }
  FindStatus.Text = $"{total:N0} ersetzt in {docs} Dokumenten";
 }

 /* -- Suche in Dateien ------------------------------------------------ */

 private void OnPickFolder(object sender, RoutedEventArgs e)
 {
  var dlg = new OpenFolderDialog { Title = "Ordner für die Suche", InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : null };
  if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
 }

 private FindInFiles.Options? FileOptions()
 {
  if (FindBox.Text.Length == 0 || !Directory.Exists(FolderBox.Text))
  {
   FindStatus.Text = FindBox.Text.Length == 0 ? "Suchbegriff fehlt" : "Ordner gibt es nicht";
   return null;
  }
  // Unlike BuildPattern, this code does not escape the query; the regex flag is passed along with
  // it.
  string query = OptRegex.IsChecked == true ? FindBox.Text : (OptExtended.IsChecked == true ? Unescape(FindBox.Text) : FindBox.Text);
  // An empty filter means all files. 50L * 1024 * 1024 is 52,428,800 bytes.
  return new FindInFiles.Options(query, OptRegex.IsChecked == true, OptCase.IsChecked == true, OptWord.IsChecked == true,
   string.IsNullOrWhiteSpace(FilterBox.Text) ? "*.*" : FilterBox.Text, true, 50L * 1024 * 1024);
 }

 private async void OnSearchFiles(object sender, RoutedEventArgs e)
 {
  var opts = FileOptions();
  if (opts is null) return;
  string folder = FolderBox.Text;
  _settings.LastFolder = folder;
  FindStatus.Text = "Suche läuft …";
  try
  {
   // The search runs on a worker thread so that the window stays responsive; the result rows are
   // built on the UI thread after the await.
   var hits = await Task.Run(() => FindInFiles.Search(folder, opts));
   var brush = (Brush)FindResource("Accent");
   _fileResults = new List<ResultItem>();
   foreach (var g in hits.GroupBy(h => h.Path))
   {
    _fileResults.Add(new ResultItem(g.Key, 0, 0, 0, $"{Path.GetRelativePath(folder, g.Key)}  ({g.Count()})", brush));
    foreach (var h in g)
     _fileResults.Add(new ResultItem(h.Path, h.Line, h.Column, h.Length, $"    {h.Line,6}: {h.LineText.Trim()}", null));
   }
   FindStatus.Text = $"{hits.Count:N0} Treffer in {hits.Select(h => h.Path).Distinct().Count():N0} Dateien";
   ShowBottom(TabResults);
   ResultList.ItemsSource = _fileResults;
   ResultList.ItemTemplate = ResultTemplate();
  }
  catch (Exception ex) { FindStatus.Text = ex.Message; }
 }

 private async void OnReplaceFiles(object sender, RoutedEventArgs e)
 {
  var opts = FileOptions();
  if (opts is null) return;
  string folder = FolderBox.Text;
  if (MessageDialog.Show(this, "In Dateien ersetzen",
    $"„{FindBox.Text}“ in allen passenden Dateien unter\n{folder}\ndurch „{ReplaceBox.Text}“ ersetzen?\n\nDas lässt sich nicht rückgängig machen. Offene, ungespeicherte Dokumente werden nicht verändert.",
    MessageBoxButton.YesNo, DialogIcon.Warning) != MessageBoxResult.Yes) return;
  // Regex mode passes the replacement as typed; otherwise extended escapes are resolved first.
  string replacement = OptRegex.IsChecked == true ? ReplaceBox.Text : ReplacementText();
  // As in OnSearchFiles, a bad pattern, the time limit or a failed write ends in the status line;
  // files written before it are still reloaded.
  try
  {
   var (files, repl) = await Task.Run(() => FindInFiles.Replace(folder, opts, replacement));
   FindStatus.Text = $"{repl:N0} Ersetzungen in {files:N0} Dateien";
  }
  catch (Exception ex) { FindStatus.Text = ex.Message; }
  // Runs even after a failure, so open documents whose files were rewritten are offered for
  // reload.
  CheckDiskChanges();
 }

 private static DataTemplate ResultTemplate()
 {
  var t = new DataTemplate(typeof(ResultItem));
  var tb = new FrameworkElementFactory(typeof(TextBlock));
  tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
  // Rows with a null Color, which are the hit lines, fall back to the TextDim resource.
  var b = new System.Windows.Data.Binding("Color") { TargetNullValue = Application.Current.FindResource("TextDim") };
  tb.SetBinding(TextBlock.ForegroundProperty, b);
  t.VisualTree = tb;
  return t;
 }

 private void OnResultPick(object sender, MouseButtonEventArgs e) => OpenResult();
 private void OnResultKey(object sender, KeyEventArgs e)
 {
  if (e.Key == Key.Enter) { OpenResult(); e.Handled = true; }
 }
 private void OpenResult()
 {
  if (ResultList.SelectedItem is not ResultItem r || r.Path is null) return;
  var doc = OpenFile(r.Path, true);
  if (doc is null || r.Line <= 0) return;
  // Line is clamped to the document, which may be shorter now than when it was searched. Column is
  // 1-based, so Column 3 starts two characters into the line, and the selection never runs past
  // the end of the line.
  int line = Math.Min(r.Line, doc.Editor.Document.LineCount);
  var l = doc.Editor.Document.GetLineByNumber(line);
  int offset = l.Offset + Math.Min(Math.Max(0, r.Column - 1), l.Length);
  doc.Editor.Select(offset, Math.Min(r.Length, l.EndOffset - offset));
  doc.Editor.ScrollToLine(line);
  doc.Editor.TextArea.Focus();
 }

 /* -- Fehler und Diagnose --------------------------------------------- */

 private void ShowProblems() { ShowBottom(TabProblems); }
}
