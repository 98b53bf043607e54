/*
 * Enumerates the options of a 3D modeling recipe. These cover which shape family is built, which
 * dimension drives extrusion, how area and formwork are measured, and which derived quantities are
 * produced. They also cover how related members affect each other, axis and vertical anchors,
 * panel infill, section width and input kind. Where an enum has None, it is the first member, so a
 * default-initialized field reads as None. Values are implicit in declaration order.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D;

public enum Model3DFamily
{
    Section,
    AxisRect,
    AxisRing,
    Plate,
    Sphere,
    Tree,
    Count,
    Loft,
    Panel,
}

public enum Model3DExtrudeHeight
{
    Height,
    Thickness,
    VerticalSize,
    AxisLength,
}

public enum Model3DAreaBasis
{
    Outline,
    Developed,
    Face,
    Lateral,
    Surface,
    Projected,
}

public enum Model3DFormworkBasis
{
    None,
    PerimeterTimesHeight,
    TwoHeightPlusWidthTimesLength,
    TwoHeightTimesLength,
    TwoSidesMinusOpenings,
    PlateArea,
    PerimeterTimesThickness,
    LateralArea,
}

public enum Model3DDerivedKind
{
    PaintArea,
    InsulationVolume,
    JacketArea,
}

public enum Model3DRelationEffect
{
    None,
    SubtractVolume,
    TrimLength,
    TrimHeight,
    MergeMeasure,
    ReportOnly,
}

public enum Model3DAxisAnchor
{
    Center,
    Bottom,
    Top,
}

public enum Model3DPanelInfill
{
    None,
    Leaf,
    Glass,
}

public enum Model3DSectionWidth
{
    Width,
    Thickness,
}

public enum Model3DVerticalAnchor
{
    Bottom,
    Top,
}

public enum ModelInputKind
{
    Section,
    Point,
    TwoPoints,
    Path,
    Outline,
    Custom,
}
