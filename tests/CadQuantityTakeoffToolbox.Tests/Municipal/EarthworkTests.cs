// Municipal earthwork jobs: the grid method (SZFGW) on a CASS .dat survey file against a design
// plane.
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    public class EarthworkTests
    {
        [Fact]
        public void GridEarthworkFromACassDatFileGivesCutAndFill()
        {
            // Ground z = 10 + 0.02·x surveyed every 10 m over a 100 × 50 m site; design plane at 10.5 m:
            // fill where x < 25, cut beyond, net = 50 × ∫(0.02x − 0.5)dx over 0..100 = 2500 m³.
            var dat = new StringBuilder();
            int n = 1;
            for (int x = 0; x <= 100; x += 10)
                for (int y = 0; y <= 50; y += 10)
                    dat.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},,{1},{2},{3}", n++, x, y, 10 + 0.02 * x));
            var file = Path.Combine(Path.GetTempPath(), "cadqto-fgw-" + n + ".dat");
            File.WriteAllText(file, dat.ToString());
            MunicipalRig.Open("HEADER insunits=6\nLWPOLYLINE handle=A1 layer=边界 closed=1 vertices=0,0;100,0;100,50;0,50\n");

            MunicipalRig.AnswerFileDialog(file);
            var log = MunicipalRig.Invoke("CADQTO_SZFGW", "A1", "10", "D", "P", "10.5", "N");

            double Read(string label) => double.Parse(Regex.Match(log, label + @":\s*(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.Contains("已解析 66 个测量点", log);
            Assert.Equal(2500, Read("净方量\\(挖-填\\)"), 0);
            Assert.InRange(Read("总挖方"), 2800, 2825);   // 解析 2812.5
            Assert.InRange(Read("总填方"), 300, 325);     // 解析 312.5
            Assert.Contains("Y/X 顺序正常", log);        // 东(Y) 列落在图上 X
        }
    }
}
