// Stand-in for the CAD host's knot parameterization choice for fit-point splines
// (Autodesk.AutoCAD.Geometry.KnotParameterizationEnum).
namespace Autodesk.AutoCAD.Geometry
{
    public enum KnotParameterizationEnum { Chord = 0, SqrtChord = 1, Uniform = 2, Custom = 15 }
}
