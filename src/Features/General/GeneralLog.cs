// 通用模块的调试日志：追加到 %LOCALAPPDATA%\CadQto\cadqto_debug.log（与单入口日志同一文件）。
using System;
using System.IO;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class GeneralLog
{
    public static void Debug(string message)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "cadqto_debug.log"),
                "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message + Environment.NewLine);
        }
        catch { /* 日志不是关键路径 */ }
    }
}
