/*
 * Shows the model tree palette, creating it on the first call and reactivating it afterwards. Each
 * step is written to a log file in the temp folder, and a failure during creation is logged and
 * then rethrown.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class ModelTreeCommand
    {
        private static PaletteSet _palette;

        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("MXXS")]
        public static void Run()
        {
            Trace("Run 进入");
            if (QuantityPanelBase.TryActivate(_palette)) { Trace("已存在，激活"); return; }
            try
            {
                var panel = new ModelTreePanel();
                Trace("面板实例已建");
                _palette = QuantityPanelBase.CreatePalette(panel, "项目模型树", "模型树");
                Trace($"PaletteSet 已创建：Visible={_palette?.Visible} Dock={_palette?.Dock}");
            }
            catch (System.Exception ex)
            {
                Trace("失败：" + ex);
                // The exception is rethrown after logging, so the caller still receives it.
                throw;
            }
        }

        /// <summary>
        /// Appends a time-stamped line to cadqto_ui.log in the temp folder. Any I/O error is
        /// ignored so that logging never interrupts the command.
        /// </summary>
        private static void Trace(string message)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadqto_ui.log"),
                    System.DateTime.Now.ToString("HH:mm:ss.fff") + " [模型树] " + message + System.Environment.NewLine);
            }
            catch { }
        }
    }
}
