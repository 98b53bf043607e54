using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Host
{
    public class LicenceTests
    {
        [Fact]
        public void TypedRouteCommandIsCancelledWithoutLicence()
        {
            var output = Cad.Run("CDTJ");
            Assert.Contains("此功能需要 VIP 授权", output);
            Assert.Contains("*取消*", output);
        }
    }
}
