/*
 * Runs at most one queued command file per call. It scans the "in" folder under the IPC directory
 * for cadqto_cmd_*.json files, takes the first by sort order and reads its command and optional
 * params. The command goes to the tool engine, and a cadqto_result_<id>.json file is written to
 * "out" with an ok flag and either the result or the error. The command file is deleted whether
 * the command succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public static class FileIpcDispatcher
    {
        public static void Process()
        {
            var root = McpExtensionApplication.IpcDir();
            var inDir = Path.Combine(root, "in");
            var outDir = Path.Combine(root, "out");
            Directory.CreateDirectory(inDir);
            Directory.CreateDirectory(outDir);

            // Names sort ordinally, so only the first one is handled per call; the rest wait for
            // later calls.
            var files = Directory.GetFiles(inDir, "cadqto_cmd_*.json")
                .OrderBy(f => f)
                .ToArray();
            if (files.Length == 0) return;

            var file = files[0];
            // Default id from the file name, e.g. cadqto_cmd_42.json gives "42".
            var requestId = Path.GetFileNameWithoutExtension(file).Replace("cadqto_cmd_", "");
            try
            {
                var raw = File.ReadAllText(file);
                var doc = JsonSerializer.Deserialize<JsonElement>(raw);
                // A request_id in the JSON replaces the default only if it is a non-empty string
                // that can sit inside the result file name.
                if (doc.TryGetProperty("request_id", out var rid) && rid.ValueKind == JsonValueKind.String
                    && IsFileNameComponent(rid.GetString()))
                    requestId = rid.GetString();

                // A missing "command" property throws here, and the error result then carries the
                // file-name id or request_id.
                var command = doc.GetProperty("command").GetString();
                JsonElement? parms = doc.TryGetProperty("params", out var p) ? p : (JsonElement?)null;

                object result = McpExtensionApplication.Engine.ExecuteTool(command, parms);
                WriteResult(outDir, requestId, ok: true, err: null, result: result);
            }
            catch (Exception ex)
            {
                // Failures still produce a result file, with the message and stack trace joined by
                // a newline.
                WriteResult(outDir, requestId, ok: false, err: ex.Message + "\n" + ex.StackTrace, result: null);
            }
            finally
            {
                // Deleting in finally keeps a failing command from being picked again on the next
                // call, and any delete error is ignored.
                try { File.Delete(file); } catch { }
            }
        }

        private static bool IsFileNameComponent(string? value)
        {
            // Rejects null, empty, invalid file-name characters and both separator kinds, so the
            // id can't point the result path elsewhere.
            return !string.IsNullOrEmpty(value)
                && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && value.IndexOf(Path.DirectorySeparatorChar) < 0
                && value.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }

        private static void WriteResult(string outDir, string requestId, bool ok, string? err, object? result)
        {
            var payload = new Dictionary<string, object?>
            {
                ["request_id"] = requestId,
                ["ok"] = ok
            };
            // The payload carries either "result" or "error", never both.
            if (ok) payload["result"] = result;
            else payload["error"] = err;

            var path = Path.Combine(outDir, $"cadqto_result_{requestId}.json");
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
    }
}
