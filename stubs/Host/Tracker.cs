// Stand-in for the host program's document tracker: the types a document retriever receives and
// returns, and the COM helpers that the retrievers of running programs use.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The foreground window the tracker asks about.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; } = "";
        public string WindowTitle { get; set; } = "";
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
    }

    /// <summary>The document a window shows: DocumentName within DocumentGroupName.</summary>
    public class DocumentInfo
    {
        public string? DocumentType { get; set; }
        public string? DocumentGroupName { get; set; }
        public string? DocumentName { get; set; }
    }

    public interface IDocumentRetreiver
    {
        /// <summary>The window's document, or null when this retriever does not know it.</summary>
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        Enabled,
        WindowHandle,
    }

    /// <summary>Tells the host how to cache a retriever's answers and in which order to ask it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; } = DocumentCacheOption.Enabled;
        public int CallOrder { get; set; } = 100;
    }

    /// <summary>A document found for a window; it stands for that window while the cache option allows it.</summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo _application;
        private readonly DocumentCacheOption _option;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
        {
            _application = applicationInfo;
            Document = documentInfo;
            _option = option;
        }

        public DocumentInfo Document { get; }

        /// <summary>An entry made without caching is never reused.</summary>
        public bool IsUpToDate() => _option != DocumentCacheOption.None;

        /// <summary>Same process and same window title as the window the document was found for.</summary>
        public bool IsMatch(ApplicationInfo applicationInfo) =>
            string.Equals(applicationInfo.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && applicationInfo.WindowTitle == _application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Asks the running program for its document only when the window belongs to it.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetDocumentInfo(ApplicationInfo application);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running instance registered under progId. There is no COM here, so none is ever found.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of {progId}", unchecked((int)0x800401E3));
    }
}

namespace ManicTime.Client.Tracker
{
    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Wraps a late-bound object so that dynamic property reads go through reflection.</summary>
        public static dynamic? ToReflectionDynamicWrapper(object? target) => target is null ? null : new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object? result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
