/*
 * Defines the building-services menu and supplies this discipline's modelling recipes to the
 * takeoff framework. MenuData is a fixed table of parent menu, item label and command word, kept
 * in parent order. The provider's static constructor first points the recipe store's extra
 * directory at a folder beside the active drawing. Recipes then joins the built-in recipes, the
 * store's recipes for this discipline and the batch riser descriptor. Each recipe becomes a
 * descriptor whose Run hands it to the recipe engine.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>安装（水暖电）功能菜单定义。</summary>
internal static class MenuData
{
    /// <summary>菜单定义 { 第一级菜单名, 第二级菜单名, 命令字 }。按父菜单顺序排列。</summary>
    public static readonly MenuEntry[] Entries =
    {
        new("1.安装算量",            "1.1从选中算量(AZ_XZ)",         "AZ_XZ"),
        new("1.安装算量",            "1.2全图算量(AZ_QT)",           "AZ_QT"),
        new("1.安装算量",            "1.3文字遮罩(AZ_WZZZ)",         "AZ_WZZZ"),
        new("1.安装算量",            "1.4扫描文字断口(AZ_SMZDK)",    "AZ_SMZDK"),
        new("1.安装算量",            "1.5清除遮罩(AZ_QCMZ)",         "AZ_QCMZ"),
        new("1.安装算量",            "1.6断口补长(GKBC)",            "GKBC"),
        new("1.安装算量",            "1.7规则库(AZ_GZ)",             "AZ_GZ"),
        new("1.安装算量",            "1.8拉黑图层(AZ_LH)",           "AZ_LH"),
        new("1.安装算量",            "1.9自检(AZ_ZJ)",               "AZ_ZJ"),
        new("1.安装算量",            "1.10模型算量(AZ_M_SL)",        "AZ_M_SL"),
        new("2.安装管道与桥架",      "2.1管道(AZ_M_PIPE)",           "AZ_M_PIPE"),
        new("2.安装管道与桥架",      "2.2风管(AZ_M_DUCT)",           "AZ_M_DUCT"),
        new("2.安装管道与桥架",      "2.3桥架(AZ_M_TRAY)",           "AZ_M_TRAY"),
        new("2.安装管道与桥架",      "2.4线缆(AZ_M_CABLE)",          "AZ_M_CABLE"),
        new("2.安装管道与桥架",      "2.5支吊架(AZ_M_SUPPORT)",      "AZ_M_SUPPORT"),
        new("2.安装管道与桥架",      "2.6批量立管(PLG)",             "PLG"),
        new("3.安装设备与器具",      "3.1设备(AZ_M_EQUIP)",          "AZ_M_EQUIP"),
        new("3.安装设备与器具",      "3.2阀门(AZ_M_VALVE)",          "AZ_M_VALVE"),
        new("3.安装设备与器具",      "3.3卫生器具(AZ_M_FIXTURE)",    "AZ_M_FIXTURE"),
        new("4.安装系统",            "4.1系统识别(AZ_M_SYS)",        "AZ_M_SYS"),
        new("4.安装系统",            "4.2系统拓扑(AZ_M_TOPO)",       "AZ_M_TOPO"),
        new("4.安装系统",            "4.3生成系统图(AZ_M_SCH)",      "AZ_M_SCH"),
        new("4.安装系统",            "4.4合法性检查(AZ_M_CHK)",      "AZ_M_CHK"),
        new("4.安装系统",            "4.5检查回路(AZ_M_LOOP)",       "AZ_M_LOOP"),
        new("4.安装系统",            "4.6系统定义(AZ_M_SYSDEF)",     "AZ_M_SYSDEF"),
        new("4.安装系统",            "4.7清除高亮(AZ_M_HLCLR)",      "AZ_M_HLCLR"),
    };
}

/// <summary>安装专业的建模配方提供者：内置配方、配方目录中的外部配方与批量立管动作。实现 <see cref="IModelRecipeProvider"/> 接口。</summary>
public sealed class MepModelRecipeProvider : IModelRecipeProvider
{
    /// <summary>
    /// The same discipline string is used to filter store recipes and is set on the riser
    /// descriptor.
    /// </summary>
    public string Industry => "安装";

    /// <summary>批量立管：转交 PLG 命令执行。</summary>
    private static readonly ModelRecipeDescriptor StandpipeRoute = new()
    {
        Industry = "安装",
        Kind = "PLG",
        Title = "批量立管",
        Command = "PLG",
        Input = ModelInputKind.Custom,
        Note = "多点批量：一次在一串柱位上生成多根立管",
        Run = _ => Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("_PLG ", true, false, false),
    };

    /// <summary>
    /// Runs on first use of the type and again whenever Recipes is read, so the extra directory
    /// follows whichever drawing is active at that moment.
    /// </summary>
    static MepModelRecipeProvider() => BindProjectDirectory();

    private static void BindProjectDirectory()
    {
        // 项目级配方目录：图纸所在目录\CadQto\recipes。
        try
        {
            // With no active document or database, the null-conditional chain yields null, and the
            // guard below skips the assignment.
            var path = Application.DocumentManager.MdiActiveDocument?.Database?.Filename;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // For a drawing at ...\plan.dwg, this gives ...\CadQto\recipes. The empty catch
                // keeps a failure here from becoming a type-initialization exception.
                Model3DRecipeStore.AdditionalDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, "CadQto", "recipes");
            }
        }
        catch
        {
        }
    }

    /// <summary>内置配方 + 配方目录中的安装配方 + 批量立管。</summary>
    public IEnumerable<ModelRecipeDescriptor> Recipes
    {
        get
        {
            BindProjectDirectory();
            return MepModelRecipes.All.Select(Describe)
                .Concat(Model3DRecipeStore.RecipesFor("安装").Select(DescribeExternal))
                .Concat(new[] { StandpipeRoute });
        }
    }

    /// <summary>
    /// Assigns the built-in spec table to the recipe instance itself, replacing any specs it
    /// carried. Describe then wraps that same instance.
    /// </summary>
    private static ModelRecipeDescriptor DescribeExternal(Model3DRecipe recipe)
    {
        recipe.Specs = MepModelKinds.Specs;
        return Describe(recipe);
    }

    /// <summary>
    /// Run captures the recipe, so the engine receives this exact instance, including the specs set
    /// above. Recipes with an Action get a note that they run an action and build no model.
    /// </summary>
    private static ModelRecipeDescriptor Describe(Model3DRecipe recipe) => new()
    {
        Industry = recipe.Industry,
        Kind = recipe.Kind,
        Title = recipe.Title,
        Command = recipe.Command,
        Input = recipe.Input,
        Note = recipe.Action is not null ? "动作（不建模）" : null,
        Run = context => Model3DRecipeEngine.Run(context, recipe),
    };
}
