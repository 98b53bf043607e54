/*
 * Runs the GFJC command, which checks a stored alignment against design-speed rules and reports
 * the results without changing the alignment. It builds the required horizontal alignment and the
 * optional vertical alignment, asks for a design speed from the supported table, and passes all
 * three to DesignCheck.Run. The summary prints in the command line, and the same table is saved as
 * a CSV file under local application data. A failed CSV write is reported but does not stop the
 * final error-count verdict.
 */
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

// GFJC - 线路规范检查
//
// 只出报告，不改线。
// 外业拿着报告就能知道缺口多大，而不是只剩一条"不合格"。
//
// 设计速度只收规范表内的值，不做内插。

internal static class DesignCheckMenu
{
    [CadCommand("GFJC")]
    public static void Run()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc is null) { return; }
        Editor ed = doc.Editor;

        AlignmentRecord? record = AlignmentStore.PromptRecord(doc, ed);
        if (record is null) { return; }

        HorizontalAlignment? horizontal = record.BuildHorizontal(out string horizontalError);
        if (horizontal is null)
        {
            ed.WriteMessage($"\n平曲线参数不成立：{horizontalError}\n");
            return;
        }

        // Vertical may be null here and is passed to DesignCheck.Run unchanged.
        VerticalAlignment? vertical = record.BuildVertical(out string verticalError);

        // 设计速度：无效输入提示后重问，而不是把坏值编进报告。
        double speed = AskDesignSpeed(ed);
        if (double.IsNaN(speed)) { return; }

        DesignCheckResult result;
        try
        {
            // Only ArgumentException from the check is caught and reported; any other exception
            // leaves the command.
            result = DesignCheck.Run(horizontal, vertical, speed);
        }
        catch (ArgumentException ex)
        {
            ed.WriteMessage($"\n检查未执行：{ex.Message}\n");
            return;
        }

        ed.WriteMessage($"\n{result.Summary()}");

        // 检查表一并导出为 CSV，不把数据锁在命令行里。
        string? csvPath = WriteCsv(record, result, out string? csvError);
        // A CSV failure is only reported, so the verdict below still prints.
        if (csvPath is null)
        {
            ed.WriteMessage($"\nCSV 写入失败：{csvError}\n");
        }
        else
        {
            ed.WriteMessage($"\n检查表：{csvPath}\n");
        }

        if (result.ErrorCount > 0)
        {
            ed.WriteMessage($"\n★ 有 {result.ErrorCount} 条错误项，建议修改线形后重跑 GFJC\n");
        }
        else
        {
            ed.WriteMessage("\n★ 没有错误项（警告项请结合现场条件判断是否需要处理）\n");
        }
    }

    /// <summary>
    /// Loops until the user enters a speed that IsSupportedSpeed accepts or cancels. The menu text
    /// comes from SupportedSpeeds with the invariant format "0", so 60.0 shows as "60". The default
    /// of 80 is checked like any typed value.
    /// </summary>
    private static double AskDesignSpeed(Editor editor)
    {
        string[] menu = DesignCheck.SupportedSpeeds
            .Select(speed => speed.ToString("0", CultureInfo.InvariantCulture)).ToArray();
        string menuText = "只支持 " + string.Join(" / ", menu) + " km/h";
        while (true)
        {
            var options = new PromptDoubleOptions($"\n设计速度（km/h，{menuText}）")
            {
                DefaultValue = 80,
                UseDefaultValue = true,
                AllowNone = false,
            };
            PromptDoubleResult answer = editor.GetDouble(options);
            // A cancel returns NaN, which the caller treats as a signal to stop.
            if (answer.Status != PromptStatus.OK) { return double.NaN; }
            if (DesignCheck.IsSupportedSpeed(answer.Value)) { return answer.Value; }
            editor.WriteMessage($"\n{answer.Value:0.##} km/h 不在规范表内：{menuText}\n");
        }
    }

    /// <summary>
    /// Any exception while building the folder, name or file becomes a "Type: message" error with a
    /// null path.
    /// </summary>
    private static string? WriteCsv(AlignmentRecord record, DesignCheckResult result, out string? error)
    {
        error = null;
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CadQto", "规范检查");
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // it.
            Directory.CreateDirectory(folder);
            // The timestamp goes down to the second, so two runs for the same name within one
            // second write the same path and the later run overwrites the file.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, $"{MakeSafeFileName(record.Name)}_规范检查_{stamp}.csv");

            var text = new StringBuilder();
            // The header line starts with "#" and is formatted with the invariant culture before
            // the table body from BuildCsv.
            text.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "# 线路 {0}（{1}）设计速度 {2:0.##} km/h；错误 {3} / 警告 {4} / 提示 {5}",
                record.Name, record.Id, result.DesignSpeed,
                result.ErrorCount, result.WarningCount, result.InfoCount));
            text.Append(DesignCheck.BuildCsv(result));
            // The UTF-8 byte order mark lets readers that check for it decode the non-ASCII text
            // correctly.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return path;
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// A null or blank name becomes a fixed fallback. Otherwise the name is trimmed, each of the
    /// nine listed path characters becomes '_', and the result is cut to 40 characters; "A/B:1"
    /// becomes "A_B_1".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { return "线路"; }
        var builder = new StringBuilder(name.Trim().Length);
        const string invalid = "\\/:*?\"<>|";
        string trimmed = name.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char ch = trimmed[i];
            builder.Append(invalid.IndexOf(ch) >= 0 ? '_' : ch);
        }
        string safe = builder.ToString();
        return safe.Length <= 40 ? safe : safe[..40];
    }
}
