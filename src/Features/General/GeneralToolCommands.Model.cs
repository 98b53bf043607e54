/*
 * The MODEL menu handler (generic modelling), apart from GeneralToolCommands.cs because it calls the
 * Civil part's CivilModelingCommands.Generic.
 */
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static partial class GeneralToolCommands
{
    /// <summary>通用建模：与土建「通用建模」同一参数面板与建模流程。</summary>
    [CadCommand("MODEL")]
    public static void GenericModel(FeatureContext context) => CivilModelingCommands.Generic(context);
}
