/*
 * The local sign-in state shared by the licence gate and the sign-in commands: auth.json under the
 * user's local application-data folder, and a device id kept beside it. Nothing here talks to a
 * server; DeviceAuthClient writes the state after an approved sign-in.
 */
using System;
using System.IO;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>本机授权状态（auth.json，属性名按 PascalCase 落盘；缺的文字项读作空串）。</summary>
public sealed class AuthState
{
    public string Mode { get; set; } = "";
    public string Token { get; set; } = "";
    public string Edition { get; set; } = "";
    public string Username { get; set; } = "";
    public DateTime? ExpiresAt { get; set; }
    public string MachineId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public DateTime? LastVerifyAt { get; set; }
    public bool IsTrial { get; set; }
    public bool FreePeriod { get; set; }
}

/// <summary>本机授权状态的读取与设备标识。</summary>
public static class AuthService
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");

    /// <summary>auth.json 的位置。</summary>
    public static string StatePath => Path.Combine(Dir, "auth.json");

    /// <summary>读 auth.json；不存在或损坏时返回空状态（从不返回 null）。</summary>
    public static AuthState Load() => DeviceAuthClient.LoadState(StatePath);

    /// <summary>本机设备标识：首次调用时生成并保存，之后原样读回。</summary>
    public static string GetOrCreateDeviceId()
    {
        var file = Path.Combine(Dir, "device-id");
        try
        {
            if (File.Exists(file))
            {
                var id = File.ReadAllText(file).Trim();
                if (id.Length > 0) return id;
            }
        }
        catch { }
        var created = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(file, created);
        }
        catch { }
        return created;
    }
}
