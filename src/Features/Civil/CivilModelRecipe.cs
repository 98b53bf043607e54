/*
 * Describes a civil member recipe as data plus two delegates. A caller fills a CivilModelContext
 * with the structured input and the picked points or outline, then calls Compose to get a
 * CivilComponent. RefreshDefaults updates the defaults separately. The prompt strings match the
 * context's Point, Start/End and Outline.
 */
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>生成时传入的模型输入与现场CAD生成的几何上下文。</summary>
public sealed class CivilModelContext
{
    /// <summary>结构化模型输入。</summary>
    public IRecipeInput Input { get; set; }
    /// <summary>
    /// Coordinates are plain double arrays, and this type does not fix their length.
    /// </summary>
    public double[] Point { get; set; }
    public double[] Start { get; set; }
    public double[] End { get; set; }
    public List<double[]> Outline { get; set; }
}

/// <summary>
/// 土建构件配方：生成计算（Compose）与默认值更新（RefreshDefaults）。
/// </summary>
public sealed class CivilModelRecipe
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Command { get; set; } = "";
    public string PanelTitle { get; set; } = "";
    public CivilKind ComponentKind { get; set; }
    /// <summary>建模方式。</summary>
    public ModelInputKind Input { get; set; }
    public RecipeField[] Fields { get; set; } = Array.Empty<RecipeField>();
    /// <summary>截面默认值。</summary>
    public SectionDefaults Section { get; set; }
    /// <summary>配筋种类名。</summary>
    public string RebarKind { get; set; }
    /// <summary>按上下文生成构件。</summary>
    public Func<CivilModelContext, CivilComponent> Compose { get; set; }
    /// <summary>更新默认值。</summary>
    public Action RefreshDefaults { get; set; }
    /// <summary>提示操作者选取现场图形（点击/连接端点/轮廓顶点）。</summary>
    public string PointPrompt { get; set; }
    public string StartPrompt { get; set; }
    public string EndPrompt { get; set; }
    public string OutlinePrompt { get; set; }
    /// <summary>
    /// Formats as Kind（Title）· Input, with the enum value written as its name; with empty Kind and
    /// Title the result is "（）· " followed by that name.
    /// </summary>
    public override string ToString() => $"{Kind}（{Title}）· {Input}";
}
