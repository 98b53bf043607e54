// Test support for the General module's jobs: the route gateway a ribbon click uses, the module's
// small drawing, and a driver that acts on the windows a job opens as a user would (set a field,
// press a button), one step per window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Features.General;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    internal static class Job
    {
        /// <summary>The module on its own gateway, while the features entry (all five modules) is not built.</summary>
        private static AutoCadHostAdapter _own;

        private static AutoCadHostAdapter Gateway
        {
            get
            {
                Cad.Start();
                if ((FeatureRuntime.Current ?? FeatureRuntime.Ensure()) != null) return FeatureRuntime.Adapter;
                if (_own == null)
                {
                    _own = new AutoCadHostAdapter(null);
                    new GeneralFeature().Activate(new FeatureContext("cadqto.features", new ToolboxContext(null, "features"),
                        _own.Commands, _own.Menu, _own.Services, null, null));
                }
                return _own;
            }
        }

        /// <summary>Runs CADQTO_<paramref name="shortcut"/> as its ribbon button does, with the prompt answers queued; returns what it wrote.</summary>
        public static string Run(string shortcut, params string[] answers)
        {
            var gateway = Gateway;
            Cad.TakeOutput();
            CadSession.Input.PushFront(answers);
            Assert.True(gateway.Invoke("CADQTO_" + shortcut), shortcut + " has no route");
            while (CadSession.Input.TryTake(out _, 0)) { }
            return Cad.TakeOutput();
        }

        /// <summary>What the module logged through its host services (context.Services.Log) so far.</summary>
        public static string Log => Gateway.LogText;

        public static string SamplePath => Path.Combine(Here(), "general-sample.dwg");
        private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        /// <summary>The small drawing (with <paramref name="extra"/> records added), as the active document.</summary>
        public static Document OpenSample(string extra = "") => Cad.Open(File.ReadAllText(SamplePath) + "\n" + extra);

        public static DBObject Get(Document doc, string handle) =>
            doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0).GetObject(OpenMode.ForRead);

        /// <summary>Shortens the sample's wall 201 from 4 m to 2 m.</summary>
        public static void Shorten201(Document doc)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            ((Line)tr.GetObject(Get(doc, "201").ObjectId, OpenMode.ForWrite)).EndPoint = new Autodesk.AutoCAD.Geometry.Point3d(2000, 0, 0);
            tr.Commit();
        }

        /// <summary>Runs 工程量更新 (GCLGX) over the whole drawing; returns its compare palette.</summary>
        public static Form UpdateAll()
        {
            using (new Ui().On("更新工程量", f => { Ui.Click(f, "全图扫描"); Ui.Click(f, "确定"); })) Run("GCLGX");
            return Window("更新对比");
        }

        /// <summary>Keeps the windows running for <paramref name="ms"/> milliseconds.</summary>
        public static void Pump(int ms = 300)
        {
            for (var until = DateTime.Now.AddMilliseconds(ms); DateTime.Now < until; ) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        public static Form Window(string title) =>
            Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && (f.Text ?? "").Contains(title));

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cadqto-general-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Steps on windows: each waits until a visible window whose title contains its text is open,
    /// then acts on it (posted, so a dialog the action opens gets the next step). A modal window
    /// that no step expects is closed after a while and noted in <see cref="Unexpected"/>.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        private readonly Queue<(string Title, bool Modal, Func<Form, bool> Ready, Action<Form> Act)> _steps = new Queue<(string, bool, Func<Form, bool>, Action<Form>)>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 60 };
        private DateTime _idleSince = DateTime.Now;
        public readonly List<string> Unexpected = new List<string>();

        public Ui() { _timer.Tick += (s, e) => Tick(); _timer.Start(); }
        public Ui On(string title, Action<Form> act) { _steps.Enqueue((title, false, null, act)); return this; }
        /// <summary>A step on a modal window only (a message box titled like a palette that is open).</summary>
        public Ui OnModal(string title, Action<Form> act) { _steps.Enqueue((title, true, null, act)); return this; }
        /// <summary>A step that waits until the window is <paramref name="ready"/> (a progress dialog that has finished).</summary>
        public Ui When(string title, Func<Form, bool> ready, Action<Form> act) { _steps.Enqueue((title, false, ready, act)); return this; }
        public bool Done => _steps.Count == 0;

        private void Tick()
        {
            if (_steps.Count > 0)
            {
                var (title, modal, ready, act) = _steps.Peek();
                var shown = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                var form = shown.LastOrDefault(f => (f.Text ?? "").Contains(title) && (f.Modal || !modal));
                // a window waits while a dialog opened over it is still up (a file dialog not yet answered),
                // and while a closed dialog's loop still runs: Mono ends it only at its next message, so
                // an action posted now would run before that dialog's caller has taken its answer
                var loops = new System.Diagnostics.StackTrace().GetFrames().Count(fr => fr.GetMethod() is var m && m.DeclaringType == typeof(Form) && m.Name == "ShowDialog" && m.GetParameters().Length == 1);
                if (form == null || shown.Skip(shown.IndexOf(form) + 1).Any(f => f.Modal) || loops > shown.Count(f => f.Modal) || ready != null && !ready(form))
                {
                    // a step that never comes up: the open dialogs are cancelled so the job ends and the test fails
                    if ((DateTime.Now - _idleSince).TotalSeconds < 20) return;
                    Unexpected.Add("no “" + title + "”");
                    _steps.Clear();
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList()) f.DialogResult = DialogResult.Cancel;
                    return;
                }
                _steps.Dequeue();
                _idleSince = DateTime.Now;
                form.BeginInvoke(act, form);
                return;
            }
            var stray = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
            if (stray == null) { _idleSince = DateTime.Now; return; }
            if ((DateTime.Now - _idleSince).TotalSeconds < 3) return;
            Unexpected.Add(stray.Text);
            stray.DialogResult = DialogResult.Cancel;
            _idleSince = DateTime.Now;
        }

        public void Dispose() { _timer.Stop(); _timer.Dispose(); }

        // ---------- acting on a window ----------

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        private static bool Named(Control c, string key) =>
            string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase) || string.Equals((c.Text ?? "").Replace("&", "").Trim(), key, StringComparison.OrdinalIgnoreCase);

        public static Control Find(Form f, string key) => All(f).FirstOrDefault(c => c.Visible && Named(c, key));
        /// <summary>True when some control of the window shows text containing <paramref name="part"/>.</summary>
        public static bool Shows(Form f, string part) => All(f).Any(c => c.Visible && (c.Text ?? "").Contains(part));

        /// <summary>Presses a button, a radio button or a tool-strip button by its text (or checks a box).</summary>
        public static void Click(Form f, string text)
        {
            switch (Find(f, text))
            {
                case Button b: b.PerformClick(); return;
                case RadioButton r: r.Checked = true; return;
                case CheckBox c: c.Checked = !c.Checked; return;
            }
            var item = All(f).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).FirstOrDefault(i => (i.Text ?? "").Replace("&", "") == text);
            if (item == null) throw new InvalidOperationException("no “" + text + "” in " + f.Text);
            item.PerformClick();
        }

        /// <summary>Types into the field named <paramref name="key"/>, or the one on the row of the label <paramref name="key"/>.</summary>
        public static void Set(Form f, string key, string value)
        {
            var c = Find(f, key);
            if (c is Label || c == null)
            {
                var label = All(f).FirstOrDefault(x => x is Label && x.Visible && Named(x, key)) ?? throw new InvalidOperationException("no “" + key + "” in " + f.Text);
                var l = label.RectangleToScreen(label.ClientRectangle);
                c = All(f).Where(x => x.Visible && (x is TextBoxBase || x is ComboBox || x is NumericUpDown))
                    .Select(x => (x, r: x.RectangleToScreen(x.ClientRectangle)))
                    .Where(t => t.r.Left >= l.Right - 2 && t.r.Top < l.Bottom && t.r.Bottom > l.Top)
                    .OrderBy(t => t.r.Left).Select(t => t.x).First();
            }
            if (c is NumericUpDown n) n.Value = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else c.Text = value;
        }

        /// <summary>The rows of the window's first grid, as text.</summary>
        public static List<string[]> Rows(Form f) =>
            All(f).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.FormattedValue, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();

        /// <summary>A Mono file dialog: the file name, then its accept button.</summary>
        public static void File(Form f, string path)
        {
            Set(f, "File name:", path);
            Click(f, Find(f, "Save") != null ? "Save" : "Open");
        }
    }
}
