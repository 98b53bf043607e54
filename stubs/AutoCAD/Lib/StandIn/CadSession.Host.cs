// Stand-in for the CAD host's UI thread as the host plug-in's jobs need it: the WPF dispatcher's
// queue runs there too, so a DispatcherTimer (the ribbon's build retry) ticks.
using System.Windows.Threading;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class CadSession
    {
        /// <summary>Runs the WPF dispatcher's pending work (DispatcherTimer ticks) once.</summary>
        public static void PumpWpfDispatcher()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
