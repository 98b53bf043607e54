/*
 * Supplies the fitout recipe list to the plug-in host: first the code-defined recipes from
 * FitoutModelRecipes, then the external recipes that Model3DRecipeStore returns for the same
 * Industry value. Every recipe is wrapped in a descriptor whose Run hands that recipe to
 * Model3DRecipeEngine.
 */
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>装饰模型配方。来源：旧「装饰模型算量 ZS_M_*」DBObject 体系，
/// 这里用向导配方替代（2D 模块历史上是命令式 DBObject）。</summary>
public sealed class FitoutModelRecipeProvider : IModelRecipeProvider
{
    public string Industry => "装饰";

    /// <summary>
    /// Runs before any member is first used and again whenever Recipes is read, so the external
    /// directory follows whichever drawing is active at that moment. A blank path or any exception
    /// leaves AdditionalDirectory as it was.
    /// </summary>
    static FitoutModelRecipeProvider() => BindProjectDirectory();

    private static void BindProjectDirectory()
    {
        // 外部 .json 配方目录（随图纸所在位置定位）。
        try
        {
            var path = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Database?.Filename;
            if (!string.IsNullOrWhiteSpace(path))
                Model3DRecipeStore.AdditionalDirectory = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(path)!, "CadQto", "recipes");
        }
        catch { /* 拿不到图纸路径就不设外部目录 */ }
    }

    public IEnumerable<ModelRecipeDescriptor> Recipes
    {
        get
        {
            BindProjectDirectory();
            return FitoutModelRecipes.All.Select(Describe)
                // 外部 .json 配方自动并入（与代码配方合一进导航/向导）。
                .Concat(Model3DRecipeStore.RecipesFor(Industry).Select(DescribeExternal));
        }
    }

    /// <summary>
    /// Overwrites Specs on the store's recipe object in place, before describing it.
    /// </summary>
    private static ModelRecipeDescriptor DescribeExternal(Model3DRecipe recipe)
    {
        // 构件种类统一用 FitoutModelKinds.Specs（覆盖 JSON 配方的内置 Specs）。
        recipe.Specs = FitoutModelKinds.Specs;
        return Describe(recipe);
    }

    private static ModelRecipeDescriptor Describe(Model3DRecipe recipe) => new()
    {
        Industry = recipe.Industry,
        Kind = recipe.Kind,
        Title = recipe.Title,
        Command = recipe.Command,
        Input = recipe.Input,
        Note = recipe.Action != null ? "动作（不建模）" : null,
        Run = context => Model3DRecipeEngine.Run(context, recipe)
    };
}
