// Test support for the MEP module: the module activated on the host's gateways the way
// FeatureRuntime.Ensure activates the features, routes clicked as a ribbon button does (prompt
// answers queued), and a small drawing with pipes on MEP layers, equipment blocks and labels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Features.Mep;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Tests.Mep
{
    internal static class MepSession
    {
        private static AutoCadHostAdapter _host;
        private static MepFeature _feature;

        /// <summary>The module's data folder (rules.json, result.csv …), a fresh one per opened drawing.</summary>
        public static string DataDir { get; private set; }

        /// <summary>给水 12.55 m (5 + 3 + 2 + 2.55, one gap with the label "J" in it), 排水 7.7 m with a
        /// 300 gap, 风机 ×2 and 水泵 ×1 on the equipment layer, a label on 标注.</summary>
        public const string Drawing = @"HEADER insunits=4
LAYER name=给水-DN50 color=4
LAYER name=排水-DN100 color=5
LAYER name=设备 color=3
LAYER name=标注 color=7
BLOCK name=风机 base=0,0,0
CIRCLE center=0,0,0 radius=300
ENDBLOCK
BLOCK name=水泵 base=0,0,0
CIRCLE center=0,0,0 radius=200
ENDBLOCK
LWPOLYLINE handle=A1 layer=给水-DN50 vertices=0,0;3000,0;3000,2000
LINE handle=A2 layer=给水-DN50 start=3000,2000,0 end=6000,2000,0
LINE handle=A3 layer=排水-DN100 start=0,-1000,0 end=4000,-1000,0
LINE handle=A4 layer=排水-DN100 start=4300,-1000,0 end=8000,-1000,0
INSERT handle=B1 name=风机 layer=设备 position=1000,3000,0
INSERT handle=B2 name=风机 layer=设备 position=2000,3000,0
INSERT handle=B3 name=水泵 layer=设备 position=5000,3000,0
LINE handle=C1 layer=给水-DN50 start=0,5000,0 end=2000,5000,0
LINE handle=C2 layer=给水-DN50 start=2450,5000,0 end=5000,5000,0
TEXT handle=E1 layer=标注 position=0,500,0 height=250 text=""J-1 给水""
TEXT handle=E2 layer=标注 position=2030,4880,0 height=300 text=J
";

        /// <summary>The activated module (its API routes are called on it).</summary>
        public static MepFeature Feature { get { Start(); return _feature; } }

        private static void Start()
        {
            if (_host != null) return;
            Cad.Start();
            _host = new AutoCadHostAdapter(null);
            var context = new FeatureContext("cadqto.features", new ToolboxContext(parent: null, name: "features"),
                _host.Commands, _host.Menu, _host.Services, null, null);
            _feature = new MepFeature();
            _feature.Activate(context);
        }

        /// <summary>Opens a fresh copy of the drawing (or the given one) as the active document.</summary>
        public static void Open(string drawing = Drawing)
        {
            Start();
            DataDir = Path.Combine(Path.GetTempPath(), "cadqto-mep-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CADQTO_MEP_DIR", DataDir);
            Cad.Open(drawing);
        }

        /// <summary>Runs a route as a ribbon click does, with the prompt answers queued; returns the
        /// command line and the module's log written meanwhile.</summary>
        public static string Click(string route, params string[] answers)
        {
            Start();
            var logBefore = _host.LogText.Length;
            Cad.TakeOutput();
            CadSession.Input.PushFront(answers);
            if (!_host.Commands.Invoke(route)) throw new InvalidOperationException("route not registered: " + route);
            while (CadSession.Input.TryTake(out _, 0)) { }
            return Cad.TakeOutput() + "\n" + _host.LogText.Substring(logBefore);
        }

        /// <summary>
        /// Answers the next dialog as the user does: optional field edits (label → value, the input
        /// after that label), then its OK button.
        /// </summary>
        public static void AcceptDialogLater(params (string Label, string Value)[] edits)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form?.AcceptButton == null) return;
                timer.Stop();
                var controls = All(form).ToList();
                foreach (var (label, value) in edits)
                {
                    var at = controls.FindIndex(c => c is Label && c.Text.StartsWith(label));
                    var input = controls.Skip(at + 1).First(c => c is TextBox || c is ComboBox || c is CheckBox);
                    if (input is CheckBox box) box.Checked = value == "1";
                    else if (input is ComboBox combo) combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString().Contains(value));
                    else input.Text = value;
                }
                form.AcceptButton.PerformClick();
            };
            timer.Start();
        }

        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static string Read(string file) => File.ReadAllText(Path.Combine(DataDir, file));

        /// <summary>The quantity of bill item <paramref name="code"/> in result.csv ("" when it has no row).</summary>
        public static string Quantity(string code) =>
            Read("result.csv").Split('\n').Select(l => l.Split(',')).Where(c => c.Length > 3 && c[0].Trim('"') == code)
                .Select(c => c[3]).FirstOrDefault() ?? "";

        /// <summary>The entities of the active drawing's model space.</summary>
        public static List<Entity> Entities()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }
    }
}
