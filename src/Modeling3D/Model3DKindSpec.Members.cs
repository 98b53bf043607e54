/*
 * The rest of Model3DKindSpec: the settings the solid factory, the quantity math, the opening
 * binder and the writer read from a kind (how the extrusion height and the section width are
 * chosen, which way the solid hangs, formwork basis and formula, derived items, the panel infill
 * and its frame, leaf and glass sizes in millimetres, whether it cuts its host wall, and the
 * section shape filled in when a component gives none). Defaults describe a plain kind: extruded
 * by height from the bottom, no formwork, no derived items, no infill.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed partial class Model3DKindSpec
    {
        /// <summary>竖向尺寸取哪一项（高度 / 厚度 / 标高差 / 轴线长）。</summary>
        public Model3DExtrudeHeight ExtrudeHeight { get; set; } = Model3DExtrudeHeight.Height;
        /// <summary>截面构件从底标高向上（Bottom）还是从顶标高向下（Top）。</summary>
        public Model3DVerticalAnchor VerticalAnchor { get; set; } = Model3DVerticalAnchor.Bottom;
        /// <summary>轴线构件的截面宽取 width 还是 thickness。</summary>
        public Model3DSectionWidth SectionWidth { get; set; } = Model3DSectionWidth.Width;
        /// <summary>按 slope_angle 收分（底大顶小的棱台）。</summary>
        public bool TaperFromSlope { get; set; }
        /// <summary>模板量的计算口径。</summary>
        public Model3DFormworkBasis FormworkBasis { get; set; } = Model3DFormworkBasis.None;
        /// <summary>模板量的说明公式（报表/Schema 用）。</summary>
        public string FormworkFormula { get; set; }
        /// <summary>派生清单量（保温、油漆、保护层……），null = 无。</summary>
        public List<Model3DDerivedSpec> Derived { get; set; }
        /// <summary>门窗框内的填充：无 / 门扇 / 玻璃。</summary>
        public Model3DPanelInfill Infill { get; set; } = Model3DPanelInfill.None;
        /// <summary>门窗框料宽（毫米）。</summary>
        public double PanelFrameWidthMillimeter { get; set; }
        /// <summary>门扇厚（毫米）。</summary>
        public double PanelLeafThicknessMillimeter { get; set; }
        /// <summary>玻璃厚（毫米）。</summary>
        public double PanelGlassThicknessMillimeter { get; set; }
        /// <summary>落图后在宿主墙上开洞并登记（门窗）。</summary>
        public bool BindsHostOpening { get; set; }
        /// <summary>构件没写 section_shape 时填入的截面形状。</summary>
        public string DefaultSectionShape { get; set; }
    }
}
