/*
 * Exposes a feature package list and a key array as static properties; both start empty and
 * nothing here fills them.
 */
using System;
using System.Collections.Generic;

namespace RibbonCommands;

/// <summary>功能包列表。</summary>
internal static class FeaturePackages
{
    public class FeatureInfo
    {
        public string? Key { get; set; }
        public string? DisplayName { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public int Order { get; set; }
    }

    private static readonly List<FeatureInfo> Rows = new();
    private static readonly string[] Keys = Array.Empty<string>();

    /// <summary>
    /// Returns the shared list itself, so changes one caller makes are seen by every other caller.
    /// </summary>
    public static List<FeatureInfo> Features => Rows;

    public static string[] FeatureKeys => Keys;
}
