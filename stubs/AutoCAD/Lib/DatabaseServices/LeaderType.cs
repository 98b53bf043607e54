// Stand-in for the CAD host's multileader line kind (Autodesk.AutoCAD.DatabaseServices.LeaderType).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
}
