namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>平面坐标 (x, y) → 高程。</summary>
public delegate double ElevationField(double x, double y);
