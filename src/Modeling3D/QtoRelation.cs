/*
 * One stored connection between two elements of the drawing, as QtoRelationsStore keeps them in
 * the CADQTO_RELATIONS Xrecord: the host (From) deducts the other element (To) by a catalogue
 * rule; Measure is "contact" for a touching face or "pierce" for a void that cuts through, and
 * Scope limits the deduction to catalogue groups. QtoRelationFile is the JSON document around them.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>连接关系：From（宿主句柄）按 Rule 扣 To（被扣构件句柄）。</summary>
    public sealed class QtoRelation
    {
        public string From { get; set; }
        public string To { get; set; }
        /// <summary>扣减规则编码；空则用清单项自己的 Deduction。</summary>
        public string Rule { get; set; }
        /// <summary>contact（贴面）/ pierce（洞口穿体）。</summary>
        public string Measure { get; set; }
        /// <summary>只对这些清单组生效；null/空 = 不分组。</summary>
        public List<string> Scope { get; set; }
    }

    /// <summary>关系表文件（存在图纸的 Xrecord 里）。</summary>
    public sealed class QtoRelationFile
    {
        public string Schema { get; set; } = "cadqto.relations/1";
        public List<QtoRelation> Items { get; set; } = new List<QtoRelation>();
    }
}
