// Test support for the Civil and Fitout modules: the two features activated once against a host
// gateway built the way FeatureRuntime.Ensure builds it, routes invoked through that gateway as a
// ribbon click does, prompt answers queued in CadSession.Input, and parameter dialogs answered by
// filling their fields and pressing 确定 while the command waits on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Fitout;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Support;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    internal static class CivilRig
    {
        private static AutoCadHostAdapter _host;
        private static CivilFeature _civil;
        private static FitoutFeature _fitout;

        /// <summary>The activated modules (their API routes and self-tests).</summary>
        public static CivilFeature CivilModule { get { Ensure(); return _civil; } }
        public static FitoutFeature FitoutModule { get { Ensure(); return _fitout; } }

        /// <summary>The civil data folder (CADQTO_CIVIL_DIR).</summary>
        public static string Dir { get { Ensure(); return _dir; } }
        /// <summary>The fitout data folder (CADQTO_FITOUT_DIR): its own, as both modules keep a rules.json.</summary>
        public static string FitoutDir { get { Ensure(); return Path.Combine(_dir, "fitout"); } }
        private static string _dir;

        private static void Ensure()
        {
            Cad.Start();
            if (_host != null) return;
            _dir = Path.Combine(Path.GetTempPath(), "cadqto-civil-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("CADQTO_CIVIL_DIR", _dir);
            Environment.SetEnvironmentVariable("CADQTO_FITOUT_DIR", Path.Combine(_dir, "fitout"));
            _host = new AutoCadHostAdapter(null);
            var context = new FeatureContext("cadqto.features", new ToolboxContext(null, "features"),
                _host.Commands, _host.Menu, _host.Services, null, null);
            _civil = new CivilFeature();
            _civil.Activate(context);
            _fitout = new FitoutFeature();
            _fitout.Activate(context);
        }

        /// <summary>Runs a route as a ribbon button does; returns the command line and the module log it wrote.</summary>
        public static string Invoke(string route, params string[] answers)
        {
            Ensure();
            Cad.TakeOutput();
            var logStart = _host.LogText.Length;
            CadSession.Input.PushFront(answers);
            if (!_host.Invoke(route)) throw new InvalidOperationException("route not registered: " + route);
            while (CadSession.Input.TryTake(out _, 0)) { }
            return Cad.TakeOutput() + _host.LogText.Substring(logStart);
        }

        /// <summary>
        /// Answers the next parameter dialogs in turn: each entry fills the fields named by their
        /// labels (label text without its unit) and presses 确定.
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
                    var label = controls.FindIndex(c => c is Label && (c.Text.Trim() == pair.Key || c.Text.StartsWith(pair.Key + "（")));
                    if (label < 0) throw new InvalidOperationException("no field labelled " + pair.Key + ": " + string.Join(" | ", controls.Select(c => c.GetType().Name + "=" + c.Text)));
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

        public static Dictionary<string, string> Panel(params string[] labelValue)
        {
            var d = new Dictionary<string, string>();
            for (var i = 0; i + 1 < labelValue.Length; i += 2) d[labelValue[i]] = labelValue[i + 1];
            return d;
        }

        private static IEnumerable<Control> Flatten(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var inner in Flatten(c)) yield return inner;
            }
        }
    }
}
