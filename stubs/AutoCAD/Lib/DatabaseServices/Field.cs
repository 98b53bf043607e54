// Stand-in for the CAD host's field (Autodesk.AutoCAD.DatabaseServices.Field): a field code such as
// %<\AcVar Filename>% or %<\AcExpr 1+1>%, and FindField, which finds the next field expression in a
// text. A field object attached to an entity sits in its extension dictionary (ACAD_FIELD/TEXT).
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Field : DBObject
    {
        private string _code = "";
        public Field() { }
        public Field(string value) : this(value, false) { }
        public Field(string value, bool textField)
        {
            var code = (value ?? "").Trim();
            if (code.StartsWith("%<") && code.EndsWith(">%")) code = code.Substring(2, code.Length - 4);
            if (code.Length == 0 || code.Contains("%<") || code.Contains(">%") || (code.StartsWith("\\") && code.Split(' ')[0].Length < 2))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: field code " + value);
            _code = "%<" + code + ">%";
        }
        public string GetFieldCode() => _code;
        public void SetFieldCode(string code) { Db?.TransactionManager.NoteOpenForWrite(this); _code = code ?? ""; }

        /// <summary>The next field expression in text at or after startPos: its first and last character index.</summary>
        public static bool FindField(string text, int startPos, ref int startIndex, ref int endIndex)
        {
            if (string.IsNullOrEmpty(text) || startPos < 0 || startPos >= text.Length) return false;
            int s = text.IndexOf("%<", startPos, System.StringComparison.Ordinal);
            if (s < 0) return false;
            int depth = 0;
            for (int i = s; i + 1 < text.Length; i++)
            {
                if (text[i] == '%' && text[i + 1] == '<') { depth++; i++; continue; }
                if (text[i] == '>' && text[i + 1] == '%' && --depth == 0) { startIndex = s; endIndex = i + 1; return true; }
            }
            return false;
        }

        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("code", _code); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _code = f.Str("code", ""); }
    }
}
