/*
 * Registers or removes this toolbox's HTTP tool-server entry in a JSON config under the user's
 * profile, keeping everything else as it was. Sync and Remove follow the same path: read the BOM
 * and parse the root, find or create the server table, change only the cadqto-mcp key, then write
 * through a temp file with a one-time backup. Every outcome becomes a ConnectorSyncResult, and
 * exceptions become Failed results instead of being thrown, so callers only inspect State. A
 * marker file in the token directory switches Sync off; Remove ignores it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>同步结果，供控制台面板/诊断日志引用。</summary>
    internal sealed class ConnectorSyncResult
    {
        public ConnectorSyncState State;
        public string ConfigPath;
        public string Detail;
        /// <summary>
        /// Only Written and Removed count as changed; Unchanged, skipped and failed results all
        /// report false.
        /// </summary>
        public bool Changed => State == ConnectorSyncState.Written || State == ConnectorSyncState.Removed;
        public override string ToString()
        {
            string what;
            switch (State)
            {
                case ConnectorSyncState.Written: what = "已写入连接器配置"; break;
                case ConnectorSyncState.Unchanged: what = "连接器配置已是最新（未改动文件）"; break;
                case ConnectorSyncState.Removed: what = "已移除连接器条目"; break;
                case ConnectorSyncState.NoWorkBuddy: what = "本机未安装 WorkBuddy（无 .workbuddy 目录），跳过"; break;
                case ConnectorSyncState.Disabled: what = "自动注册已关闭（mcp-auto-register = off）"; break;
                default: what = "连接器配置同步失败"; break;
            }
            // Example: Failed with Detail "x" and a path gives the failure text, a full-width
            // colon, "x", then the path on an indented second line.
            if (!string.IsNullOrEmpty(Detail)) what += "：" + Detail;
            if (!string.IsNullOrEmpty(ConfigPath)) what += "\n  " + ConfigPath;
            return what;
        }
    }

    /// <summary>
    /// 把 cadqto MCP 连接器写进 WorkBuddy 的配置文件，让用户不用自己填 URL、名称、令牌。
    ///
    /// ── 配置文件 ──
    /// WorkBuddy 全局配置是 %USERPROFILE%\.workbuddy\mcp.json。写入的格式：
    ///
    /// {
    ///   "mcpServers": {
    ///     "<名称>": {
    ///       "type": "http",
    ///       "url": "http://localhost:端口/mcp",
    ///       "headers": { "Authorization": "Bearer 令牌" },
    ///       "timeout": 120
    ///     }
    ///   }
    /// }
    ///
    /// ── 只动自己的部分 ──
    /// 别的工具会往这个文件写自己的条目，改写时只改 mcpServers.cadqto-mcp 再写回，其余
    /// 内容原样保留；连接器表本身可能不存在，不存在就建出来；文件本来不存在
    /// 也正常，这是第一次安装的机器。写前备份原文件；编码尽量保持原样（UTF-8 无 BOM，
    /// 有 BOM 则写回 BOM）。
    ///
    /// ── 开关 ──
    /// 令牌目录下的标记文件 mcp-auto-register 内容为 off 时不写；没有标记文件时默认写。
    ///
    /// ── 不信任文件内容 ──
    /// mcp.json 可能是别的工具或用户手工编辑的：可能不是合法 JSON、根可能不是对象、
    /// mcpServers 可能不是对象。遇到这些情况只上报、不覆盖——宁可少配一次，也不能
    /// 把用户已有的其它连接器顺手抹掉。
    /// </summary>
    internal static class WorkBuddyConnectorRegistrar
    {
        public const string ServerKey = "cadqto-mcp";
        /// <summary>放在令牌目录下的开关文件名。</summary>
        private const string ToggleFileName = "mcp-auto-register";
        /// <summary>原始配置的备份后缀。每个文件只备份一次（保留最早的那份原件）。</summary>
        private const string BackupSuffix = ".cadqto-bak";
        /// <summary>单次 tool 调用的超时（秒）。</summary>
        private const int DefaultTimeoutSeconds = 120;

        /// <summary>WorkBuddy 的个人目录。</summary>
        public static string WorkBuddyDir
        {
            get
            {
                // USERPROFILE is read first; when it is unset or blank, the framework's user
                // profile folder is used instead.
                string home = Environment.GetEnvironmentVariable("USERPROFILE");
                if (string.IsNullOrWhiteSpace(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, ".workbuddy");
            }
        }

        public static string ConfigPath => Path.Combine(WorkBuddyDir, "mcp.json");

        /// <summary>开关标记文件的绝对路径。</summary>
        public static string TogglePath => Path.Combine(McpTokenStore.TokenDir, ToggleFileName);

        /// <summary>
        /// 开关是否打开。没有标记文件 = 打开；标记文件内容为 off = 关闭。
        /// </summary>
        public static bool IsEnabled()
        {
            // Any read error also yields true, so an unreadable marker never blocks registration.
            try
            {
                // A missing marker means enabled. Only the trimmed text "off", in any letter case,
                // disables, so "OFF\n" disables while "", "no" or "0" leave it on.
                if (!File.Exists(TogglePath)) return true;
                string text = File.ReadAllText(TogglePath).Trim();
                return !string.Equals(text, "off", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        public static void SetEnabled(bool enabled)
        {
            try
            {
                // The token directory may not exist yet on a fresh install, so it is created
                // first; any failure is swallowed and leaves the previous setting in effect.
                Directory.CreateDirectory(McpTokenStore.TokenDir);
                File.WriteAllText(TogglePath, enabled ? "on" : "off", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>把当前 MCP 链路的地址与令牌同步进 WorkBuddy 配置（幂等）。</summary>
        public static ConnectorSyncResult Sync(int port, string token = null, string logDir = null)
        {
            ConnectorSyncResult result = new ConnectorSyncResult { ConfigPath = ConfigPath };
            try
            {
                // The profile directory is checked before the toggle, and neither early return
                // writes a log entry.
                if (!Directory.Exists(WorkBuddyDir)) { result.State = ConnectorSyncState.NoWorkBuddy; return result; }
                if (!IsEnabled()) { result.State = ConnectorSyncState.Disabled; return result; }

                // Only a null argument falls back to the token store; an explicitly passed "" is
                // kept and rejected by the whitespace check below.
                string useToken = token ?? McpTokenStore.EnsureToken();
                if (string.IsNullOrWhiteSpace(useToken))
                {
                    // 写入空令牌只会配出一个必然 401 的连接器，宁可不改。
                    result.State = ConnectorSyncState.Failed;
                    result.Detail = "令牌为空，未写入（否则会配出一个必然 401 的连接器）";
                    Log(logDir, result);
                    return result;
                }

                bool existed = File.Exists(ConfigPath);
                // The BOM is captured before parsing so that the rewrite can reproduce it.
                byte[] originalBom = existed ? ReadBom(ConfigPath) : Array.Empty<byte>();
                JsonObject root = existed ? ParseRoot(ConfigPath) : new JsonObject();
                // ParseRoot returns null only when the text parses to a non-object, such as an
                // array or a number; text that fails to parse throws and reaches the catch at the
                // end with the parser's message.
                if (root == null)
                {
                    result.State = ConnectorSyncState.Failed;
                    result.Detail = "mcp.json 不是合法 JSON，未做任何改动（请手工修正或删除该文件）";
                    Log(logDir, result);
                    return result; // 别人的文件坏了，不重写它
                }

                JsonObject servers = root["mcpServers"] as JsonObject;
                if (servers == null)
                {
                    // A present but null mcpServers value is treated like a missing one and
                    // replaced by a new object; any other non-object value, such as an array,
                    // stops the sync with the file untouched.
                    if (root.ContainsKey("mcpServers") && root["mcpServers"] != null)
                    {
                        result.State = ConnectorSyncState.Failed;
                        result.Detail = "mcpServers 不是对象，未做任何改动";
                        Log(logDir, result);
                        return result;
                    }
                    servers = new JsonObject();
                    root["mcpServers"] = servers;
                }

                JsonObject desired = BuildEntry(port, useToken);
                JsonObject merged;
                // Key lookups are case-sensitive, so a differently cased key counts as a separate
                // entry. A non-object value under this key is replaced wholesale by the fresh
                // entry.
                JsonObject currentEntry = servers[ServerKey] as JsonObject;
                merged = currentEntry != null ? MergeEntry(currentEntry, desired) : desired;

                // 完全相同就什么都不写。
                JsonObject currentEntry2 = servers[ServerKey] as JsonObject;
                // On a repeat call with the same port and token, the merge reproduces the current
                // entry, so the file and its backup are left alone.
                if (currentEntry2 != null && JsonNode.DeepEquals(currentEntry2, merged))
                {
                    result.State = ConnectorSyncState.Unchanged;
                    Log(logDir, result);
                    return result;
                }

                // Assigning into servers changes root in place, so the serialized root carries the
                // new entry alongside all the untouched keys.
                servers[ServerKey] = merged;
                WriteAtomic(ConfigPath, root.ToJsonString(WriteOptions), existed, originalBom);
                result.State = ConnectorSyncState.Written;
                Log(logDir, result);
                return result;
            }
            catch (Exception ex)
            {
                // Any I/O or parse exception ends here, so Sync never throws to its caller.
                result.State = ConnectorSyncState.Failed;
                result.Detail = ex.Message;
                Log(logDir, result);
                return result;
            }
        }

        /// <summary>从 WorkBuddy 配置里移除 cadqto-mcp 条目。用户真要关掉时调用，别的条目不动。</summary>
        public static ConnectorSyncResult Remove(string logDir = null)
        {
            ConnectorSyncResult result = new ConnectorSyncResult { ConfigPath = ConfigPath };
            try
            {
                // With no config file there is nothing to remove; this and the no-entry case below
                // return without logging.
                if (!File.Exists(ConfigPath)) { result.State = ConnectorSyncState.Unchanged; result.Detail = "mcp.json 不存在"; return result; }
                byte[] originalBom = ReadBom(ConfigPath);
                JsonObject root = ParseRoot(ConfigPath);
                if (root == null)
                {
                    result.State = ConnectorSyncState.Failed;
                    result.Detail = "mcp.json 不是合法 JSON，未做任何改动";
                    Log(logDir, result);
                    return result;
                }
                JsonObject servers = root["mcpServers"] as JsonObject;
                if (servers == null || !servers.ContainsKey(ServerKey)) { result.State = ConnectorSyncState.Unchanged; result.Detail = "没有 cadqto-mcp 条目"; return result; }
                servers.Remove(ServerKey);
                // existed is passed as true because the file was just read, so the original is
                // backed up before the entry disappears.
                WriteAtomic(ConfigPath, root.ToJsonString(WriteOptions), true, originalBom);
                result.State = ConnectorSyncState.Removed;
                Log(logDir, result);
                return result;
            }
            catch (Exception ex)
            {
                result.State = ConnectorSyncState.Failed;
                result.Detail = ex.Message;
                Log(logDir, result);
                return result;
            }
        }

        // ────────────────────── JSON 处理 ──────────────────────

        private static readonly JsonNodeOptions NodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = false };
        /// <summary>
        /// Comments and trailing commas are accepted on read; because comments are skipped, a
        /// rewritten file contains plain JSON only.
        /// </summary>
        private static readonly JsonDocumentOptions DocOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            // 中文、引号照原样输出，别变成 \u4e00 这类转义。
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>生成 cadqto 条目。字段顺序固定。</summary>
        private static JsonObject BuildEntry(int port, string token)
        {
            // For port 5123 and token "abc", the entry holds type "http", a localhost url on port
            // 5123 with the /mcp path, Authorization "Bearer abc" and timeout 120, in that
            // insertion order.
            JsonObject headers = new JsonObject { ["Authorization"] = "Bearer " + token };
            JsonObject entry = new JsonObject();
            entry["type"] = "http";
            entry["url"] = "http://localhost:" + port.ToString() + "/mcp";
            entry["headers"] = headers;
            entry["timeout"] = DefaultTimeoutSeconds;
            return entry;
        }

        /// <summary>把已有条目里不认识的字段（用户/别的工具加的）原样留下，只覆盖自己管的部分。</summary>
        private static JsonObject MergeEntry(JsonObject existing, JsonObject desired)
        {
            // The clone detaches the copy from the parsed tree, so the existing entry stays intact
            // for the equality check in Sync.
            JsonObject merged = (JsonObject)existing.DeepClone();
            merged["type"] = desired["type"]?.DeepClone();
            merged["url"] = desired["url"]?.DeepClone();
            merged["timeout"] = desired["timeout"]?.DeepClone();
            // Example: existing headers {"X-Trace":"1","Authorization":"Bearer old"} plus an extra
            // "note" field keep X-Trace and note; only Authorization, type, url and timeout take
            // the new values.
            JsonObject headers = merged["headers"] as JsonObject;
            if (headers != null)
            {
                // 只动 Authorization，别的请求头是别人设的。
                headers["Authorization"] = desired["headers"]?["Authorization"]?.DeepClone();
            }
            else
            {
                // Missing or non-object headers are replaced by the fresh headers object.
                merged["headers"] = desired["headers"]?.DeepClone();
            }
            return merged;
        }

        /// <summary>解析现有配置；空文件视为空对象，根不是对象时返回 null。</summary>
        private static JsonObject ParseRoot(string path)
        {
            string text = File.ReadAllText(path);
            // An empty or whitespace-only file counts as a fresh empty object, so it is filled in
            // instead of being reported.
            if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
            JsonNode node = JsonNode.Parse(text, NodeOptions, DocOptions);
            return node as JsonObject;
        }

        /// <summary>读取文件开头是否有 UTF-8 BOM，写回时保持原样。</summary>
        private static byte[] ReadBom(string path)
        {
            // FileShare.ReadWrite lets the probe open a file that another process still has open
            // for writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] head = new byte[3];
                int read = stream.Read(head, 0, 3);
                // Only the UTF-8 mark is recognised; any other start, including a file shorter
                // than three bytes, yields an empty array.
                if (read == 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return head;
            }
            return Array.Empty<byte>();
        }

        /// <summary>先写临时文件再替换；覆盖前备份；替换失败时清理临时文件。</summary>
        private static void WriteAtomic(string path, string json, bool existed, byte[] bom)
        {
            if (existed) BackupOnce(path);
            // The temp file sits in the same directory, dot-prefixed and named with a fresh GUID,
            // so two writers never share a temp name.
            string temp = Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // Line endings are unified: "\r\n" first becomes "\n", then every "\n" becomes the
            // platform newline, so on Windows both "a\r\nb" and "a\nb" end up as "a\r\nb", plus
            // one trailing newline.
            string normalized = json.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine;
            // UTF8Encoding(true) makes WriteAllText emit a BOM, so a file that started with one
            // keeps it, and new files get none.
            UTF8Encoding encoding = new UTF8Encoding(bom != null && bom.Length == 3);
            File.WriteAllText(temp, normalized, encoding);
            try
            {
                // The move overwrites the existing config; if it fails, the temp file is deleted
                // and the original exception is rethrown.
                File.Move(temp, path, true);
            }
            catch
            {
                try { File.Delete(temp); } catch { }
                throw;
            }
        }

        /// <summary>已有备份就不再覆盖，保留最早的那份原件。</summary>
        private static void BackupOnce(string path)
        {
            string backup = path + BackupSuffix;
            // Once a backup exists, later writes skip this step, so the backup keeps the oldest
            // saved original; the copy itself refuses to overwrite.
            if (File.Exists(backup)) return;
            File.Copy(path, backup, false);
        }

        private static void Log(string logDir, ConnectorSyncResult result)
        {
            if (string.IsNullOrEmpty(logDir)) return;
            try
            {
                Directory.CreateDirectory(logDir);
                // Each call replaces connector.txt, so it holds only the latest outcome: a
                // sortable local timestamp, the state name, then the ToString text.
                File.WriteAllText(Path.Combine(logDir, "connector.txt"), DateTime.Now.ToString("s") + " " + result.State.ToString() + "\n" + result.ToString() + "\n");
            }
            catch { /* 日志写不了不影响主流程 */ }
        }
    }
}
