// 行业清单检索插入清单时使用的目标：工程量清单管理面板（经 QuantityTreeSink 转接）。
namespace CadQuantityTakeoffToolbox.Features.General;

internal static class GeneralSink
{
    public static IQuantityTreeSink Current { get; set; } = new QuantityTreeSink();
}
