/*
 * Contract for registering command handlers under global and local names, and for checking and
 * invoking them by global name.
 */
using System;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    public interface ICommandRegistry
    {
        IDisposable Register(string globalName, string localName, Action handler);
        bool Contains(string globalName);
        int Count { get; }
        bool Invoke(string globalName);
    }
}
