// Stand-in for the CAD host's multileader (Autodesk.AutoCAD.DatabaseServices.MLeader), the members
// the MCP tools call: the leader lines and their vertices by index.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeader
    {
        public int LeaderLineCount => _lines.Count;
        public int VerticesCount(int leaderLineIndex) => leaderLineIndex >= 0 && leaderLineIndex < _lines.Count ? _lines[leaderLineIndex].Value.Count : 0;
        public Geometry.Point3d GetVertex(int leaderLineIndex, int index) => _lines[leaderLineIndex].Value[index];

        /// <summary>A new leader with one leader line starting at the point; returns the line's index.</summary>
        public int AddLeaderLine(Geometry.Point3d point)
        {
            var line = AddLeaderLine(AddLeader());
            AddLastVertex(line, point);
            return line;
        }
    }
}
