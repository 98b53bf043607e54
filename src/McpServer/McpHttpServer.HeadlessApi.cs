/*
 * AppendHeadlessApiTools of the older McpHttpServer (McpHttpServer.5.cs, left out of the build),
 * which the built ToolList (McpHttpServer.ToolCatalog.cs) calls in full tool-set mode: every route of the
 * headless API catalog becomes a tool, after the curated ones. Copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpHttpServer
    {
        // ---------- headless API catalog → MCP tools ----------
        // Every route of the headless API catalog (ToolboxBridge.ApiList) becomes an MCP tool.
        private void AppendHeadlessApiTools(List<object> tools)
        {
            // Any failure leaves the tools already appended in place and returns quietly, so
            // tools/list never fails because of the catalog.
            try
            {
                var root = ToolboxBridge.ApiList() as Dictionary<string, object>;
                if (root == null) return;
                if (!root.TryGetValue("data", out var entriesObj)) return;
                if (!(entriesObj is System.Collections.IEnumerable entries)) return;

                // MCP tool names must stay unique; never clobber a hand-curated tool.
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The hand-written tools are listed first, so on any name clash the curated tool
                // always wins over the catalog entry.
                foreach (var t in tools)
                {
                    if (t is Dictionary<string, object> td && td.TryGetValue("name", out var nn) && nn is string s)
                        taken.Add(s);
                }

                foreach (var e in entries)
                {
                    if (!(e is Dictionary<string, object> entry)) continue;
                    string api = null;
                    if (entry.TryGetValue("api", out var apiO)) api = apiO as string;
                    if (string.IsNullOrWhiteSpace(api)) continue;

                    var name = ToolboxBridge.ToolNameFor(api);
                    // Add returns false for a name already taken, so only the first catalog entry
                    // for a given name is published.
                    if (string.IsNullOrEmpty(name) || !taken.Add(name)) continue;

                    Dictionary<string, object> schema;
                    string argsSchemaJson = null;
                    if (entry.TryGetValue("argsSchema", out var asObj)) argsSchemaJson = asObj as string;
                    try
                    {
                        // A missing or unparseable argsSchema falls back to an empty object
                        // schema, so one bad entry cannot drop the whole catalog.
                        schema = !string.IsNullOrWhiteSpace(argsSchemaJson)
                            ? JsonSerializer.Deserialize<Dictionary<string, object>>(argsSchemaJson)
                            : new Dictionary<string, object> { ["type"] = "object", ["properties"] = new Dictionary<string, object>() };
                    }
                    catch { schema = new Dictionary<string, object> { ["type"] = "object", ["properties"] = new Dictionary<string, object>() }; }
                    // The JSON literal null deserializes to null and needs its own fallback.
                    if (schema == null) schema = new Dictionary<string, object> { ["type"] = "object" };
                    // MCP expects inputSchema to be an object schema, so a missing type is forced
                    // to "object".
                    if (!schema.ContainsKey("type")) schema["type"] = "object";

                    // A missing title falls back to the api route. A non-string title becomes null
                    // and prints as empty.
                    var title = entry.TryGetValue("title", out var tO) ? tO as string : api;
                    var desc = entry.TryGetValue("description", out var dO) ? dO as string : "";
                    var feature = entry.TryGetValue("featureId", out var fO) ? fO as string : "";
                    // Only an actual boolean true marks an entry read-only. Anything else is
                    // described as having side effects.
                    bool ro = entry.TryGetValue("readOnly", out var rO) && rO is bool && (bool)rO;

                    tools.Add(new Dictionary<string, object>
                    {
                        ["name"] = name,
                        ["description"] = $"【{(string.IsNullOrEmpty(feature) ? "算量" : feature)}】{title}（API {api}；{(ro ? "只读" : "有副作用")}）\n{desc}",
                        ["inputSchema"] = schema
                    });
                }
            }
            catch { }
        }
    }
}
