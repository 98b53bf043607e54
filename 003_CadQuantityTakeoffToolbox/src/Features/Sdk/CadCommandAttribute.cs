/*
 * Attribute that tags a static method with the menu shortcut the binder matches it to.
 */
using System;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class CadCommandAttribute : Attribute
{
    public CadCommandAttribute(string shortcut)
    {
        Shortcut = shortcut;
    }

    public string Shortcut { get; }
}
