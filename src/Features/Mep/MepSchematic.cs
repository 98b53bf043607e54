/*
 * Holds a schematic drawing as lists of segments, symbols and texts plus notes. It also keeps the
 * bounding box of everything added through the Add overloads. Items placed straight into the
 * public lists do not move the bounds.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Features.Mep;

public sealed class MepSchematicSegment
{
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string System { get; set; } = string.Empty;   // system name
    public string Code { get; set; } = string.Empty;     // system short code
    public string RiserTag { get; set; } = string.Empty; // e.g. WL1
    public string Circuit { get; set; } = string.Empty;
    public bool IsTrunk { get; set; }
    public bool IsRiser { get; set; }
    public int Level { get; set; }
    public int ColorIndex { get; set; } = 7;
    public string Layer { get; set; } = string.Empty;
}

public sealed class MepSchematicSymbol
{
    public double X { get; set; }
    public double Y { get; set; }
    public string Kind { get; set; } = "equipment";
    public string Code { get; set; } = string.Empty;     // e.g. R1-P / WL1
    public string Label { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public string Circuit { get; set; } = string.Empty;
    public double Size { get; set; } = 300;
    public int ColorIndex { get; set; } = 7;
    public string Layer { get; set; } = string.Empty;
}

public sealed class MepSchematicText
{
    public double X { get; set; }
    public double Y { get; set; }
    public string Text { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public string Kind { get; set; } = "Label";
    public int ColorIndex { get; set; } = 7;
    public string Layer { get; set; } = string.Empty;
}

public sealed class MepSchematicPlan
{
    public List<MepSchematicSegment> Segments { get; } = new();
    public List<MepSchematicSymbol> Symbols { get; } = new();
    public List<MepSchematicText> Texts { get; } = new();
    public List<string> Notes { get; } = new();

    /// <summary>
    /// The bounds start inverted so the first added point sets all four; Width and Height stay 0
    /// until then.
    /// </summary>
    public double MinX { get; private set; } = double.MaxValue;
    public double MinY { get; private set; } = double.MaxValue;
    public double MaxX { get; private set; } = double.MinValue;
    public double MaxY { get; private set; } = double.MinValue;
    /// <summary>
    /// Zero for an empty plan, and also when every point shares one X.
    /// </summary>
    public double Width => MaxX > MinX ? MaxX - MinX : 0;
    public double Height => MaxY > MinY ? MaxY - MinY : 0;

    internal void Add(MepSchematicSegment segment)
    {
        Segments.Add(segment);
        Extend(segment.X1, segment.Y1);
        Extend(segment.X2, segment.Y2);
    }

    /// <summary>
    /// A symbol counts as a square Size wide about its centre: Size 300 at (1000, 500) extends the
    /// bounds to X 850 to 1150 and Y 350 to 650.
    /// </summary>
    internal void Add(MepSchematicSymbol symbol)
    {
        Symbols.Add(symbol);
        double h = symbol.Size * 0.5;
        Extend(symbol.X - h, symbol.Y - h);
        Extend(symbol.X + h, symbol.Y + h);
    }

    /// <summary>
    /// Only the anchor point counts; the text's own extent is not included.
    /// </summary>
    internal void Add(MepSchematicText text)
    {
        Texts.Add(text);
        Extend(text.X, text.Y);
    }

    void Extend(double x, double y)
    {
        if (x < MinX) MinX = x;
        if (y < MinY) MinY = y;
        if (x > MaxX) MaxX = x;
        if (y > MaxY) MaxY = y;
    }
}
