/*
 * The account command checks the login state saved on this machine. If the state holds a non-empty
 * token that has not expired, the command shows the account window; otherwise it queues CADLOGIN
 * for the browser login. The helpers below turn a state into readable text: edition labels,
 * remaining days with a seven-day warning band, and a shortened device id.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.PluginKit;

namespace RibbonCommands
{
    /// <summary>
    /// 账户命令（CADQTO_AUTH）：本机已有有效登录态时显示账户信息，否则转交 CADLOGIN 做浏览器登录。
    /// </summary>
    public static class LoginCommands
    {
        private const int TrialDays = 7;

        [CommandMethod("CADQTO_AUTH")]
        public static void RunAuthCheck()
        {
            var prefDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
            // Without an active document there is nowhere to queue CADLOGIN, so the command does
            // nothing.
            if (prefDoc == null) return;

            // 优先读本机已保存的登录态（与 CADLOGIN 同源）
            CadQuantityTakeoffToolbox.PluginKit.AuthState state = null;
            // A state that fails to load is treated like no state, which leads to a fresh login.
            try { state = CadQuantityTakeoffToolbox.PluginKit.AuthService.Load(); } catch { }

            if (IsLoggedIn(state))
            {
                // 已登录 → 展示详细信息
                AccountForm.Show(state);
                return;
            }

            // 无有效登录态 → 提示执行 CADLOGIN
            // 用 SendStringToExecute 派发，避免当前命令的交互上下文卡住
            prefDoc.SendStringToExecute("CADLOGIN ", true, false, false);
        }

        /// <summary>
        /// 本地是否持有一份可用的登录态（token 不空 + 未过期）。
        /// </summary>
        private static bool IsLoggedIn(CadQuantityTakeoffToolbox.PluginKit.AuthState state)
        {
            if (state == null) return false;
            if (string.IsNullOrWhiteSpace(state.Token)) return false;
            // Compared to local time; a state without ExpiresAt never expires here.
            if (state.ExpiresAt.HasValue && state.ExpiresAt.Value <= DateTime.Now) return false;
            return true;
        }

        private static void ShowAccountInfo(CadQuantityTakeoffToolbox.PluginKit.AuthState state)
        {
            TimeSpan remaining = state.ExpiresAt.HasValue
                ? state.ExpiresAt.Value - DateTime.Now
                : TimeSpan.MaxValue;
            var sb = new StringBuilder();
            sb.AppendLine($"账户：{(string.IsNullOrWhiteSpace(state.Username) ? "（未记录）" : state.Username)}");
            sb.AppendLine($"套餐：{FormatEdition(state.Edition)}");
            if (state.FreePeriod)
            {
                sb.AppendLine("内测免费期：全功能可用，正式收费前会提前公告");
            }
            else
            {
                sb.AppendLine($"有效期：{(state.ExpiresAt.HasValue ? state.ExpiresAt.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "永久")}");
                sb.AppendLine($"状态：{FormatRemaining(remaining)}");
            }
            sb.AppendLine($"登录方式：浏览器授权");
            sb.AppendLine();
            sb.AppendLine($"设备 ID：{MaskDeviceId(state.DeviceId)}");
            sb.AppendLine();
            sb.Append("要换账号：先在官网 toolbox-site.example 退出登录，再执行本命令。");
            System.Windows.Forms.MessageBox.Show(sb.ToString(), "CAD 算量工具箱 · 账户信息", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        private static string FormatEdition(string edition)
        {
            // Matching ignores case and surrounding spaces. Null and blank both get the
            // free-edition label, and unknown values come back unchanged.
            switch ((edition ?? "").Trim().ToLowerInvariant())
            {
                case "pro": return "专业版";
                case "standard": return "标准版";
                case "": return "免费版（未开通套餐）";
                default: return edition;
            }
        }

        private static string FormatRemaining(TimeSpan remaining)
        {
            if (remaining == TimeSpan.MaxValue) return "永久有效";
            if (remaining <= TimeSpan.Zero) return "已过期";
            // Partial days round up: 6.2 days left gives 7 and the warning text, while 7.1 days
            // gives 8 and the normal text.
            int days = (int)Math.Ceiling(remaining.TotalDays);
            return days <= 7 ? $"即将到期（还剩 {days} 天）" : $"正常（还剩 {days} 天）";
        }

        private static string MaskDeviceId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "（未记录）";
            // Ids of up to 16 characters are shown in full; a 32-character id becomes its first 8
            // characters, an ellipsis and its last 4.
            if (id.Length <= 16) return id;
            return id.Substring(0, 8) + "…" + id.Substring(id.Length - 4);
        }
    }
}
