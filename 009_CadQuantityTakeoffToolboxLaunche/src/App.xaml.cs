using System;
using System.IO;
using Microsoft.UI.Xaml;
using CadQuantityTakeoffToolbox.Launcher.Services;
using Microsoft.UI.Xaml.Markup;

namespace CadQuantityTakeoffToolbox.Launcher
{
    public partial class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        static readonly string CrashLog = Path.Combine(
            Path.GetTempPath(), "launcher_crash.log");

        static void Log(string where, Exception? ex)
        {
            try
            {
                File.AppendAllText(CrashLog,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where}\n{ex}\n\n");
            }
            catch { /* the log itself must never crash the app */ }
        }

        void OnAuthInvalidated(string reason)
        {
            try
            {
                var window = _window as MainWindow;
                if (window is null) return;
                window.DispatcherQueue.TryEnqueue(() =>
                {
                    window.ShowAuthExpiredNotice(reason);
                });
            }
            catch (Exception ex) { Log("OnAuthInvalidated-EX", ex); }
        }

        public App()
        {
            InitializeComponent();
            UnhandledException += (_, e) =>
            {
                Log("UnhandledException", e.Exception);
                // Don't set e.Handled -- let the host surface the failure exactly as
                // before, so a real bug stays visible.
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Log("AppDomain", e.ExceptionObject as Exception);
            };
        }

        private Window _window;
        private static AuthHeartbeat _heartbeat;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        private bool _contentLoaded;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        private CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                // Wire the invalidation handler so a mid-session revocation lands on the main
                // window as a "session expired" notice.
                AuthHeartbeat.StateInvalidated += OnAuthInvalidated;
                _heartbeat = AuthHeartbeat.Start();
                Log("AuthHeartbeat started", null);

                _window = new MainWindow();
                _window.Activate();
                Log("OnLaunched", null);
            }
            catch (Exception ex)
            {
                Log("OnLaunched-EX", ex);
                throw;
            }
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///App.xaml"));
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        [System.Diagnostics.DebuggerNonUserCode]
        private CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider is null)
                {
                    __appProvider = new CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        [System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }
        
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        [System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }
        
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
        [System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
    }
}
