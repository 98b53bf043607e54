/*
 * Two enumerations name the same twenty-two civil component kinds in different orders, so equal
 * names carry different integer values: Wall is 2 in CivilComponentKind but 7 in CivilKind, and a
 * cast between them changes the kind while converting by name keeps it.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

public enum CivilComponentKind
{
    Column,
    TieColumn,
    Wall,
    Parapet,
    Beam,
    RingBeam,
    Lintel,
    Slab,
    Raft,
    Stair,
    Canopy,
    PostCastStrip,
    Foundation,
    StripFoundation,
    PileCap,
    Pile,
    Cushion,
    Earthwork,
    SumpPit,
    SlabOpening,
    Apron,
    Step
}

public enum CivilKind
{
    Column,
    TieColumn,
    Beam,
    RingBeam,
    Lintel,
    Slab,
    Raft,
    Wall,
    Parapet,
    Stair,
    Canopy,
    PostCastStrip,
    Foundation,
    StripFoundation,
    PileCap,
    Pile,
    Cushion,
    Earthwork,
    SumpPit,
    SlabOpening,
    Apron,
    Step
}
