#pragma warning disable 1591

namespace CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo
{
    using global::System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Windows.UI.Text;
    using static global::Microsoft.UI.Xaml.Controls._Tracing;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedType(typeof(WinRT.CadQuantityTakeoffToolbox_LauncherVtableClasses.CadQuantityTakeoffToolbox_Launcher_CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo.XamlTypeInfoProvider _provider;

        private XamlTypeInfoProvider Provider => _provider ??= new global::CadQuantityTakeoffToolbox.Launcher.CadQuantityTakeoffToolbox_Launcher_XamlTypeInfo.XamlTypeInfoProvider();

        [global::Windows.Foundation.Metadata.DefaultOverload]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}

#pragma warning restore 1591
