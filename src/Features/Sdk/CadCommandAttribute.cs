/*
 * Marks a method with a shortcut string, which FeatureMenuBinder reads by reflection to route that
 * shortcut to the method.
 */
using System;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

/// <summary>把静态方法标记为某个短码的指令实现。</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class CadCommandAttribute : Attribute
{
    private readonly string shortcut;

    public CadCommandAttribute(string shortcut)
    {
        this.shortcut = shortcut;
    }

    public string Shortcut => shortcut;
}
