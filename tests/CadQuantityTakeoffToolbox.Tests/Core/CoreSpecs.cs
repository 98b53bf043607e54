// Test data: kind specs as the trades declare them (a cast-in-place wall), built here because the
// trades' own catalogues live in the modules.
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    internal static class CoreSpecs
    {
        public static Model3DKindSpec Wall() => new Model3DKindSpec
        {
            Kind = "wall", Title = "墙", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face,
            Layer = "土建-墙", AxisAnchor = Model3DAxisAnchor.Bottom, ExtrudeHeight = Model3DExtrudeHeight.Height,
            SectionWidth = Model3DSectionWidth.Thickness, FormworkBasis = Model3DFormworkBasis.TwoSidesMinusOpenings,
            SupportsOpenings = true, Unit = "m3",
        };
    }
}
