/*
 * Runs the PLPDF command, which shows the PDF import settings dialog and copies its layer and
 * post-processing choices into the PDFIMPORTLAYERS and PDFIMPORTMODE system variables. It then
 * hands off to one of two paths: a batch PDF-to-DWG export dialog, or a progress dialog that
 * imports the chosen pages into the current drawing and is followed by a queued zoom to extents.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Sdk;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class ImportPdfsCommand
{
    [CadCommand("PLPDF")]
    public static void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;

        using (PDFImportDialog dlg = new PDFImportDialog())
        {
            if (dlg.ShowDialog() != DialogResult.OK) return;

            // 批量导出 DWG 模式
            if (dlg._exportMode)
            {
                TrySetVar(ed, "PDFIMPORTLAYERS", dlg.LayerMode);
                TrySetVar(ed, "PDFIMPORTMODE", dlg.ImportModeMask);
                // The settings dialog sets export mode only after its own export dialog returns
                // OK, so the file list and output folder read here come from that export dialog.
                using (PdfToDwgExportDialog exportDlg = new PdfToDwgExportDialog(dlg._exportFiles, dlg._exportOutDir, dlg.IsHorizontal, dlg.Spacing, dlg.LayerMode, dlg.ImportModeMask))
                {
                    exportDlg.ShowDialog();
                    return;
                }
            }

            // 导入到当前图纸
            TrySetVar(ed, "PDFIMPORTLAYERS", dlg.LayerMode);
            TrySetVar(ed, "PDFIMPORTMODE", dlg.ImportModeMask);
            using (PDFImportProgressDialog progress = new PDFImportProgressDialog(dlg.PdfPath, dlg.PageNumbers, dlg.IsHorizontal, dlg.Spacing, dlg.LayerMode, dlg.ImportModeMask))
            {
                progress.ShowDialog();
            }

            try
            {
                // SendStringToExecute queues the zoom for the command line instead of running it
                // inside this call, and any exception it raises is ignored.
                doc.SendStringToExecute("_.ZOOM\n_E\n", true, false, false);
            }
            catch { }

            ed.WriteMessage("\nPDF 导入完成。");
        }
    }

    private static void TrySetVar(Editor ed, string name, int value)
    {
        try
        {
            // SETVAR takes the value as text, and any failure is swallowed so the import still
            // goes ahead.
            ed.Command("_.SETVAR", name, value.ToString());
        }
        catch { }
    }
}
