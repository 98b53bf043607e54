/*
 * Lists the kinds of input field that a model parameter can use.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public enum ParamFieldKind
    {
        Number,
        Integer,
        Text,
        Choice,
        Bool,
        Multiline,
        ReadOnly
    }
}
