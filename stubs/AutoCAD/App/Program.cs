// The program that plays the CAD application: it opens a drawing, loads the plug-ins named on its
// command line (as NETLOAD does), calls their Initialize, and runs typed commands and prompt
// answers from standard input. With "/i drawing /s script" (or --console) it is the console engine:
// no windows, the script's lines are the input, and it ends with the script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.StandIn;

namespace CadStandIn
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            string drawing = null, script = null;
            bool console = false;
            var plugins = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                switch (a.ToLowerInvariant())
                {
                    case "/i": drawing = args[++i]; console = true; break;
                    case "/s": script = args[++i]; console = true; break;
                    case "/l": i++; break;
                    case "--console": console = true; break;
                    case "--netload": plugins.Add(args[++i]); break;
                    default:
                        if (a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) plugins.Add(a);
                        else drawing = a;
                        break;
                }
            }

            CadSession.ConsoleMode = console;
            Builtins.Register();
            if (drawing != null) Application.DocumentManager.Open(drawing);
            else Application.DocumentManager.Add("acad.dwt");

            if (console) return RunConsole(plugins, script);
            return MainWindow.Run(plugins);
        }

        /// <summary>The console engine: script lines (or standard input) until QUIT or the end.</summary>
        private static int RunConsole(List<string> plugins, string script)
        {
            foreach (var p in plugins) Load(p);
            if (script != null)
            {
                foreach (var line in File.ReadAllLines(script)) CadSession.Input.Add(line);
                CadSession.Input.Close();
            }
            else StartStdinReader();
            while (!CadSession.QuitRequested)
            {
                if (!CadSession.Input.TryTake(out var line, 100)) { if (CadSession.Input.IsClosed) break; continue; }
                CadSession.RunLine(line);
            }
            CadSession.Terminate();
            return 0;
        }

        internal static void Load(string path)
        {
            try { CadSession.NetLoad(path); }
            catch (Exception ex) { CadSession.WriteMessage("\n无法加载程序集 " + path + ": " + (ex.InnerException ?? ex) + "\n"); }
        }

        internal static void StartStdinReader()
        {
            var t = new Thread(() =>
            {
                string line;
                var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                while ((line = reader.ReadLine()) != null) CadSession.Input.Add(line);
                CadSession.Input.Close();
            }) { IsBackground = true, Name = "stdin" };
            t.Start();
        }
    }
}
