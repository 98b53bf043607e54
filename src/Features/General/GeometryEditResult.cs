/*
 * Holds the outcome of a geometry edit: a success flag, how many items changed, error text and a
 * printable summary.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.General;

public sealed class GeometryEditResult
{
    public bool Ok { get; set; }
    public int Changed { get; set; }
    /// <summary>
    /// Error has no initializer, so it is null until set; Summary starts as an empty string.
    /// </summary>
    public string Error { get; set; }
    public string Summary { get; set; } = string.Empty;
}
