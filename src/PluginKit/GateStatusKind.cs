/*
 * Five detailed license-gate states, with implicit values from 0.
 */
namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>授权门的细化状态。</summary>
public enum GateStatusKind
{
    Valid,
    Unverified,
    Expired,
    Rejected,
    NotSignedIn,
}
