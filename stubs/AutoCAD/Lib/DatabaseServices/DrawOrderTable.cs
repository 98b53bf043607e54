// Stand-in for the CAD host's draw order table (Autodesk.AutoCAD.DatabaseServices.DrawOrderTable):
// the display order of a block's entities (first drawn first), kept as a list of handles.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DrawOrderTable : DBObject
    {
        private List<long> _order = new List<long>();

        /// <summary>The block's entities in display order: listed ones first, the rest in block order.</summary>
        private List<long> Current()
        {
            var block = Owner.Target as BlockTableRecord;
            var all = block == null ? new List<long>() : block.Entities.Where(e => !e.IsErased).Select(e => e.HandleValue).ToList();
            var order = _order.Where(all.Contains).ToList();
            order.AddRange(all.Where(h => !order.Contains(h)));
            return order;
        }

        /// <summary>Draws the given entities last (on top), keeping their relative order.</summary>
        public void MoveToTop(ObjectIdCollection ids)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var moved = ids.Cast<ObjectId>().Select(id => id.Handle.Value).ToList();
            var order = Current().Where(h => !moved.Contains(h)).ToList();
            order.AddRange(moved);
            _order = order;
        }

        /// <summary>Draws the given entities just before (below) <paramref name="target"/>.</summary>
        public void MoveBelow(ObjectIdCollection ids, ObjectId target)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var moved = ids.Cast<ObjectId>().Select(id => id.Handle.Value).ToList();
            var order = Current().Where(h => !moved.Contains(h)).ToList();
            var at = order.IndexOf(target.Handle.Value);
            if (at < 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "target not in the draw order");
            order.InsertRange(at, moved);
            _order = order;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("order", string.Join(";", _order.Select(h => h.ToString("X"))));
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _order = DwgFields.SplitList(f.Str("order", "")).Where(s => s.Length > 0)
                .Select(s => long.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToList();
        }
    }
}
