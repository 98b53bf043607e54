// Test support for the Municipal module: routes invoked through the features the host loaded at its
// start (FeatureRuntime.Current.GatewayInvoke, as a ribbon click does), prompt answers queued in
// CadSession.Input, and dialogs answered while the command waits on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Features.Municipal;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.Tests.Support;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    internal static class MunicipalRig
    {
        private static bool _ready;

        /// <summary>The module's data folder (CADQTO_MUNICIPAL_DIR).</summary>
        public static string Dir { get; private set; }

        /// <summary>The module, for its API routes (ApiInvoke reads only its arguments and the active drawing).</summary>
        public static MunicipalFeature Feature { get; private set; }

        private static void Ensure()
        {
            Cad.Start();
            if (_ready) return;
            _ready = true;
            Dir = Path.Combine(Path.GetTempPath(), "cadqto-municipal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("CADQTO_MUNICIPAL_DIR", Dir);
            Feature = new MunicipalFeature();
        }

        /// <summary>Runs a route as a ribbon button does; returns the command line and the module log it wrote.</summary>
        public static string Invoke(string route, params string[] answers)
        {
            Ensure();
            var runtime = FeatureRuntime.Current ?? throw new InvalidOperationException("features not loaded");
            var host = (AutoCadHostAdapter)runtime.Host;
            Cad.TakeOutput();
            var logStart = host.LogText.Length;
            CadSession.Input.PushFront(answers);
            if (!runtime.GatewayInvoke(route)) throw new InvalidOperationException("route not registered: " + route);
            while (CadSession.Input.TryTake(out _, 0)) { }
            return Cad.TakeOutput() + host.LogText.Substring(logStart);
        }

        /// <summary>A drawing of the given records made the active document.</summary>
        public static void Open(string drawingText)
        {
            Ensure();
            Cad.Open(drawingText);
        }

        /// <summary>
        /// Answers the next modal dialogs in turn: each entry fills the fields named by their labels
        /// (label text without the colon) and presses 确定.
        /// </summary>
        public static void AnswerPanels(params Dictionary<string, string>[] panels)
        {
            var queue = new Queue<Dictionary<string, string>>(panels);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.AcceptButton != null);
                if (form == null) return;
                var values = queue.Dequeue();
                var controls = Flatten(form).ToList();
                foreach (var pair in values)
                {
                    var label = controls.FindIndex(c => c is Label && c.Text.Trim().TrimEnd('：', ':').Trim() == pair.Key);
                    if (label < 0) throw new InvalidOperationException("no field labelled " + pair.Key);
                    var editor = controls.Skip(label + 1).First(c => c is TextBox || c is ComboBox || c is CheckBox);
                    switch (editor)
                    {
                        case ComboBox combo: combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString().Contains(pair.Value)); break;
                        case CheckBox check: check.Checked = pair.Value == "1"; break;
                        default: editor.Text = pair.Value; break;
                    }
                }
                (form.AcceptButton as Button)?.PerformClick();
                if (queue.Count == 0) timer.Stop();
            };
            timer.Start();
        }

        /// <summary>Answers the next open-file dialog with <paramref name="path"/> (typed into its file name box, then Open).</summary>
        public static void AnswerFileDialog(string path)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.AcceptButton != null);
                var name = form == null ? null : Flatten(form).OfType<ComboBox>()
                    .FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                if (name == null) return;
                timer.Stop();
                name.Text = path;
                (form.AcceptButton as Button)?.PerformClick();
            };
            timer.Start();
        }

        public static Dictionary<string, string> Panel(params string[] labelValue)
        {
            var d = new Dictionary<string, string>();
            for (var i = 0; i + 1 < labelValue.Length; i += 2) d[labelValue[i]] = labelValue[i + 1];
            return d;
        }

        public static IEnumerable<Control> Flatten(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var inner in Flatten(c)) yield return inner;
            }
        }
    }
}
