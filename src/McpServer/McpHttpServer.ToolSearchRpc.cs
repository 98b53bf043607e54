/*
 * Supports listing, searching and invoking tools. Fixed name sets mark tools as read-only,
 * destructive, idempotent or experimental, and Annotate turns that into per-tool hint fields.
 * Search splits a query with SplitQuery and scores each tool with ToolMatches, which also consults
 * a keyword dictionary keyed by the underscore-separated parts of a tool name. HandleOneAsync
 * takes a plain JSON body naming one tool, wraps it as a JSON-RPC tools/call request, runs it
 * through Process, and flattens the result with ok and tool fields added. Every set compares names
 * case-insensitively, so classification ignores casing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpHttpServer
    {
        private static bool IsExperimentalTool(string name)
        {
            // A null name is reported as not experimental.
            return name != null && ExperimentalTools.Contains(name);
        }

        /// <summary>
        /// Returns true only when every query token is found in the lowercased name, the lowercased
        /// description, or the keyword text gathered for the name's parts. The score ranks the
        /// match: per token a name hit adds 6, otherwise a description hit adds 4, otherwise a
        /// keyword hit adds 2, and an exact match of the whole query adds 20 or 15. Example: name
        /// "layer_freeze" with tokens ["layer","freeze"] scores 6+6, plus 20 because the tokens
        /// joined by "_" equal the name, for 32.
        /// </summary>
        private static bool ToolMatches(string name, string desc, string[] queryTokens, out int score)
        {
            score = 0;
            // An empty query matches every tool with score 0, so an empty search lists everything.
            if (queryTokens.Length == 0) return true;
            var n = (name ?? "").ToLowerInvariant();
            var d = (desc ?? "").ToLowerInvariant();
            var words = new StringBuilder();
            // Each name part contributes its dictionary words, and parts with no entry add
            // nothing, so ext can stay empty and then never matches.
            foreach (var part in n.Split('_'))
            {
                if (DomainKeywords.TryGetValue(part, out var kw) && !string.IsNullOrEmpty(kw)) words.Append(kw).Append(' ');
            }
            var ext = words.ToString();
            foreach (var raw in queryTokens)
            {
                var q = raw.ToLowerInvariant();
                if (q.Length == 0) continue;
                // These are substring checks, so a token matches inside a longer word; for example
                // "lay" hits "layer_list".
                bool hitName = n.IndexOf(q, StringComparison.Ordinal) >= 0;
                bool hitDesc = d.IndexOf(q, StringComparison.Ordinal) >= 0;
                bool hitExt = ext.Length > 0 && ext.IndexOf(q, StringComparison.Ordinal) >= 0;
                // A token found nowhere rejects the tool outright, so tokens combine as AND, not
                // OR.
                if (!hitName && !hitDesc && !hitExt) return false;
                if (hitName) score += 6;
                else if (hitDesc) score += 4;
                else score += 2;
            }
            // The bonus compares the lowercased tokens with the lowercased name, first joined by
            // underscores, then joined by spaces against the name with its underscores turned into
            // spaces.
            var joined = string.Join("_", queryTokens).ToLowerInvariant();
            if (n == joined) score += 20;
            else if (n.Replace("_", " ") == string.Join(" ", queryTokens).ToLowerInvariant()) score += 15;
            return true;
        }

        private static string[] SplitQuery(string query)
        {
            // Null, empty or whitespace-only input yields no tokens, which ToolMatches treats as
            // match-all.
            if (string.IsNullOrWhiteSpace(query)) return new string[0];
            // Splits on spaces, tabs, ASCII and full-width commas, slashes, backslashes and pipes.
            // Empty pieces from repeated separators are dropped, so "layer,,freeze" gives two
            // tokens. Underscores are not separators, so a whole tool name stays one token.
            return query.Split(new[] { ' ', '\t', ',', '，', '/', '\\', '|' }, StringSplitOptions.RemoveEmptyEntries);
        }


        private static bool IsReadOnlyTool(string name)
        {
            return name != null && ReadOnlyTools.Contains(name);
        }

        /// <summary>
        /// Adds a title and a hint block to a tool descriptor in place; a descriptor whose name is
        /// missing, not a string or empty is left unchanged.
        /// </summary>
        private static void Annotate(Dictionary<string, object> tool)
        {
            if (!(tool.TryGetValue("name", out var nameObj))) return;
            var name = nameObj as string;
            if (string.IsNullOrEmpty(name)) return;
            // A name may appear in several sets, so each hint is computed on its own rather than
            // as one exclusive category.
            bool ro = ReadOnlyTools.Contains(name);
            bool dest = DestructiveTools.Contains(name);
            // idempotentHint: read-only tools plus the declared idempotent-write set.
            bool idem = ro || IdempotentTools.Contains(name);
            // For example, "layer_set_current" becomes the title "layer set current".
            tool["title"] = name.Replace('_', ' ');
            // openWorldHint is always false for every annotated tool.
            tool["annotations"] = new Dictionary<string, object>
            {
                ["readOnlyHint"] = ro,
                ["destructiveHint"] = dest,
                ["idempotentHint"] = idem,
                ["openWorldHint"] = false
            };
        }

        /// <summary>
        /// Builds a failed tools/call result. The {ok,kind,message[,hint]} object is serialized to
        /// JSON and carried as the text of a single text content item, and isError is set to true.
        /// </summary>
        private static Dictionary<string, object> ToolError(string kind, string message, string hint)
        {
            var err = new Dictionary<string, object> { ["ok"]=false, ["kind"]=kind, ["message"]=message };
            // A null or empty hint is left out rather than sent as an empty field.
            if (!string.IsNullOrEmpty(hint)) err["hint"] = hint;
            return new Dictionary<string, object>
            {
                ["content"] = new List<object> { new Dictionary<string, object>
                    { ["type"]="text", ["text"]=System.Text.Json.JsonSerializer.Serialize(err) } },
                ["isError"] = true
            };
        }


        // "lean" (default) | "full"
        private static bool LeanToolset()
        {
            // An unset variable counts as lean. The value is trimmed, and only "full" in any
            // casing selects the full set, so any other value also falls back to lean.
            var mode = (Environment.GetEnvironmentVariable("CADQTO_MCP_TOOLSET") ?? "lean").Trim();
            return !mode.Equals("full", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tools that get readOnlyHint; these names also count as idempotent in Annotate. Some,
        /// such as entity_render, also appear in IdempotentTools.
        /// </summary>
        private static readonly HashSet<string> ReadOnlyTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cadqto_status","cadqto_op_status","cadqto_op_list","cadqto_features","cadqto_routes",
            "cadqto_api_list","cadqto_api_search","cadqto_api_schema","cadqto_tools","cadqto_tool_schema",
            "cadqto_read","entity_list","entity_get","entity_query","entity_measure","entity_get_selection",
            "entity_get_active_command","entity_render","command_status","layer_list","block_list",
            "attribute_get","ucs_get","clash_check","scene_snapshot","scene_diff","model_check_spec",
            "layout_list","xref_list","sysvar_get","group_list","entity_xdata_get","block_count",
            "select_filter","select_quick","select_similar","select_count","layout_page_setup_get",
            "layout_viewport_list","plot_style_list","image_list","underlay_list","quality_standards_check",
            "quality_zero_length","quality_duplicate","drawing_properties_get","entity_get_view",
            "drawing_compare","qa_health_report","layer_filter_list","ui_windows","ui_tree","ui_find",
            "ui_wait","terrain_list","terrain_get"
        };

        /// <summary>
        /// Tools that get destructiveHint. purge and quality_overkill also appear in
        /// IdempotentTools, so both hints can be true for the same tool.
        /// </summary>
        private static readonly HashSet<string> DestructiveTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "entity_erase","entity_clear","entity_undo","purge","explode","solid_slice","entity_replace",
            "find_replace_text","system_quit","drawing_close","entity_cancel_command","ui_close_window",
            "ui_cleanup_dialogs","ui_close_all_windows","change_rollback","layer_edit","drawing_audit",
            "layout_edit","group_dissolve","quality_overkill","block_delete","block_redefine",
            "xref_detach","image_detach","underlay_detach"
        };

        /// <summary>
        /// Write tools that get idempotentHint; read-only tools get that hint without being listed
        /// here.
        /// </summary>
        private static readonly HashSet<string> IdempotentTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "entity_set_props","entity_select","entity_zoom_center","entity_zoom_window","entity_set_follow",
            "layer_create","layer_set_current","layer_freeze","layer_thaw","layer_lock","layer_unlock",
            "ucs_set","ucs_world","dimstyle_set","textstyle_set","attribute_set",
            "drawing_save","drawing_saveas","drawing_export","purge","entity_render","sysvar_set",
            "drawing_properties_set","attribute_export_csv",
            "quality_overkill","layout_page_setup_set","layout_viewport_set",
            "plot_style_set_current","plot_layout","plot_publish"
        };

        /// <summary>
        /// Mixes reading tools such as ui_tree and ui_windows with acting tools such as ui_click
        /// and ui_send_keys.
        /// </summary>
        private static readonly HashSet<string> ExperimentalTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ui_tree","ui_find","ui_click","ui_set_text","ui_send_keys",
            "ui_wait","ui_windows","ui_close_window","ui_close_all_windows","ui_cleanup_dialogs"
        };

        // Chinese/domain keyword expansion: when a tool name part matches a key, these words can satisfy query tokens
        private static readonly Dictionary<string, string> DomainKeywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["entity"]="图元 实体 曲线 线 圆 弧 多段线 矩形 文字 文本 标注 块参照",
            ["layer"]="图层 颜色 线型 线宽 状态 过滤器 当前层",
            ["block"]="块 块定义 动态块 可见性",
            ["attribute"]="属性 属性值 标签",
            ["drawing"]="图纸 文件 界限 属性",
            ["view"]="视图 视角 视口 视觉样式 平铺",
            ["select"]="选择集 窗口 多边形 围栏 全选",
            ["ucs"]="坐标系 用户坐标 世界坐标",
            ["xref"]="外部参照 参照 路径",
            ["layout"]="布局 图纸空间 页面设置 视口",
            ["plot"]="打印 出图 绘图仪 打印样式 pdf 发布",
            ["solid"]="三维 实体 面 体 建模",
            ["table"]="表格 单元格 表样式",
            ["text"]="文字 文本 单行 多行 样式 字段 表达式",
            ["dim"]="标注 尺寸 标注样式 线性 对齐 半径 直径 角度",
            ["group"]="组 编组 分组",
            ["image"]="图像 光栅 图片 贴图",
            ["underlay"]="底图 参照底图",
            ["quality"]="质量 重复 零长 冗余 体检",
            ["qa"]="健康 体检 质量 报告 汇总 评分",
            ["mass"]="质量特性 体积 面积 质心 惯性矩 算量",
            ["data"]="数据 excel 表格 xlsx",
            ["purge"]="无用 垃圾 冗余",
            ["sysvar"]="系统变量 变量",
            ["ui"]="界面 窗口 控件 对话框 按钮",
            ["change"]="变更 事务 撤销单元",
            ["scene"]="场景 快照 差异 变化",
            ["command"]="命令 脚本 原生",
            ["clash"]="碰撞 冲突 干涉",
            ["find"]="查找 替换",
            ["explode"]="分解 炸开",
            ["region"]="面域 布尔",
            ["model"]="模型 规格 断言 校验 配合",
            ["dimstyle"]="标注样式",
            ["textstyle"]="文字样式",
            ["mleader"]="多重引线 引线 样式",
            ["route"]="路由 交互 面板",
            ["system"]="系统 退出 关闭",
            ["cadqto"]="发现 搜索 工具表 路由 接口 api 模型",
            ["measure"]="测量 长度 角度 距离 面积 周长 尺寸",
            ["field"]="字段 表达式 动态字段 文字",
            ["attdef"]="属性定义 属性 标签",
            ["compare"]="对比 比较 差异 求差 变更",
            ["roundtrip"]="导出 导入 往返 表格",
            ["write"]="写入 设置 修改 更新",
            ["read"]="读取 查询 获取",
            ["get"]="读取 查询 获取",
            ["set"]="设置 修改 写入 调整",
            ["list"]="列举 列出 清单",
            ["create"]="创建 新建 生成 画 添加",
            ["delete"]="删除 移除",
            ["count"]="计数 数量",
            ["erase"]="删除 移除 清掉",
            ["clear"]="清空 清除 删除",
            ["copy"]="复制 拷贝",
            ["move"]="移动 平移",
            ["rotate"]="旋转",
            ["scale"]="缩放 比例",
            ["mirror"]="镜像",
            ["offset"]="偏移 平行偏移",
            ["trim"]="修剪 剪掉",
            ["extend"]="延伸 延长",
            ["fillet"]="圆角 倒圆角",
            ["chamfer"]="倒角",
            ["break"]="打断 断开",
            ["array"]="阵列 复制排布",
            ["join"]="合并 连接",
            ["insert"]="插入 放置",
            ["attach"]="附着 挂接",
            ["detach"]="拆离 分离",
            ["bind"]="绑定",
            ["reload"]="重载",
            ["unload"]="卸载",
            ["clip"]="裁剪 剪裁",
            ["freeze"]="冻结",
            ["thaw"]="解冻",
            ["lock"]="锁定",
            ["unlock"]="解锁",
            ["isolate"]="隔离 隐藏其他",
            ["unisolate"]="取消隔离 恢复显示",
            ["save"]="保存 存盘",
            ["saveas"]="另存 另存为",
            ["export"]="导出 输出",
            ["import"]="导入 输入",
            ["open"]="打开",
            ["close"]="关闭",
            ["zoom"]="缩放 框选查看",
            ["boolean"]="布尔 并集 差集 交集",
            ["extrude"]="拉伸 挤出",
            ["revolve"]="旋转成体 回转",
            ["sweep"]="扫掠",
            ["loft"]="放样",
            ["slice"]="剖切 切片",
            ["section"]="截面 剖切面",
            ["diff"]="差异 对比",
            ["snapshot"]="快照",
            ["undo"]="撤销 回退"
        };

        // ---------------- HTTP transport: single tool invoke over REST ----------------
        // The tools/call result is returned with "tool" and "ok" added; errors are {ok,kind,message}
        private async Task HandleOneAsync(HttpListenerContext ctx)
        {
            // CORS headers are added before anything is written, because HttpListener response
            // headers cannot change once the body starts.
            AddCors(ctx);
            // The whole body is read as UTF-8 before parsing, and the reader closes the input
            // stream right after.
            string body; using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            Dictionary<string, object> result;
            try
            {
                // Malformed JSON throws here, and the catch answers it as invalid_input with the
                // parser message, without the 400 status used for a missing tool.
                JsonElement reqDoc;
                using (var reqDocument = JsonDocument.Parse(body))
                    reqDoc = reqDocument.RootElement.Clone();
                var toolName = reqDoc.TryGetProperty("tool", out var tn) && tn.ValueKind == JsonValueKind.String ? tn.GetString() : null;
                // A missing, non-string or blank tool answers 400 with its own error body and
                // returns early, skipping the shared write at the end so the response is written
                // and closed only once.
                if (string.IsNullOrWhiteSpace(toolName)) { ctx.Response.StatusCode = 400; ctx.Response.ContentType = "application/json; charset=utf-8"; await WriteAsync(ctx, JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"]=false, ["kind"]="invalid_input", ["message"]="缺少 tool" })); ctx.Response.Close(); return; }
                // Args that are absent or not an object become an empty object; an object is
                // passed through as its JsonElement.
                var callArgs = reqDoc.TryGetProperty("args", out var ar) && ar.ValueKind == JsonValueKind.Object ? (object)ar : new Dictionary<string, object>();
                var opId = reqDoc.TryGetProperty("opId", out var oi) && oi.ValueKind == JsonValueKind.String ? oi.GetString() : null;
                // opId goes into params._meta only when it is non-blank; otherwise _meta is an
                // empty object. The id is always 1 because each request sends exactly one call.
                var rpcReq = new Dictionary<string, object> { ["jsonrpc"]="2.0", ["id"]=1, ["method"]="tools/call", ["params"]=new Dictionary<string, object> { ["name"]=toolName, ["arguments"]=callArgs, ["_meta"]=!string.IsNullOrWhiteSpace(opId) ? new Dictionary<string, object> { ["opId"]=opId } : new Dictionary<string, object>() } };
                // Round-trip the request through JSON to obtain a JsonElement
                var rpcJson = JsonSerializer.Serialize(rpcReq);
                JsonElement rpcElem;
                using (var rpcDoc = JsonDocument.Parse(rpcJson))
                    rpcElem = rpcDoc.RootElement.Clone();
                var rpcResp = Process(rpcElem, false);
                // "ok" mirrors result.isError so failed calls surface as ok=false to the client
                if (rpcResp != null && rpcResp.TryGetValue("result", out var rr) && rr is Dictionary<string, object> rd0) result = rd0;
                else { var flat = new Dictionary<string, object> { ["content"] = new List<object>(), ["isError"] = true }; result = flat; }
                result["ok"] = !(result.TryGetValue("isError", out var ie) && ie is bool b && b);
                // Echoes the requested name so the client can match the reply to its call.
                result["tool"] = toolName;
            }
            catch (Exception ex) { result = new Dictionary<string, object> { ["ok"]=false, ["kind"]="invalid_input", ["message"]=ex.Message }; }
            // Both the success path and the caught-exception path arrive here with the status code
            // left at its default.
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await WriteAsync(ctx, JsonSerializer.Serialize(result));
            ctx.Response.Close();
        }
    }
}
