/*
 * Writes an alignment record's station, vertical-curve and grade tables as UTF-8 CSV files with a
 * byte-order mark. WriteAll builds the horizontal alignment, the vertical profile and the cross
 * sections from the record, then lets AlignmentTables produce suffix and CSV pairs. Each pair is
 * written to a time-stamped file in a fixed folder under local application data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>把平曲线 / 纵断面登记出成中桩表、竖曲线表、坡度表的 CSV（UTF-8 BOM）。</summary>
public static class AlignmentExport
{
    public static List<string> WriteAll(AlignmentRecord record, out string directory, out string error)
    {
        error = null;
        // The directory is set before any check, so the caller gets a path even when the result is
        // empty.
        directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "CadQto", "线路表");
        var files = new List<string>();
        if (record == null) { error = "参数为空"; return files; }

        var horizontal = record.BuildHorizontal(out string horizontalError);
        if (horizontal == null) { error = "平曲线不成立：" + horizontalError; return files; }
        // The vertical build error is discarded, and a vertical profile that fails is passed on as
        // is.
        var vertical = record.BuildVertical(out _);

        try
        {
            Directory.CreateDirectory(directory);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string safeName = MakeSafeFileName(record.Name);
            var profile = record.BuildCrossSections(horizontal, 0.02, 5.0);
            var tables = AlignmentTables.BuildAll(horizontal, vertical, record.MaxSegment, record.CreateConverter(), profile);
            // Example file name: a record named "Road 1" with suffix "S" at 10:05:00 gives "Road
            // 1_S_yyyyMMdd_100500.csv", with the date in place of yyyyMMdd.
            foreach (var (suffix, csv) in tables)
            {
                string path = Path.Combine(directory, $"{safeName}_{suffix}_{stamp}.csv");
                File.WriteAllText(path, csv, new UTF8Encoding(true));
                files.Add(path);
            }
        }
        catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
        return files;
    }

    /// <summary>
    /// Trims the name and replaces the characters Windows forbids in file names with '_', for
    /// example "A/B:1" becomes "A_B_1". The result is cut to 40 characters, and a blank name
    /// becomes a default name.
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "线路";
        var sb = new StringBuilder(name.Length);
        const string invalid = "\\/:*?\"<>|";
        foreach (char c in name.Trim())
        {
            sb.Append(invalid.IndexOf(c) >= 0 ? '_' : c);
        }
        string result = sb.ToString();
        return result.Length > 40 ? result[..40] : result;
    }
}
