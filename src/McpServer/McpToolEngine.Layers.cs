/*
 * Holds the wanted changes for one layer, picked by name: nullable switches for on, frozen, locked
 * and plot, plus a colour and a transparency, each of which may be null.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    private sealed class LayerAlterRequest
    {
        /// <summary>
        /// Line type, line weight and description carry a has flag beside the value, so whether
        /// each was given is recorded apart from the string itself.
        /// </summary>
        public bool hasLineType { get; set; }
        public string? lineTypeRaw { get; set; }
        public bool hasLineWeight { get; set; }
        public string? lineWeightRaw { get; set; }
        public string? name { get; set; }
        public bool? on { get; set; }
        public bool? frozen { get; set; }
        public bool? locked { get; set; }
        public bool? plot { get; set; }
        public Autodesk.AutoCAD.Colors.Color? wantedColor { get; set; }
        public double? transparency { get; set; }
        public bool hasDescription { get; set; }
        public string? description { get; set; }
    }
}
