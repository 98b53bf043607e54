// Stand-in for the CAD host's multileader (Autodesk.AutoCAD.DatabaseServices.MLeader): leaders made of
// leader lines with vertices, and an MText content placed at the last vertex of the first line. The
// content is handed out and taken back by value, as the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeader
    {
        /// <summary>Leader lines in creation order: the leader each belongs to, and its vertices.</summary>
        private readonly List<KeyValuePair<int, List<Point3d>>> _lines = new List<KeyValuePair<int, List<Point3d>>>();
        private int _leaders;
        private MText _text;

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public double ArrowSize { get; set; } = 4;
        public bool EnableLanding { get; set; } = true;
        public double LandingGap { get; set; } = 2;
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;

        public MText MText
        {
            get => _text == null ? null : (MText)_text.Clone();
            set { Db?.TransactionManager.NoteOpenForWrite(this); _text = value == null ? null : (MText)value.Clone(); PlaceText(); NotifyModified(); }
        }

        public int AddLeader() { Db?.TransactionManager.NoteOpenForWrite(this); return _leaders++; }

        public int AddLeaderLine(int leaderIndex)
        {
            if (leaderIndex < 0 || leaderIndex >= _leaders) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: leader " + leaderIndex);
            Db?.TransactionManager.NoteOpenForWrite(this);
            _lines.Add(new KeyValuePair<int, List<Point3d>>(leaderIndex, new List<Point3d>()));
            return _lines.Count - 1;
        }

        public void AddFirstVertex(int leaderLineIndex, Point3d point) { Line(leaderLineIndex).Insert(0, point); PlaceText(); }
        public void AddLastVertex(int leaderLineIndex, Point3d point) { Line(leaderLineIndex).Add(point); PlaceText(); }
        public Point3d GetFirstVertex(int leaderLineIndex) => Vertices(leaderLineIndex).First();
        public Point3d GetLastVertex(int leaderLineIndex) => Vertices(leaderLineIndex).Last();

        private List<Point3d> Line(int index)
        {
            if (index < 0 || index >= _lines.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: leader line " + index);
            Db?.TransactionManager.NoteOpenForWrite(this);
            return _lines[index].Value;
        }
        private List<Point3d> Vertices(int index)
        {
            if (index < 0 || index >= _lines.Count || _lines[index].Value.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: leader line " + index);
            return _lines[index].Value;
        }

        // The content sits at the landing: the last vertex of the first leader line.
        private void PlaceText()
        {
            if (_text == null || _lines.Count == 0 || _lines[0].Value.Count == 0) return;
            // EnableLanding, LandingGap and TextAttachmentType are only stored and never shift the
            // text here, unlike AutoCAD, which lays out the landing and content with them.
            _text.Location = _lines[0].Value.Last();
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = _lines.SelectMany(l => l.Value).ToList();
                if (_text != null) { try { var e = _text.GeometricExtents; pts.Add(e.MinPoint); pts.Add(e.MaxPoint); } catch { } }
                return ExtentsOf(pts);
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            foreach (var l in _lines) for (int i = 0; i < l.Value.Count; i++) l.Value[i] = m.Apply(l.Value[i]);
            _text?.TransformBy(m);
            NotifyModified();
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("content", (int)ContentType); f.Set("leadertype", (int)LeaderLineType); f.Set("arrowsize", ArrowSize);
            f.Set("landing", EnableLanding); f.Set("landinggap", LandingGap); f.Set("attachment", (int)TextAttachmentType);
            f.Set("leaders", _leaders);
            for (int i = 0; i < _lines.Count; i++) { f.Set("line" + i + ".leader", _lines[i].Key); f.Set("line" + i, _lines[i].Value); }
            // Only the text's contents, height and location are saved, so LoadFields restores no
            // other MText settings, whereas AutoCAD keeps the whole content with the drawing.
            if (_text != null) { f.Set("text", _text.Contents); f.Set("height", _text.TextHeight); f.Set("location", _text.Location); }
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            ContentType = (ContentType)f.Int("content", (int)ContentType.MTextContent);
            LeaderLineType = (LeaderType)f.Int("leadertype", (int)LeaderType.StraightLeader);
            ArrowSize = f.Dbl("arrowsize", 4); EnableLanding = f.Bool("landing", true); LandingGap = f.Dbl("landinggap", 2);
            TextAttachmentType = (TextAttachmentType)f.Int("attachment", (int)TextAttachmentType.AttachmentMiddle);
            _leaders = f.Int("leaders");
            _lines.Clear();
            for (int i = 0; f.Has("line" + i); i++) _lines.Add(new KeyValuePair<int, List<Point3d>>(f.Int("line" + i + ".leader"), f.Pts("line" + i)));
            _text = f.Has("text") ? new MText { Contents = f.Str("text", ""), TextHeight = f.Dbl("height", 2.5), Location = f.Pt("location") } : null;
        }
    }
}
