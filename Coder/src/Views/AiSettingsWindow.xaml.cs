/*
 * Builds the AI settings dialog from the values AiService hands out, lets the user change
 * provider, model, effort, mode and key, and writes them back through AiService on save. The
 * constructor fills every control once while _loading is set, so the provider-change handler does
 * not replace the saved values with defaults. After that, each provider change goes through
 * ShowProvider, which resets the model, base URL, key, hint and vendor note. The key is kept in
 * two synchronised boxes, a PasswordBox and a TextBox, and the Key property reads whichever one is
 * visible. Values() takes a snapshot of the controls for both the connection test and the save.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Coder.Core.Ai;
using Coder.Core.Editor;

namespace Coder.Views
{
    /// <summary>Fester Dialog für die KI-Einstellungen (statt eines InputBox-Texts).</summary>
    public partial class AiSettingsWindow : Window
    {
        /// <summary>
        /// Saved values, read once at construction and used only to fill the controls initially.
        /// </summary>
        private readonly AiDialogValues _values;
        private readonly AiPolicy _policy;
        private bool _showKey;   // Key war lesbar markiert?
        /// <summary>
        /// True only while the constructor fills the controls; OnProviderChanged returns early
        /// while it is set.
        /// </summary>
        private bool _loading;

        public AiSettingsWindow()
        {
            InitializeComponent();
            _values = AiService.DialogValues();
            _policy = AiSettings.Policy;
            _loading = true;

            foreach (var p in AiService.Providers)
                provider.Items.Add(new ComboBoxItem { Content = p.Label + " (" + p.Vendor + ")", Tag = p.Id });
            // FindIndex yields -1 for an unknown saved provider id, so Math.Max falls back to the
            // first entry.
            provider.SelectedIndex = Math.Max(0, Array.FindIndex(AiService.Providers, p => p.Id == _values.Provider));

            SelectByTag(effort, _values.Effort ?? "medium");
            // Any mode other than tutor, including null, is shown as full.
            SelectByTag(mode, _values.Mode == "tutor" ? "tutor" : "full");
            remember.IsChecked = _values.Remember;

            ShowProvider(Current, _values.Model, _values.BaseUrl, _values.Key);
            _loading = false;

            // Ohne Freigabe nur Hinweise: Auswahl fest, Erklärung dazu.
            if (_policy.Max != "full")
            {
                // When the policy does not allow full mode, the selector is replaced by a fixed
                // text; mode keeps its selection and Values() still reads it.
                mode.Visibility = Visibility.Collapsed;
                modeFixed.Visibility = Visibility.Visible;
                modeFixed.Text = "Nur Hinweise (Tutor-Modus, " +
                    (_policy.By == "server" ? "für diese Lernumgebung" : "von der Lehrveranstaltung") + " vorgegeben)";
            }

            // Both key boxes refresh the hint, since either one may be the box the user is typing
            // in.
            keyHidden.PasswordChanged += (_, _) => UpdateKeyHint();
            keyVisible.TextChanged += (_, _) => UpdateKeyHint();
            Loaded += (_, _) => keyHidden.Focus();
        }

        /// <summary>
        /// Resolves the provider from the selected item's Tag; with no selection or an unknown id
        /// it falls back to the first provider.
        /// </summary>
        private AiProvider Current => AiService.Providers.FirstOrDefault(p => p.Id == (provider.SelectedItem as ComboBoxItem)?.Tag as string)
                                      ?? AiService.Providers[0];

        /// <summary>
        /// Selects the item whose Tag equals tag, or the first item when none matches.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag) => box.SelectedItem =
            box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag) ?? box.Items[0];

        private string Key
        {
            // Reads only the visible box; the setter writes both, so switching visibility never
            // shows a stale value.
            get => _showKey ? keyVisible.Text : keyHidden.Password;
            set { keyVisible.Text = value ?? ""; keyHidden.Password = value ?? ""; }
        }

        private void ShowProvider(AiProvider p, string modelName, string baseUrlText, string key)
        {
            model.ItemsSource = p.Models;          // Vorgabe vorhanden, beliebiger Eintrag möglich
            model.Text = modelName;
            effortLabel.Visibility = effort.Visibility = p.HasEffort ? Visibility.Visible : Visibility.Collapsed;
            baseUrlLabel.Visibility = baseUrl.Visibility = p.NeedsBaseUrl ? Visibility.Visible : Visibility.Collapsed;
            baseUrl.Text = baseUrlText;
            Key = key;
            UpdateKeyHint();
            note.Inlines.Clear();
            if (!string.IsNullOrEmpty(p.KeyUrl))
            {
                note.Inlines.Add(new Run("Einen Key bekommst du bei "));
                // The link text is the vendor name, and clicks are opened through
                // Intellisense.OpenUrl rather than by the hyperlink itself.
                var link = new Hyperlink(new Run(p.Vendor)) { NavigateUri = new Uri(p.KeyUrl) };
                link.RequestNavigate += (_, e) => Intellisense.OpenUrl(e.Uri.AbsoluteUri);
                note.Inlines.Add(link);
                note.Inlines.Add(new Run(". "));
            }
            if (p.NeedsBaseUrl)
                note.Inlines.Add(new Run("Für Ollama, LM Studio, Azure AI Foundry oder einen eigenen On-Premise-Server mit OpenAI-kompatibler Schnittstelle. Adresse …/v1 für Chat Completions, …/v1/responses für die Responses-API (z. B. Codex-Modelle). Quelltext, Frage und gegebenenfalls der Key gehen nur an den eingetragenen Server."));
            else
                note.Inlines.Add(new Run("Anfragen werden über deinen Key abgerechnet. Der Key bleibt auf diesem Rechner und wird nur an " + p.Vendor + " gesendet, zusammen mit deinem Quelltext und deiner Frage."));
            // Hides any earlier test result, which belonged to the previous provider.
            result.Visibility = Visibility.Collapsed;
        }

        private void UpdateKeyHint()
        {
            // The hint appears only while the key is empty: the provider's own hint when a key is
            // needed, otherwise "optional".
            keyHint.Text = string.IsNullOrEmpty(Key) ? (Current.NeedsKey ? Current.KeyHint : "optional") : "";
        }

        private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var p = Current;
            // A provider switch discards edits and loads that provider's default model, its
            // default base URL and its stored key.
            ShowProvider(p, p.DefaultModel, p.DefaultBaseUrl, AiSettings.GetKey(p.Id));
        }

        private void OnShowKey(object sender, RoutedEventArgs e)
        {
            var k = Key;                 // Wert vor dem Umschalten merken
            // The toggle swaps which box is visible; writing the remembered value back copies
            // edits from the previously visible box into both.
            _showKey = !_showKey;
            keyVisible.Visibility = _showKey ? Visibility.Visible : Visibility.Collapsed;
            keyHidden.Visibility = _showKey ? Visibility.Collapsed : Visibility.Visible;
            Key = k;
            showKey.Content = _showKey ? "Verbergen" : "Anzeigen";
            showKey.ToolTip = _showKey ? "Key verbergen" : "Key anzeigen";
        }

        /// <summary>
        /// Snapshot of the controls; a missing effort or mode selection defaults to medium or full.
        /// </summary>
        private AiDialogValues Values() => new AiDialogValues
        {
            Provider = Current.Id,
            Model = model.Text,
            Effort = (effort.SelectedItem as ComboBoxItem)?.Tag as string ?? "medium",
            Remember = remember.IsChecked == true,
            BaseUrl = baseUrl.Text,
            Key = Key,
            Mode = (mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "full",
        };

        private void ShowResult(bool ok, string message)
        {
            result.Visibility = Visibility.Visible;
            result.Background = new SolidColorBrush(ok ? Color.FromRgb(230, 244, 234) : Color.FromRgb(253, 236, 234));
            resultText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(30, 94, 47) : Color.FromRgb(138, 28, 19));
            resultText.Text = message;
        }

        private async void OnTest(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the await so tests cannot overlap; the finally
            // block restores it even if TestConnection throws.
            test.IsEnabled = false;
            test.Content = "Teste …";
            result.Visibility = Visibility.Collapsed;
            try
            {
                var (ok, message) = await AiService.TestConnection(Values());
                ShowResult(ok, message);
            }
            finally
            {
                test.IsEnabled = true;
                test.Content = "Verbindung testen";
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // A key made only of whitespace counts as missing for providers that need one.
            if (Current.NeedsKey && string.IsNullOrWhiteSpace(Key))
            {
                ShowResult(false, "Bitte einen API-Key eintragen.");
                return;
            }
            AiService.ApplyDialogValues(Values());
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
