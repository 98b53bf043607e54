/*
 * Installs, enables, disables and uninstalls feature packages, always returning an InstallOutcome
 * with a user-facing message instead of throwing. InstallAsync runs Install on the thread pool.
 * Install downloads the .cqpkg into its own temp folder and checks it against the catalog entry's
 * size and hash when those are given. It then extracts the package, confirms the manifest id, lets
 * FeatureInstaller verify the manifest with the embedded publisher key and install it, and records
 * the version and enabled state in FeatureStore. SetEnabled and Uninstall act only when the store
 * already has the id.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CadQuantityTakeoffToolbox.Launcher.Models;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Launcher.Services;

/// <summary>
/// Every outcome built in this file has NeedRestart false. Fail gives Ok false with just a message.
/// </summary>
public sealed class InstallOutcome
{
    public string Message { get; init; } = "";
    public bool Ok { get; init; }
    public bool NeedRestart { get; init; }
    public static InstallOutcome Fail(string msg) => new() { Ok = false, Message = msg };
}

/// <summary>
/// 功能包安装管线：下载 .cqpkg → 核对大小与整包哈希 → 解包 →
/// FeatureInstaller 验签并安装 → FeatureStore 登记版本与启用态。
/// </summary>
public static class PackageInstaller
{
    // 发行方公钥（用于 manifest 验签；公钥可分发）。
    private const string PublisherPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAmMCwlNzJqyaAlcUhb97z\n" +
        "fSxpVr7FLtZhjSpX+M/CygpWLWLrfKjj7LCZuYzu0LFXmxGZL+TMuCcsqywY1334\n" +
        "8AgpV/uiph3ZQywqylT7xqBUnQd6G9rtlS08rLmBIf4mo1Vi2ne4xis989cJI8vy\n" +
        "9vgytKWsA42/VIuv6d0vPNememwfgZypgLMDM2rk5HhPF9vxek0TMzxkFb7OiTUu\n" +
        "d85fPgnmm1PAV3YPROS22p7/48iBB6/cgUVWYnSa/3YRA6N/6d8yx7tlVngMtnR/\n" +
        "E26HYAuLEzkyWEgHrZXRu2UA48InrbDtD/g6wDvKD/Xru0gsgpjxSySSAAw/OJAe\n" +
        "fis3gaqc5h+c9XbPREZAYkCxnp5YxrzcE/mzUkECUddPpMFJd6PxD6+AnzZ69Ipl\n" +
        "D/d5JNA/Rrrv6mWih/b/EJHyXl6RXuTxKinRdVhPokyfegptRWkODR4IqC08wFzN\n" +
        "dIQNxaxhi1JECrauXoFRyUq71CMkvu/Yrv2o+DMuKY0JAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>下载 → 解包 → 安装（带进度回调；文案已面向用户）。</summary>
    public static Task<InstallOutcome> InstallAsync(PackageItem item, string featuresRoot,
        IProgress<string>? progress = null)
    {
        // 整条管线同步 I/O（下载/解压/验签/散列）→ 丢线程池，别阻塞启动器 UI。
        return Task.Run(() => Install(item, featuresRoot, progress));
    }

    private static InstallOutcome Install(PackageItem item, string featuresRoot, IProgress<string>? progress)
    {
        if (item == null) return InstallOutcome.Fail("条目为空");
        if (string.IsNullOrWhiteSpace(item.DownloadUrl)) return InstallOutcome.Fail("该条目没有下载地址（可能未登录或已下架）");

        // The first 8 hex digits of a new Guid keep concurrent installs out of each other's files.
        // The folder is removed in the finally on every path.
        var tempRoot = Path.Combine(Path.GetTempPath(), "cadqto_ui_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(tempRoot);
            var cqpkg = Path.Combine(tempRoot, "package.cqpkg");

            progress?.Report("正在下载…");
            new PackageDownloader().FetchToFile(item.DownloadUrl!, cqpkg);

            // 索引携带 size/sha256 → 先挡掉在途损坏。
            var fileInfo = new FileInfo(cqpkg);
            // A Size of 0 or less skips the check. For example, an expected 1024 bytes with 1000
            // downloaded fails here, before any hashing.
            if (item.Size > 0 && fileInfo.Length != item.Size)
                return InstallOutcome.Fail($"包大小不符（期望 {item.Size}，实际 {fileInfo.Length}）");
            // Hex case is ignored, so upper- and lower-case digests match. An empty Sha256 skips
            // the check.
            if (!string.IsNullOrEmpty(item.Sha256) &&
                !string.Equals(FeatureInstaller.Sha256File(cqpkg), item.Sha256, StringComparison.OrdinalIgnoreCase))
                return InstallOutcome.Fail("整包哈希不符（下载损坏或被替换）");

            progress?.Report("正在解压…");
            var extracted = Path.Combine(tempRoot, "extracted");
            PackageArchive.Extract(cqpkg, extracted);

            var manifestPath = Path.Combine(extracted, "manifest.json");
            if (!File.Exists(manifestPath)) return InstallOutcome.Fail("包内缺少 manifest.json");
            var manifest = FeatureManifest.FromFile(manifestPath);
            // Stops a package whose manifest names a different id from being installed under this
            // catalog entry. The comparison ignores case.
            if (!string.Equals(manifest.Id, item.Id, StringComparison.OrdinalIgnoreCase))
                return InstallOutcome.Fail($"包内 id 与目录不符（{manifest.Id} != {item.Id}）");

            progress?.Report("正在校验签名并安装…");
            var verifier = RsaManifestVerifier.FromPublicKeyPem(PublisherPublicKey);
            var installer = new FeatureInstaller(featuresRoot, verifier);

            // 已装且版本不同 = 升级（文案分开报）。
            var priorInstall = FeatureStore.Open(featuresRoot).Find(manifest.Id);
            var isUpgrade = priorInstall != null &&
                !string.Equals(priorInstall.Version, manifest.Version, StringComparison.OrdinalIgnoreCase);
            // overwrite lets a reinstall or upgrade replace files already present.
            var result = installer.Install(extracted, manifest, overwrite: true);
            if (!result.Ok) return InstallOutcome.Fail(result.Message);

            // 登记版本与启用态（沿用原启用态，新装默认启用）。
            var store = FeatureStore.Open(featuresRoot);
            // An existing package keeps its enabled flag; a first install is enabled.
            store.MarkInstalled(manifest.Id, manifest.Version, priorInstall?.Enabled ?? true);

            var msg = isUpgrade
                ? $"已升级到 v{manifest.Version}（原 v{priorInstall!.Version}）· 运行中的 CAD 会自动生效"
                : $"已安装 v{manifest.Version} · 运行中的 CAD 会自动生效";
            return new InstallOutcome { Ok = true, Message = msg, NeedRestart = false };
        }
        catch (Exception e)
        {
            // Any exception in the pipeline becomes a failed outcome of the form "TypeName:
            // message".
            return InstallOutcome.Fail(e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Cleanup errors are ignored, so a leftover temp folder never changes the returned
            // outcome.
            try { Directory.Delete(tempRoot, recursive: true); } catch { /* best-effort */ }
        }
    }

    /// <summary>启用/停用；运行中的 CAD 会自动生效。</summary>
    public static InstallOutcome SetEnabled(string id, bool enabled, string featuresRoot)
    {
        try
        {
            var store = FeatureStore.Open(featuresRoot);
            // An unknown id fails without writing to the store.
            if (store.Find(id) == null) return InstallOutcome.Fail("本机没有安装该包");
            store.MarkEnabled(id, enabled);
            return new InstallOutcome { Ok = true, Message = "已" + (enabled ? "启用" : "停用") + " · 运行中的 CAD 会自动生效", NeedRestart = false };
        }
        catch (Exception e) { return InstallOutcome.Fail(e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>卸载：删除已装文件并从本机登记中移除。</summary>
    public static InstallOutcome Uninstall(string id, string featuresRoot)
    {
        try
        {
            var store = FeatureStore.Open(featuresRoot);
            var existing = store.Find(id);
            if (existing == null) return InstallOutcome.Fail("本机没有安装该包");

            var installer = new FeatureInstaller(featuresRoot, RsaManifestVerifier.FromPublicKeyPem(PublisherPublicKey));
            // Files are removed using the version recorded in the store. If this throws, the catch
            // runs and the store entry is kept.
            installer.Uninstall(id, existing.Version);
            store.Remove(id);
            return new InstallOutcome { Ok = true, Message = "已卸载（曾装 v" + existing.Version + "）· 运行中的 CAD 会自动生效", NeedRestart = false };
        }
        catch (Exception e) { return InstallOutcome.Fail(e.GetType().Name + ": " + e.Message); }
    }
}
