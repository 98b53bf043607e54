/*
 * Exposes one entry point for each building-services element type. Each entry point passes the
 * caller's FeatureContext to Model3DRecipeEngine.Run together with the matching recipe from
 * MepModelRecipes. The methods hold no state and differ only in the recipe they pass.
 */
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// Nothing here checks the context or catches errors, so any exception from the recipe engine
/// reaches the caller unchanged.
/// </summary>
public static class MepModelingCommands
{
    public static void Pipe(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Pipe);

    public static void Duct(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Duct);

    public static void CableTray(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.CableTray);

    public static void Cable(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Cable);

    public static void Equipment(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Equipment);

    public static void Valve(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Valve);

    public static void SanitaryFixture(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.SanitaryFixture);

    public static void Support(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Support);

    public static void Takeoff(FeatureContext context) =>
        Model3DRecipeEngine.Run(context, MepModelRecipes.Takeoff);
}
