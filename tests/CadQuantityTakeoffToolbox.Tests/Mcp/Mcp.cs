// Test support for the MCP server: the plug-in loaded into the stand-in session as the CAD
// application loads it (NETLOAD → Initialize starts the HTTP server on localhost), and calls made
// over HTTP the way an MCP client makes them. While a request is in flight the test thread keeps the
// CAD application idle as the stand-in's `>wait` does: sent command lines run, else Idle is raised,
// where the server's main-thread bridge runs the tool.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Tests.Support;

namespace CadQuantityTakeoffToolbox.Tests.Mcp
{
    public static class Mcp
    {
        public const string Token = "mcp-test-token-0123456789abcdef";
        private static readonly object Gate = new object();
        private static int _port;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        public static string BaseUrl => "http://localhost:" + _port + "/";

        public static void Start()
        {
            lock (Gate)
            {
                Cad.Start();
                if (_port != 0) return;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                _port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Environment.SetEnvironmentVariable("CADQTO_MCP_PORT", _port.ToString());
                Environment.SetEnvironmentVariable("CADQTO_MCP_TOKEN", Token);
                CadSession.NetLoad(Path.Combine(Cad.BinDir, "CadQuantityTakeoffToolbox.McpServer.dll"));
                // The listener starts on a worker thread: wait until the port answers.
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 20000)
                {
                    try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, _port); return; } }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }
        }

        /// <summary>Sends the request and plays the CAD main loop until the answer is in.</summary>
        public static HttpResponseMessage Send(HttpRequestMessage request)
        {
            Start();
            var pending = Task.Run(() => Http.SendAsync(request));
            var sw = Stopwatch.StartNew();
            while (!pending.IsCompleted && sw.ElapsedMilliseconds < 90000)
            {
                CadSession.Idle();
                System.Windows.Forms.Application.DoEvents(); // windows opened on this thread answer Invoke
                Thread.Sleep(10);
            }
            return pending.Result;
        }

        public static HttpRequestMessage Post(string path, string json, string token = Token)
        {
            Start(); // the port is known once the server runs
            var r = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (token != null) r.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return r;
        }

        /// <summary>POST /rpc {tool, args[, opId]}: the tool's reply text parsed as JSON (the reply itself when the text is not JSON).</summary>
        public static JsonElement Call(string tool, object args = null, string opId = null)
        {
            var body = JsonSerializer.Serialize(new { tool, args = args ?? new { }, opId });
            var reply = JsonDocument.Parse(Send(Post("rpc", body)).Content.ReadAsStringAsync().Result).RootElement.Clone();
            var text = reply.GetProperty("content")[0].GetProperty("text").GetString();
            try { return JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException) { return reply; }
        }
    }
}
