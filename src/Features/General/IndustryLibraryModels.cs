// 行业清单库的数据行：库（index.json / libraries 表）、目录节点（categories 表）、清单项（items 表）。
namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>一个行业清单库（index.json 的一项）。</summary>
    public class LibraryInfo
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Province may be a short form such as "广东"; the dialog passes it through
        /// NormalizeProvince, so it matches and ranks the same as "广东省".
        /// </summary>
        public string Province = "";
        public string Industry = "";
        public string BookName = "";
        public long ItemCount;
        public long CategoryCount;
        /// <summary>库文件名（下载缓存/随附目录下）。</summary>
        public string File = "";
        /// <summary>
        /// Size is a byte count; FormatSize turns it into the text shown in the dialog, so 1572864
        /// shows as "1.5 MB".
        /// </summary>
        public long Size;
        /// <summary>库文件内容的 SHA256（小写十六进制）；空串表示不校验。</summary>
        public string Sha256 = "";
        /// <summary>
        /// When this is false, Display adds "，未下载", and opening the library first asks whether to
        /// download it. A successful download sets it to true.
        /// </summary>
        public bool IsDownloaded;

        /// <summary>「专业」下拉框的显示文字。</summary>
        public string Display => Name + "（" + ItemCount + " 条" + (IsDownloaded ? "" : "，未下载") + "）";

        /// <summary>
        /// Returning Display gives the same text wherever the object is shown as plain text.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>清单库目录树的一个节点（章、节）。</summary>
    public class CategoryNode
    {
        /// <summary>
        /// Child lists in the dialog's tree cache are keyed by this id.
        /// </summary>
        public string Id = "";
        /// <summary>空串 = 根节点。</summary>
        public string ParentId = "";
        public string Name = "";
        public string SectionNumber = "";
        public int NodeLevel;
        public double SortOrder;
    }

    /// <summary>清单库的一条清单项。</summary>
    public class BillItem
    {
        public string Id = "";
        public string LibraryId = "";
        public string CategoryId = "";
        /// <summary>
        /// A code of exactly 9 digits is treated as a feature code that gets a generated sequence
        /// suffix. Any other code is used as it stands.
        /// </summary>
        public string ProjectCode = "";
        public string ProjectName = "";
        public string ProjectFeature = "";
        public string Unit = "";
        public string WorkDesc = "";
        public string CalculationRule = "";
        public string SectionNumber = "";
        /// <summary>规范计算规则里的系数（如 "1.05"），FactorType = "geometry" 时可用作转换系数。</summary>
        public string Factor = "";
        /// <summary>
        /// The factor prompt appears only when this is exactly "geometry" and Factor parses as a
        /// double.
        /// </summary>
        public string FactorType = "";
        public string FactorSource = "";
        public string LibraryName = "";
        public string Province = "";
        public string Industry = "";
        /// <summary>用户确认应用规范系数后填入，插入清单时作为转换系数。</summary>
        public string ConversionFactor = "";
    }
}
