/*
 * Holds what writing one component reports back to its caller; Warnings is created with the object
 * and has no setter, so it is never null, and an empty list means no warnings.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>落库结果：句柄、工程量、体量、来源图层、几何缩放倍率、警告。</summary>
public sealed class Model3DWriteResult
{
    public string Handle { get; set; } = string.Empty;
    public Model3DQuantities? Quantities { get; set; }
    public double SolidVolume { get; set; }

    /// <summary>落层图层名（未落层时为空）。</summary>
    public string Layer { get; set; } = string.Empty;

    /// <summary>写实体时的几何缩放倍率（默认 1.0）。</summary>
    public double GeometryScale { get; set; } = 1.0;

    /// <summary>落库告警（为空表示无告警）。</summary>
    public List<string> Warnings { get; } = new();
}
