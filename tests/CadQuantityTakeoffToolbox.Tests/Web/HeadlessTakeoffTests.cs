// Test of the headless takeoff plug-in: its command, run in the stand-in session as the gateway's
// script runs it, takes off the whole drawing and writes the JSON the gateway reads.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Web
{
    /// <summary>
    /// Runs the headless takeoff command the way the gateway's script does and checks the JSON it
    /// writes. Takeoff points the output file and the civil data folder at a work folder through
    /// environment variables, runs the command on a fresh drawing, restores the variables and
    /// parses result.json. One test covers both cases: a drawing with recognisable members gives ok
    /// and quantities, and an axis-only drawing gives an error.
    /// </summary>
    public class HeadlessTakeoffTests
    {
        private static JsonElement Takeoff(string drawing, string work)
        {
            // The previous value is saved so that the finally block restores whatever another test
            // rig set, rather than clearing it.
            var civilDir = Environment.GetEnvironmentVariable("CADQTO_CIVIL_DIR");   // other tests' rig keeps its own
            Environment.SetEnvironmentVariable("CADQTO_HEADLESS_OUT", Path.Combine(work, "result.json"));
            Environment.SetEnvironmentVariable("CADQTO_CIVIL_DIR", work);
            try
            {
                Cad.Open(drawing);
                Cad.Run("CADQTO_HEADLESS_TAKEOFF");
            }
            finally
            {
                Environment.SetEnvironmentVariable("CADQTO_HEADLESS_OUT", null);
                Environment.SetEnvironmentVariable("CADQTO_CIVIL_DIR", civilDir);
            }
            // The file is read after the variables are restored. If Run throws, the exception
            // passes through and nothing is parsed.
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(work, "result.json"))).RootElement;
        }

        [Fact]
        public void HeadlessTakeoffWritesTheWholeDrawingsQuantitiesOrItsError()
        {
            Cad.Start();
            // The headless assembly is loaded on top of the main plug-in that Start already
            // loaded, so its command is registered.
            CadSession.NetLoad(Path.Combine(Cad.BinDir, "CadQuantityTakeoffToolbox.Host.AutoCAD.Headless.dll"));
            var work = Path.Combine(Path.GetTempPath(), "cadqto-headless-" + Guid.NewGuid().ToString("N"));

            var json = Takeoff(string.Join("\n",
                "HEADER insunits=4",
                "LWPOLYLINE layer=柱 closed=1 vertices=0,0;400,0;400,500;0,500",
                "LWPOLYLINE layer=板 closed=1 vertices=0,0;4000,0;4000,3000;0,3000",
                "LINE layer=AXIS start=0,0,0 end=9000,0,0",
                "BLOCK name=DOOR-1", "LINE start=0,0,0 end=900,0,0", "ENDBLOCK",
                "INSERT name=DOOR-1 position=500,0,0",
                "INSERT name=DOOR-1 position=2500,0,0"), work);

            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.Equal(2, json.GetProperty("memberCount").GetInt32());
            var items = json.GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("itemCode").GetString());
            // The column section is 0.4 × 0.5 m. The 3 m height is not in the drawing, and the
            // result is 0.2 × 3 = 0.6 m³.
            Assert.Equal(0.6, items["010502001"].GetProperty("quantity").GetDouble(), 3);   // 柱 0.4×0.5×3
            // The formwork is the column perimeter times the same height: (0.4 + 0.5) × 2 = 1.8 m
            // × 3 = 5.4 m².
            Assert.Equal(5.4, items["011702002"].GetProperty("quantity").GetDouble(), 3);   // 柱模板 1.8×3
            Assert.Equal(1.44, items["010505001"].GetProperty("quantity").GetDouble(), 3);  // 板 4×3×0.12
            // The two DOOR-1 inserts count as 2 doors.
            Assert.Equal(2, items["010801001"].GetProperty("quantity").GetDouble(), 3);     // 门 2 樘
            // The rules file is written into the folder given by CADQTO_CIVIL_DIR, here the work
            // folder.
            Assert.True(File.Exists(Path.Combine(work, "rules.json")));

            // The same work folder is reused, so result.json is overwritten. A drawing with only
            // an axis line yields ok = false with an error message.
            var empty = Takeoff("LINE layer=AXIS start=0,0,0 end=9000,0,0", work);
            Assert.False(empty.GetProperty("ok").GetBoolean());
            Assert.Contains("没有识别出可算的构件", empty.GetProperty("error").GetString());
        }
    }
}
