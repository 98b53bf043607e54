/*
 * The rest of Model3DComponent and its companions: the identity a written component carries into
 * the drawing (global id, type id, the handle of the wall a door is bound to), the insulation
 * thickness and side slope angle some kinds use, the formwork quantity, an opening's code, and the
 * unit table that says whether a unit name is understood and what it scales to in metres.
 */
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed partial class Model3DComponent
    {
        /// <summary>全局唯一标识（IFC 风格 GUID），图纸选项开启时写入。</summary>
        [JsonPropertyName("global_id")] public string GlobalId { get; set; }
        /// <summary>类型库里的类型标识。</summary>
        [JsonPropertyName("type_id")] public string TypeId { get; set; }
        /// <summary>门窗所绑定宿主墙的句柄（十六进制）。</summary>
        [JsonPropertyName("host_handle")] public string HostHandle { get; set; }
        /// <summary>保温层厚度（毫米，0 = 不保温）。</summary>
        [JsonPropertyName("insulation_thickness")] public double InsulationThickness { get; set; }
        /// <summary>放坡角度（度，0 = 直壁）。</summary>
        [JsonPropertyName("slope_angle")] public double SlopeAngle { get; set; }

        /// <summary>
        /// Metres per unit for a unit name; false when the name is not understood. An empty unit is
        /// millimetres, as in Scale.
        /// </summary>
        public static bool TryUnitScale(string unit, out double scale)
        {
            switch ((unit ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "": case "millimeter": case "millimetre": case "mm": case "毫米": scale = 0.001; return true;
                case "centimeter": case "centimetre": case "cm": case "厘米": scale = 0.01; return true;
                case "meter": case "metre": case "m": case "米": scale = 1.0; return true;
                case "inch": case "in": case "英寸": scale = 0.0254; return true;
                case "feet": case "foot": case "ft": case "英尺": scale = 0.3048; return true;
                default: scale = 0.001; return false;
            }
        }
    }

    public sealed partial class Model3DOpening
    {
        /// <summary>洞口所属门窗的编号。</summary>
        [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    }

    public sealed partial class Model3DQuantities
    {
        /// <summary>模板接触面积（按 kind 的模板口径）。</summary>
        public double Formwork { get; set; }
    }
}
