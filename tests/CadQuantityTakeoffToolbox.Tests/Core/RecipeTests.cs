// Model takeoff by the item rules: a hosted accessory's length taken off its host's billed length.
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Mep;
using CadQuantityTakeoffToolbox.Modeling3D;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class RecipeTests
    {
        /// <summary>A 6 m pipe billed in 延米 with a 100 mm valve on it: 5.9 m, as under m.</summary>
        [Fact]
        public void ValveLengthComesOffAPipeBilledInChineseMetres()
        {
            var pipe = new Model3DComponent { Kind = "pipe", Code = "G1", StartPoint = new[] { 0.0, 0, 0 }, EndPoint = new[] { 6000.0, 0, 0 }, Diameter = 114 };
            var valve = new Model3DComponent { Kind = "valve", Code = "F1", HostCode = "G1", Diameter = 100, Width = 100, Length = 100, Height = 100 };
            var result = Model3DTakeoff.Build(new[] { new Model3DItem { Component = pipe }, new Model3DItem { Component = valve } }, MepModelKinds.Specs,
                c => c.Kind == "pipe" ? new Model3DItemRule { Kind = "pipe", ItemCode = "031001002", ItemName = "镀锌钢管", Unit = "延米" } : null);

            Assert.Equal(5.9, result.Lines.Single().Quantity, 9);
        }
    }
}
