/*
 * Pairs an industry label with the recipe descriptors it supplies.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D;

using System.Collections.Generic;

/// <summary>某个行业的三维建模配方来源。</summary>
public interface IModelRecipeProvider
{
    string Industry { get; }

    IEnumerable<ModelRecipeDescriptor> Recipes { get; }
}
