// The sign-in jobs: CADQTO_AUTH hands over to CADLOGIN, whose local listener takes the browser's
// callback and polls the sign-in server (a *.example placeholder: unreachable, so it refuses and
// nothing is saved); the user centre (AccountForm) checks for updates against an unreachable server.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Host
{
    public class SignInTests
    {
        [Fact]
        public void AuthQueuesBrowserSignInWhichTakesTheCallbackAndReportsTheRefusal()
        {
            Cad.Start();
            Cad.TakeOutput();
            CadSession.RunLine("CADQTO_AUTH");
            // CADQTO_AUTH only queues CADLOGIN on the input; the test takes it without waiting and
            // runs it.
            Assert.True(CadSession.Input.TryTake(out var queued, 0));
            Assert.Equal("CADLOGIN", queued);
            CadSession.RunLine(queued);
            var started = Cad.TakeOutput();
            Assert.DoesNotContain("*取消*", started);
            // The listener's port is read from the sign-in link printed on the command line.
            var port = Regex.Match(started, @"device-link\.php\?port=(\d+)").Groups[1].Value;

            using (var http = new HttpClient())
            {
                // Paths other than the callback get a 404 from the listener.
                Assert.Equal(404, (int)http.GetAsync($"http://127.0.0.1:{port}/favicon.ico").Result.StatusCode);
                // A 64-character hex code is sent to the callback, whose reply page confirms
                // receipt.
                var code = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
                Assert.Contains("已收到", http.GetStringAsync($"http://127.0.0.1:{port}/cb?code={code}").Result);
            }
            var output = "";
            // Polls for up to 40 seconds, raising idle events every 100 ms so work queued for the
            // UI side runs, and stops once the failure message appears.
            for (var until = DateTime.Now.AddSeconds(40); DateTime.Now < until && !output.Contains("授权失败"); )
            {
                System.Threading.Thread.Sleep(100);
                Application.RaiseIdle(EventArgs.Empty);
                output += Cad.TakeOutput();
            }
            Assert.Contains("❌ 授权失败", output);
            // A refused sign-in leaves no saved state file.
            Assert.False(File.Exists(AuthService.StatePath));
        }

        [Fact]
        public void AccountFormReportsUnreachableUpdateServer()
        {
            Cad.Start();
            // The form type is looked up by name and its Show is called through reflection; the
            // true argument makes a missing type throw.
            var form = typeof(ToolboxCommands).Assembly.GetType("RibbonCommands.AccountForm", true);
            string status = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var ticks = 0;
            // The assertions run right after Show returns, so the timer reads the labels and
            // closes the form; it keeps waiting while the checking label is shown, at most 400
            // ticks of 100 ms.
            timer.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType() == form);
                // Only the texts of controls one level inside the form's top-level controls are
                // collected.
                var labels = f?.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text).ToList();
                if (labels == null || (labels.Contains("正在检查…") && ++ticks < 400)) return;
                timer.Stop();
                status = string.Join("|", labels);
                f.Close();
            };
            timer.Start();
            // A new AuthState is passed, and the form must show it as not signed in.
            form.GetMethod("Show", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { new AuthState() });
            Assert.Contains("（未登录）", status);
            Assert.Contains("检查失败（网络不可用）", status);
        }
    }
}
