/*
 * Each getter returns its fallback when the named value is absent (0 or empty text when none is
 * given); Choice also takes a choices string.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>配方取参：按名字取值，取不到时返回给定的默认值。</summary>
public interface IRecipeInput
{
    double Number(string name, double fallback = 0);

    int Integer(string name, int fallback);

    string Text(string name, string fallback = "");

    string Choice(string names, string choices, string fallback);
}
