/*
 * Adds code completion, parameter hints and hover cards to an AvalonEdit TextEditor, all driven by
 * a Reference of top-level entries, classes and enums. The constructor indexes the reference into
 * name dictionaries and subscribes to editor events. Typed characters and Ctrl+Space lead to
 * ShowCompletion, while "(", "," and ")" and caret moves lead to UpdateSignatureHelp. Both, and
 * the hover handler, first run Scan over the text before the caret to skip strings and comments
 * and find the open call, then resolve the qualifier through ClassOf, VariableTypes and
 * CallTarget. The completion window and the overload window are each held in one field that is
 * reset when that window closes, so at most one of each is open; CloseAll shuts them and the hover
 * card.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;

namespace Coder.Core.Editor
{
    /// <summary>
    /// IntelliSense on top of AvalonEdit's completion machinery: completion after a "CanvasStatic."
    /// prefix, class members, enum completion, parameter hints while typing a call and
    /// reference-card tooltips on hover.
    /// </summary>
    public sealed class Intellisense
    {
        /// <summary>
        /// One open bracket seen by Scan. Open is '(', '[' or '{'; Commas counts the commas met
        /// while this was the innermost frame, which is the zero-based argument index; Name and
        /// Qualifier come from Callee and are set only for '(' frames.
        /// </summary>
        private sealed class Frame
        {
            public char Open;
            public int Commas;
            public string Name, Qualifier;
        }

        /// <summary>Completion-list icon kind.</summary>
        private enum CompletionKind
        {
            Function, Property, Constant, Event, Class, Enum, EnumMember
        }

        /// <summary>
        /// A completion-list entry backed by a reference entry: the
        /// description tooltip is the same reference card hover gives.
        /// </summary>
        private sealed class CompletionItem : ICompletionData
        {
            /// <summary>
            /// _entry is null for the enum and enum-member items built by the second constructor,
            /// which show _doc or _detail as their description instead.
            /// </summary>
            private readonly Intellisense _owner;
            private readonly ReferenceEntry _entry;
            private readonly Func<object> _doc;
            /// <summary>
            /// True when a "(" already stands after the caret, so Complete must not add another
            /// pair.
            /// </summary>
            private readonly bool _parenFollows;
            private readonly CompletionKind _kind;
            private readonly string _detail;

            /// <summary>
            /// Items for reference entries and class members; any Kind string not listed, including
            /// "function", falls to Function and gets the function glyph.
            /// </summary>
            public CompletionItem(Intellisense owner, ReferenceEntry entry, bool parenFollows)
            {
                _owner = owner;
                _entry = entry;
                _parenFollows = parenFollows;
                Text = entry.Name;
                _kind = entry.Kind switch
                {
                    "property" => CompletionKind.Property,
                    "constant" => CompletionKind.Constant,
                    "event" => CompletionKind.Event,
                    "class" => CompletionKind.Class,
                    _ => CompletionKind.Function
                };
                _detail = Detail(entry);
            }

            /// <summary>
            /// Builds an item with no reference entry, used for enum names and enum members; doc,
            /// when given, builds the description lazily, otherwise the description is _detail in a
            /// monospace block.
            /// </summary>
            public CompletionItem(Intellisense owner, string text, CompletionKind kind, string detail,
                Func<object> doc)
            {
                _owner = owner;
                Text = text;
                _kind = kind;
                _detail = detail;
                _doc = doc;
            }

            /// <summary>
            /// No bitmap icon: Content draws a coloured glyph in its place.
            /// </summary>
            public ImageSource Image => null;
            public string Text { get; }
            public double Priority => 0;

            /// <summary>
            /// Builds a fresh glyph-and-name row on each get; the glyph and its colour follow
            /// _kind, and enum members fall to the last case.
            /// </summary>
            public object Content
            {
                get
                {
                    var (glyph, brush) = _kind switch
                    {
                        CompletionKind.Function => ("ƒ", Color.FromRgb(101, 45, 144)),
                        CompletionKind.Property => ("◆", Color.FromRgb(30, 111, 217)),
                        CompletionKind.Constant => ("π", Color.FromRgb(30, 111, 217)),
                        CompletionKind.Event => ("⚡", Color.FromRgb(192, 154, 0)),
                        CompletionKind.Class => ("C", Color.FromRgb(214, 126, 0)),
                        CompletionKind.Enum => ("E", Color.FromRgb(214, 126, 0)),
                        _ => ("e", Color.FromRgb(214, 126, 0))
                    };
                    var panel = new StackPanel { Orientation = Orientation.Horizontal };
                    panel.Children.Add(new TextBlock
                    {
                        Text = glyph,
                        Width = 16,
                        Foreground = new SolidColorBrush(brush),
                        TextAlignment = TextAlignment.Center
                    });
                    panel.Children.Add(new TextBlock { Text = Text, Margin = new Thickness(2, 0, 0, 0) });
                    return panel;
                }
            }

            /// <summary>
            /// Entry items show the full reference card, the same one hover shows; other items show
            /// the lazily built doc or the one-line detail.
            /// </summary>
            public object Description
            {
                get
                {
                    if (_entry != null) return _owner.EntryDoc(_entry);
                    return _doc != null ? _doc() : new TextBlock { Text = _detail, FontFamily = Mono };
                }
            }

            /// <summary>
            /// Replaces the typed segment with the name. For a function with no "(" after the
            /// caret, "()" is appended, and if any overload takes parameters the caret goes between
            /// the parentheses and signature help opens. E.g. choosing an entry whose signature is
            /// "f(a, b)" inserts "f()" and leaves the caret before ")".
            /// </summary>
            public void Complete(ICSharpCode.AvalonEdit.Editing.TextArea textArea,
                ISegment completionSegment, EventArgs insertionRequestEventArgs)
            {
                var inserted = Text;
                int caretBack = 0;
                bool showHelp = false;
                // completing a function: add the parentheses; args typed in between are highlighted
                if (_entry != null && _entry.Kind == "function" && !_parenFollows)
                {
                    // True only when every overload has an empty parameter list, and also when
                    // there are no signatures; one overload with parameters is enough to place the
                    // caret inside.
                    bool noParams = _entry.Signatures.All(s => _owner.SigParams(s).Count == 0);
                    inserted = Text + "()";
                    if (!noParams)
                    {
                        caretBack = 1;
                        showHelp = true;
                    }
                }
                textArea.Document.Replace(completionSegment, inserted);
                // Offset is counted from the segment start, so caretBack 1 lands the caret just
                // before the closing parenthesis.
                textArea.Caret.Offset = completionSegment.Offset + inserted.Length - caretBack;
                // Deferred through the dispatcher so it runs after the current completion handling
                // returns and reads a document that already holds the inserted "(".
                if (showHelp)
                    textArea.Dispatcher.BeginInvoke(new Action(() => _owner.UpdateSignatureHelp(true)));
            }
        }

        /// <summary>Overload insight content: tracks the call
        /// site frame so the hint follows editing and re-triggers per overload.</summary>
        private sealed class SignatureProvider : IOverloadProvider
        {
            /// <summary>
            /// _selected is the overload shown; _commas is the argument index passed by the last
            /// Update.
            /// </summary>
            private readonly Intellisense _owner;
            private int _selected, _commas;

            public ReferenceEntry Entry { get; }

            public SignatureProvider(Intellisense owner, ReferenceEntry entry)
            {
                _owner = owner;
                Entry = entry;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Called by UpdateSignatureHelp on each refresh; neither value is clamped here, so the
            /// caller must pass a valid overload index.
            /// </summary>
            public void Update(int selected, int commas)
            {
                _commas = commas;
                _selected = selected;
                Raise();
            }

            /// <summary>
            /// Notifies every property the overload window displays, so it rebuilds its header,
            /// content and counter together.
            /// </summary>
            private void Raise()
            {
                foreach (var p in new[] { "SelectedIndex", "CurrentIndexText", "CurrentHeader", "CurrentContent", "Count" })
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }

            public int SelectedIndex
            {
                get => _selected;
                set
                {
                    // Clamps to the overload range, so stepping through overloads stops at the
                    // first and last. With zero signatures Math.Clamp would get a max below its
                    // min and throw; UpdateSignatureHelp never builds a provider for an entry
                    // without signatures.
                    _selected = Math.Clamp(value, 0, Count - 1);
                    Raise();
                }
            }

            public int Count => Entry.Signatures.Length;
            /// <summary>
            /// One-based for display, e.g. "2 of 3" for _selected 1 with three overloads.
            /// </summary>
            public string CurrentIndexText => $"{_selected + 1} of {Count}";

            /// <summary>
            /// The parameter to highlight is the comma count, capped at the last slot when that is
            /// "...", so extra arguments stay on it. E.g. "(a, ...)" with three commas gives min(3,
            /// 1) = 1; without a variadic tail a count past the end highlights nothing.
            /// </summary>
            private int ActiveParameter
            {
                get
                {
                    var ps = _owner.SigParams(Entry.Signatures[_selected]);
                    return Variadic(ps) ? Math.Min(_commas, ps.Count - 1) : _commas;
                }
            }

            /// <summary>
            /// The signature line with the active parameter in bold, cut at the offsets SigParams
            /// gives; with no active parameter, the plain line.
            /// </summary>
            public object CurrentHeader
            {
                get
                {
                    var sig = Entry.Signatures[_selected];
                    var ps = _owner.SigParams(sig);
                    int active = ActiveParameter;
                    var block = new TextBlock { FontFamily = Mono };
                    if (active >= 0 && active < ps.Count)
                    {
                        var (_, start, end) = ps[active];
                        block.Inlines.Add(new Run(sig[..start]));
                        block.Inlines.Add(new Bold(new Run(sig[start..end])) { Foreground = Brushes.DarkBlue });
                        block.Inlines.Add(new Run(sig[end..]));
                    }
                    else block.Text = sig;
                    return block;
                }
            }

            /// <summary>
            /// The doc of the active parameter, found from its label by ParamDoc, above the entry
            /// description in muted grey.
            /// </summary>
            public object CurrentContent
            {
                get
                {
                    var panel = new StackPanel { MaxWidth = 520 };
                    var ps = _owner.SigParams(Entry.Signatures[_selected]);
                    int active = ActiveParameter;
                    if (active >= 0 && active < ps.Count)
                    {
                        var doc = ParamDoc(Entry, ps[active].Name);
                        if (doc != null)
                        {
                            var b = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
                            b.Inlines.Add(new Italic(new Run(ps[active].Name)));
                            b.Inlines.Add(new Run(" – " + doc));
                            panel.Children.Add(b);
                        }
                    }
                    if (!string.IsNullOrEmpty(Entry.Description))
                        panel.Children.Add(new TextBlock
                            { Text = Entry.Description, TextWrapping = TextWrapping.Wrap, Foreground = Muted });
                    return panel;
                }
            }
        }

        /// <summary>
        /// TrailingWord captures the word before trailing spaces at the end of a string, or an
        /// empty group when none stands there; TrailingNew finds a "new" keyword at the end;
        /// QualifiedPrefix captures the word directly before a final dot; DotAtEnd only tests for
        /// that dot.
        /// </summary>
        private static readonly Regex TrailingWord = new(@"(\w*)\s*$");
        private static readonly Regex TrailingNew = new(@"\bnew\s*$");
        private static readonly Regex QualifiedPrefix = new(@"(\w+)\s*\.\s*$");
        private static readonly Regex DotAtEnd = new(@"\.\s*$");
        private static readonly FontFamily Mono = new("Consolas");
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(106, 106, 106));

        /// <summary>After a declaration keyword there is nothing to complete.</summary>
        private static readonly Regex Declaration = new(
            @"\b(?:int|double|float|decimal|long|short|byte|uint|ulong|bool|string|char|object|var|void|dynamic|class|struct|enum|interface|namespace|using|out|ref|const)\s+$");

        /// <summary>An opening parenthesis already follows the caret:
        /// inserting "()" would double it.</summary>
        private static readonly Regex ParenFollows = new(@"^\w*\s*\(");

        private readonly TextEditor _editor;
        private readonly Reference _ref;
        /// <summary>
        /// Top-level reference entries by name; a later entry with the same name replaces an
        /// earlier one.
        /// </summary>
        private readonly Dictionary<string, ReferenceEntry> _entries = new();
        /// <summary>
        /// Members of each class by name; of duplicate names the last is kept, the same one the
        /// completion list builds for that name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ReferenceEntry>> _members = new();
        /// <summary>
        /// Class members flagged Imported, callable without a qualifier, unless a top-level entry
        /// already has the name; between classes the last imported member of a name wins.
        /// </summary>
        private readonly Dictionary<string, ReferenceEntry> _imported = new();
        /// <summary>
        /// _declared and _created stay null when the reference has no instantiable class;
        /// VariableTypes tests _declared before using either.
        /// </summary>
        private readonly Regex _declared;
        private readonly Regex _created;
        /// <summary>
        /// Parsed parameter ranges per signature string, filled lazily by SigParams and never
        /// cleared.
        /// </summary>
        private readonly Dictionary<string, List<(string Name, int Start, int End)>> _sigCache = new();
        private readonly Popup _hover;
        /// <summary>
        /// These three are set while their window is open and reset by the windows' Closed
        /// handlers; _signatures is always the provider of _insight.
        /// </summary>
        private CompletionWindow _completion;
        private OverloadInsightWindow _insight;
        private SignatureProvider _signatures;

        public Intellisense(TextEditor editor, Reference reference)
        {
            _editor = editor;
            _ref = reference;
            foreach (var entry in reference.Entries)
                _entries[entry.Name] = entry;
            foreach (var (cls, data) in reference.Classes)
            {
                // GroupBy then Last keeps one member per name, the last one listed.
                _members[cls] = data.Members.GroupBy(m => m.Name)
                    .ToDictionary(g => g.Key, g => g.Last());
                foreach (var m in data.Members)
                    if (m.Imported && !_entries.ContainsKey(m.Name)) _imported[m.Name] = m;
            }

            // declared variable types make variable-qualified completion possible,
            // limited to the instantiable classes
            var instantiable = reference.Classes.Values.Where(c => !c.IsStatic).Select(c => c.Name).ToArray();
            // Class names are joined as they are into an alternation: classes A and B give
            // "\b(A|B)\s+(\w+)\s*(?=[=;,)])", which matches "A x =" or "B y;" and captures the
            // type and the variable.
            if (instantiable.Length > 0)
            {
                var names = string.Join("|", instantiable);
                _declared = new Regex(@"\b(" + names + @")\s+(\w+)\s*(?=[=;,)])");
                // Matches "x = new A(" and captures the variable before the class.
                _created = new Regex(@"\b(\w+)\s*=\s*new\s+(" + names + @")\s*\(");
            }

            // Placed relative to the text view, so the offsets OnMouseHover sets are in text view
            // coordinates.
            _hover = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Relative,
                PlacementTarget = editor.TextArea.TextView
            };
            // Leaving the card closes it; hover stop leaves it open while the pointer is over it,
            // so the link in the card can be clicked.
            _hover.MouseLeave += (_, _) => _hover.IsOpen = false;

            editor.TextArea.TextEntered += OnTextEntered;
            editor.TextArea.TextEntering += OnTextEntering;
            // Caret moves refresh an open signature window but never open one, since open is
            // false.
            editor.TextArea.Caret.PositionChanged += (_, _) =>
            {
                if (_insight != null) UpdateSignatureHelp(false);
            };
            editor.TextArea.PreviewKeyDown += OnPreviewKeyDown;
            editor.MouseHover += OnMouseHover;
            editor.MouseHoverStopped += (_, _) => { if (!_hover.IsMouseOver) _hover.IsOpen = false; };
            editor.PreviewMouseWheel += (_, _) => _hover.IsOpen = false;
        }

        /// <summary>
        /// Completion and signature help are off in a read-only editor or with an empty reference;
        /// hover checks only the reference.
        /// </summary>
        private bool Enabled => !_editor.IsReadOnly && _ref.Entries.Count > 0;

        // ------------------------------------------------------------------ call-site scanning

        private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Scans text outside strings/comments and reports whether the caret (text end) is inside
        /// one, plus the bracket stack (function bodies "{" reset it).
        /// </summary>
        private static (bool Ok, List<Frame> Stack) Scan(string text)
        {
            // Ok is false when the text ends inside a line comment with no newline after it, an
            // unclosed block comment, or an unterminated string or char literal on its last line;
            // callers then show nothing.
            var stack = new List<Frame>();
            int n = text.Length, i = 0;
            while (i < n)
            {
                char c = text[i];
                // A line comment with no newline after it runs to the end of the text, which is
                // where the caret is.
                if (c == '/' && i + 1 < n && text[i + 1] == '/')
                {
                    int nl = text.IndexOf('\n', i);
                    if (nl < 0) return (false, stack);
                    i = nl + 1;
                }
                else if (c == '/' && i + 1 < n && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0) return (false, stack);
                    i = end + 2;
                }
                else if (c == '"' || c == '\'')
                {
                    // A '"' after "@" (which also covers "$@") or after "@$" starts a verbatim
                    // string, where backslash is literal, a doubled quote stays inside, and
                    // newlines are allowed; e.g. @"a""b" is one literal. Char literals are never
                    // verbatim.
                    bool verbatim = c == '"' && i > 0 &&
                        (text[i - 1] == '@' || (text[i - 1] == '$' && i > 1 && text[i - 2] == '@'));
                    int j = i + 1;
                    bool unterminated = true;
                    while (j < n)
                    {
                        char q = text[j];
                        // An escape skips two characters; if that reaches the end, the loop exits
                        // with unterminated still true.
                        if (q == '\\' && !verbatim) { j += 2; continue; }
                        if (q == c)
                        {
                            if (verbatim && j + 1 < n && text[j + 1] == c) { j += 2; continue; }
                            unterminated = false;
                            j++;
                            break;
                        }
                        // A regular string or char literal cut by a newline counts as closed at
                        // the line end, so one broken literal does not mark all later text as
                        // inside a string.
                        if (q == '\n' && !verbatim) { unterminated = false; break; }
                        j++;
                    }
                    // unterminated stays true only when the literal runs to the end of the text
                    // unterminated, i.e. the caret is inside it.
                    if (unterminated) return (false, stack);
                    i = j;
                }
                else if (c == '(')
                {
                    // Each '(' records its callee so signature help can later look it up.
                    var (name, qualifier) = Callee(text, i);
                    stack.Add(new Frame { Open = '(', Name = name, Qualifier = qualifier });
                    i++;
                }
                else if (c == '[' || c == '{')
                {
                    stack.Add(new Frame { Open = c });
                    i++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    // Pops back to the matching opener, dropping unclosed frames above it, e.g.
                    // "f(a[1)" removes both '[' and '('. The search stops at a '{', so a closer
                    // never pops frames of an enclosing block; an unmatched closer changes
                    // nothing.
                    char open = c == ')' ? '(' : c == ']' ? '[' : '{';
                    for (int k = stack.Count - 1; k >= 0; k--)
                    {
                        if (stack[k].Open == open)
                        {
                            stack.RemoveRange(k, stack.Count - k);
                            break;
                        }
                        if (stack[k].Open == '{')
                            break;
                    }
                    i++;
                }
                else if (c == ',' && stack.Count > 0)
                {
                    // Commas count on the innermost frame only: "f(a, g(b, c" leaves one comma on
                    // g and one on f.
                    stack[^1].Commas++;
                    i++;
                }
                else if (c == ';')
                {
                    // a statement ends: a for-header follows a ";", don't leak frames into it
                    while (stack.Count > 0 && stack[^1].Open == '(' && stack[^1].Name != "for")
                        stack.RemoveAt(stack.Count - 1);
                    // Only '(' frames on top are dropped: "f(a;" loses the f frame, "for (i = 0;"
                    // keeps its frame, and a '[' or '{' below stops the loop, so statements keep
                    // their block's frame.
                    i++;
                }
                else i++;
            }
            return (true, stack);
        }

        /// <summary>
        /// The callee before an opening "(": the word and, if dotted, its
        /// qualifier ("." for members); Qualifier "new" after a "new" keyword. Null for a plain
        /// grouping parenthesis.
        /// </summary>
        private static (string Name, string Qualifier) Callee(string text, int i)
        {
            // Walks back from the '(' over spaces and then one word. The name is empty, not null,
            // when no word precedes, e.g. "(a+b)", and the lookups then find nothing.
            int k = i - 1;
            while (k >= 0 && char.IsWhiteSpace(text[k])) k--;
            int end = k + 1;
            while (k >= 0 && IsWord(text[k])) k--;
            string name = text[(k + 1)..end];
            while (k >= 0 && char.IsWhiteSpace(text[k])) k--;
            if (k >= 0 && text[k] == '.')
            {
                // Only the last 100 characters before the dot are searched for the qualifier word.
                // Nothing word-like directly before the dot, as in "x[0].f(", gives "." so ClassOf
                // rejects it.
                int from = Math.Max(0, k - 100);
                var match = TrailingWord.Match(text[from..k]);
                return (name, match.Groups[1].Value.Length > 0 ? match.Groups[1].Value : ".");
            }
            if (k >= 0)
            {
                // A 10-character window ending at the last character before the name is enough to
                // see "new" and its spaces, e.g. "new Foo(" gives ("Foo", "new").
                int from = Math.Max(0, k - 10);
                if (TrailingNew.IsMatch(text[from..(k + 1)])) return (name, "new");
            }
            return (name, null);
        }

        /// <summary>
        /// Document text from the start up to offset; every scan runs over this whole prefix on
        /// each call.
        /// </summary>
        private string TextUntil(int offset) => _editor.Document.GetText(0, offset);

        /// <summary>
        /// The qualifier before a dot at the end of <paramref name="prefix"/>:
        /// inside brackets (no real qualifier) just "."
        /// </summary>
        private static string QualifierBefore(string prefix)
        {
            // Null when the prefix does not end with a dot, so callers treat the word as
            // unqualified. E.g. "CanvasStatic." gives "CanvasStatic", while "foo()." gives ".".
            if (!DotAtEnd.IsMatch(prefix)) return null;
            var match = QualifiedPrefix.Match(prefix);
            return match.Success ? match.Groups[1].Value : ".";
        }

        private Dictionary<string, string> VariableTypes(string text)
        {
            // Maps variable names to class names from declarations like "A x =" and assignments
            // like "x = new A(". Later matches overwrite, and _created runs second, so an
            // assignment wins over a declaration of the same name; the whole text is searched
            // regardless of scope.
            var map = new Dictionary<string, string>();
            if (_declared == null) return map;
            foreach (Match match in _declared.Matches(text))
                map[match.Groups[2].Value] = match.Groups[1].Value;
            foreach (Match match in _created.Matches(text))
                map[match.Groups[1].Value] = match.Groups[2].Value;
            return map;
        }

        /// <summary>The class a qualifier refers to, when it is a static class name or a
        /// variable of an instantiable class.</summary>
        private string ClassOf(string qualifier)
        {
            // Qualifiers that never name a class: null means no dot, "." means nothing usable
            // before it, and "new" and "CanvasStatic" are handled by the callers.
            if (qualifier == null || qualifier == "." || qualifier == "new" || qualifier == "CanvasStatic")
                return null;
            // A class name works only when the class is static; an instantiable class name returns
            // null rather than being tried as a variable. A variable's type always comes from the
            // instantiable names in the regexes, so it is a key of _members.
            if (_ref.Classes.TryGetValue(qualifier, out var cls))
                return cls.IsStatic ? qualifier : null;
            return VariableTypes(_editor.Document.Text).TryGetValue(qualifier, out var type) ? type : null;
        }

        private ReferenceEntry CallTarget(Frame frame)
        {
            // After "new" the class's Ctor entry; unqualified or after "CanvasStatic." a top-level
            // entry, then an imported member; otherwise the member of the class the qualifier
            // refers to.
            string q = frame.Qualifier;
            if (q == "new")
                return _ref.Classes.TryGetValue(frame.Name, out var creatable) ? creatable.Ctor : null;
            if (q == null || q == "CanvasStatic")
                return _entries.TryGetValue(frame.Name, out var e) ? e :
                    _imported.TryGetValue(frame.Name, out var imp) ? imp : null;
            string cls = ClassOf(q);
            return cls != null && _members[cls].TryGetValue(frame.Name, out var m) ? m : null;
        }

        /// <summary>Parameter (name, start, end) ranges of a signature line, as offsets
        /// within the signature.</summary>
        private List<(string Name, int Start, int End)> SigParams(string sig)
        {
            // Splits on every comma between the first "(" and the last ")", recording each trimmed
            // piece with its offsets: "f(int a, b)" gives ("int a", 2, 7) and ("b", 9, 10). Empty
            // or missing parentheses give an empty list, read by callers as no parameters.
            if (_sigCache.TryGetValue(sig, out var cached)) return cached;
            var result = new List<(string, int, int)>();
            int open = sig.IndexOf('('), close = sig.LastIndexOf(')');
            if (open >= 0 && close > open && sig.Substring(open + 1, close - open - 1).Trim().Length > 0)
            {
                int start = open + 1;
                for (int k = open + 1; k <= close; k++)
                {
                    if (k == close || sig[k] == ',')
                    {
                        string piece = sig[start..k];
                        int trimStart = start + (piece.Length - piece.TrimStart().Length);
                        result.Add((piece.Trim(), trimStart, trimStart + piece.Trim().Length));
                        start = k + 1;
                    }
                }
            }
            _sigCache[sig] = result;
            return result;
        }

        /// <summary>
        /// A trailing "..." parameter takes any number of further arguments.
        /// </summary>
        private static bool Variadic(List<(string Name, int Start, int End)> ps) =>
            ps.Count > 0 && ps[^1].Name == "...";

        // ------------------------------------------------------------------ reference tooltips

        private static string ParamDoc(ReferenceEntry entry, string label)
        {
            // Makes a key from the label: brackets and quotes removed, only the text after the
            // last dot, lowercased. Then tries an exact name, the key's first word, and a name the
            // key ends with, in that order. E.g. "[Number x]" becomes "number x", first word
            // "number", and a name "x" matches by the suffix rule.
            if (entry.Params == null) return null;
            string key = Regex.Replace(label, @"[\[\]""]", "").Trim().Split('.')[^1].ToLowerInvariant();
            string first = key.Split(' ')[0];
            (string[] Names, string Doc)? match =
                Find(x => x == key) ?? Find(x => x == first) ??
                Find(x => key.EndsWith(x, StringComparison.Ordinal));
            return match?.Doc;

            (string[] Names, string Doc)? Find(Func<string, bool> pred)
            {
                foreach (var (names, doc) in entry.Params)
                    if (names.Any(x => pred(x.ToLowerInvariant()))) return (names, doc);
                return null;
            }
        }

        /// <summary>
        /// Reference card for an entry: signatures, description,
        /// parameters and a link to the reference page.
        /// </summary>
        private FrameworkElement EntryDoc(ReferenceEntry e)
        {
            // Builds a new card on each call; the description, parameter and return sections are
            // left out when empty, while the signatures block and the reference link are always
            // added.
            var panel = new StackPanel { MaxWidth = 520 };
            panel.Children.Add(new TextBlock
            {
                Text = string.Join("\n", e.Signatures),
                FontFamily = Mono,
                Foreground = Brushes.DarkBlue,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            if (!string.IsNullOrEmpty(e.Description))
                panel.Children.Add(new TextBlock
                    { Text = e.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            if (e.Params != null && e.Params.Length > 0)
            {
                var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                for (int i = 0; i < e.Params.Length; i++)
                {
                    if (i > 0) block.Inlines.Add(new LineBreak());
                    block.Inlines.Add(new Italic(new Run(string.Join(", ", e.Params[i].Names))));
                    block.Inlines.Add(new Run(" – " + e.Params[i].Description));
                }
                panel.Children.Add(block);
            }
            if (e.Returns != null && e.Returns.Length > 0)
            {
                var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                block.Inlines.Add(new Bold(new Run("Returns: ")));
                block.Inlines.Add(new Run(string.Join("\n", e.Returns)));
                panel.Children.Add(block);
            }
            // A category id is shown by its display name when the reference has one, else as the
            // raw id; the link goes to Reference.Url with the category id as the anchor.
            string category = e.Category != null && _ref.Categories.TryGetValue(e.Category, out var name)
                ? name
                : e.Category;
            var link = new Hyperlink(new Run("Reference: " + category))
            {
                NavigateUri = new Uri(Reference.Url + "#" + e.Category),
            };
            // Clicking opens the default browser through OpenUrl.
            link.RequestNavigate += (_, a) => OpenUrl(a.Uri.AbsoluteUri);
            panel.Children.Add(new TextBlock(link));
            return panel;
        }

        /// <summary>
        /// Lists each member as "Name.Member"; name must be a key of _ref.Enums, which both callers
        /// ensure.
        /// </summary>
        private FrameworkElement EnumDoc(string name)
        {
            var panel = new StackPanel { MaxWidth = 520 };
            panel.Children.Add(new TextBlock
            {
                Text = "enum " + name,
                FontFamily = Mono,
                Foreground = Brushes.DarkBlue,
                Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
                { Text = string.Join(", ", _ref.Enums[name].Select(m => name + "." + m)), TextWrapping = TextWrapping.Wrap });
            return panel;
        }

        private static string Detail(ReferenceEntry e)
        {
            // E.g. three signatures give the first one plus "  (+2 overloads)"; with no
            // signatures, the name alone.
            int extra = e.Signatures.Length - 1;
            return (e.Signatures.Length > 0 ? e.Signatures[0] : e.Name) +
                   (extra > 0 ? $"  (+{extra} overload{(extra > 1 ? "s" : "")})" : "");
        }

        /// <summary>
        /// Opens an external URL in the default browser; used by the reference links.
        /// </summary>
        public static void OpenUrl(string url)
        {
            // Shell execution lets the system pick the handler for the URL; any failure to start
            // it is swallowed, so a click never throws into the UI.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------ completion

        private void OnTextEntered(object sender, TextCompositionEventArgs e)
        {
            // Runs after the typed text is in the document. With a list open it only closes it
            // once filtering has left no items; otherwise "." or the first letter of a word opens
            // completion.
            if (!Enabled || e.Text.Length == 0) return;
            char c = e.Text[0];
            if (_completion != null)
            {
                if (!_completion.CompletionList.ListBox.HasItems) _completion.Close();
            }
            else if (c == '.' || ((char.IsLetter(c) || c == '_') && !PreviousIsWord(_editor.CaretOffset - 1)))
            {
                ShowCompletion();
            }
            // "(" and "," open or refresh signature help; ")" only refreshes it, which closes it
            // or moves it to an enclosing call.
            if (c == '(' || c == ',' || c == ')') UpdateSignatureHelp(c != ')');
        }

        private bool PreviousIsWord(int offset)
        {
            // False at the document start; offset is the position just after the character
            // examined.
            return offset > 0 && IsWord(_editor.Document.GetCharAt(offset - 1));
        }

        private void OnTextEntering(object sender, TextCompositionEventArgs e)
        {
            // a non-word character (e.g. "(") completes the entry it follows
            if (_completion != null && e.Text.Length > 0 && !IsWord(e.Text[0]))
                _completion.Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Space opens completion by hand, even mid-word; Handled keeps the space out of
            // the text.
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control && Enabled)
            {
                e.Handled = true;
                ShowCompletion();
            }
        }

        /// <summary>
        /// Opens the completion list for the word (or qualifier) at the caret. The list is tied
        /// to a start offset and filters while typing (CompletionWindow.StartOffset).
        /// </summary>
        private void ShowCompletion()
        {
            TextDocument doc = _editor.Document;
            int caret = _editor.CaretOffset;
            // No list inside a string or comment.
            if (!Scan(TextUntil(caret)).Ok) return;
            int wordStart = caret;
            while (wordStart > 0 && IsWord(doc.GetCharAt(wordStart - 1))) wordStart--;
            var line = doc.GetLineByOffset(caret);
            string lineText = doc.GetText(line);
            // prefix is the line text before that word and rest the line after the caret; both
            // stay on the caret's line, so a qualifier on an earlier line is not seen.
            string prefix = lineText[..(wordStart - line.Offset)];
            string rest = lineText[(caret - line.Offset)..];
            bool parenFollows = ParenFollows.IsMatch(rest);
            string qualifier = QualifierBefore(prefix);

            string typed = doc.GetText(wordStart, caret - wordStart);
            var items = new List<CompletionItem>();
            // "CanvasStatic." lists top-level entries; a static class or a typed variable lists
            // that class's members, one per name; an enum name lists its members; any other dot
            // lists nothing. Unqualified, the list holds entries, imported members and enum names.
            if (qualifier == "CanvasStatic")
                items.AddRange(_entries.Values.Select(x => new CompletionItem(this, x, parenFollows)));
            else if (ClassOf(qualifier) is { } cls)
                items.AddRange(_ref.Classes[cls].Members.GroupBy(m => m.Name)
                    .Select(g => new CompletionItem(this, g.Last(), parenFollows)));
            else if (qualifier != null && _ref.Enums.TryGetValue(qualifier, out var members))
            {
                // enum members after "Enum."
                var enumItems = members.Select(m => new CompletionItem(this, m,
                    CompletionKind.EnumMember, qualifier + "." + m, null)).ToList();
                // Enum members keep the reference's order, so Open is told not to sort.
                Open(wordStart, enumItems, false);
                return;
            }
            else
            {
                // Nothing after "int " or another declaration keyword, where a new name is being
                // written, and nothing when the word starts with a digit.
                if (qualifier != null || Declaration.IsMatch(prefix)) return;
                if (typed.Length > 0 && char.IsDigit(typed[0])) return;
                items.AddRange(_entries.Values.Concat(_imported.Values)
                    .Select(x => new CompletionItem(this, x, parenFollows)));
                foreach (var name in _ref.Enums.Keys)
                    items.Add(new CompletionItem(this, name, CompletionKind.Enum, "enum " + name,
                        () => EnumDoc(name)));
            }
            Open(wordStart, items, true);
        }

        private void Open(int start, List<CompletionItem> items, bool sort)
        {
            // An empty list opens no window.
            if (items.Count == 0) return;
            if (sort) items.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase));
            // Only one list at a time: the previous one is closed first.
            _completion?.Close();
            // StartOffset ties filtering to the word start; CloseWhenCaretAtBeginning closes the
            // list when backspacing reaches it.
            var window = new CompletionWindow(_editor.TextArea) { StartOffset = start, CloseWhenCaretAtBeginning = true };
            window.MinWidth = 260;
            foreach (var c in items) window.CompletionList.CompletionData.Add(c);
            // Clears _completion only if it still holds this window, so closing an older window
            // never clears a newer one.
            window.Closed += (_, _) => { if (_completion == window) _completion = null; };
            _completion = window;
            window.Show();
            // the entered text already selects an entry
            if (_editor.CaretOffset > start)
                window.CompletionList.SelectItem(_editor.Document.GetText(start, _editor.CaretOffset - start));
            if (!window.CompletionList.ListBox.HasItems) window.Close();
        }

        // ------------------------------------------------------------------ signature help

        /// <summary>
        /// Signature help for the call at the caret:
        /// every overload of the callee, the current parameter hinted.
        /// </summary>
        private void UpdateSignatureHelp(bool open)
        {
            if (!Enabled)
            {
                CloseSignatureHelp();
                return;
            }
            // Finds the innermost '(' frame of the current block; a '{' in between means the caret
            // is in a body, not an argument list.
            var (ok, stack) = Scan(TextUntil(_editor.CaretOffset));
            Frame frame = null;
            if (ok)
                for (int k = stack.Count - 1; k >= 0; k--)
                {
                    if (stack[k].Open == '{') break;
                    if (stack[k].Open == '(') { frame = stack[k]; break; }
                }
            var e = frame != null ? CallTarget(frame) : null;
            // Only function entries with signatures get hints; anything else closes the window.
            if (e == null || e.Kind != "function" || e.Signatures.Length == 0)
            {
                CloseSignatureHelp();
                return;
            }
            // When not asked to open, only a window already open is refreshed.
            if (_insight == null && !open) return;

            // keep the highlighted overload while it still fits, else the first fitting one
            int selected = _signatures != null && _signatures.Entry == e ? _signatures.SelectedIndex : -1;
            int pick = selected >= 0 && selected < e.Signatures.Length && Fits(selected) ? selected : -1;
            if (pick < 0) pick = Enumerable.Range(0, e.Signatures.Length).FirstOrDefault(Fits, -1);
            if (pick < 0) pick = 0;
            // A new callee closes the old window and builds a new provider and window; its Closed
            // handler clears the fields only if they still belong to it.
            if (_insight == null || _signatures.Entry != e)
            {
                CloseSignatureHelp();
                _signatures = new SignatureProvider(this, e);
                _insight = new OverloadInsightWindow(_editor.TextArea) { Provider = _signatures, CloseAutomatically = false };
                var window = _insight;
                window.Closed += (_, _) =>
                {
                    if (_insight == window) { _insight = null; _signatures = null; }
                };
                // The provider gets its overload and argument before the window is shown.
                _signatures.Update(pick, frame.Commas);
                window.Show();
            }
            else _signatures.Update(pick, frame.Commas);

            bool Fits(int k)
            {
                var ps = SigParams(e.Signatures[k]);
                return frame.Commas < ps.Count || Variadic(ps);
            }
        }

        private void CloseSignatureHelp()
        {
            // Clears the fields directly as well as closing, and works with nothing open since
            // _insight may be null.
            _insight?.Close();
            _insight = null;
            _signatures = null;
        }

        // ------------------------------------------------------------------ hover

        private void OnMouseHover(object sender, MouseEventArgs e)
        {
            // Hover still works in a read-only editor; only an empty reference turns it off.
            if (_ref.Entries.Count == 0) return;
            var position = _editor.GetPositionFromPoint(e.GetPosition(_editor));
            if (position == null) return;
            var doc = _editor.Document;
            int offset = doc.GetOffset(position.Value.Location);
            // Only over a word character; the word is then grown in both directions.
            if (offset >= doc.TextLength || !IsWord(doc.GetCharAt(offset))) return;
            int start = offset;
            int end = offset;
            while (start > 0 && IsWord(doc.GetCharAt(start - 1))) start--;
            while (end < doc.TextLength && IsWord(doc.GetCharAt(end))) end++;
            string word = doc.GetText(start, end - start);
            // Scans up to the word start, so a word inside a string or comment gets no card.
            if (!Scan(TextUntil(start)).Ok) return;
            // The qualifier is read from the same line, up to the word.
            string qualifier = QualifierBefore(doc.GetText(doc.GetLineByOffset(start).Offset,
                start - doc.GetLineByOffset(start).Offset));

            FrameworkElement content = null;
            // An enum member after its enum name, then a member of a static class or typed
            // variable, then for unqualified or "CanvasStatic." a top-level or imported entry, and
            // when unqualified an enum name; any other qualifier gives no card.
            if (qualifier != null && _ref.Enums.TryGetValue(qualifier, out var members))
            {
                if (members.Contains(word))
                    content = new TextBlock
                    {
                        Text = qualifier + "." + word,
                        FontFamily = Mono,
                        Foreground = Brushes.DarkBlue
                    };
            }
            else if (ClassOf(qualifier) is { } cls)
            {
                if (_members[cls].TryGetValue(word, out var m)) content = EntryDoc(m);
            }
            else if (qualifier == null || qualifier == "CanvasStatic")
            {
                if (_entries.TryGetValue(word, out var en) || _imported.TryGetValue(word, out en))
                    content = EntryDoc(en);
                else if (qualifier == null && _ref.Enums.ContainsKey(word))
                    content = EnumDoc(word);
            }
            if (content == null) return;
            _hover.Child = new Border
            {
                Child = content,
                Background = new SolidColorBrush(Color.FromRgb(243, 243, 243)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.3 }
            };
            // Just below the pointer, in text view coordinates to match the popup's
            // PlacementTarget.
            var pos = e.GetPosition(_editor.TextArea.TextView);
            _hover.HorizontalOffset = pos.X;
            _hover.VerticalOffset = pos.Y + 14;
            _hover.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>Close popups and inline UI elements bound to the editor.</summary>
        public void CloseAll()
        {
            // Each step also works when its window is already closed.
            _completion?.Close();
            CloseSignatureHelp();
            _hover.IsOpen = false;
        }
    }
}
