/*
 * Maps kind strings to the behaviour family that automatic rules use. Lookup trims and ignores
 * case; blank or unlisted kinds become Custom.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    // KindBehavior: the copy built is Modeling3DEnums.cs's (same names, Custom = 0).

    public static class KindBehaviorMap
    {
        /// <summary>
        /// Keys are lower snake_case, matching Model3DXData.Normalize output. Of does not convert
        /// hyphens, so "ring-beam" is Custom unless it was normalised first.
        /// </summary>
        private static readonly Dictionary<string, KindBehavior> Map
            = new(StringComparer.OrdinalIgnoreCase)
        {
            ["wall"] = KindBehavior.Wall,
            ["partition"] = KindBehavior.Wall,
            ["parapet"] = KindBehavior.Wall,

            ["beam"] = KindBehavior.Beam,
            ["ring_beam"] = KindBehavior.Beam,
            ["lintel"] = KindBehavior.Beam,

            ["slab"] = KindBehavior.Slab,
            ["raft"] = KindBehavior.Slab,
            ["stair"] = KindBehavior.Slab,
            ["canopy"] = KindBehavior.Slab,
            ["apron"] = KindBehavior.Slab,
            ["step"] = KindBehavior.Slab,
            ["cushion"] = KindBehavior.Slab,
            ["earthwork"] = KindBehavior.Slab,
            ["foundation"] = KindBehavior.Slab,
            ["strip_foundation"] = KindBehavior.Slab,

            ["column"] = KindBehavior.Column,
            ["tie_column"] = KindBehavior.Column,
            ["pile"] = KindBehavior.Column,
            ["pile_cap"] = KindBehavior.Column,

            ["slab_opening"] = KindBehavior.Opening,
            ["door"] = KindBehavior.Opening,
            ["window"] = KindBehavior.Opening,

            ["post_cast_strip"] = KindBehavior.Linear,
            ["pipe"] = KindBehavior.Linear,
            ["duct"] = KindBehavior.Linear,
            ["cable_tray"] = KindBehavior.Linear,
            ["conduit"] = KindBehavior.Linear,
            ["curb"] = KindBehavior.Linear,
            ["gutter"] = KindBehavior.Linear,
            ["road"] = KindBehavior.Linear,
        };

        /// <summary>
        /// Trims before lookup, so " Wall " maps to Wall.
        /// </summary>
        public static KindBehavior Of(string kind)
        {
            return string.IsNullOrWhiteSpace(kind)
                ? KindBehavior.Custom
                : Map.TryGetValue(kind.Trim(), out var b) ? b : KindBehavior.Custom;
        }

        /// <summary>已登记的内建族；未登记的 Kind 返回 false。</summary>
        public static bool IsRegistered(string kind)
            => !string.IsNullOrWhiteSpace(kind) && Map.ContainsKey(kind.Trim());

        /// <summary>
        /// The default branch covers Custom and any undefined enum value.
        /// </summary>
        public static string TitleOf(KindBehavior behavior)
        {
            switch (behavior)
            {
                case KindBehavior.Wall: return "墙族（可被洞口扣、可被梁压顶）";
                case KindBehavior.Beam: return "梁族（两端可缩到柱侧）";
                case KindBehavior.Slab: return "板族（可被柱/洞扣体积）";
                case KindBehavior.Column: return "柱族（只扣别人）";
                case KindBehavior.Opening: return "洞口族（扣宿主）";
                case KindBehavior.Linear: return "线性族（端点可修剪）";
                default: return "自定义（无自动行为）";
            }
        }
    }
}
