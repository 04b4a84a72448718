/*
 * Holds at most one resolved document for a window, plus a retry counter for jump list lookups. A
 * cached document is returned only while the base cache reports it up to date and the window
 * handle and application still match; otherwise it is discarded and the counter reset.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    private CachedDocument? _cachedDocument;
    public int _retryCount;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        _cachedDocument = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.WindowHandle);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo?  applicationInfo)
    {
        if (_cachedDocument is null)
        {
            return null;
        }

        if (!_cachedDocument.IsCurrentMatch(applicationInfo))
        {
            _cachedDocument = null;
            _retryCount = 0;
            return null;
        }

        return _cachedDocument.Document;
    }

    /// <summary>
    /// Each counted call drops the cached document; the result turns true on the sixth counted
    /// call, since 5 is not over the limit. Passing false only reads the state.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            _cachedDocument = null;
            _retryCount += 1;
        }

        return _retryCount > 5;
    }

    internal class CachedDocument : DocumentCache
    {
        public nint CachedWindowHandle { get; set; }

        public CachedDocument(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
        {
            CachedWindowHandle = applicationInfo.WindowHandle;
        }

        public bool IsCurrentMatch(ApplicationInfo? applicationInfo)
        {
            // No window matches no cached document.
            if (IsUpToDate())
            {
                // A null application or a different window handle fails before the base IsMatch
                // runs.
                if (applicationInfo is not null && applicationInfo.WindowHandle.Equals(CachedWindowHandle))
                {
                    return IsMatch(applicationInfo);
                }
            }

            return false;
        }
    }
}
