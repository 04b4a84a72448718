/*
 * Raises Changed when one file may have changed, using two FileSystemWatchers rooted at the file's
 * grandparent directory with subdirectories included. The first is filtered by file name, and
 * OnChanged keeps only events whose full path matches the watched path, ignoring case. The second
 * sees renames anywhere under that root, and HandleRename reacts when the parent folder is renamed
 * to or from the file's directory while the file exists there, or when the file itself is renamed
 * away. Start, Stop and OnChanged share _lock.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly object _lock = new object();
    /// <summary>
    /// Starts as a no-op delegate, and subscribers can't remove it, so RaiseEvent always has a
    /// target.
    /// </summary>
    private EventHandler _changed = (_, __) => {};
    private FileSystemWatcher? _watcher;
    private FileSystemWatcher? _watcherOnDirectory;
    private readonly string _path;
    private readonly string _fileName;
    private readonly string _fileDirectory;
    private readonly string _watchedDirectory;
    
    public event EventHandler Changed
    {
        add
        {
            EventHandler prevHandler;
            EventHandler newHandler;
            // Lock-free update: it retries whenever another thread replaced _changed between the
            // read and the swap.
            do
            {
                prevHandler = _changed;
                newHandler = (EventHandler)Delegate.Combine(prevHandler, value);
            } while (Interlocked.CompareExchange(ref _changed, newHandler, prevHandler) != prevHandler);
        }
        remove
        {
            EventHandler prevHandler;
            EventHandler newHandler;
            do
            {
                prevHandler = _changed;
                newHandler = (EventHandler)Delegate.Remove(prevHandler, value)!;
            } while (Interlocked.CompareExchange(ref _changed, newHandler, prevHandler) != prevHandler);
        }
    }
    
    public CustomTitleFileWatcher(string path)
    {
        _path = path;
        // Grandparent directory, e.g. "C:\a\b\t.txt" gives "C:\a", so a rename of "b" is still
        // inside the watched tree.
        _watchedDirectory = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
        _fileName = Path.GetFileName(path)!;
        _fileDirectory = Path.GetDirectoryName(path)!;
    }
    
    public void Start()
    {
        lock (_lock)
        {
            // Make sure the watcher is stopped before starting a new one
            Stop();
            
            try
            {
                _watcher = new FileSystemWatcher(_watchedDirectory, _fileName)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };
                
                _watcher.Changed += OnChanged;
                _watcher.Created += OnChanged;
                _watcher.Deleted += OnChanged;
                _watcher.Renamed += OnChanged;

                _watcherOnDirectory = new FileSystemWatcher(_watchedDirectory)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };
                
                _watcherOnDirectory.Renamed += HandleRename;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_watcher != null)
            {
                // Events are switched off before the handlers are detached and the watcher is
                // disposed.
                _watcher.EnableRaisingEvents = false;

                _watcher.Changed -= OnChanged;
                _watcher.Created -= OnChanged;
                _watcher.Deleted -= OnChanged;
                _watcher.Renamed -= OnChanged;

                _watcher.Dispose();
                _watcher = null;
            }

            if (_watcherOnDirectory != null)
            {
                _watcherOnDirectory.EnableRaisingEvents = false;
                _watcherOnDirectory.Renamed -= HandleRename;
                _watcherOnDirectory.Dispose();
                _watcherOnDirectory = null;
            }
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        lock (_lock)
        {
            // A null watcher means Stop has run, so late events are ignored.
            if (_watcher != null)
            {
                if (String.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    RaiseEvent();
                }
            }
        }
    }
    
    private void HandleRename(object sender, RenamedEventArgs e)
    {
        // Both directory cases check the renamed path e.FullPath, so the event fires only if the
        // file is present in the folder's new location.
        if (string.Compare(e.OldFullPath, _fileDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
            string.Compare(e.FullPath, _fileDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
            string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
        {
            RaiseEvent();
        }
    }
    
    private void RaiseEvent()
    {
        // Handlers run synchronously on the watcher's thread, and when called from OnChanged this
        // happens while _lock is held.
        _changed.Invoke(this, EventArgs.Empty);
    }
}
