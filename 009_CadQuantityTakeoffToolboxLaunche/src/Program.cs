/*
 * Entry point that starts the WinUI app. COM wrappers are initialised first. Then, inside
 * Application.Start, a synchronization context backed by the current DispatcherQueue is installed
 * before App is constructed.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace CadQuantityTakeoffToolbox.Launcher;

/// <summary>Bootstrap 启动解决方案必需的 Main。</summary>
public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.STAThreadAttribute()]
    private static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers((global::System.Runtime.InteropServices.ComWrappers?)null);
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // With this context installed, awaits in App and its windows resume on the UI thread.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new global::CadQuantityTakeoffToolbox.Launcher.App();
        });
    }
}
