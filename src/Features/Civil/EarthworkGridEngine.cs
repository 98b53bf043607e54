/*
 * Plain result types for a grid cut-and-fill calculation: values for each cell, zero-line segments
 * as point pairs, and the totals and grid size gathered in EarthworkResult.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>
    /// 方格网土方计算的单元格结果。
    /// </summary>
    public class EarthworkCell
    {
        public int I;
        public int J;
        public double CenterX;
        public double CenterY;
        public double Area;
        public double Z1Avg;
        public double Z2Avg;
        public double ConstructionAvg;
        public double Cut;
        public double Fill;
        public bool IsPartial;
        public bool Extrapolated;
    }

    public class ZeroLineSegment
    {
        public Point2D A;
        public Point2D B;
    }

    public class EarthworkResult
    {
        public double TotalCut;
        public double TotalFill;
        public double TotalArea;
        public double NetVolume;
        public int FullCellCount;
        public int PartialCellCount;
        public int SkippedCount;
        /// <summary>
        /// Both lists start empty, so a result with no cells or no zero lines holds empty
        /// collections rather than null.
        /// </summary>
        public List<EarthworkCell> Cells = new List<EarthworkCell>();
        public List<ZeroLineSegment> ZeroLines = new List<ZeroLineSegment>();
        public double GridWidth;
        public int Columns;
        public int Rows;
    }
}
