/*
 * Controls a WPF form's field layout by looking up controls by name under one root element. It
 * changes their visibility, captions, position and contents. Layout comes either from XML
 * ControlSettings records or from JSON field descriptions. UkryjWszystkie resets a fixed set of
 * named controls. ZPL preview is passed to an optional callback. Controls that are not found are
 * skipped silently, and parse errors are shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using Etykieta.Services.Interfaces;

namespace Etykieta.Services
{
    public sealed class WpfUiManager : IUIManager
    {
        /// <summary>
        /// FindName resolves names in this element's namescope, so every control looked up below
        /// must be registered there.
        /// </summary>
        private readonly FrameworkElement _root; // np. okno lub siatka
        private readonly Action<string>? _previewRenderer; // np. wizard.RenderLabelPreview
        private readonly bool _useCanvasPositioning;

        /// <summary>
        /// The root is required; with a null callback, RenderZplPreview does nothing.
        /// </summary>
        public WpfUiManager(FrameworkElement root, Action<string>? previewRenderer = null, bool useCanvasPositioning = false)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _previewRenderer = previewRenderer;
            _useCanvasPositioning = useCanvasPositioning;
        }

        // ---------------------------------------------------------------------
        // UI z XML
        // ---------------------------------------------------------------------
        public void ApplyUstawieniaXml_E(string ustawieniaE)
        {
            // Blank input is ignored, leaving the current layout as it is.
            if (string.IsNullOrWhiteSpace(ustawieniaE)) return;
            ApplyUstawieniaXml(ustawieniaE);
        }

        // ---------------------------------------------------------------------
        // Podgląd ZPL (delegat – renderuje okno)
        // ---------------------------------------------------------------------
        public void RenderZplPreview(string zpl)
        {
            if (string.IsNullOrWhiteSpace(zpl)) return;
            _previewRenderer?.Invoke(zpl);
        }

        // ---------------------------------------------------------------------
        // Pomocnicze – wspólne operacje UI
        // ---------------------------------------------------------------------
        public void ApplyUstawieniaXml(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent)) return;

            try
            {
                var doc = XDocument.Parse(xmlContent);

                // Each ControlSettings element describes one group box and one text box. A missing
                // child element gives an empty name for that control.
                foreach (var ctrl in doc.Descendants("ControlSettings"))
                {
                    string gbName = ctrl.Element("GroupBoxName")?.Value ?? "";
                    string gbText = ctrl.Element("GroupBoxText")?.Value ?? "";
                    // A control is visible only when its text parses as true, ignoring case;
                    // missing or other text hides it.
                    bool gbVisible = bool.TryParse(ctrl.Element("GroupBoxVisible")?.Value, out var vis) && vis;
                    // Parsed with the invariant culture, so "12.5" reads the same on a Polish system;
                    // a missing or invalid value gives 0.
                    double gbX = ToDouble(ctrl.Element("GroupBoxLocationX")?.Value, 0);
                    double gbY = ToDouble(ctrl.Element("GroupBoxLocationY")?.Value, 0);

                    string tbName = ctrl.Element("TextBoxName")?.Value ?? "";
                    bool tbVisible = bool.TryParse(ctrl.Element("TextBoxVisible")?.Value, out var vis2) && vis2;

                    // --- GroupBox ---
                    if (_root.FindName(gbName) is GroupBox gb)
                    {
                        gb.Visibility = gbVisible ? Visibility.Visible : Visibility.Collapsed;
                        gb.Header = gbText;
                        // Only the left and top margins are set: X=10, Y=20 gives
                        // Thickness(10,20,0,0), an offset inside the parent's layout.
                        gb.Margin = new Thickness(gbX, gbY, 0, 0);
                    }

                    // --- TextBox ---
                    if (_root.FindName(tbName) is TextBox tb)
                        tb.Visibility = tbVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // A parse error stops everything. An error partway through the loop leaves the
                // earlier records already applied.
                MessageBox.Show("Błąd XML w ApplyUstawieniaXml:\n" + ex.Message);
            }
        }

        private static bool ToBool(string s, bool fallback)
            => bool.TryParse(s, out var v) ? v : fallback;

        private static double ToDouble(string s, double fallback)
            => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

        // ---------------------------------------------------------------------
        // Ujednolicone UI (JSON)
        // ---------------------------------------------------------------------
        public void UkryjWszystkie()
        {
            // Labelki z podglądu
            if (_root.FindName("label_plu") is TextBlock lp) lp.Text = string.Empty;
            // Each lookup is independent, so a form lacking some of these names is reset as far as
            // it has them. The label texts are cleared, but the labels stay visible.
            if (_root.FindName("label_nazwa") is TextBlock ln) ln.Text = string.Empty;

            // KOD
            if (_root.FindName("gb_KOD") is GroupBox gbKod) gbKod.Visibility = Visibility.Collapsed;
            if (_root.FindName("textBox_kod") is TextBox tbKod) tbKod.Text = string.Empty;

            // TXT1..15
            for (int i = 1; i <= 15; i++)
            {
                // For i = 3 this touches gb_TXT3, textBox_txt_3 and comboBox_txt_3. The group box
                // is only collapsed, while the inputs are also emptied.
                if (_root.FindName($"gb_TXT{i}") is GroupBox gbT) gbT.Visibility = Visibility.Collapsed;

                if (_root.FindName($"textBox_txt_{i}") is TextBox tbT)
                {
                    tbT.Visibility = Visibility.Collapsed;
                    tbT.Text = string.Empty;
                }

                if (_root.FindName($"comboBox_txt_{i}") is ComboBox cbT)
                {
                    cbT.Visibility = Visibility.Collapsed;
                    // SelectedIndex -1 clears the selection but keeps the items.
                    cbT.SelectedIndex = -1;
                }
            }

            // DATA
            if (_root.FindName("gb_DATA") is GroupBox gbData) gbData.Visibility = Visibility.Collapsed;

            // DATA_DO
            if (_root.FindName("gb_DATA_DO") is GroupBox gbDataDo) gbDataDo.Visibility = Visibility.Collapsed;

            // Grafika
            if (_root.FindName("imagePreview") is Image img) img.Source = null;
        }

        /// <summary>
        /// Field ids map to control names: Id "txt_2" targets group box "gb_txt_2" and text box
        /// "textBox_txt_2". Property names match regardless of case.
        /// </summary>
        public void ApplyUstawieniaJson(string jsonContent)
        {
            if (string.IsNullOrWhiteSpace(jsonContent)) return;

            try
            {
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var cfg = JsonSerializer.Deserialize<LabelSettings>(jsonContent, opts);

                // A null result, or a missing or empty field list, returns without touching any
                // control.
                if (cfg?.Fields == null || cfg.Fields.Count == 0) return;

                foreach (var f in cfg.Fields)
                {
                    string gbName = "gb_" + f.Id;
                    if (_root.FindName(gbName) is GroupBox gb)
                    {
                        gb.Visibility = f.Visible ? Visibility.Visible : Visibility.Collapsed;
                        // A null Label falls back to the Id as the caption.
                        gb.Header = f.Label ?? f.Id;
                    }


                    // Ids without digits, such as "kod" or "data", give the number 0 and so look
                    // for textBox_txt_0.
                    string tbName = $"textBox_txt_{ExtractNumber(f.Id)}";
                    if (_root.FindName(tbName) is TextBox tb)
                    {
                        tb.Visibility = f.Visible ? Visibility.Visible : Visibility.Collapsed;
                        tb.ToolTip = f.Label ?? f.Id;
                        // Each time a layout is applied, the text box is emptied and any typed
                        // input is lost.
                        tb.Text = string.Empty;

                        // The filter is removed first and added again only for a Number field, so
                        // applying a layout again does not pile up filters. The filter checks only
                        // the first typed character.
                        tb.PreviewTextInput -= TylkoCyfry;
                        if (f.Type?.Equals("Number", StringComparison.OrdinalIgnoreCase) == true)
                            tb.PreviewTextInput += TylkoCyfry;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd JSON w ApplyUstawieniaJson:\n" + ex.Message);
            }
        }
        
        /// <summary>
        /// Because the handler is static, its method group compares equal each time it is used.
        /// That lets the -= in ApplyUstawieniaJson remove an earlier subscription.
        /// </summary>
        private static void TylkoCyfry(object sender, System.Windows.Input.TextCompositionEventArgs e)
            => e.Handled = !char.IsDigit(e.Text, 0);

        private static int ExtractNumber(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(id, @"\d+");
            // Takes the first run of digits: "txt_12" gives 12 and "a1b2" gives 1. A run too large
            // for int throws OverflowException, which ApplyUstawieniaJson's catch reports.
            return m.Success ? int.Parse(m.Value) : 0;
        }

        // ----------------- Modele JSON -----------------
        public class LabelSettings
        {
            /// <summary>
            /// Defaults to an empty list, so JSON without Fields yields no fields; an explicit null
            /// is caught by the check in ApplyUstawieniaJson.
            /// </summary>
            public List<FieldSetting> Fields { get; set; } = new();
        }

        public class FieldSetting
        {
            /// <summary>
            /// Id is not checked on read. JSON without it leaves null, which yields the group box
            /// name "gb_" and the number 0.
            /// </summary>
            public string Id { get; set; } = null!;   // "kod", "txt_1", "txt_2", ..., "data", "data_do"
            public string? Label { get; set; }        // np. "Etykieta 2 – wiersz 1"
            /// <summary>
            /// A field without Visible deserializes as false and is hidden.
            /// </summary>
            public bool Visible { get; set; }
            /// <summary>
            /// ApplyUstawieniaJson acts only on "Number", compared ignoring case.
            /// </summary>
            public string? Type { get; set; }         // "Text" | "Number" | "Date" | "Combo"
        }
    }
}
