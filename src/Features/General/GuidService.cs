using System;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// CAD 图纸 GUID 服务
/// 两种途径：内存 → DXF 文本
/// </summary>
public static class GuidService
{
    /// <summary>
    /// 获取当前打开图纸的 GUID
    /// </summary>
    public static string GetCurrentGuid()
    {
        // Reads the ID from the drawing already in memory, so no file access is needed; this
        // throws when no drawing is active.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        return db.FingerprintGuid.ToString();
    }

    /// <summary>
    /// 从 DWG 读取 GUID
    /// 读入后导出为临时 DXF，再从文本中匹配 $FINGERPRINTGUID
    /// </summary>
    public static string ReadGuidFromDxfText(string path)
    {
        string tempDxf = null;
        string tempBase = null;
        try
        {
            // GetTempFileName creates an empty file, and the ".dxf" name is a second path, so both
            // paths are cleaned up below.
            tempBase = Path.GetTempFileName();
            tempDxf = tempBase + ".dxf";
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
                db.CloseInput(true);
                // The drawing is written as text DXF with 16 decimal places so the header variable
                // can be found with a plain text search.
                db.DxfOut(tempDxf, 16, true);
            }
            string text = File.ReadAllText(tempDxf);
            // The pattern accepts the group-code line between the name and the value, with or
            // without braces. The result is always returned in braces, so "ABC-1" and "{ABC-1}"
            // both give "{ABC-1}".
            Match m = Regex.Match(text, @"\$FINGERPRINTGUID\s*\n\s*\d+\s*\n\s*\{?([A-Fa-f0-9\-]+)\}?");

            if (m.Success)
                return "{" + m.Groups[1].Value + "}";
            throw new Exception("DXF 中未找到 $FINGERPRINTGUID");
        }
        finally
        {
            // Cleanup runs even when the export or the search fails, and a delete error is
            // swallowed so it cannot hide the real exception.
            if (tempDxf != null && File.Exists(tempDxf)) try { File.Delete(tempDxf); } catch { }
            if (tempBase != null && File.Exists(tempBase)) try { File.Delete(tempBase); } catch { }
        }
    }
}
