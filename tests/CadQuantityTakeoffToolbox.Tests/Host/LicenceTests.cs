/*
 * Checks that licence-gated commands refuse without a signed-in licence: a typed route is
 * cancelled, the status command runs and reports not signed in, and the listing and export
 * commands print the VIP message and write nothing.
 */
using System.IO;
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

        [Fact]
        public void LicenceStatusReportsNotSignedIn()
        {
            var output = Cad.Run("CADQTO_LICENSE");
            Assert.DoesNotContain("*取消*", output);
            Assert.Contains("未授权 - 未登录", output);
        }

        [Fact]
        public void ListAndExportCommandsRequireVip()
        {
            Cad.Start();
            Cad.TakeOutput();
            var exported = Path.GetTempPath() + "_cad_tb_cmdlist.txt";
            // Deleted beforehand, so its absence afterwards proves the export wrote nothing.
            File.Delete(exported);
            // behind the typed-command check: the commands' own RequireVip refuses
            ToolboxCommands.ListCommands();
            ToolboxCommands.ExportCmds();
            var output = Cad.TakeOutput();
            Assert.Contains("需要 VIP 授权才能使用", output);
            Assert.DoesNotContain("LISTCMDS|", output);
            Assert.False(File.Exists(exported));
        }
    }
}
