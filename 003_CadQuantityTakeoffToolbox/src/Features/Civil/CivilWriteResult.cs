/*
 * Holds the outcome of writing one civil quantity entity: its quantities, handle, layer, solid
 * volume and any warnings.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Features.Civil;

public sealed class CivilWriteResult
{
    public CivilQuantities Quantities { get; set; } = null!;
    public string Handle { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public double SolidVolume { get; set; }
    public List<string> Warnings { get; } = [];
}
