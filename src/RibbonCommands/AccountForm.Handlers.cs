/*
 * Account form helpers and event handlers: hashing a file's contents to lowercase hex, deleting a
 * file while ignoring errors, and async handlers that run a silent update check on load, a
 * non-silent check on the button, or an install.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RibbonCommands;

partial class AccountForm
{
	private static string ComputeMd5(string path)
	{
		using MD5 md5 = MD5.Create();
		using FileStream fileStream = File.OpenRead(path);
		byte[] array = md5.ComputeHash(fileStream);
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(array.Length * 2);
		byte[] array2 = array;
		foreach (byte b in array2)
		{
			// "x2" writes each byte as two lowercase hex digits, so the 16-byte MD5 digest yields
			// 32 characters.
			stringBuilder.Append(b.ToString("x2"));
		}
		return stringBuilder.ToString();
	}

	private static void TryDeleteFile(string path)
	{
		// Any deletion error is swallowed, so callers get no signal that the file remains.
		try
		{
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch
		{
		}
	}

	private async void OnFormLoad(object sender, EventArgs e)
	{
		await CheckUpdatesAsync(silent: true);
	}

	private async void OnCheckClick(object sender, EventArgs e)
	{
		await CheckUpdatesAsync(silent: false);
	}

	private async void OnInstallClick(object sender, EventArgs e)
	{
		await InstallUpdateAsync();
	}
}
