/*
 * Data shapes for MEP pipe and block rules, and a block reference that carries its layer.
 */
namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>管道规则</summary>
    public sealed class MepPipeRule
    {
        public string LayerContains { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>块计数规则</summary>
    public sealed class MepBlockRule
    {
        public string BlockContains { get; set; }
        /// <summary>块所在图层包含此文本才算（gate）；管线图层上的同名块不算设备</summary>
        public string LayerContains { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>一颗块引用：名字 + 所在图层</summary>
    public readonly struct MepBlockRef
    {
        public string Name { get; }
        public string Layer { get; }
        /// <summary>
        /// Layer defaults to null, which the calculator treats like an empty layer when keying and
        /// reporting.
        /// </summary>
        public MepBlockRef(string name, string layer = null) { Name = name; Layer = layer; }
        /// <summary>
        /// Produces the same Name@Layer text the calculator uses as its unmatched-block key.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Layer) ? Name : Name + "@" + Layer;
    }
}
