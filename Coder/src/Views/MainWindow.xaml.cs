/*
 * Ties the editor window to the script runner, the debugger and the AI helper. Start sets
 * _running, then awaits either Packages.Execute or Interpreter.Run, and always resets the flag and
 * the pause display afterwards. While a script runs, DebugHost raises Paused, and OnPaused fills
 * the markers and the variable and frame lists; Resume and Stop clear them again. OnAsk sends the
 * prompt context, streams a preview and inserts the answer, keeping an anchor at its end so that
 * OnFollowUp can put the next question below it. ShowState works out the buttons and status texts
 * from _running, DebugHost.IsPaused and the AI settings, so it is called after each of these
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Coder.Core.Ai;
using Coder.Core.Console;
using Coder.Core.Debugging;
using Coder.Core.Editor;
using Coder.Core.Programming;
using ICSharpCode.AvalonEdit.Document;

namespace Coder.Views
{
    /// <summary>
    /// The editor with its debug markers, IntelliSense and AI comments; a script's console output
    /// and input go through the console windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DebugMarkers _markers;
        private readonly Intellisense _intellisense;
        private readonly AiEditor _ai;
        private readonly ConsoleWriter _output = new ConsoleWriter();
        private readonly ConsoleReader _input = new ConsoleReader();
        private bool _running;                    // until Interpreter.Run or Packages.Execute returns
        private CancellationTokenSource? _asking; // while the AI answers
        private TextAnchor? _answerEnd;           // end of the last answer; a follow-up goes below it

        public MainWindow()
        {
            InitializeComponent();
            _markers = new DebugMarkers(Editor);
            _intellisense = new Intellisense(Editor, Reference.Instance);
            _ai = new AiEditor(Editor, _markers);
            // Console output and input are redirected for the whole process, so the compile errors
            // Interpreter prints and a script's Console calls all go through these two windows.
            System.Console.SetOut(_output);
            System.Console.SetIn(_input);
            // A delegate rather than a copy, so the host reads the breakpoints as they are at the
            // moment it asks.
            DebugHost.Instance.BreakpointLines = () => _markers.BreakpointLines;
            // A breakpoint toggled while a script runs takes effect at once.
            _markers.BreakpointsChanged += () => DebugHost.Instance.ApplyBreakpoints();
            DebugHost.Instance.Paused += OnPaused;
            ShowState();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // F10 arrives as a system key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Modifiers are compared for equality, so Ctrl+Shift+F5 does not stop the script and
            // falls through to the plain F5 branch.
            var modifiers = Keyboard.Modifiers;
            if (key == Key.F5 && modifiers == ModifierKeys.Shift) OnStop(sender, e);
            else if (key == Key.F5) { if (DebugHost.Instance.IsPaused) Resume(1); else Start(0); }
            else if (key == Key.F6) Start(1);
            else if (key == Key.F10) OnStep(sender, e);
            else if (key == Key.F9) OnToggleBreakpoint(sender, e);
            else if (key == Key.Enter && modifiers == ModifierKeys.Control) OnAsk(sender, e);
            else if (key == Key.Escape && _asking != null) { _asking.Cancel(); _ai.ClearMarker(); }
            else return;
            // Reached only when a branch matched; every other key returns first and stays with the
            // editor.
            e.Handled = true;
        }

        // ---- run and debug ----

        private void OnRun(object sender, RoutedEventArgs e) => Start(0);
        private void OnDebug(object sender, RoutedEventArgs e) => Start(1);
        private void OnContinue(object sender, RoutedEventArgs e) => Resume(1);

        private void OnStep(object sender, RoutedEventArgs e)
        {
            // While paused, F10 resumes with command 2; otherwise it starts in mode 2, which
            // pauses at the first statement.
            if (DebugHost.Instance.IsPaused) Resume(2);
            else Start(2);
        }

        private void OnStop(object sender, RoutedEventArgs e)
        {
            // ShowState is queued rather than called, as in Resume, so it reads IsPaused after a
            // pause has ended.
            Interpreter.Stop();
            ClearPause();
            Dispatcher.BeginInvoke(new Action(ShowState));
        }

        private void OnToggleBreakpoint(object sender, RoutedEventArgs e) =>
            _markers.ToggleBreakpoint(Editor.TextArea.Caret.Line);

        private async void Start(int mode)
        {
            // One run at a time; while paused, starting is ignored and only Resume, Step or Stop
            // act.
            if (_running || DebugHost.Instance.IsPaused) return;
            _intellisense.CloseAll();
            // Selected "dotnet add/remove package" lines run instead of the script.
            var commands = mode == 0 ? _ai.SelectedDotnetCommands() : Array.Empty<string>();
            // Set before the first await, so a second click or key press during the run is turned
            // away by the guard above.
            _running = true;
            ShowState();
            try
            {
                if (commands.Length > 0) await Packages.Execute(commands);
                else await Interpreter.Run(Editor.Text, mode, Confirm);
            }
            catch (Exception ex)
            {
                // Any failure is printed to the output window, because an exception escaping this
                // async void method would not be caught elsewhere.
                System.Console.WriteLine(ex.Message);
            }
            finally
            {
                // The finally block resets the state even after a failure or a stop, so the
                // buttons never stay disabled.
                _running = false;
                ClearPause();
                ShowState();
            }
        }

        /// <summary>Asked before a package is downloaded for a using that does not resolve.</summary>
        private bool Confirm(string text) =>
            MessageWindow.Show(this, text, "NuGet-Paket", "Herunterladen", "Abbrechen") == "Herunterladen";

        /// <summary>
        /// Called by DebugHost at each pause; it shows the current statement and the scope's
        /// variables and frames, then refreshes the buttons.
        /// </summary>
        private void OnPaused(DebugInfo info)
        {
            _markers.ShowCurrent(info.Start, info.Length);
            Editor.ScrollToLine(info.Line);
            Variables.ItemsSource = info.Variables;
            Frames.ItemsSource = info.Frames;
            ShowState();
        }

        private void Resume(int command)
        {
            // A no-op unless paused; the markers of the old position are removed before the script
            // moves on.
            if (!DebugHost.Instance.IsPaused) return;
            ClearPause();
            DebugHost.Instance.Resume(command);
            // IsPaused turns false only once the pause's dispatcher frame has ended.
            Dispatcher.BeginInvoke(new Action(ShowState));
        }

        private void ClearPause()
        {
            _markers.ClearDebug();
            Variables.ItemsSource = null;
            Frames.ItemsSource = null;
        }

        private void OnFrameChosen(object sender, SelectionChangedEventArgs e)
        {
            // A frame whose Start is below zero has no place in the editor to show, so it is
            // skipped.
            if (Frames.SelectedItem is not DebugFrame { Start: >= 0 } frame) return;
            _markers.ShowFrame(frame.Line);
            Editor.ScrollToLine(frame.Line);
        }

        private void ShowState()
        {
            var paused = DebugHost.Instance.IsPaused;
            // Run and Debug need idle, Step needs paused or idle, Continue needs paused; while a
            // script runs unpaused, all four are off.
            RunButton.IsEnabled = DebugButton.IsEnabled = !_running && !paused;
            StepButton.IsEnabled = paused || !_running;
            ContinueButton.IsEnabled = paused;
            RunStatus.Text = paused ? "Angehalten" : _running ? "Läuft …" : "Bereit";
            // With the AI off, the Ask button and any open follow-up box are hidden.
            var aiEnabled = AiSettings.EffectiveMode != "off";
            AskButton.Visibility = aiEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (!aiEnabled) FollowUpPanel.Visibility = Visibility.Collapsed;
            PolicyStatus.Text = PolicyText(AiSettings.Policy);
        }

        private static string PolicyText(AiPolicy policy)
        {
            // Only "full" and "tutor" get their own names; any other mode shows as "aus".
            static string Name(string mode) => mode == "full" ? "volle Hilfe" : mode == "tutor" ? "nur Hinweise (Tutor-Modus)" : "aus";
            var text = "KI-Assistent: " + Name(policy.Mode);
            // Example: Mode "tutor", Max "tutor" and By "server" give "KI-Assistent: nur Hinweise
            // (Tutor-Modus), höchstens nur Hinweise (Tutor-Modus) (für diese Lernumgebung
            // vorgegeben)".
            if (policy.By != null)
                text += ", höchstens " + Name(policy.Max) + " (" + (policy.By == "server" ? "für diese Lernumgebung" : "von der Lehrveranstaltung") + " vorgegeben)";
            return policy.Problem == null ? text : text + " – " + policy.Problem;
        }

        // ---- AI ----

        private static AiProvider Provider() => AiService.Provider(AiSettings.Load().Provider);

        private async void OnAsk(object sender, RoutedEventArgs e)
        {
            // Only one question at a time; _asking is non-null until the answer arrives.
            if (_asking != null || AiSettings.EffectiveMode == "off") return;
            var context = _ai.GetPromptContext();
            if (context.Error != null)
            {
                MessageWindow.Show(this, context.Error, "KI fragen", "OK");
                return;
            }
            // If consent is refused, the question marker is removed, as on a cancel.
            if (!Consent())
            {
                _ai.ClearMarker();
                return;
            }
            var label = Provider().Label;
            FollowUpPanel.Visibility = Visibility.Collapsed;
            AskButton.IsEnabled = false;
            AiResult result;
            // _asking is what Escape in OnKeyDown cancels; it is cleared in the finally block
            // before the source is disposed.
            using (var asking = _asking = new CancellationTokenSource())
            {
                // Exceptions are turned into an error result, so the single chain below shows
                // every outcome.
                try { result = await AiService.Ask(context, text => _ai.ShowPreview(text, label), asking.Token); }
                catch (Exception ex) { result = new AiResult { Error = ex.Message }; }
                finally { _asking = null; AskButton.IsEnabled = true; }
            }
            // The truncation notice comes only after the answer was inserted; a cancel or an error
            // just removes the marker.
            if (result.Cancelled) _ai.ClearMarker();
            else if (result.Error != null)
            {
                _ai.ClearMarker();
                MessageWindow.Show(this, result.Error, "KI fragen", "OK");
            }
            else if (!InsertAnswer(result.Text ?? ""))
                MessageWindow.Show(this, "Der Kommentar mit der Frage ist nicht mehr da, die Antwort wurde nicht eingefügt.", "KI fragen", "OK");
            else if (result.Truncated)
                MessageWindow.Show(this, "Die Antwort war zu lang und ist abgeschnitten.", "KI fragen", "OK");
        }

        /// <summary>The consent the settings keep, asked once before code is first sent.</summary>
        private bool Consent()
        {
            // Consent is saved in the settings, so the question is asked only until it is first
            // accepted.
            var settings = AiSettings.Load();
            if (settings.Consent) return true;
            var text = "Für die Antwort werden deine Frage und dein ganzer Quelltext an " + Provider() +
                       " gesendet. Diese Frage kommt nur einmal.\n\nEinverstanden?";
            if (MessageWindow.Show(this, text, "KI-Assistent", "Einverstanden", "Abbrechen") != "Einverstanden") return false;
            settings.Consent = true;
            AiSettings.Save(settings);
            return true;
        }

        private bool InsertAnswer(string text)
        {
            // The document's change tells where the answer ends.
            var end = -1;
            // During the insertion, each change moves end to the end of its inserted text; if
            // nothing changed, end stays -1 and no anchor is made.
            EventHandler<DocumentChangeEventArgs> changed = (_, c) => end = c.Offset + c.InsertionLength;
            Editor.Document.Changed += changed;
            var inserted = _ai.InsertAnswer(text);
            Editor.Document.Changed -= changed;
            // An insertion that reported success without a document change returns true but opens
            // no follow-up.
            if (!inserted || end < 0) return inserted;
            // An anchor follows later edits, so a follow-up still lands below the answer after the
            // text above it changes.
            _answerEnd = Editor.Document.CreateAnchor(end);
            FollowUpPanel.Visibility = Visibility.Visible;
            return true;
        }

        /// <summary>A follow-up question goes in as a comment below the last answer and is asked.</summary>
        private void OnFollowUp(object sender, RoutedEventArgs e)
        {
            var question = FollowUpText.Text.Trim();
            // Needs a non-empty question, no question pending and an answer whose anchor text
            // still exists.
            if (question.Length == 0 || _asking != null || _answerEnd is not { IsDeleted: false } end) return;
            var doc = Editor.Document;
            // The question goes on the line after the one holding the answer's end.
            var line = doc.GetLineByOffset(end.Offset).LineNumber + 1;
            // InsertQuestion writes above an existing line, so an answer at the very end gets one.
            if (line > doc.LineCount) doc.Insert(doc.TextLength, doc.GetLineByNumber(1).DelimiterLength == 1 ? "\n" : "\r\n");
            // The line ending copies the first line: a delimiter of length 1 gives "\n"; 2, or 0
            // in a one-line document, gives "\r\n".
            _ai.InsertQuestion(line, question);
            FollowUpText.Clear();
            // Asked at once, as Ctrl+Enter would do it.
            OnAsk(sender, e);
        }

        private void OnFollowUpKey(object sender, KeyEventArgs e)
        {
            // Only Enter sends the follow-up; other keys type into the box.
            if (e.Key != Key.Enter) return;
            OnFollowUp(sender, e);
            e.Handled = true;
        }

        private void OnAiSettings(object sender, RoutedEventArgs e)
        {
            new AiSettingsWindow { Owner = this }.ShowDialog();
            // The settings window may change the AI mode or policy, so the visibility and status
            // are refreshed.
            ShowState();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Closing the window cancels a pending question and stops a running script.
            _intellisense.CloseAll();
            _asking?.Cancel();
            Interpreter.Stop();
        }
    }
}
