// Stand-in for the CAD host's window types (Autodesk.AutoCAD.Windows).
using System;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The application's main window; the stand-in program sets its handle.</summary>
    public partial class Window : System.Windows.Forms.IWin32Window
    {
        public static Window Main { get; } = new Window();
        public static System.Windows.Forms.Form MainForm { get; set; }
        public IntPtr Handle => MainForm != null && !MainForm.IsDisposed ? MainForm.Handle : IntPtr.Zero;
        public string Text { get => MainForm?.Text ?? "AutoCAD"; set { if (MainForm != null) MainForm.Text = value; } }
        /// <summary>
        /// The Visible and DeviceIndependent setters do nothing here; AutoCAD uses them to show,
        /// move or resize its main window.
        /// </summary>
        public bool Visible { get => MainForm?.Visible ?? false; set { } }
        public Point DeviceIndependentLocation { get => MainForm?.Location ?? Point.Empty; set { } }
        public Size DeviceIndependentSize { get => MainForm?.Size ?? new Size(1280, 800); set { } }
        public void Focus() => MainForm?.Focus();
    }
}
