// Test support: one stand-in CAD session per test run, with the host plug-in loaded the way the CAD
// application loads it (NETLOAD → Initialize), and helpers that type commands and answers.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CadQuantityTakeoffToolbox.Tests.Support
{
    public static class Cad
    {
        private static readonly object Gate = new object();
        private static bool _started;
        private static readonly StringWriter Log = new StringWriter();

        /// <summary>The folder of the built plug-in assemblies (the test's own output folder).</summary>
        public static string BinDir => Path.GetDirectoryName(new Uri(typeof(Cad).Assembly.CodeBase).LocalPath);

        /// <summary>Starts the session once: a drawing, the ribbon, and the host plug-in loaded.</summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
                CadSession.Output = TextWriter.Synchronized(Log);
                Builtins.Register();
                Autodesk.Windows.ComponentManager.Ribbon = new Autodesk.Windows.RibbonControl();
                Application.DocumentManager.Add("acad.dwt");
                CadSession.NetLoad(Path.Combine(BinDir, "CadQuantityTakeoffToolbox.dll"));
            }
        }

        /// <summary>Text written to the command line since the last call.</summary>
        public static string TakeOutput()
        {
            lock (Log)
            {
                var s = Log.ToString();
                Log.GetStringBuilder().Clear();
                return s;
            }
        }

        /// <summary>Types a command line followed by its prompt answers, runs it, and returns what it wrote.</summary>
        public static string Run(string commandLine, params string[] answers)
        {
            Start();
            TakeOutput();
            CadSession.Input.PushFront(answers);
            CadSession.RunLine(commandLine);
            // answers the command did not read must not leak into the next test
            while (CadSession.Input.TryTake(out _, 0)) { }
            return TakeOutput();
        }

        /// <summary>A fresh drawing read from the stand-in's text format, made the active document.</summary>
        public static Document Open(string drawingText)
        {
            Start();
            var file = Path.Combine(Path.GetTempPath(), "cadqto-test-" + Guid.NewGuid().ToString("N") + ".dwg");
            File.WriteAllText(file, drawingText);
            return Application.DocumentManager.Open(file);
        }

        /// <summary>
        /// Closes the windows (dialogs or palettes) that open after this call, once one is open,
        /// answering with <paramref name="result"/>; gives up after 30 s.
        /// </summary>
        public static void CloseWindowsLater(int delayMs = 300, DialogResult result = DialogResult.Cancel)
        {
            var timer = new System.Windows.Forms.Timer { Interval = delayMs };
            var until = DateTime.Now.AddSeconds(30);
            var before = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList();
            timer.Tick += (s, e) =>
            {
                var open = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && !before.Contains(f)).ToList();
                if (open.Count == 0 && DateTime.Now < until) return;
                timer.Stop();
                foreach (var f in open)
                {
                    f.DialogResult = result;
                    if (!f.Modal) f.Close();
                }
            };
            timer.Start();
        }
    }
}
