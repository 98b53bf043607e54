/*
 * Four device-polling states, with implicit values from 0 in order.
 */
namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>设备轮询的状态。</summary>
public enum DevicePollStatus
{
    Pending,
    Approved,
    Expired,
    Failed,
}
