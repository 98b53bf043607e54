// Municipal earthwork jobs: the grid method (SZFGW) on a CASS .dat survey file against a design
// plane; the TIN method (SZTIN) on elevation points, and the pipe trench (GWTWF) dug into that TIN.
using System.Globalization;
using System.IO;
using System.Linq;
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
            Assert.Contains("整格: 50   部分格: 0", log);  // 边界上的角点算在内
        }

        [Theory]
        [InlineData("CADQTO_SZFGW")]   // 通用/方格网土方 (Municipal EarthworkGridCommand)
        [InlineData("CADQTO_FGWTF")]   // 场地/方格网土方 (Civil EarthworkGridCommand)
        public void GridEarthworkRunsAgainAfterItsPaletteIsClosed(string route)
        {
            // Ground z = 10 + 0.1·y surveyed every 10 m; a 20 × 20 m boundary of whole cells nets 400 × (11 − design).
            var dat = new StringBuilder();
            for (int i = 0; i < 25; i++) dat.AppendLine($"{i + 1},,{i % 5 * 10},{i / 5 * 10},{10 + i / 5}");
            var file = Path.Combine(Path.GetTempPath(), "cadqto-fgw-again.dat");
            File.WriteAllText(file, dat.ToString());
            MunicipalRig.Open("HEADER insunits=6\nLWPOLYLINE handle=A2 layer=边界 closed=1 vertices=0,0;20,0;20,20;0,20\n");
            var forms = System.Windows.Forms.Application.OpenForms;
            void Drop() => forms.Cast<System.Windows.Forms.Form>().Where(f => !f.Modal).ToList().ForEach(f => f.Dispose());
            string Run(string level) { MunicipalRig.AnswerFileDialog(file); return MunicipalRig.Invoke(route, "A2", "10", "D", "P", level, "N"); }
            Drop();
            Assert.Contains("净方量(挖-填): 200.00 m³", Run("10.5"));
            forms.Cast<System.Windows.Forms.Form>().Single(f => !f.Modal && f.Visible).Close();   // its close button hides it
            Assert.Contains("净方量(挖-填): -200.00 m³", Run("11.5"));
            Drop();
        }

        [Fact]
        public void TinEarthworkThenATrenchDugIntoThatGround()
        {
            // Ground plane z = 1 + 0.2·y over a 10 × 10 m square, design level 1.5 m, zero line y = 2.5 (across
            // both triangles). Ground above the level counts as fill (the form's 高于它=填方, as in QM_TF):
            // fill = 10·∫(0.2y − 0.5)dy over 2.5..10 = 56.25, cut = 10·∫(0.5 − 0.2y)dy over 0..2.5 = 6.25.
            MunicipalRig.Open("HEADER insunits=6\nPOINT position=0,0,1\nPOINT position=10,0,1\nPOINT position=10,10,3\nPOINT position=0,10,3\n");
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("图形单位", "米(m)", "设计标高（高于它=填方）（mm）", "1.5"));
            var tin = MunicipalRig.Invoke("CADQTO_SZTIN");
            Assert.Contains("挖方 6.250 m³（25.00 m²）｜填方 56.250 m³（75.00 m²）｜净方 -50.000 m³", tin);
            Assert.Contains("零线 2 段 / 10.00 m", tin);

            // DN600, centre z = 0, from x = 1 to 9 along y = 5 (ground 2.0): as the sz.trench.run test,
            // bottom −0.3, depth 2.3, A = (1.2 + 0.33 × 2.3) × 2.3 = 4.5057 m²; cut 8 × A = 36.05,
            // backfill = cut − pipe 8 × π × 0.09 = 33.78.
            Assert.True(MunicipalRig.Feature.ApiInvoke("municipal.model.create", "{\"items\":[{\"kind\":\"pipe\",\"code\":\"W1\"," +
                "\"unit\":\"meter\",\"diameter\":0.6,\"start_point\":[1,5,0],\"end_point\":[9,5,0]}]}").Ok);
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("构件标高基准", "管中心(Center)", "放坡系数 1:m（0=直槽）（mm）", "0.33",
                "放坡起点深 (m)（mm）", "1.5", "无垫层单侧工作面 (m)（mm）", "0.3", "砂垫层厚 (m，0=无)（mm）", "0", "生成三维沟槽面", "1"));
            var trench = MunicipalRig.Invoke("CADQTO_GWTWF");
            Assert.Contains("沟槽长度 8.00 m｜挖方 36.05 m³", trench);
            Assert.Contains("回填 33.78 m³", trench);
            Assert.Contains("三维沟槽：1 个网格", trench);
        }
    }
}
