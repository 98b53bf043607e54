// 构件属性面板（BMAP）的数据：选中图元合并后的一组属性行（ComponentPropsBuilder 生成，PropsView 显示与编辑）。
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// Ids and Rows are get-only lists created with the snapshot, so builders fill them in place.
    /// Of filters Rows lazily, so rows added after the call still appear when its result is
    /// enumerated.
    /// </summary>
    internal sealed class PropSnapshot
    {
        /// <summary>能读出属性的图元（编辑时写回这些图元）。</summary>
        public List<ObjectId> Ids { get; } = new List<ObjectId>();
        public List<PropRow> Rows { get; } = new List<PropRow>();
        /// <summary>
        /// Title and Subtitle, like the string members of PropRow, start as empty strings rather
        /// than null.
        /// </summary>
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        /// <summary>有构件名、编码、构件类型或实例参数时为 true。</summary>
        public bool Recognized { get; set; }
        /// <summary>某一类的属性行，按加入顺序。</summary>
        public IEnumerable<PropRow> Of(PropKind kind) => Rows.Where(r => r.Kind == kind);
    }

    /// <summary>一行属性：键（qty:/model:/node:/comp:/ref:/inst:/payload:/xdump: 前缀）、显示名与合并值。</summary>
    internal sealed class PropRow
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>
        /// Kind is the value PropSnapshot.Of filters on; if it is never set it holds the enum's
        /// zero value.
        /// </summary>
        public PropKind Kind { get; set; }
        public bool Editable { get; set; }
        /// <summary>多选时各图元取值不同（显示为 "?"）。</summary>
        public bool Varies { get; set; }
        /// <summary>记录值与实时几何不一致。</summary>
        public bool Drift { get; set; }
        public string Hint { get; set; } = "";
    }
}
