/*
 * Outcomes of a connector sync or removal; only Written and Removed mean the file changed.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    internal enum ConnectorSyncState
    {
        Written = 0,
        Unchanged = 1,
        Removed = 2,
        NoWorkBuddy = 3,
        Disabled = 4,
        Failed = 5,
    }
}
