/*
 * Adds quantity-takeoff rows to the AutoCAD Properties palette for a fixed list of entity classes
 * and fills them from the selected entity's XData and the drawing's named dictionaries. A settings
 * dialog calls Enable or Disable. Enable builds the row list once, points the static OpmProperty
 * callbacks at ResolveValue and WriteValue, and adds every row to the property manager of each
 * class, which it gets through a reflected bridge assembly. When the palette asks for a value,
 * OpmProperty calls back into GetProps, which caches the dictionary that BuildProps builds, keyed
 * by drawing and handle. Edits to "ref:" and "inst:" rows clear the caches and write XData in
 * command context. Disable removes every registered row and clears the list, so the next Enable
 * rebuilds it from the active drawing's columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows.OPM;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    // ── 项目参数 ─────────────────────────────────────────

    internal static class ProjectParameterCommands
    {
        public static void QuantityParams() => ProjectParameterManager.EditSettings();
    }

    // ── 属性栏 ───────────────────────────────────────────

internal static class PropertyPaletteCommands
{
    /// <summary>
    /// Command entry point for the on/off dialog; the dialog result decides whether rows are added
    /// or removed.
    /// </summary>
    public static void PropertyPalette() => PropertyPaletteHost.ShowSettings();
}

    /// <summary>
    /// BIM属性开关服务（由 GeneralCADide 集成）
    /// </summary>
    public static class PropertyPaletteHost
    {
        /// <summary>
        /// True only between a successful Enable and the next Disable; Enable returns early while
        /// it is set, so rows are never added twice to the same managers.
        /// </summary>
        static bool _enabled;

        // 属性清单（启用状态下保留，选中变化时由求值回调返回对应构件属性）
        static readonly System.Collections.Generic.List<OpmProperty> _props
            = new System.Collections.Generic.List<OpmProperty>();
        // 已注册的 (类, 管理器)，关闭时逐项清理
        static readonly System.Collections.Generic.List<(Autodesk.AutoCAD.Runtime.RXClass Class, IPropertyManager2 Mgr)> _mgrs
            = new System.Collections.Generic.List<(Autodesk.AutoCAD.Runtime.RXClass, IPropertyManager2)>();

        // OPM 桥接程序集及其取属性管理器的方法（首次使用时加载）
        static System.Reflection.Assembly _bridgeAsm;
        /// <summary>
        /// Stored together with the bridge assembly after the first lookup, so the reflection
        /// lookup runs once per session.
        /// </summary>
        static System.Reflection.MethodInfo _xGetOpmMgr;

        /// <summary>
        /// XData application that holds instance parameters as key/value pairs; HasQuantityXData
        /// and BuildProps read it and WriteValue rewrites it.
        /// </summary>
        const string UserParamsApp = "UserParams";

        /// <summary>属性值求值缓存：选中变化时按对象复用（数据库+Handle→属性集）。
        /// <para>写入属性时清除该对象的条目。</para></summary>
        static readonly Dictionary<string, Dictionary<string, string>> _cache = new();
        /// <summary>缓存键：所属数据库 + 对象 Handle，避免不同图纸的相同 Handle 冲突。</summary>
        static string CacheKey(ObjectId id) => id.Database.UnmanagedObject.ToString() + ":" + id.Handle.ToString();
        /// <summary>最大缓存条目数；超出后全清一次防止会话内持续累积。</summary>
        const int CacheMax = 200;
        /// <summary>XData 判定缓存的最大条目数；超出后全清一次。</summary>
        const int HasXDataCacheMax = 500;

        // ── AutoCAD 启动时调用 ──

        public static void Init()
        {
        }

        // ── AutoCAD 退出时调用：清理 ──

        public static void Terminate()
        {
            // Reuses Disable, which returns at once if no manager was registered.
            Disable();
        }

        // ── 显示对话框 ──

        public static void ShowSettings()
        {
            // The dialog starts from the current on/off state; any result other than OK leaves the
            // palette rows untouched.
            var dlg = new PropertySettingsForm(_enabled);
            if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;
            // Enable reports its own failures in a message box, so the bool it returns is not
            // checked here.
            if (dlg.DoEnable) Enable();
            else Disable();
        }

        // ── 开启 ──

        /// <summary>
        /// 开启工程量属性显示：为支持的实体类注册属性清单中的各行，按选中构件求值
        /// （纯 OPM，关闭时可整体移除且不残留）。
        /// </summary>
        public static bool Enable()
        {
            // Repeated calls succeed without registering anything again.
            if (_enabled) return true;

            var doc = Application.DocumentManager.MdiActiveDocument;
            // An active document is required because the row list is built from that drawing's
            // parameter columns.
            if (doc == null) return false;

            try
            {
                // 清空判定缓存，构件信息变化时按对象重读
                _hasXDataCache.Clear();
                // The XData-presence caches are emptied so entities changed while the rows were
                // off are checked again.
                _hasAnyXDataCache.Clear();
                // The list is built only when empty, and Disable clears it, so every fresh enable
                // rereads the drawing's columns.
                if (_props.Count == 0) _props.AddRange(BuildPropDefs(doc.Database));
                if (_props.Count == 0) return false;

                // 纯托管动态属性实现：求值回调按选中实体取参数值
                OpmProperty.GetValue = ResolveValue;
                // Both callbacks are static and shared by all OpmProperty instances, and they are
                // set before any row is registered.
                OpmProperty.SetValue = WriteValue;

                foreach (var cn in EntityClasses)
                {
                    // Class names missing from the runtime class dictionary are skipped silently.
                    var cls = Autodesk.AutoCAD.Runtime.SystemObjects.ClassDictionary.At(cn) as Autodesk.AutoCAD.Runtime.RXClass;
                    if (cls == null) continue;

                    // 通过 OPM 桥接取该类的属性管理器
                    var mgr = GetPropertyManager(cls);

                    // The same OpmProperty instances are added to every class's manager, so one
                    // row object serves all entity types.
                    foreach (var p in _props) mgr.AddProperty(p);

                    // Recorded so Disable can remove rows from exactly the managers they were
                    // added to.
                    _mgrs.Add((cls, mgr));
                }

                _enabled = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing bridge DLL, is shown to the user and reported
                // as false.
                MessageBox.Show($"BIM 属性开启失败: {ex.Message}", "BIM属性开关",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // 支持的实体类型
        static readonly string[] EntityClasses =
        [
            "AcDbLine", "AcDbCircle", "AcDbArc", "AcDbPolyline", "AcDbLWPolyline",
            "AcDb2dPolyline", "AcDb3dPolyline", "AcDbEllipse", "AcDbSpline",
            "AcDbBlockReference", "AcDbMText", "AcDbText", "AcDbMLeader", "AcDbLeader", "AcDbPoint",
            "AcDbRotatedDimension", "AcDbAlignedDimension", "AcDbRadialDimension", "AcDbDiametricDimension", "AcDbAngularDimension",
            "AcDb3dSolid", "AcDbRegion", "AcDbSurface", "AcDbHatch"
        ];

        // ── 关闭 ──

        /// <summary>
        /// 关闭属性显示：移除已注册的全部属性行，AutoCAD 属性栏恢复原状。
        /// </summary>
        public static void Disable()
        {
            // The _mgrs check also lets cleanup run when an Enable threw partway through, leaving
            // some managers registered while _enabled stayed false.
            if (!_enabled && _mgrs.Count == 0) return;

            // Each row is removed from each recorded manager, and a throw on one pair does not
            // stop the rest.
            foreach (var (_, mgr) in _mgrs)
                foreach (var p in _props)
                {
                    try { mgr.RemoveProperty(p); } catch { /* 忽略未挂上的类 */ }
                }

            _mgrs.Clear();
            _enabled = false;
            // Emptying the rows makes the next Enable call BuildPropDefs again, which picks up
            // column changes.
            _props.Clear();
        }

        // ── 内部：按类取纯托管 OPM 属性管理器 ──

        /// <summary>
        /// 通过反射调 OPM 桥接的 xOPM.xGET_OPMPROPERTY_MANAGER，
        /// 返回值按 IPropertyManager2 使用。
        /// </summary>
        private static IPropertyManager2 GetPropertyManager(Autodesk.AutoCAD.Runtime.RXClass clazz)
        {
            // The bridge assembly and method are loaded on first use; a missing type or method
            // surfaces as an exception that Enable catches.
            var asm = _bridgeAsm ??= LoadBridge();
            var xGetOpmMgr = _xGetOpmMgr ??= asm.GetType("Autodesk.AutoCAD.Windows.OPM.xOPM")!
                .GetMethod("xGET_OPMPROPERTY_MANAGER", new[] { typeof(Autodesk.AutoCAD.Runtime.RXClass) })!;
            // The bridge method is static, so no target instance is passed; its result is cast
            // directly to IPropertyManager2.
            return (IPropertyManager2)xGetOpmMgr.Invoke(null, new object[] { clazz })!;
        }

        private static System.Reflection.Assembly LoadBridge()
        {
            var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
            // Searched in order, beside this assembly first and then in the application base
            // directory; the first file that exists is loaded.
            string[] candidates =
            {
                Path.Combine(dir, "OPMNetExt.dll"),      // 主 DLL 同目录
                Path.Combine(baseDir, "OPMNetExt.dll"),  // 应用程序基目录
            };
            foreach (var p in candidates)
                if (File.Exists(p)) return System.Reflection.Assembly.LoadFrom(p);
            // Both searched paths are listed in the message so the user can see where the DLL was
            // expected.
            throw new FileNotFoundException("找不到桥接层 OPMNetExt.dll（应与主 DLL 或功能包 lib 同目录）: " +
                                            string.Join("; ", candidates));
        }

        // BIM属性清单：
        //   构件库（构件定义）：技能定义的参数列，只读
        //   信息节点（清单组价）：技能定义的参数列，只读
        //   实例参数（选中实体 Xdata）：可编辑
        // 利用 OPM 自动分类：按 Group 字段拆成两个可折叠分类组

        /// <summary>
        /// 构建工程量属性显示列表（固定名称，动态列值）：
        ///   ProjectCode（项目编码）, ComponentName（构件名称），
        ///   + 技能定义的参数列
        /// </summary>
        static List<OpmProperty> BuildPropDefs(Database database)
        {
            var list = new List<OpmProperty>();
            // Columns decide the dynamic rows: non-system Nature 1 columns become node and comp
            // rows, Nature 2 columns (system and user) become inst rows, and deleted columns are
            // never used.
            var columns = ProjectParameterManager.LoadColumns(database);

            // 固定字段（可编辑）
            list.Add(new OpmProperty("ref:ProjectCode", "项目编码", "XData扩展数据", true));
            // Both ref rows are editable; WriteValue stores them as string XData named by the text
            // after "ref:".
            list.Add(new OpmProperty("ref:ComponentName", "构件名称", "XData扩展数据", true));

            // 信息节点（清单组价）：系统列 + 技能定义的用户列
            list.Add(new OpmProperty("node:Feature", "项目特征", "字典扩展数据", false));
            list.Add(new OpmProperty("node:Unit", "计量单位", "字典扩展数据", false));
            list.Add(new OpmProperty("node:Price", "综合单价", "字典扩展数据", false));
            list.Add(new OpmProperty("node:Conv", "转换系数", "字典扩展数据", false));
            list.Add(new OpmProperty("node:QType", "工程量类型", "字典扩展数据", false));
            foreach (var c in columns.Where(c => !c.IsSystem && !c.Deleted && c.Nature == 1))
                list.Add(new OpmProperty($"node:{c.Field}", c.Name, "字典扩展数据", false));

            // 构件库（构件定义）：系统列 + 技能定义的用户列
            list.Add(new OpmProperty("comp:Feature", "特征", "字典扩展数据", false));
            list.Add(new OpmProperty("comp:Unit", "单位", "字典扩展数据", false));
            list.Add(new OpmProperty("comp:Price", "单价", "字典扩展数据", false));
            // The same user Nature 1 columns are added again under comp:, so each such field
            // yields two rows that share a display name, one in each source.
            foreach (var c in columns.Where(c => !c.IsSystem && !c.Deleted && c.Nature == 1))
                list.Add(new OpmProperty($"comp:{c.Field}", c.Name, "字典扩展数据", false));

            // 实例参数（选中实体 Xdata）：系统列 + 用户列，都可编辑（UserParams XData）
            foreach (var c in columns.Where(c => c.IsSystem && !c.Deleted && c.Nature == 2))
                list.Add(new OpmProperty($"inst:{c.Field}", c.Name, "XData扩展数据", true));
            // User instance columns follow the system ones; both map by field name to pairs in the
            // UserParams XData.
            foreach (var c in columns.Where(c => !c.IsSystem && !c.Deleted && c.Nature == 2))
                list.Add(new OpmProperty($"inst:{c.Field}", c.Name, "XData扩展数据", true));

            // XData 全量（只读可复制）：把选中对象的所有 XData 段一次性拼成一行显示
            list.Add(new OpmProperty("xdump:all", "XData 全量（只读）", "XData扩展数据", false));

            // The key prefixes (ref, node, comp, inst, xdump) are what ResolveValue looks up and
            // what WriteValue uses to decide whether a row can be written.
            return list;
        }

        // ── 属性求值 ──

        static readonly Dictionary<string, bool> _hasAnyXDataCache = new();
        /// <summary>
        /// True when the entity's XData holds at least one non-empty application name (group code
        /// 1001); the answer is cached by drawing and handle.
        /// </summary>
        internal static bool HasAnyXData(ObjectId id)
        {
            // Null or erased ids return false and are not cached.
            if (id.IsNull || id.IsErased) return false;
            var key = CacheKey(id);
            // A cached answer is reused until WriteValue or Enable removes it.
            if (_hasAnyXDataCache.TryGetValue(key, out var hasAny)) return hasAny;

            var has = false;
            try
            {
                using var tr = id.Database.TransactionManager.StartTransaction();
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.XData != null)
                {
                    foreach (var tv in e.XData)
                    {
                        if (tv.TypeCode == 1001 && !string.IsNullOrEmpty(tv.Value?.ToString()))
                        { has = true; break; }
                    }
                }
                tr.Commit();
            }
            catch { }
            // Read failures count as no XData and are still cached; once the cache holds more than
            // 500 entries it is emptied whole, so the 502nd key leaves just one entry.
            if (_hasAnyXDataCache.Count > HasXDataCacheMax) _hasAnyXDataCache.Clear();
            _hasAnyXDataCache[key] = has;
            return has;
        }

        static readonly Dictionary<string, bool> _hasXDataCache = new();
        internal static bool HasQuantityXData(ObjectId id)
        {
            // The cheaper any-XData check runs first, so entities without XData never open a
            // second transaction here.
            if (!HasAnyXData(id)) return false;
            if (id.IsNull || id.IsErased) return false;
            var key = CacheKey(id);
            if (_hasXDataCache.TryGetValue(key, out var has)) return has;
            bool result = false;
            try
            {
                using var tr = id.Database.TransactionManager.StartTransaction();
                // Any one marker is enough: a ProjectCode, ComponentName or AttachQuantity string,
                // or at least one UserParams pair.
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e)
                    result = !string.IsNullOrEmpty(XDataManager.ReadStringXData(e, "ProjectCode"))
                          || !string.IsNullOrEmpty(XDataManager.ReadStringXData(e, "ComponentName"))
                          || XDataManager.ReadPairs(e, UserParamsApp).Count > 0
                          || !string.IsNullOrEmpty(XDataManager.ReadStringXData(e, "AttachQuantity"));
                tr.Commit();
            }
            catch { }
            // Same 500-entry cap and whole-clear rule as the any-XData cache.
            if (_hasXDataCache.Count > HasXDataCacheMax) _hasXDataCache.Clear();
            _hasXDataCache[key] = result;
            return result;
        }

        /// <summary>
        /// 把实体上所有 XData 段拼成一行字符串（段名间用 \n 分隔）：
        /// 扫描 ResultBuffer 里的每段 AppName（组码 1001）与后续数据（1000/1005/104x/107x）。
        /// </summary>
        static string DumpAllXData(Entity e)
        {
            try
            {
                var rb = e.XData;
                if (rb == null) return "";
                var sb = new System.Text.StringBuilder();
                string? curApp = null;
                var parts = new List<string>();
                // Writes the pending app name and its collected values as "App: v1 | v2", with a
                // newline first when text already exists, then resets; it does nothing before the
                // first app name.
                void Flush()
                {
                    if (curApp == null) return;
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(curApp);
                    if (parts.Count > 0) sb.Append(": ").Append(string.Join(" | ", parts));
                    curApp = null;
                    parts.Clear();
                }
                foreach (var tv in rb)
                {
                    // Each 1001 code starts a new section, so the previous one is flushed first.
                    if (tv.TypeCode == 1001)
                    {
                        Flush();
                        curApp = tv.Value?.ToString() ?? "";
                    }
                    else if (tv.Value != null && tv.TypeCode is 1000 or 1005 or 1040 or 1041 or 1042 or 1070 or 1071)
                    {
                        // Only strings, handles, reals and integers are kept; other codes such as
                        // points are dropped. For example, app A with "x" and 5 followed by app B
                        // with no data gives "A: x | 5\nB".
                        parts.Add(tv.Value.ToString()!);
                    }
                }
                // Emits the last section, which no following 1001 code would flush.
                Flush();
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing property set or an unknown key yields an empty string, so the row shows blank
        /// instead of failing.
        /// </summary>
        static string ResolveValue(ObjectId id, string key)
        {
            var props = GetProps(id);
            return props != null && props.TryGetValue(key, out var v) ? v : "";
        }

        /// <summary>缓存属性求值集：按数据库与对象 Handle 复用，非空结果才写入缓存；
        /// 超过 <see cref="CacheMax"/> 条时先全清。</summary>
        static Dictionary<string, string>? GetProps(ObjectId id)
        {
            if (id.IsNull || id.IsErased) return null;
            var key = CacheKey(id);
            if (_cache.TryGetValue(key, out var cached)) return cached;
            // When the cache holds more than 200 sets it is emptied before the new set is built.
            if (_cache.Count > CacheMax) _cache.Clear();
            var props = BuildProps(id);
            // Only non-empty sets are cached, so entities without data are rebuilt on every query.
            if (props != null && props.Count > 0) _cache[key] = props;
            return props;
        }

        /// <summary>构建属性集（不缓存）。</summary>
        static Dictionary<string, string>? BuildProps(ObjectId id)
        {
            try
            {
                var database = id.Database;
                string code = "", comp = "";
                Dictionary<string, string> inst;
                string dump;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // Non-entity objects return null, which ResolveValue turns into blank values.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) { tr.Commit(); return null; }
                    code = XDataManager.ReadStringXData(e, "ProjectCode") ?? "";
                    comp = XDataManager.ReadStringXData(e, "ComponentName") ?? "";
                    inst = XDataManager.ReadPairs(e, UserParamsApp);
                    // All XData is read in this one transaction; the dictionary and component
                    // lookups below open their own.
                    dump = DumpAllXData(e);
                    tr.Commit();
                }

                var columns = ProjectParameterManager.LoadColumns(database);

                // 无工程量 XData → 只返回 XData 全量行（无任何 XData 时返回 null）
                if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(comp) && inst.Count == 0)
                    return string.IsNullOrEmpty(dump) ? null : new Dictionary<string, string> { ["xdump:all"] = dump };

                // 信息节点（清单组价）
                var node = LoadAllNodes(database)
                    .FirstOrDefault(n => n.Code == code && n.Name == comp);

                // 构件库（构件定义）
                var def = ProjectParameterManager.FindComponent(database, comp);

                var props = new Dictionary<string, string>
                {
                    ["ref:ProjectCode"] = code,
                    ["ref:ComponentName"] = comp,
                };
                // node is the first bill entry whose Code and Name both equal the entity's values
                // exactly; when several match, dictionary order decides.
                if (node != null)
                {
                    props["node:Feature"] = node.Feature;
                    props["node:Unit"] = node.Unit;
                    props["node:Price"] = node.Price;
                    props["node:Conv"] = node.Conv;
                    // The quantity type is derived from the node's unit and conversion factor, not
                    // stored.
                    props["node:QType"] = QuantityDimensionCalculator.DimToQuantityType(
                        QuantityDimensionCalculator.ExpectedDim(node.Unit, node.Conv));
                    // 信息节点用户列：按技能定义自动显示
                    foreach (var c in columns.Where(c => !c.IsSystem && !c.Deleted && c.Nature == 1))
                        props[$"node:{c.Field}"] = NodeData.FieldValue(node, c.Field, columns);
                }
                else
                {
                    // Without a matching node, only the type row gets text, and only when a
                    // project code exists; the other node rows stay blank.
                    props["node:QType"] = code.Length > 0 ? "未匹配（构件定义可生成）" : "";
                }
                if (def != null)
                {
                    foreach (var kv in def.Values)
                    {
                        // The Conv and Params keys are skipped. A key with no registered "comp:" row
                        // is written into props but never shown.
                        if (kv.Key == "Conv" || kv.Key == "Params")
                            continue;
                        props[$"comp:{kv.Key}"] = kv.Value;
                    }
                }
                // 实例参数：技能定义的参数列（XData 覆盖；未设的系统实例列补 "是"）
                foreach (var kv in inst)
                    props[$"inst:{kv.Key}"] = kv.Value;
                // System instance columns with no UserParams pair default to "是"; a pair such as
                // Foo=否 overrides the default and shows 否.
                foreach (var c in columns.Where(c => c.IsSystem && !c.Deleted && c.Nature == 2 && !inst.ContainsKey(c.Field)))
                    props[$"inst:{c.Field}"] = "是";

                // XData 全量：有内容时附上
                if (!string.IsNullOrEmpty(dump)) props["xdump:all"] = dump;
                // Keys with no entry here show as blank through ResolveValue.
                return props;
            }
            catch { return null; }
        }

        // ── 写入（引用行与实例参数行可改，其余只读） ──

        static void WriteValue(ObjectId id, string key, string value)
        {
            if (id.IsNull || id.IsErased) return;
            var k = CacheKey(id);
            // Caches are dropped first, even for read-only keys, so the next query rereads the
            // entity.
            _cache.Remove(k); _hasXDataCache.Remove(k); _hasAnyXDataCache.Remove(k);

            // Only ref: and inst: rows are written; any other key returns after the cache clear.
            if (!key.StartsWith("ref:") && !key.StartsWith("inst:")) return;
            var database = id.Database;
            // The write is deferred to command context because the palette callback cannot open
            // the entity for write directly. A failed write leaves the old XData and the error is
            // shown to the user.
            Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                try
                {
                    using var tr = database.TransactionManager.StartTransaction();
                    // An id that is no longer an entity commits with no change.
                    if (tr.GetObject(id, OpenMode.ForWrite) is not Entity e) { tr.Commit(); return; }
                    if (key.StartsWith("ref:"))
                    {
                        // The text after "ref:" names the XData, so ref:ProjectCode writes the
                        // ProjectCode string that BuildProps reads back.
                        XDataManager.WriteStringXData(e, tr, key.Substring(4), value);
                    }
                    else if (key.StartsWith("inst:"))
                    {
                        // 扩展属性（UserParams XData）：空值删除该项，否则新增或改已有属性值
                        var pairs = XDataManager.ReadPairs(e, UserParamsApp);
                        // An empty value deletes the pair, so clearing inst:Height removes the
                        // Height entry; the whole pair set is then rewritten.
                        if (string.IsNullOrEmpty(value)) pairs.Remove(key.Substring(5));
                        else pairs[key.Substring(5)] = value;
                        XDataManager.WritePairs(e, tr, UserParamsApp, pairs);
                    }
                    tr.Commit();
                    // Caches are cleared again after commit, so values queried while the write was
                    // pending are not kept.
                    _cache.Remove(k); _hasXDataCache.Remove(k); _hasAnyXDataCache.Remove(k);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"属性写入失败: {ex.Message}", "BIM属性开关",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }, null);
        }

        // ── 数据读取 ──

        static List<NodeData> LoadAllNodes(Database database)
        {
            var result = new List<NodeData>();
            // A null database gives an empty list, so BuildProps then finds no node.
            if (database == null) return result;
            try
            {
                using var tr = database.TransactionManager.StartTransaction();
                var dict = DictionaryManager.TryOpenForRead(tr, database, "CadQuantityTakeoffToolbox.BillOfQuantities");
                if (dict != null)
                {
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        if (entry.Value.IsNull) continue;
                        // Settings entries live in the same dictionary and are not bill nodes.
                        if (entry.Key == "0_settings" || entry.Key == "_settings") continue;
                        // Entries that are not Xrecords are ignored.
                        if (tr.GetObject(entry.Value, OpenMode.ForRead) is Xrecord r)
                            result.Add(NodeData.Parse(r, entry.Key));
                    }
                }
                tr.Commit();
            }
            catch { }
            // A failure returns whatever was collected so far, possibly nothing.
            return result;
        }
    }

    // ── OPM 属性 ──

    /// <summary>
    /// 工程量属性行定义：实现 IDynamicProperty / ICategorizeProperties，
    /// 值通过 PropertyPaletteHost 赋值的回调读取与写回。
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("9D5B3A1E-8B7C-4F2E-9A6D-0B4C5E6F7A8B")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComDefaultInterface(typeof(IDynamicProperty))]
    public class OpmProperty : IDynamicProperty, ICategorizeProperties, IDispatch
    {
        const int S_OK = 0, S_FALSE = 1;
        const int S_OK_IDISPATCH = 0;
        const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Group names map to category ids 1 and 2 in this order; GetCategoryName maps ids back to
        /// names.
        /// </summary>
        static readonly string[] GroupNames = { "XData扩展数据", "字典扩展数据" };

        /// <summary>
        /// Unknown groups give IndexOf -1, which Math.Max lifts to category 1; "XData扩展数据" maps to
        /// 1 and "字典扩展数据" to 2.
        /// </summary>
        int GroupId => Math.Max(1, Array.IndexOf(GroupNames, Group) + 1);

        /// <summary>属性求值回调：由 PropertyPaletteHost 赋值，返回该实体对应的该属性列名值</summary>
        internal static Func<ObjectId, string, string>? GetValue;
        /// <summary>属性写回回调（Editable 行编辑保存时由 PropertyPaletteHost 赋值）</summary>
        internal static Action<ObjectId, string, string>? SetValue;

        /// <summary>
        /// Key is the lookup name passed to the callbacks, Name the palette label and Group the
        /// category and description.
        /// </summary>
        internal readonly string Key, Name, Group;
        internal readonly bool Editable;
        public OpmProperty(string key, string name, string group, bool editable)
        {
            Key = key; Name = name; Group = group; Editable = editable;
        }

        /// <summary>
        /// Each instance is a single property, so every dispid maps to this row's own group.
        /// </summary>
        public int MapPropertyToCategory(int dispid, out int ppropcat)
        {
            ppropcat = GroupId;
            return S_OK;
        }

        public int GetCategoryName(int propcat, int lcid, out string pbstrName)
        {
            // Ids outside 1..2 return S_FALSE with no name.
            if (propcat >= 1 && propcat <= GroupNames.Length) { pbstrName = GroupNames[propcat - 1]; return S_OK; }
            pbstrName = null!; return S_FALSE;
        }

        public void GetGUID(out System.Guid propGUID)
        {
            // 用属性键的哈希派生 GUID
            int h = Key.GetHashCode();
            // The first field is the key's hash, and the next two keep bits 16–31 and 8–23 of it;
            // for h = 0x12345678 they are 0x1234 and 0x3456, and the trailing bytes are fixed.
            propGUID = new System.Guid(h, (short)(h >> 16), (short)(h >> 8), 0x8B, 0x4B, 0x02, 0x88, 0xAC, 0xA9, 0x11, 0xD1);
        }

        public void GetDisplayName(out string name) => name = Name;

        public void IsPropertyEnabled(IntPtr objectID, out int bEnabled)
        {
            // Rows start disabled and stay disabled when no value callback is set or a check
            // throws.
            bEnabled = 0;
            if (GetValue == null) return;
            try
            {
                var id = new ObjectId(objectID);
                // The full-dump row is enabled for any object that has an XData app name. Every
                // other row also needs quantity XData. Both checks go through caches keyed by
                // drawing and handle, so this runs cheaply on each palette refresh.
                bool want = Key == "xdump:all" ? PropertyPaletteHost.HasAnyXData(id) : PropertyPaletteHost.HasQuantityXData(id);
                // The palette gets 1 for shown and 0 for hidden rows.
                bEnabled = want ? 1 : 0;
            }
            catch { bEnabled = 0; }
        }

        /// <summary>
        /// Only ref and inst rows are constructed as editable, so only they accept input.
        /// </summary>
        public void IsPropertyReadOnly(out int bReadonly) => bReadonly = Editable ? 0 : 1;

        public void GetDescription(out string description) => description = Group;

        public void GetCurrentValueName(out string name) => name = string.Empty;

        /// <summary>
        /// Every value is reported as a string (VT_BSTR).
        /// </summary>
        public void GetCurrentValueType(out ushort varType) => varType = (ushort)VarEnum.VT_BSTR;

        public void GetCurrentValueData(IntPtr objectID, ref object pVarData)
        {
            // Falls back to an empty string when no callback is set or evaluation throws.
            pVarData = string.Empty;
            if (GetValue == null) return;
            try { pVarData = GetValue(new ObjectId(objectID), Key) ?? string.Empty; }
            catch { }
        }

        public void SetCurrentValueData(IntPtr objectID, object varData)
        {
            // Read-only rows ignore writes; a null value becomes an empty string, which WriteValue
            // treats as delete for inst rows.
            if (SetValue == null || !Editable) return;
            try { SetValue(new ObjectId(objectID), Key, varData?.ToString() ?? ""); } catch { }
        }

        public void Connect(object pSink) { }

        public void Disconnect() { }

        // IDispatch members
        public int GetIDsOfNames(ref System.Guid riid, IntPtr rgszNames, uint cNames, uint lcid, IntPtr[] rgDispId)
        {
            // Every requested name maps to dispid 0; MapPropertyToCategory ignores the dispid
            // anyway.
            for (int i = 0; i < cNames; i++) rgDispId[i] = IntPtr.Zero;
            return S_OK;
        }

        /// <summary>
        /// No type information is offered.
        /// </summary>
        public int GetTypeInfoCount(out uint pctinfo) { pctinfo = 0; return S_OK; }

        public int GetTypeInfo(uint iTInfo, uint lcid, out IntPtr ppTInfo) { ppTInfo = IntPtr.Zero; return S_OK; }

        /// <summary>
        /// Late-bound calls are not supported; values flow only through the IDynamicProperty
        /// methods.
        /// </summary>
        public int Invoke(uint dispIdMember, ref System.Guid riid, uint lcid, ushort wFlags,
            IntPtr pDispParams, IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr) => E_NOTIMPL;
    }

}
