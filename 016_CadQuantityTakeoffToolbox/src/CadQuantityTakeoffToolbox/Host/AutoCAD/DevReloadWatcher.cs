/*
 * Watches one request file, reload.request under the roaming application-data folder in a CadQto
 * subfolder, and turns each write to it into one Requested event. File-system events only restart
 * a one-shot timer, so a burst of writes produces a single Poll 400 ms after the last one. Poll
 * runs on a thread-pool timer thread, reads and deletes the file, and raises Requested with its
 * trimmed lines, leaving out blank lines and lines starting with '#'. If setup throws, the watcher
 * stays null and IsActive reports false. After Dispose, any callback still pending returns early
 * because it checks _disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD
{
    public sealed class DevReloadWatcher : IDisposable
    {
        private const int DebounceMs = 400;
        private const string RequestFileName = "reload.request";

        private readonly FileSystemWatcher _watcher;
        private readonly Timer _debounce;
        private volatile bool _disposed;

        public event Action<string[]> Requested;

        public bool IsActive => _watcher != null;

        public static string RequestPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", RequestFileName);

        public DevReloadWatcher()
        {
            try
            {
                var dir = Path.GetDirectoryName(RequestPath);
                Directory.CreateDirectory(dir);
                // The timer is created disarmed, with both times infinite, and runs only when
                // Change arms it.
                _debounce = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
                _watcher = new FileSystemWatcher(dir, RequestFileName)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                };
                _watcher.Changed += OnTouched;
                _watcher.Created += OnTouched;
                _watcher.Renamed += OnTouched;
                // Close the startup race: a request written between a previous process's exit
                // and this watcher arming has already fired its only event.
                if (File.Exists(RequestPath)) { try { _debounce.Change(3000, Timeout.Infinite); } catch { } }
            }
            catch
            {
                _watcher = null;
            }
        }

        private void OnTouched(object sender, FileSystemEventArgs e)
        {
            if (_disposed) return;
            // Each event pushes the due time back to a full 400 ms, and the timer fires once
            // rather than repeating. If Dispose has already freed the timer, the resulting
            // ObjectDisposedException is swallowed.
            try { _debounce?.Change(DebounceMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void Poll()
        {
            if (_disposed) return;
            string[] lines = null;
            // Allows up to 10 tries with 60 ms between them, about 600 ms in all, because the
            // writer may still hold the file open.
            for (int attempt = 0; attempt < 10 && lines == null; attempt++)
            {
                try
                {
                    if (!File.Exists(RequestPath)) return;
                    lines = File.ReadAllLines(RequestPath);
                    // The file is deleted so the same request is not read twice. If Delete throws
                    // an IOException, lines is already set, so the loop ends: the request is still
                    // delivered but the file stays in place.
                    File.Delete(RequestPath);
                }
                catch (IOException)
                {
                    Thread.Sleep(60);
                }
                catch
                {
                    // Any error other than an IOException, such as being denied access, abandons
                    // this poll without raising the event.
                    return;
                }
            }
            if (lines == null || lines.Length == 0) return;
            var requests = new List<string>(lines.Length);
            foreach (var raw in lines)
            {
                var line = raw?.Trim();
                // For example, "  Foo " becomes "Foo", while "" and "# note" are skipped.
                if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                requests.Add(line);
            }
            if (requests.Count == 0) return;
            // A subscriber's exception is swallowed so it cannot escape onto the timer thread.
            try { Requested?.Invoke(requests.ToArray()); }
            catch { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
            }
            catch { }
            try { _debounce?.Dispose(); } catch { }
        }
    }
}
