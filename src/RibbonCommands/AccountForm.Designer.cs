using System;
using System.Windows.Forms;
using System.Drawing;
using CadQuantityTakeoffToolbox.Updates;

namespace RibbonCommands;

partial class AccountForm
{
	private void InitializeComponent()
	{
		Text = "CAD 算量工具箱 · 用户中心";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MaximizeBox = false;
		MinimizeBox = false;
		ClientSize = new System.Drawing.Size(560, 596);
		Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
		int top = 14;
		GroupBox accountBox = new GroupBox
		{
			Text = "账户",
			Left = 14,
			Top = top,
			Width = 532,
			Height = 204
		};
		Controls.Add(accountBox);
		top += accountBox.Height + 10;
		int rowTop = 26;
		AddInfoRow(accountBox, ref rowTop, "账户", string.IsNullOrWhiteSpace(authState.Username) ? "（未登录）" : authState.Username);
		AddInfoRow(accountBox, ref rowTop, "套餐", FormatEdition(authState.Edition));
		if (authState.FreePeriod)
		{
			AddInfoRow(accountBox, ref rowTop, "计费", "内测免费期 · 全功能可用，正式收费前会提前公告");
		}
		else
		{
			AddInfoRow(accountBox, ref rowTop, "有效期", authState.ExpiresAt.HasValue ? authState.ExpiresAt.Value.ToString("yyyy-MM-dd HH:mm") : "永久");
			AddInfoRow(accountBox, ref rowTop, "状态", FormatExpiryStatus());
		}
		AddInfoRow(accountBox, ref rowTop, "登录方式", string.IsNullOrWhiteSpace(authState.Token) ? "未登录" : "浏览器授权");
		AddInfoRow(accountBox, ref rowTop, "设备 ID", ShortenDeviceId(authState.DeviceId));
		LinkLabel hintLink = new LinkLabel
		{
			Text = "换账号：先在官网 toolbox-account.example 退出登录，再执行本命令",
			Left = 16,
			Top = accountBox.Height - 28,
			Width = 500,
			Height = 20,
			LinkArea = new LinkArea(0, 0),
			ForeColor = Color.Gray
		};
		accountBox.Controls.Add(hintLink);
		GroupBox updateBox = new GroupBox
		{
			Text = "软件更新",
			Left = 14,
			Top = top,
			Width = 532,
			Height = 280
		};
		Controls.Add(updateBox);
		top += updateBox.Height + 10;
		currentVersionLabel = new Label
		{
			Text = "当前版本：" + GetCurrentVersion(),
			Left = 16,
			Top = 26,
			Width = 490,
			Height = 20
		};
		updateBox.Controls.Add(currentVersionLabel);
		latestVersionLabel = new Label
		{
			Text = "最新版本：未检查",
			Left = 16,
			Top = 50,
			Width = 490,
			Height = 20
		};
		updateBox.Controls.Add(latestVersionLabel);
		updateBox.Controls.Add(new Label
		{
			Text = "更新说明：",
			Left = 16,
			Top = 78,
			Width = 90,
			Height = 18
		});
		TextBox textBox = new TextBox
		{
			Left = 16,
			Top = 98,
			Width = 496,
			Height = 118
		};
		textBox.Multiline = true;
		textBox.ReadOnly = true;
		textBox.ScrollBars = ScrollBars.Vertical;
		textBox.BackColor = SystemColors.Window;
		textBox.Text = "（点「检查更新」后显示）";
		releaseNotesBox = textBox;
		updateBox.Controls.Add(releaseNotesBox);
		statusLabel = new Label
		{
			Text = "",
			Left = 16,
			Top = 222,
			Width = 320,
			Height = 40,
			ForeColor = Color.DimGray
		};
		updateBox.Controls.Add(statusLabel);
		checkButton = new Button
		{
			Text = "检查更新",
			Left = 336,
			Top = 232,
			Width = 84,
			Height = 30
		};
		checkButton.Click += OnCheckClick;
		updateBox.Controls.Add(checkButton);
		installButton = new Button
		{
			Text = "立即更新",
			Left = 428,
			Top = 232,
			Width = 84,
			Height = 30,
			Enabled = false
		};
		installButton.Click += OnInstallClick;
		updateBox.Controls.Add(installButton);
		Button closeButton = new Button
		{
			Text = "关闭",
			Left = 456,
			Top = top + 4,
			Width = 90,
			Height = 30,
			DialogResult = DialogResult.OK
		};
		Controls.Add(closeButton);
		AcceptButton = closeButton;
		CancelButton = closeButton;
	}

	private static void AddInfoRow(Control control, ref int top, string label, string value)
	{
		control.Controls.Add(new Label
		{
			Text = label + "：",
			Left = 16,
			Top = top,
			Width = 76,
			Height = 20,
			ForeColor = Color.DimGray
		});
		control.Controls.Add(new Label
		{
			Text = value,
			Left = 96,
			Top = top,
			Width = 420,
			Height = 20,
			AutoEllipsis = true
		});
		top += 26;
	}

	private static string GetCurrentVersion()
	{
		try
		{
			return UpdateClient.CurrentVersion;
		}
		catch
		{
			return "未知";
		}
	}

	private static string FormatEdition(string edition)
	{
		switch ((edition ?? "").Trim().ToLowerInvariant())
		{
		case "pro":
			return "专业版（全功能）";
		case "standard":
			return "标准版";
		case "":
			return "免费版（未开通套餐）";
		default:
			return edition;
		}
	}

	private string FormatExpiryStatus()
	{
		if (!authState.ExpiresAt.HasValue)
		{
			return "永久有效";
		}
		TimeSpan timeSpan = authState.ExpiresAt.Value - DateTime.Now;
		if (timeSpan <= TimeSpan.Zero)
		{
			return "已过期";
		}
		int num = (int)Math.Ceiling(timeSpan.TotalDays);
		if (num > 7)
		{
			return "正常（还剩 " + num + " 天）";
		}
		return "即将到期（还剩 " + num + " 天）";
	}

	private static string ShortenDeviceId(string id)
	{
		if (string.IsNullOrWhiteSpace(id))
		{
			return "（未记录）";
		}
		string text = id.Trim();
		if (text.Length > 12)
		{
			return text.Substring(0, 8) + "…";
		}
		return text;
	}
}
