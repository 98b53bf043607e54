/*
 * NeighborHit pairs a survey point with its index and its distance to a target.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

using System;

/// <summary>邻近点命中：序号 + 点 + 距离。</summary>
public struct NeighborHit
{
    public int Index;
    public SurveyPoint Point;
    public double Distance;  // 到目标点的距离
}
