// Stand-in for the CAD host's drawing properties (Autodesk.AutoCAD.DatabaseServices.
// DatabaseSummaryInfo and its builder): title, subject, author, keywords, comments, last saved by,
// revision, hyperlink base and custom properties, kept with the drawing (an Xrecord under the
// named-object dictionary key CADSTANDIN_SUMMARYINFO, as the host keeps them in the file header).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DatabaseSummaryInfoBuilder b)
        {
            Title = b.Title ?? ""; Subject = b.Subject ?? ""; Author = b.Author ?? ""; Keywords = b.Keywords ?? ""; Comments = b.Comments ?? "";
            LastSavedBy = b.LastSavedBy ?? ""; RevisionNumber = b.RevisionNumber ?? ""; HyperlinkBase = b.HyperlinkBase ?? "";
            _custom = b.CustomPropertyTable.Cast<DictionaryEntry>().ToDictionary(e => Convert.ToString(e.Key), e => Convert.ToString(e.Value));
        }
        private readonly Dictionary<string, string> _custom;
        public string Title { get; }
        public string Subject { get; }
        public string Author { get; }
        public string Keywords { get; }
        public string Comments { get; }
        public string LastSavedBy { get; }
        public string RevisionNumber { get; }
        public string HyperlinkBase { get; }
        public int NumberOfCustomProperties => _custom.Count;
        public IDictionaryEnumerator CustomProperties => new Hashtable(_custom).GetEnumerator();
        public void GetCustomSummaryInfo(int index, out string key, out string value) { var kv = _custom.ElementAt(index); key = kv.Key; value = kv.Value; }
        public string GetCustomSummaryInfo(string key) => _custom.TryGetValue(key, out var v) ? v : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: " + key);
    }

    public partial class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder() { }
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            Title = info.Title; Subject = info.Subject; Author = info.Author; Keywords = info.Keywords; Comments = info.Comments;
            LastSavedBy = info.LastSavedBy; RevisionNumber = info.RevisionNumber; HyperlinkBase = info.HyperlinkBase;
            var e = info.CustomProperties;
            while (e.MoveNext()) CustomPropertyTable[e.Key] = e.Value;
        }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
        public string Comments { get; set; }
        public string LastSavedBy { get; set; }
        public string RevisionNumber { get; set; }
        public string HyperlinkBase { get; set; }
        public IDictionary CustomPropertyTable { get; } = new OrderedDictionary();
        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo(this);
    }

    public partial class Database
    {
        private const string SummaryKey = "CADSTANDIN_SUMMARYINFO";

        public DatabaseSummaryInfo SummaryInfo
        {
            get
            {
                var b = new DatabaseSummaryInfoBuilder();
                var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
                if (nod.Contains(SummaryKey) && nod.GetAt(SummaryKey).Target is Xrecord x && x.Data != null)
                {
                    var v = x.Data.AsArray();
                    string S(int i) => i < v.Length ? Convert.ToString(v[i].Value) : "";
                    b.Title = S(0); b.Subject = S(1); b.Author = S(2); b.Keywords = S(3); b.Comments = S(4);
                    b.LastSavedBy = S(5); b.RevisionNumber = S(6); b.HyperlinkBase = S(7);
                    for (int i = 8; i + 1 < v.Length; i += 2) b.CustomPropertyTable[S(i)] = S(i + 1);
                }
                return b.ToDatabaseSummaryInfo();
            }
            set
            {
                var vals = new List<TypedValue>();
                foreach (var s in new[] { value.Title, value.Subject, value.Author, value.Keywords, value.Comments, value.LastSavedBy, value.RevisionNumber, value.HyperlinkBase })
                    vals.Add(new TypedValue(1, s ?? ""));
                var e = value.CustomProperties;
                while (e.MoveNext()) { vals.Add(new TypedValue(1, Convert.ToString(e.Key))); vals.Add(new TypedValue(1, Convert.ToString(e.Value))); }
                // The setter leaves a CADSTANDIN_SUMMARYINFO Xrecord among the named-object
                // dictionary's entries, so code that lists or purges that dictionary sees it; the
                // host keeps summary info in the file header, so its dictionary holds no such
                // entry.
                var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
                if (nod.Contains(SummaryKey)) ((Xrecord)nod.GetAt(SummaryKey).Target).Data = new ResultBuffer(vals.ToArray());
                else nod.SetAt(SummaryKey, new Xrecord { Data = new ResultBuffer(vals.ToArray()) });
            }
        }
    }
}
