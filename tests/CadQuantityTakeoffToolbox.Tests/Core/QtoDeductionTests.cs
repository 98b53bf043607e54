/*
 * These tests write walls through Model3DWriter and read each wall's type id from its XData. They
 * bind item codes to that type with QtoMaintenance.SetCodes and then check what
 * QuantitySummary.Scan reports. The order matters: the members are committed before a new
 * transaction reads the tag back, and codes and relations are set before the scan. In the second
 * test the rule set is bound in the same transaction, before the wall is appended.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class QtoDeductionTests
    {
        /// <summary>
        /// A 6 m × 0.2 m × 3 m wall typed with the built-in catalogue's wall concrete and wall formwork
        /// codes, pierced by a 1 m × 2 m opening: the relation found between them takes the shared
        /// 0.4 m³ off the volume and the opening's 2 m² off the formwork in the summary.
        /// </summary>
        [Fact]
        public void SummaryNetsTheWallByTheRelationFoundForAPiercingOpening()
        {
            var doc = Cad.Open("HEADER insunits=4\n");
            var db = doc.Database;
            // The opening spec uses the Count family, so the opening itself is counted rather than
            // measured.
            var opening = new Model3DKindSpec { Kind = "opening", Title = "洞口", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline, Unit = "个", Layer = "土建-洞口" };
            string wallHandle;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = Model3DWriter.CurrentSpace(tr, db);
                wallHandle = Model3DWriter.Append(tr, db, space, new Model3DComponent
                {
                    Kind = "wall", Code = "Q1", StartPoint = new[] { 0.0, 0, 0 }, EndPoint = new[] { 6000.0, 0, 0 }, Thickness = 200, Height = 3000,
                }, CoreSpecs.Wall(), "CADQTO_CIVIL").Handle;
                // The opening is 1000 wide and 2000 high, matching the deduction asserted below.
                // Its 300 length is greater than the 200 wall thickness.
                Model3DWriter.Append(tr, db, space, new Model3DComponent
                {
                    Kind = "opening", Code = "D1", OriginX = 2500, Width = 1000, Length = 300, Height = 2000,
                }, opening, "CADQTO_CIVIL");
                // Commits so the next transaction can open the wall by its handle.
                tr.Commit();
            }
            string typeId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The stored handle is a hex string. It is parsed to Int64 and wrapped in a Handle
                // to look up the ObjectId.
                var wall = (Entity)tr.GetObject(db.GetObjectId(false, new Handle(System.Convert.ToInt64(wallHandle, 16)), 0), OpenMode.ForRead);
                Assert.True(Model3DXData.TryRead(wall, "CADQTO_CIVIL", out var tag));
                typeId = tag.TypeId;
                tr.Commit();
            }
            // Binds the catalogue's wall concrete and wall formwork codes to the wall's type, so
            // the summary produces a line for each.
            Assert.True(QtoMaintenance.SetCodes(db, typeId, "wall", new[] { "010504001", "011702011" }).Ok);

            // Relations are generated before the scan so the summary can net the wall against the
            // opening.
            var relations = QtoRelationsStore.Generate(db, 1.0);
            var summary = QuantitySummary.Scan(doc);

            Assert.Equal(1, relations.Generated);
            Assert.Equal(1, relations.VoidPiercing);
            var concrete = summary.Lines.Single(l => l.ItemCode == "010504001");
            var formwork = summary.Lines.Single(l => l.ItemCode == "011702011");
            // Gross 6 × 0.2 × 3 = 3.6 m³. The net value drops by 1 × 2 × 0.2 = 0.4 m³ to 3.2 m³.
            Assert.Equal(3.6, concrete.Gross, 9);
            Assert.Equal(3.2, concrete.Value, 9);
            // Only the difference is checked: the formwork loses the opening's 1 × 2 = 2 m².
            Assert.Equal(2.0, formwork.Gross - formwork.Value, 9);
            // The item name comes from the built-in catalogue entry for the bound code.
            Assert.Equal("直形墙模板", formwork.ItemName);
        }

        /// <summary>
        /// A bound catalogue weighs rebar at 0.888 kg/m unless the member records a diameter "d"; a 6 m
        /// wall that records none weighs 6 × 0.888 kg.
        /// </summary>
        [Fact]
        public void UnitWeightWithoutARecordedDiameterTakesTheCatalogueWeightPerMetre()
        {
            // A GUID-based id gives each run its own rule file and stops it from clashing with
            // others.
            var ruleSet = "T" + System.Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CadQto"));
            // The catalogue has one item, R1. It is measured by length and derived by unitWeight
            // from a member parameter "d", with 0.888 as the fallback value.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "CadQto", ruleSet + ".json"), "{\"items\":[{\"code\":\"R1\",\"name\":\"钢筋\",\"unit\":\"kg\"," +
                "\"measure\":\"length\",\"derive\":\"unitWeight\",\"deriveParam\":\"d\",\"deriveValue\":0.888}]}");
            var doc = Cad.Open("HEADER insunits=4\n");
            var db = doc.Database;
            string typeId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The rule set is bound before the wall is appended, in the same transaction.
                Model3DTypeLibrary.SetRuleSetId(tr, db, ruleSet);
                var wall = Model3DWriter.Append(tr, db, Model3DWriter.CurrentSpace(tr, db), new Model3DComponent
                {
                    Kind = "wall", Code = "Q1", StartPoint = new[] { 0.0, 0, 0 }, EndPoint = new[] { 6000.0, 0, 0 }, Thickness = 200, Height = 3000,
                }, CoreSpecs.Wall(), "CADQTO_CIVIL");
                Assert.True(Model3DXData.TryRead((Entity)tr.GetObject(db.GetObjectId(false, new Handle(System.Convert.ToInt64(wall.Handle, 16)), 0), OpenMode.ForRead), "CADQTO_CIVIL", out var tag));
                typeId = tag.TypeId;
                tr.Commit();
            }
            Assert.True(QtoMaintenance.SetCodes(db, typeId, "wall", new[] { "R1" }).Ok);

            // The wall's 6 m length times 0.888 kg/m gives 5.328 kg, because the wall records no
            // "d".
            Assert.Equal(6 * 0.888, QuantitySummary.Scan(doc).Lines.Single(l => l.ItemCode == "R1").Value, 9);
        }
    }
}
