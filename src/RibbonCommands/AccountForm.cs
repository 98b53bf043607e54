/*
 * Shows a modal account dialog whose layout is built from the auth state, and checks for and
 * installs updates. CheckUpdatesAsync stores its result in the updateInfo field, and
 * InstallUpdateAsync reads that field, so installing needs a prior check that found an update with
 * a download URL. An install downloads the installer to a temp folder, checks its MD5 when one is
 * given, starts it and closes the dialog. Every status message goes to the same status label.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Updates;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RibbonCommands;

internal sealed partial class AccountForm : Form
{
	/// <summary>
	/// Never null, because the constructor substitutes an empty AuthState.
	/// </summary>
	private readonly AuthState authState;
	private Label currentVersionLabel;
	private Label latestVersionLabel;
	private TextBox releaseNotesBox;
	private Button checkButton;
	private Button installButton;
	private Label statusLabel;
	/// <summary>
	/// Holds the most recent check result, or null after a failed check, and gates
	/// InstallUpdateAsync.
	/// </summary>
	private UpdateClient.UpdateInfo updateInfo;

	private AccountForm(AuthState state)
	{
		// Must be assigned before InitializeComponent, because the layout reads the account fields
		// from it.
		authState = state ?? new AuthState();
		InitializeComponent();
		Load += OnFormLoad;
	}

	/// <summary>
	/// The using disposes the form once the modal dialog returns.
	/// </summary>
	public static void Show(AuthState state)
	{
		using AccountForm form = new AccountForm(state);
		Application.ShowModalDialog(form);
	}

	/// <summary>
	/// Silent only blanks the "already up to date" message. Errors and available updates are still
	/// shown.
	/// </summary>
	private async Task CheckUpdatesAsync(bool silent)
	{
		checkButton.Enabled = false;
		statusLabel.ForeColor = System.Drawing.Color.DimGray;
		statusLabel.Text = "正在检查…";
		try
		{
			// Resuming on the captured context keeps the label and button updates below on the UI
			// thread. A null result is reported as the server being unreachable.
			UpdateClient.UpdateInfo updateInfo2 = (updateInfo = await UpdateClient.CheckAsync().ConfigureAwait(continueOnCapturedContext: true));
			if (updateInfo2 == null)
			{
				latestVersionLabel.Text = "最新版本：检查失败（网络不可用）";
				statusLabel.Text = "连不上更新服务器，稍后重试。";
				statusLabel.ForeColor = System.Drawing.Color.Firebrick;
				installButton.Enabled = false;
				return;
			}
			latestVersionLabel.Text = "最新版本：" + updateInfo2.LatestVersion + (string.IsNullOrEmpty(updateInfo2.ReleaseDate) ? "" : $"（{updateInfo2.ReleaseDate}）");
			if (!updateInfo2.HasUpdate)
			{
				releaseNotesBox.Text = "已是最新版本。";
				statusLabel.Text = (silent ? "" : "当前已是最新版本。");
				statusLabel.ForeColor = System.Drawing.Color.ForestGreen;
				installButton.Enabled = false;
				return;
			}
			releaseNotesBox.Text = (string.IsNullOrWhiteSpace(updateInfo2.ReleaseNotes) ? "（无更新说明）" : updateInfo2.ReleaseNotes);
			if (updateInfo2.FileSize > 0)
			{
				// FileSize is in bytes, so 5,242,880 bytes shows as "5.0 MB".
				statusLabel.Text = "可更新到 " + updateInfo2.LatestVersion + "，安装包 " + ((double)updateInfo2.FileSize / 1048576.0).ToString("0.0") + " MB";
			}
			else
			{
				statusLabel.Text = "可更新到 " + updateInfo2.LatestVersion;
			}
			statusLabel.ForeColor = System.Drawing.Color.SteelBlue;
			installButton.Enabled = true;
		}
		catch (Exception ex)
		{
			statusLabel.Text = "检查更新出错：" + ex.Message;
			statusLabel.ForeColor = System.Drawing.Color.Firebrick;
			installButton.Enabled = false;
		}
		finally
		{
			checkButton.Enabled = true;
		}
	}

	private async Task InstallUpdateAsync()
	{
		if (updateInfo == null || !updateInfo.HasUpdate || string.IsNullOrEmpty(updateInfo.DownloadUrl))
		{
			return;
		}
		if (MessageBox.Show(this, "将下载 " + updateInfo.LatestVersion + " 安装包并启动安装程序。\r\n\r\n安装程序会自动关闭 AutoCAD 完成替换，请先保存当前图纸。\r\n\r\n是否继续？", "安装更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
		{
			return;
		}
		installButton.Enabled = false;
		checkButton.Enabled = false;
		statusLabel.ForeColor = System.Drawing.Color.DimGray;
		string installerPath = null;
		bool downloaded = false;
		try
		{
			string folder = Path.Combine(Path.GetTempPath(), "CadQtoUpdate");
			Directory.CreateDirectory(folder);
			installerPath = Path.Combine(folder, "CadQto-Setup-" + updateInfo.LatestVersion + ".exe");
			string progressText = null;
			// The synchronous Send and Read run on a pool thread so the dialog stays responsive.
			// The infinite timeout stops a slow, large download from being cut off.
			await Task.Run(() =>
			{
				using HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, updateInfo.DownloadUrl);
				using HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
				response.EnsureSuccessStatusCode();
				// Content-Length comes first, then FileSize. If the total is zero or unknown, no
				// progress text is shown.
				long total = response.Content.Headers.ContentLength ?? updateInfo.FileSize;
				using Stream source = response.Content.ReadAsStream();
				using FileStream target = File.Create(installerPath);
				byte[] buffer = new byte[81920];
				long received = 0L;
				int read;
				int lastPercent = -1;
				while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					target.Write(buffer, 0, read);
					received += read;
					if (total > 0)
					{
						// Integer percent: 3,000,000 of 12,000,000 bytes gives 25. Posting only on
						// change caps the UI updates at about 101.
						int percent = (int)(received * 100 / total);
						if (percent != lastPercent)
						{
							lastPercent = percent;
							progressText = "下载中… " + percent + "%（" + (received / 1048576.0).ToString("0.0") + " MB）";
							try
							{
								// An exception from BeginInvoke is ignored so the download itself
								// continues.
								BeginInvoke(new Action(() => statusLabel.Text = progressText));
							}
							catch
							{
							}
						}
					}
				}
			}).ConfigureAwait(continueOnCapturedContext: true);
			// Verification runs only when the server supplied an MD5, and the hex comparison
			// ignores case.
			if (!string.IsNullOrWhiteSpace(updateInfo.Md5) && !string.Equals(ComputeMd5(installerPath), updateInfo.Md5, StringComparison.OrdinalIgnoreCase))
			{
				TryDeleteFile(installerPath);
				statusLabel.Text = "安装包校验失败（md5 不符），已删除下载文件，请重试。";
				statusLabel.ForeColor = System.Drawing.Color.Firebrick;
				return;
			}
			// Set only after verification, so the catch block can tell a complete installer, which
			// it keeps, from a partial one, which it deletes.
			downloaded = true;
			statusLabel.Text = "下载完成，正在启动安装程序…";
			statusLabel.ForeColor = System.Drawing.Color.ForestGreen;
			try
			{
				// Removes the file's Zone.Identifier alternate data stream. Any failure, such as
				// the stream not existing, is ignored.
				File.Delete(installerPath + ":Zone.Identifier");
			}
			catch
			{
			}
			Process.Start(new ProcessStartInfo
			{
				FileName = installerPath,
				Arguments = "/SILENT /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /NORESTART",
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName(installerPath)
			});
			MessageBox.Show(this, "安装程序已启动，AutoCAD 会自动关闭。\r\n\r\n安装完成后重新打开 AutoCAD 即为新版本。", "用户中心", MessageBoxButtons.OK, MessageBoxIcon.Information);
			DialogResult = DialogResult.OK;
			Close();
		}
		catch (Exception ex)
		{
			statusLabel.Text = "更新失败：" + ex.Message;
			statusLabel.ForeColor = System.Drawing.Color.Firebrick;
			// A complete download is kept and its path shown for a manual run. Install is
			// re-enabled so the user can retry.
			if (downloaded && !string.IsNullOrEmpty(installerPath) && File.Exists(installerPath))
			{
				MessageBox.Show(this, "安装包已下载完成，但自动安装没有启动成功。" + Environment.NewLine + Environment.NewLine + "请手动运行：" + Environment.NewLine + installerPath + Environment.NewLine + Environment.NewLine + "（安装前请先保存图纸并关闭 AutoCAD）", "用户中心", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			else if (!downloaded && !string.IsNullOrEmpty(installerPath))
			{
				TryDeleteFile(installerPath);
			}
			installButton.Enabled = true;
		}
		finally
		{
			checkButton.Enabled = true;
		}
	}
}
