/*
 * Watches installed.json in a given features folder and raises Changed once, 800 ms after the last
 * write, create or rename. Pause and Resume keep a nesting counter. While it is above zero, file
 * events do not arm the timer, and a timer that fires is dropped, so those changes are lost and
 * are not replayed on Resume. A blank or missing folder leaves both the watcher and the timer
 * null, and IsActive is false.
 */
using System;
using System.IO;
using System.Threading;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD
{
    public sealed class FeatureHotplugWatcher : IDisposable
    {
        private const int DebounceMs = 800;

        private readonly FileSystemWatcher _watcher;
        private readonly Timer _debounce;
        private int _pauseCount;
        private bool _disposed;

        public event Action Changed;

        public bool IsActive => _watcher != null;

        public FeatureHotplugWatcher(string featuresRoot)
        {
            if (string.IsNullOrWhiteSpace(featuresRoot) || !Directory.Exists(featuresRoot)) return;
            _debounce = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                _watcher = new FileSystemWatcher(featuresRoot, "installed.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                };
                _watcher.Changed += OnTouched;
                _watcher.Created += OnTouched;
                _watcher.Renamed += OnTouched;
            }
            catch
            {
                _watcher = null;
            }
        }

        public void Pause() { Interlocked.Increment(ref _pauseCount); }

        public void Resume()
        {
            // An unmatched Resume would take the count to -1, so it is reset to 0. Otherwise the
            // next Pause would not actually pause.
            if (Interlocked.Decrement(ref _pauseCount) < 0) Interlocked.Exchange(ref _pauseCount, 0);
        }

        private void OnTouched(object sender, FileSystemEventArgs e)
        {
            // This is checked both here and again in Fire, so a pause that starts after the timer
            // was armed still suppresses the event.
            if (_disposed || Volatile.Read(ref _pauseCount) > 0) return;
            try { _debounce?.Change(DebounceMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        private void Fire()
        {
            if (_disposed || Volatile.Read(ref _pauseCount) > 0) return;
            try { Changed?.Invoke(); }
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
