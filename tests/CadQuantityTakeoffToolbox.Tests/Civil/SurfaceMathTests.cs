// The terrain math the earthwork jobs rest on: TIN interpolation, cut/fill split along the zero
// line, and the two-surface comparison, checked against hand-integrated values.
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Civil;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class SurfaceMathTests
    {
        /// <summary>A 100 × 100 m tilted plane z = 100 + 0.05x + 0.02y from an 11 × 11 point grid.</summary>
        private static TinSurface Tilted(double dz = 0)
        {
            var points = new List<SurveyPoint>();
            for (var i = 0; i <= 10; i++)
                for (var j = 0; j <= 10; j++)
                    points.Add(new SurveyPoint(i * 10, j * 10, 100 + 0.5 * i + 0.2 * j + dz));
            return TinDelaunay.Build("t", points).Surface;
        }

        [Fact]
        public void PlaneCutAndFillSplitExactlyAtTheZeroLine()
        {
            var surface = Tilted();
            Assert.Equal(103.441, surface.ZAt(55.5, 33.3), 9);
            Assert.True(double.IsNaN(surface.ZAt(150, 50)));

            // ∫ max(0, 0.05x + 0.02y − 3) over the square = 9333.333…, the part below = 4333.333…
            var result = SurfaceVolume.ToPlane(surface, 103);
            Assert.Equal(28000.0 / 3, result.Fill, 6);
            Assert.Equal(13000.0 / 3, result.Cut, 6);
            Assert.Equal(10000, result.Area, 6);
            Assert.Equal(6000, result.FillArea, 6);
            // The zero line 0.05x + 0.02y = 3 runs from (60,0) to (20,100): length √(40² + 100²).
            Assert.Equal(System.Math.Sqrt(40 * 40 + 100 * 100), result.ZeroLineLength, 6);

            var factored = SurfaceVolume.ToPlane(surface, 103, new SurfaceVolumeOptions { CutFactor = 1.3, FillFactor = 0.9 });
            Assert.Equal(13000.0 / 3 * 1.3, factored.Cut, 6);
            Assert.Equal(28000.0 / 3 * 0.9, factored.Fill, 6);
        }

        [Fact]
        public void TwoSurfacesCompareTriangleByTriangleOrOnTheGrid()
        {
            // Same points raised by 0.5 m: the design lies 0.5 m above everywhere → 5000 m³ of fill.
            var same = SurfaceVolume.Between(Tilted(), Tilted(0.5));
            Assert.Equal("tin-prism", same.Method);
            Assert.Equal(5000, same.Fill, 6);
            Assert.Equal(0, same.Cut, 9);

            // A flat design at 103 built on other points falls back to the grid; the linear ground
            // makes the grid cells exact too.
            var flat = new List<SurveyPoint> { new(0, 0, 103), new(100, 0, 103), new(100, 100, 103), new(0, 100, 103), new(50, 50, 103) };
            var grid = SurfaceVolume.Between(Tilted(), TinDelaunay.Build("d", flat).Surface, new SurfaceVolumeOptions { GridStep = 5 });
            Assert.Equal("grid", grid.Method);
            Assert.Equal(13000.0 / 3, grid.Fill, 3);
            Assert.Equal(28000.0 / 3, grid.Cut, 3);
        }
    }
}
