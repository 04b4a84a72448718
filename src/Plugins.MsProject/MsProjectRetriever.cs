/*
 * Reports the document open in a running Word instance for document tracking. CheckForProcess
 * limits it to processes named winword. GetDocumentInfo then attaches to the active Word COM
 * object, reads the active document's full path and builds a DocumentInfo from it. A busy Word or
 * a blank path yields null.
 */
using ManicTime.Client.Tracker;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Runtime.InteropServices;

namespace Plugins.MsProject
{
  [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Enabled)]
  public class MsProjectRetriever : DocumentRetreiverBase
  {
        private readonly Dictionary<string, DocumentInfo> reretered = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// The comparison ignores case, so "WINWORD" matches as well.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application) => string.Equals(application.ProcessName, "winword", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// ErrorCode is a signed int, so it is cast to uint before comparing with this constant,
        /// which is larger than int.MaxValue.
        /// </summary>
        const uint RpcServerCallRetryLater = 0x8001010A;

        /// <summary>
        /// A Word that is busy answers RpcServerCallRetryLater; that counts as no document for now.
        /// </summary>
        protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                // COM errors other than the busy code are not caught here and reach the caller.
                return GetActiveWord();
            }
            catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
            {
                return null;
            }
        }

        private DocumentInfo? GetActiveWord()
        {
            dynamic? activeWordApplicationObject = null;

            try
            {
                activeWordApplicationObject = MarshalEx.GetActiveObject("Word.Application");

                var activeDocument = ReflectionDynamicWrapperExtension.ToReflectionDynamicWrapper(activeWordApplicationObject).ActiveDocument;
                // For example, a fullName of C:\Docs\Plan.docx gives the group name Plan and the
                // document name C:\Docs\Plan.docx.
                var fullName = ReflectionDynamicWrapperExtension.ToReflectionDynamicWrapper(activeDocument).FullName;
                if (string.IsNullOrWhiteSpace(fullName))
                    return null;

                return new DocumentInfo
                {
                    DocumentType = "MAM",
                    DocumentGroupName = Path.GetFileNameWithoutExtension(fullName),
                    DocumentName = fullName
                };
            }
            finally
            {
                // The null check covers a GetActiveObject call that throws before anything is
                // assigned.
                if (activeWordApplicationObject != null)
                    Marshal.ReleaseComObject(activeWordApplicationObject);
            }
        }

  }
}
