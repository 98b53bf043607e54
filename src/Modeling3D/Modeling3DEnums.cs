/*
 * Declares the public enums of the 3D modeling feature. Every value is explicit and starts at
 * zero, so a default-initialized field or property holds the first member, such as Disjoint,
 * Verify, Custom or Auto.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public enum ContactKind
    {
        Disjoint = 0,
        Touching = 1,
        Interpenetrating = 2,
    }

    public enum DeclaredBoxPolicy
    {
        Verify = 0,
        Trust = 1,
    }

    public enum KindBehavior
    {
        Custom = 0,
        Wall = 1,
        Beam = 2,
        Slab = 3,
        Column = 4,
        Opening = 5,
        Linear = 6,
    }

    public enum Model3DGripKind
    {
        Start = 0,
        End = 1,
        Top = 2,
        Move = 3,
    }

    public enum ParamFieldKind
    {
        Number = 0,
        Integer = 1,
        Text = 2,
        Choice = 3,
        Bool = 4,
        Multiline = 5,
        ReadOnly = 6,
    }

    public enum PositionAnchor
    {
        /// <summary>
        /// Center is 1 here but 2 in SculptAnchor, so converting between the two anchor types by
        /// number changes the meaning.
        /// </summary>
        Min = 0,
        Center = 1,
        Max = 2,
    }

    public enum ProbeKind
    {
        Normal = 0,
        Replace = 1,
    }

    public enum QtyMeasure
    {
        Auto = 0,
        Volume = 1,
        Area = 2,
        Length = 3,
        Count = 4,
    }

    public enum RelationKind
    {
        Separated = 0,
        Touching = 1,
        Intersecting = 2,
        Unsupported = 3,
    }

    public enum SculptAnchor
    {
        Min = 0,
        Max = 1,
        Center = 2,
    }

    public enum ShapeHint
    {
        Unknown = 0,
        AxisAlignedBox = 1,
        NotABox = 2,
    }

    public enum SolidFaceKind
    {
        Planar = 0,
        Cylindrical = 1,
        Other = 2,
    }

    public enum SolidGripKind
    {
        /// <summary>
        /// Values 0 to 5 pair by axis. Value / 2 gives X, Y, Z as 0, 1, 2, and odd values are the
        /// negative side.
        /// </summary>
        PosX = 0,
        NegX = 1,
        PosY = 2,
        NegY = 3,
        PosZ = 4,
        NegZ = 5,
        Center = 6,
    }
}
