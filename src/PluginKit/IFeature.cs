/*
 * Activate hands a feature the FeatureContext to register against; self-testing is a separate
 * optional interface.
 */
namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// Toolbox 功能插件单元：在 <see cref="Activate"/> 中把菜单、命令、页面、面板注册到共享宿主。
/// </summary>
public interface IFeature
{
    void Activate(FeatureContext context);
}

/// <summary>
/// 功能插件的可选自检钩子：返回多行文本（每行一张对表）；返回空串 = 该功能暂无自检清单。
/// </summary>
public interface IFeatureSelfTest
{
    string SelfTest();
}
