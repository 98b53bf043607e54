namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 授权门。
/// </summary>
public interface ILicenseGate
{
    /// <summary>
    /// 判定：这个权限码现在放不放行。
    /// </summary>
    bool IsGranted(string requirement);
}
