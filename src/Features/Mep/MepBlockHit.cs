/*
 * MepBlockHit holds the result of matching one AutoCAD block reference: its ObjectId and handle,
 * block name, layer, size, the matched rule and item, and its attribute values.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    public sealed class MepBlockHit
    {
        public Autodesk.AutoCAD.DatabaseServices.ObjectId Id { get; set; }
        public string Handle { get; set; }
        public string BlockName { get; set; }
        public string Layer { get; set; }
        public double Width { get; set; }
        public double Length { get; set; }
        public double Height { get; set; }
        public string RuleId { get; set; }
        public string Kind { get; set; }
        public string Unit { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Visibility and Spec default to empty strings, so readers never see null unless it is set
        /// explicitly.
        /// </summary>
        public string Visibility { get; set; } = string.Empty;
        /// <summary>
        /// Attribute lookups ignore the case of the attribute tag.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Tagged { get; set; }
        public string Spec { get; set; } = string.Empty;
    }
}
