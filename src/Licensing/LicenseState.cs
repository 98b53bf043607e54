/*
 * Names the three licence states used as keys for gating decisions.
 */
namespace CadQuantityTakeoffToolbox.Licensing;

/// <summary>
/// 授权宿主侧用的最小状态枚举（Valid / NotActivated / Expired），
/// 作为门控判定的统一字典键。
/// </summary>
public enum LicenseState
{
    Valid = 0,
    NotActivated = 1,
    Expired = 2,
}
