using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class Model3DWriterTests
    {
        private static Model3DComponent WallWithDoor() => new Model3DComponent
        {
            Kind = "wall", Code = "Q1", StartPoint = new[] { 0.0, 0, 0 }, EndPoint = new[] { 6000.0, 0, 0 },
            Thickness = 200, Height = 3000,
            Openings = new List<Model3DOpening> { new Model3DOpening { Code = "M1", Width = 1000, Height = 2000, Offset = 2000, SillElevation = 0 } },
        };

        /// <summary>
        /// A 6 m × 0.2 m × 3 m wall with a 1 m × 2 m door: 3.6 − 0.4 = 3.2 m³, face area 18 − 2 = 16 m²,
        /// formwork 2 × 18 − 2 × 2 = 32 m²; the solid in the drawing is scaled by the drawing's units
        /// and holds the same volume.
        /// </summary>
        [Theory]
        [InlineData(4, 1000.0)]   // millimetres
        [InlineData(6, 1.0)]      // metres
        [InlineData(0, 1000.0)]   // unitless: taken as millimetres
        public void WallWithDoorIsWrittenAtDrawingScaleAndItsSolidHoldsTheTakeoffVolume(int insunits, double unitsPerMetre)
        {
            var doc = Cad.Open($"HEADER insunits={insunits}\n");
            var db = doc.Database;
            Model3DWriteResult result;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                result = Model3DWriter.Append(tr, db, Model3DWriter.CurrentSpace(tr, db), WallWithDoor(), CoreSpecs.Wall(), "CADQTO_CIVIL");
                tr.Commit();
            }

            Assert.Equal(3.2, result.Quantities.Volume, 9);
            Assert.Equal(16.0, result.Quantities.Area, 9);
            Assert.Equal(32.0, result.Quantities.Formwork, 9);
            // the component is drawn in millimetres: scaled by 0.001 m/mm over the drawing's metres per unit
            Assert.Equal(0.001 * unitsPerMetre, result.GeometryScale, 12);
            Assert.Equal(3.2, result.SolidVolume, 6);
            Assert.Empty(result.Warnings);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var id = db.GetObjectId(false, new Handle(System.Convert.ToInt64(result.Handle, 16)), 0);
                var solid = (Solid3d)tr.GetObject(id, OpenMode.ForRead);
                var e = solid.GeometricExtents;
                Assert.Equal(6.0 * unitsPerMetre, e.MaxPoint.X - e.MinPoint.X, 6);
                Assert.Equal(0.2 * unitsPerMetre, e.MaxPoint.Y - e.MinPoint.Y, 6);
                Assert.Equal(3.0 * unitsPerMetre, e.MaxPoint.Z - e.MinPoint.Z, 6);
                Assert.Equal("土建-墙", solid.Layer);
                Assert.True(Model3DXData.TryRead(solid, "CADQTO_CIVIL", out var tag));
                Assert.Equal("wall", tag.Kind);
                tr.Commit();
            }
        }

        /// <summary>Writes the component in a millimetre drawing; returns the result and the solid's extents.</summary>
        private static (Model3DWriteResult Result, Autodesk.AutoCAD.DatabaseServices.Extents3d Extents) Write(Model3DComponent component, Model3DKindSpec spec)
        {
            var db = Cad.Open("HEADER insunits=4\n").Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var result = Model3DWriter.Append(tr, db, Model3DWriter.CurrentSpace(tr, db), component, spec, "CADQTO_CIVIL");
                var solid = (Solid3d)tr.GetObject(db.GetObjectId(false, new Handle(System.Convert.ToInt64(result.Handle, 16)), 0), OpenMode.ForRead);
                var extents = solid.GeometricExtents;
                tr.Commit();
                return (result, extents);
            }
        }

        /// <summary>A 0.2 m × 3 m wall along a 6 m + 4 m path: the section, not the plan, is swept, 10 × 0.2 × 3 = 6 m³.</summary>
        [Fact]
        public void WallAlongAPathSweepsItsSection()
        {
            var wall = new Model3DComponent
            {
                Kind = "wall", Code = "Q2", Thickness = 200, Height = 3000,
                PathPoints = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 6000.0, 0, 0 }, new[] { 6000.0, 4000, 0 } },
            };
            var (result, e) = Write(wall, CoreSpecs.Wall());
            Assert.Equal(6.0, result.Quantities.Volume, 9);
            Assert.Equal(6.0, result.SolidVolume, 6);
            Assert.Equal(0, e.MinPoint.Z, 6);
            Assert.Equal(3000, e.MaxPoint.Z, 6);
        }

        /// <summary>A 3 m × 3 m sump pit 1 m deep with 60° sides: its mouth is the 3 m footprint at the top.</summary>
        [Fact]
        public void SlopedSumpPitOpensToItsFootprintAtTheTop()
        {
            var pit = new Model3DComponent { Kind = "sump_pit", Code = "JSK1", Width = 3000, Length = 3000, Height = 1000, SlopeAngle = 60, TopElevation = 0 };
            var (result, e) = Write(pit, CadQuantityTakeoffToolbox.Features.Civil.CivilModelKinds.Find("sump_pit")!);
            Assert.Equal(3000, e.MaxPoint.X - e.MinPoint.X, 6);
            Assert.Equal(-1000, e.MinPoint.Z, 6);
            Assert.Equal((9 + 4 * System.Math.Pow(3 - 1 / System.Math.Sqrt(3), 2) + System.Math.Pow(3 - 2 / System.Math.Sqrt(3), 2)) / 6, result.SolidVolume, 6);
        }

        /// <summary>
        /// A 2 m wide, 3 m high arch from (1, 2) along +x for 10 m: it stands on its axis, runs along
        /// x, and its section is the two 2 m walls under a 12-step half circle:
        /// (2 × 2 + 6 sin 15°) × 10 m³.
        /// </summary>
        [Fact]
        public void ArchRunsAlongItsAxisFromItsStartWithTwoUprightWalls()
        {
            var arch = new Model3DComponent
            {
                Kind = "arch_culvert", Code = "GH1", SectionShape = "arch", Width = 2000, Height = 3000,
                StartPoint = new[] { 1000.0, 2000, 0 }, EndPoint = new[] { 11000.0, 2000, 0 },
            };
            var spec = new Model3DKindSpec
            {
                Kind = "arch_culvert", Title = "拱涵", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face,
                Layer = "市政-涵洞-拱涵", AxisAnchor = Model3DAxisAnchor.Center, ExtrudeHeight = Model3DExtrudeHeight.Height,
                SectionWidth = Model3DSectionWidth.Width, Unit = "m",
            };
            var (result, e) = Write(arch, spec);
            Assert.Equal(1000, e.MinPoint.X, 6);
            Assert.Equal(11000, e.MaxPoint.X, 6);
            Assert.Equal(1000, e.MinPoint.Y, 6);
            Assert.Equal(3000, e.MaxPoint.Y, 6);
            Assert.Equal(0, e.MinPoint.Z, 6);
            Assert.Equal(3000, e.MaxPoint.Z, 6);
            Assert.Equal((4 + 6 * System.Math.Sin(System.Math.PI / 12)) * 10, result.SolidVolume, 6);
        }
    }
}
