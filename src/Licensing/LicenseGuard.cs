/*
 * Tracks whether the plugin is licensed and blocks this assembly's own commands while it is not.
 * CheckOnStartup asks LicenseGate.Inspect for the state, caches it in static fields, prints
 * warnings, collects command names from CommandMethod attributes and hooks CommandWillStart on the
 * active document and each document created later. The hook reads only the cached flag, so state
 * changes take effect when InspectAndCache or InvalidateSession next runs; RequireVip and
 * CADQTO_LICENSE re-inspect on demand. UnregisterInterceptor detaches the hooks and allows a later
 * reinstall.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Licensing
{
    public static class LicenseGuard
    {
        /// <summary>
        /// Cached result read by the command hook on every command; written only by InspectAndCache
        /// and InvalidateSession.
        /// </summary>
        private static bool _isLicensed;
        private static LicenseStatus _lastStatus = new LicenseStatus { State = LicenseState.NotActivated };
        /// <summary>
        /// Set before hooking is attempted, so a failed install is not retried until
        /// UnregisterInterceptor resets it.
        /// </summary>
        private static bool _interceptorInstalled;

        /// <summary>
        /// Null until CheckOnStartup runs; while null the hook lets every command through.
        /// </summary>
        private static HashSet<string> _allCommands;

        /// <summary>
        /// Always allowed even when unlicensed, compared case-insensitively, so the user can still
        /// check status and log in.
        /// </summary>
        private static readonly HashSet<string> _pluginInternalCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CADQTO_LICENSE", "SoftwareLicense", "LoginAuthorize", "CADQTO_AUTH", "CADLOGIN"
        };

        private static readonly HashSet<string> _freeCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps each document's handler instance so UnregisterInterceptor can detach the exact
        /// delegate that was attached.
        /// </summary>
        private static readonly Dictionary<Document, CommandEventHandler> _hookedDocs = new Dictionary<Document, CommandEventHandler>();

        public static bool IsLicensed => _isLicensed;
        public static LicenseStatus LastStatus => _lastStatus;

        /// <summary>
        /// Drops to unlicensed immediately; the hook then blocks commands until a later
        /// InspectAndCache, e.g. through RequireVip, finds a usable state.
        /// </summary>
        public static void InvalidateSession()
        {
            _isLicensed = false;
            _lastStatus = new LicenseStatus
            {
                State = LicenseState.NotActivated,
                Message = "授权已失效（可能在其他设备登录或已到期）"
            };
        }

        /// <summary>
        /// Copies the gate result into _isLicensed and _lastStatus and returns whether it was
        /// usable; an Expired kind maps to Expired, every other unusable kind to NotActivated, and
        /// a missing username or edition becomes empty or standard.
        /// </summary>
        private static bool InspectAndCache()
        {
            var gate = LicenseGate.Inspect();
            if (gate.IsUsable)
            {
                _isLicensed = true;
                _lastStatus = new LicenseStatus
                {
                    State = LicenseState.Valid,
                    Message = gate.Message,
                    Info = new LicenseInfo
                    {
                        LicensedTo = gate.State.Username ?? "",
                        Edition = gate.State.Edition ?? "standard",
                        ExpiresAt = gate.State.ExpiresAt
                    }
                };
                return true;
            }

            _isLicensed = false;
            _lastStatus = new LicenseStatus
            {
                State = gate.Kind == GateStatusKind.Expired ? LicenseState.Expired : LicenseState.NotActivated,
                Message = gate.Message
            };
            return false;
        }

        public static bool CheckOnStartup()
        {
            var ok = InspectAndCache();
            try
            {
                FeatureRuntime.DebugLog($"[LicenseGuard] {(ok ? "已授权" : "未授权")}：{_lastStatus.Message}（State={_lastStatus.State}）");
            }
            catch { }

            if (ok)
            {
                if (LicenseGate.DevBypassEnabled)
                {
                    WriteToEditor("\n⚠️ [CAD算量工具箱] 开发模式：已跳过授权检查（环境变量 CADQTO_DEV_UNLICENSED=1）。发版验证/客户排查前请先取消它。");
                }
                var info = _lastStatus.Info;
                // Warns at 30 days or fewer, e.g. 30 warns and 31 does not; perpetual licenses
                // have no DaysRemaining and never warn.
                if (info != null && info.DaysRemaining.HasValue && info.DaysRemaining <= 30)
                {
                    WriteToEditor($"\n⚠️ [CAD算量工具箱] 授权将在 {info.DaysRemaining} 天后到期，请在桌面端续期。");
                }
            }
            else
            {
                WriteToEditor($"\n⚠️ [CAD算量工具箱] {_lastStatus.Message}");
                WriteToEditor("\n   请在桌面端「CAD 算量工具箱」中登录，或执行 LoginAuthorize 查看指引。");
            }

            // Command discovery runs once even if CheckOnStartup is called again.
            if (_allCommands == null)
                _allCommands = DiscoverAllCommands();

            InstallCommandInterceptor();
            return _isLicensed;
        }

        public static bool RequireVip(string commandName = "")
        {
            if (_isLicensed) return true;

            // Re-inspects so a login made after startup is picked up without restarting.
            InspectAndCache();
            if (_isLicensed) return true;

            // For commandName X the prefix is a space plus [X]; an empty or null name gives no
            // prefix.
            var prefix = string.IsNullOrEmpty(commandName) ? "" : $" [{commandName}]";
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\n❌ [CAD算量工具箱]{prefix} 需要 VIP 授权才能使用。\n");
            doc?.Editor.WriteMessage($"   {_lastStatus.Message}\n");
            doc?.Editor.WriteMessage($"   请在桌面端「CAD 算量工具箱」中登录（或执行 LoginAuthorize 查看指引）。\n");
            return false;
        }

        public static void MarkFree(string commandName)
        {
            // Null or empty names are ignored; the set is case-insensitive, so adding the same
            // name in other casing changes nothing.
            if (!string.IsNullOrEmpty(commandName))
                _freeCommands.Add(commandName);
        }

        private static void InstallCommandInterceptor()
        {
            if (_interceptorInstalled) return;
            _interceptorInstalled = true;

            try
            {
                var dm = Application.DocumentManager;

                var activeDoc = dm.MdiActiveDocument;
                if (activeDoc != null)
                    HookDocument(activeDoc);

                // Stored in a field so UnregisterInterceptor can remove the same handler from
                // DocumentCreated.
                _docCreatedHandler = (_, e) => HookDocument(e.Document);
                dm.DocumentCreated += _docCreatedHandler;
            }
            catch { }
        }

        public static void UnregisterInterceptor()
        {
            try
            {
                var dm = Application.DocumentManager;

                if (_docCreatedHandler != null)
                {
                    dm.DocumentCreated -= _docCreatedHandler;
                    _docCreatedHandler = null;
                }

                foreach (var kvp in _hookedDocs)
                {
                    try { kvp.Key.CommandWillStart -= kvp.Value; }
                    catch { }
                }
                _hookedDocs.Clear();
            }
            catch { }
            // Reset outside the try so CheckOnStartup can install again even if detaching failed;
            // _allCommands is kept.
            _interceptorInstalled = false;
        }

        public static void ClearFreeCommands()
        {
            _freeCommands.Clear();
        }

        private static HashSet<string> DiscoverAllCommands()
        {
            var commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var assembly = typeof(LicenseGuard).Assembly;
                // Only public static methods of exported types count, and only the first
                // CommandMethod attribute's GlobalName; an exception returns the names gathered up
                // to that point.
                var types = assembly.GetExportedTypes();
                foreach (var type in types)
                {
                    var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);
                    foreach (var method in methods)
                    {
                        var attrs = method.GetCustomAttributes(typeof(CommandMethodAttribute), false);
                        if (attrs.Length > 0)
                        {
                            var attr = (CommandMethodAttribute)attrs[0];
                            var globalName = attr.GlobalName;
                            if (!string.IsNullOrEmpty(globalName))
                                commands.Add(globalName);
                        }
                    }
                }
            }
            catch { }

            return commands;
        }

        [CommandMethod("CADQTO_LICENSE")]
        public static void CmdShowLicenseStatus()
        {
            // Re-inspects first so the shown status is current, which also updates the cached flag
            // used by the hook.
            InspectAndCache();

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (_isLicensed && _lastStatus.Info != null)
            {
                var i = _lastStatus.Info;
                // A null ExpiresAt prints the perpetual label, otherwise the date as yyyy-MM-dd.
                var expiry = i.IsPerpetual ? "永久授权" : $"到期: {i.ExpiresAt:yyyy-MM-dd}";
                doc.Editor.WriteMessage($"\n✅ [CAD算量工具箱] 已授权\n  授权对象: {i.LicensedTo}\n  版本: {i.Edition}\n  {expiry}\n");
            }
            else
            {
                doc.Editor.WriteMessage($"\n❌ [CAD算量工具箱] 未授权 - {_lastStatus.Message}\n");
                doc.Editor.WriteMessage("   请在桌面端「CAD 算量工具箱」中登录，或执行 LoginAuthorize 查看指引。\n");
            }
        }

        internal static void HookDocument(Document doc)
        {
            // A document already in _hookedDocs is skipped, so hooking the active document and
            // again from DocumentCreated still leaves one handler.
            if (doc == null || _hookedDocs.ContainsKey(doc)) return;
            CommandEventHandler handler = (sender, e) =>
            {
                if (_isLicensed) return;
                // A leading dot is trimmed, so .NAME is matched as NAME; checks run licensed,
                // empty, internal, free, then known plugin command, and only a plugin command
                // passing none of them is refused.
                var cmdName = e.GlobalCommandName.TrimStart('.');
                if (string.IsNullOrEmpty(cmdName)) return;
                if (_pluginInternalCommands.Contains(cmdName)) return;
                if (_freeCommands.Contains(cmdName)) return;
                if (_allCommands == null || !_allCommands.Contains(cmdName)) return;

                // The handler captures doc, so messages go to the document whose command started
                // rather than the active one.
                doc.Editor.WriteMessage("\n❌ [CAD算量工具箱] 此功能需要 VIP 授权。\n");
                doc.Editor.WriteMessage("请在桌面端「CAD 算量工具箱」中登录（命令 LoginAuthorize 可查询状态）。\n");
                doc.SendStringToExecute("\x03\x03", true, false, true);
            };
            _hookedDocs[doc] = handler;
            doc.CommandWillStart += handler;
        }

        private static DocumentCollectionEventHandler _docCreatedHandler;

        private static void WriteToEditor(string message)
        {
            try
            {
                // No active document prints nothing, and any exception is swallowed.
                var doc = Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage(message);
            }
            catch { }
        }
    }

    public class LicenseInfo
    {
        public string LicensedTo { get; set; } = "";
        public DateTime? ExpiresAt { get; set; }
        public string Edition { get; set; } = "standard";
        public bool IsPerpetual => ExpiresAt == null;
        public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value;
        /// <summary>
        /// Whole days left in UTC, truncated and floored at 0: 5.7 days left gives 5, an expiry in
        /// the past gives 0, no expiry gives null.
        /// </summary>
        public int? DaysRemaining => IsPerpetual ? null : Math.Max(0, (int)(ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays);
    }

    public class LicenseStatus
    {
        public LicenseState State { get; set; } = LicenseState.NotActivated;
        public string Message { get; set; } = "";
        public LicenseInfo Info { get; set; }
        /// <summary>
        /// True only for State Valid, which InspectAndCache sets together with Info.
        /// </summary>
        public bool IsValid => State == LicenseState.Valid;
    }
}
