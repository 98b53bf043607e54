/*
 * Holds at most one ToolboxContext for the plugin host. Start creates it, counts the start and
 * hands it to the registered start handler, whose exceptions are only logged; a second Start while
 * a context exists is skipped. Stop detaches the context before disposing it, so IsRunning reports
 * false and GetEffectCount 0 even if Dispose throws. SetStartHandler must run before Start for the
 * handler to receive the context.
 */
using System;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.PluginKit;
namespace RibbonCommands;
internal static class PluginRuntime
{
    private static ToolboxContext _context;
    private static Action<ToolboxContext> _startHandler;
    private static int _startCount;
    public static bool IsRunning()
    {
        return _context != null;
    }
    public static int GetEffectCount()
    {
        if (_context == null)
        {
            return 0;
        }
        return _context.EffectCount;
    }
    public static int GetStartCount()
    {
        return _startCount;
    }
    private static void SetStartCount(int count)
    {
        _startCount = count;
    }
    public static void SetStartHandler(Action<ToolboxContext> handler)
    {
        _startHandler = handler;
    }
    public static void Start()
    {
        if (_context != null)
        {
            AppEntry.WriteLog("PluginRuntime.Start：已在运行，跳过重复挂载");
            return;
        }
        // The context is stored before the handler runs, so it stays in place and counts as
        // running even when the handler throws.
        _context = new ToolboxContext(null, "plugin-host");
        SetStartCount(GetStartCount() + 1);
        try
        {
            _startHandler?.Invoke(_context);
        }
        catch (Exception ex)
        {
            AppEntry.WriteLog("PluginRuntime.Start ✗ " + ex.GetType().Name + ": " + ex.Message);
        }
        AppEntry.WriteLog($"PluginRuntime.Start（第 {GetStartCount()} 次，effectCount={_context.EffectCount}）");
    }
    public static void Stop()
    {
        if (_context != null)
        {
            ToolboxContext toolboxContext = _context;
            _context = null;
            toolboxContext.Dispose();
            AppEntry.WriteLog("PluginRuntime.Stop：已逆序回收全部全局注册");
        }
    }
}
