/*
 * The MCP plug-in's start class (IExtensionApplication): on NETLOAD it creates the tool engine, the
 * main-thread bridge and the HTTP server and starts the server on localhost. The port is read from
 * the environment setting CADQTO_MCP_PORT and defaults to DefaultPort. The bearer token comes from
 * McpTokenStore (CADQTO_MCP_TOKEN, else the token file). After the start it syncs the WorkBuddy
 * connector entry and lets FileIpcDispatcher serve request files on Idle. IpcDir is the folder of
 * the status files the server and the token store write (http_ok.txt, http_err.txt, ...).
 */
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(CadQuantityTakeoffToolbox.McpServer.McpExtensionApplication))]

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed class McpExtensionApplication : IExtensionApplication
{
    /// <summary>端口设置所在的环境变量名。</summary>
    public const string PortSetting = "CADQTO_MCP_PORT";
    /// <summary>没有设置端口时的默认端口。</summary>
    public const int DefaultPort = 19528;

    private static McpHttpServer? _server;
    private static MainThreadBridge? _bridge;
    private static DateTime _lastIpcPoll = DateTime.MinValue;

    /// <summary>工具引擎；文件 IPC 等入口也从这里取。</summary>
    public static McpToolEngine Engine { get; private set; } = null!;

    /// <summary>状态/IPC 文件目录：%LOCALAPPDATA%\CadQto\mcp（不存在就建）。</summary>
    public static string IpcDir()
    {
        var dir = Path.Combine(McpTokenStore.TokenDir, "mcp");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>设置里的端口；没设置或不是 1-65535 的整数时用默认端口。</summary>
    public static int Port()
    {
        var raw = Environment.GetEnvironmentVariable(PortSetting);
        return int.TryParse(raw, out var p) && p > 0 && p < 65536 ? p : DefaultPort;
    }

    public void Initialize()
    {
        Engine = new McpToolEngine();
        _bridge = new MainThreadBridge();
        _bridge.EnsureHooked();
        _server = new McpHttpServer(Engine, _bridge);
        var port = Port();
        var token = McpTokenStore.EnsureToken();
        try
        {
            _server.Start(port);
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                .WriteMessage("\nCADQTO MCP 服务启动失败（端口 " + port + "）：" + ex.Message + "\n");
            return;
        }
        var sync = WorkBuddyConnectorRegistrar.Sync(port, token, IpcDir());
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
            .WriteMessage("\nCADQTO MCP 服务已启动：http://localhost:" + port + "/mcp（令牌文件 " + McpTokenStore.TokenPath + "）；" + sync.State + "\n");
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    public void Terminate()
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        _server?.Stop();
    }

    /// <summary>空闲时每半秒看一次 IPC 请求目录。</summary>
    private static void OnIdle(object? sender, EventArgs e)
    {
        if ((DateTime.Now - _lastIpcPoll).TotalMilliseconds < 500) return;
        _lastIpcPoll = DateTime.Now;
        try { FileIpcDispatcher.Process(); } catch { }
    }
}
