// Stand-in for the CAD host's documents (Autodesk.AutoCAD.ApplicationServices), the members the MCP
// tools call: a document's native pointer (a value of its own per document), closing through
// DocumentExtension, and opening through DocumentCollectionExtension.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Document
    {
        private static long _lastPointer;
        private readonly IntPtr _pointer = new IntPtr(System.Threading.Interlocked.Increment(ref _lastPointer));
        public IntPtr UnmanagedObject => _pointer;
    }

    public static partial class DocumentExtension
    {
        public static void CloseAndDiscard(Document doc) => doc.CloseAndDiscard();
        public static void CloseAndSave(Document doc, string fileName) => doc.CloseAndSave(fileName);
    }

    public static partial class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly) => docs.Open(fileName, forReadOnly);
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly, string password) => docs.Open(fileName, forReadOnly, password);
    }
}
