namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 把节点插入工程量统计表时的目标窗口抽象。
    /// </summary>
    public interface IQuantityTreeSink
    {
        /// <summary>工程量统计表窗口是否可见</summary>
        bool IsOpen { get; }

        /// <summary>
        /// 把特征编码补成完整编码。
        /// </summary>
        string BuildFullCode(string featureCode);

        /// <summary>
        /// 把节点插入统计表：code / name / feature / unit / conversionFactor。
        /// </summary>
        bool TryInsert(string code, string name, string feature, string unit, string conversionFactor);
    }
}
