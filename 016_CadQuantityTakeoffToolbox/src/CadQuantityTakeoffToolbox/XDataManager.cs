/*
 * Stores and reads extended entity data (XData) on AutoCAD entities under named registered
 * applications: linked entity handles, a quantity-type formula string, a unit string, free-form
 * strings and key/value pairs. Each writer first registers its application name in the active
 * document's database through the caller's transaction. It then rebuilds the entity's XData by
 * copying every other application's section and appending a fresh section for its own name at the
 * end. Readers walk the buffer, matching the application name and the "{" / "}" control strings.
 * Quantity-type text uses a small formula syntax: normalize, wrap or strip ".Formula", tokenize,
 * then classify tokens or map them to a command name.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadQuantityTakeoffToolbox
{
    public static class XDataManager
    {
        /// <summary>
        /// Pending import record
        /// </summary>
        public static ObjectId PendingImport = ObjectId.Null;
        /// <summary>
        /// Ensures RegApp records exist for the given application names
        /// </summary>
        public static void EnsureRegApps(dynamic transaction, params string[] names)
        {
            // The table is opened for read first and upgraded only when a name is missing, so a
            // call where every name already exists never opens it for write.
            RegAppTable regAppTable = transaction.GetObject(CurrentDatabase.RegAppTableId, OpenMode.ForRead);
            foreach (string name in names)
            {
                // The Has check keeps an existing name from being added twice.
                if (!((SymbolTable)regAppTable).Has(name))
                {
                    // After the first upgrade, IsWriteEnabled is true, so later missing names in
                    // the same call skip the upgrade.
                    if (!regAppTable.IsWriteEnabled) regAppTable.UpgradeOpen();
                    var record = new RegAppTableRecord();
                    record.Name = name;
                    ((SymbolTable)regAppTable).Add(record);
                    // Tying the new record to the transaction means it is committed or rolled back
                    // together with the caller's other changes.
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
            }
        }

        /// <summary>
        /// Reads the linked entity handles stored in XData
        /// </summary>
        public static List<string> ReadLinkedHandles(Entity entity, string appName = "LinkedHandles")
        {
            var handles = new List<string>();
            // Returns an empty list, never null, for a null or erased entity, a lookup that
            // throws, or an entity with no data for the application.
            if (entity == null || entity.IsErased)
                return handles;
            ResultBuffer resultBuffer;
            try
            {
                resultBuffer = entity.GetXDataForApplication(appName);
            }
            catch
            {
                return handles;
            }
            if (resultBuffer == null)
                return handles;
            // Handles count only between "{" and "}"; a "}" switches collection off even inside
            // nested braces, so only flat groups are read fully.
            bool inGroup = false;
            foreach (TypedValue tv in resultBuffer)
            {
                try
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString && tv.Value.ToString() == "{")
                    {
                        inGroup = true;
                        continue;
                    }
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString && tv.Value.ToString() == "}")
                    {
                        inGroup = false;
                        continue;
                    }
                    if (inGroup && tv.TypeCode == (int)DxfCode.ExtendedDataHandle)
                    {
                        string handle = tv.Value is Handle ? tv.Value.ToString() : tv.Value?.ToString();
                        // Null, empty and "0" values are skipped; ResolveHandle would turn them
                        // into ObjectId.Null anyway.
                        if (!string.IsNullOrEmpty(handle) && handle != "0")
                            handles.Add(handle);
                    }
                }
                catch { }
            }
            return handles;
        }

        /// <summary>
        /// Converts a hexadecimal handle string to an ObjectId
        /// </summary>
        public static ObjectId ResolveHandle(Database database, string handle)
        {
            if (database == null || string.IsNullOrEmpty(handle))
                return ObjectId.Null;
            try
            {
                // The handle is read as hexadecimal, e.g. "2A" becomes 42; text that is not hex
                // throws and falls into the catch below.
                long val = long.Parse(handle, System.Globalization.NumberStyles.HexNumber);
                if (val == 0)
                    return ObjectId.Null;
                // The false argument asks for lookup only, without creating an id for an unknown
                // handle; any exception from parsing or lookup ends in ObjectId.Null.
                ObjectId id = database.GetObjectId(false, new Handle(val), 0);
                // Ids of erased objects, or of objects whose owner is erased, are treated as
                // unresolved.
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                    return ObjectId.Null;
                return id;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Keeps input order and duplicates, dropping only the handles that ResolveHandle cannot
        /// turn into a live ObjectId.
        /// </summary>
        public static List<ObjectId> ResolveHandles(Database database, IEnumerable<string> handles)
        {
            var result = new List<ObjectId>();
            if (database == null || handles == null) return result;
            foreach (string handle in handles)
            {
                ObjectId id = ResolveHandle(database, handle);
                if (!id.IsNull)
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Writes handle list to entity XData
        /// </summary>
        public static void WriteLinkedHandles(Entity entity, Transaction transaction, IEnumerable<string> handles, string appName = "LinkedHandles")
        {
            // The application name must be registered before a buffer naming it is assigned to the
            // entity.
            EnsureRegApps(transaction, appName);

            var buf = entity.XData;
            var newBuf = new ResultBuffer();
            if (buf != null)
            {
                // Copies every value except the section for appName. For example, [1001 A, 1002 {,
                // 1005 h1, 1002 }, 1001 B, 1000 x] with appName A skips i=0..3, breaks with i=4,
                // and then copies B and x.
                int i = 0;
                while (i < buf.AsArray().Length)
                {
                    var tv = buf.AsArray()[i];

                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value != null && tv.Value.ToString() == appName)
                    {
                        // The nesting counter finds the "}" that matches the first "{", so nested
                        // groups inside the old section are skipped as a whole.
                        int groupNesting = 0;
                        i++;
                        while (i < buf.AsArray().Length)
                        {
                            var innerTv = buf.AsArray()[i];
                            if (innerTv.TypeCode == (int)DxfCode.ExtendedDataControlString)
                            {
                                if (innerTv.Value?.ToString() == "{")
                                    groupNesting++;
                                else if (innerTv.Value?.ToString() == "}")
                                {
                                    groupNesting--;
                                    if (groupNesting == 0)
                                    {
                                        i++;
                                        break;
                                    }
                                }
                            }
                            i++;
                        }
                        // continue without the increment below, because i already points past the
                        // skipped section.
                        continue;
                    }

                    newBuf.Add(tv);
                    i++;
                }
            }

            // The new section always goes at the end and holds the handles exactly as given; an
            // empty sequence still writes an empty "{" "}" group.
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            foreach (string h in handles)
                newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataHandle, h));
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));

            entity.XData = newBuf;
        }

        /// <summary>
        /// Clears XData for specified application
        /// </summary>
        public static void ClearXData(Entity entity, string appName)
        {
            if (string.IsNullOrEmpty(appName))
                return;
            var buf = entity.XData;
            if (buf == null)
                return;
            // The new buffer holds only the application name with no values, which is how one
            // application's XData is removed; applications not named in the buffer are left as
            // they are. If appName is absent, an empty buffer is assigned.
            var newBuf = new ResultBuffer();
            foreach (TypedValue tv in buf)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value != null)
                {
                    string name = tv.Value.ToString();
                    if (name == appName)
                        newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, name));
                }
            }
            entity.XData = newBuf;
        }

        /// <summary>
        /// Clears the XData of every application registered on the entity
        /// </summary>
        public static void ClearAllXData(Entity entity)
        {
            var buf = entity.XData;
            if (buf == null)
                return;
            // Each application present is collected so that every one of them can be named below
            // with no values, which removes the data of all of them.
            var apps = new List<string>();
            foreach (TypedValue tv in buf)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value != null)
                    apps.Add(tv.Value.ToString());
            }
            if (apps.Count == 0)
                return;
            var newBuf = new ResultBuffer();
            foreach (string app in apps)
            {
                newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app));
            }
            entity.XData = newBuf;
        }

        /// <summary>
        /// Reads quantity type string
        /// </summary>
        public static string GetQuantityType(Entity entity)
        {
            // Values longer than one chunk are stored as several 1000 strings by SetQuantityType,
            // so all of them are concatenated in order here.
            var buf = entity.GetXDataForApplication("QuantityType");
            if (buf == null)
                return null;
            var sb = new System.Text.StringBuilder();
            foreach (TypedValue tv in buf)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    sb.Append(tv.Value?.ToString());
            }
            string result = sb.ToString();
            // An empty group written for an empty value reads back as null, the same as missing
            // data.
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <summary>
        /// Wraps multi-token expression with ().Formula; single operand gets plain .Formula.
        /// Example: "Length/-45" -> "(Length/-45).Formula"
        ///          "Length"     -> "Length.Formula"
        /// </summary>
        public static string FormatFormula(string expr)
        {
            if (string.IsNullOrEmpty(expr))
                return expr;
            // Any operator, parenthesis or '.' counts as more than one token, so a number such as
            // "2.5" becomes "(2.5).Formula". Null or empty input is returned unchanged.
            bool hasOps = false;
            foreach (char c in expr)
            {
                if ("+-*/()".IndexOf(c) >= 0 || c == '.')
                {
                    hasOps = true;
                    break;
                }
            }
            return hasOps ? "(" + expr + ").Formula" : expr + ".Formula";
        }

        /// <summary>
        /// Strips .Formula suffix and restores parentheses from formula format.
        /// Example: "(Length/-45).Formula" -> "Length/-45"
        ///          "Length.Formula"       -> "Length"
        /// </summary>
        public static string StripFormula(string expr)
        {
            // Text without the suffix is returned untouched and untrimmed.
            if (string.IsNullOrEmpty(expr) || !expr.EndsWith(".Formula"))
                return expr;
            string core = expr.Substring(0, expr.Length - ".Formula".Length);
            // The outer pair is removed only when the running depth never drops below zero and
            // first returns to zero at the last character. For "(A)/(B)" the depth returns to zero
            // after "(A)", so both groups keep their parentheses.
            if (core.Length >= 2 && core[0] == '(' && core[core.Length - 1] == ')')
            {
                int depth = 0;
                bool wrapped = true;
                for (int i = 0; i < core.Length; i++)
                {
                    if (core[i] == '(') depth++;
                    else if (core[i] == ')') { depth--; if (depth < 0 || (depth == 0 && i < core.Length - 1)) { wrapped = false; break; } }
                }
                // For "((A)).Formula", core "((A))" reaches depth zero only at its last character,
                // so just the outer pair is removed, giving "(A)".
                if (wrapped && depth == 0)
                    core = core.Substring(1, core.Length - 2);
            }
            return core;
        }

        /// <summary>
        /// Normalizes quantity-type text before statistics run.
        /// Plain text is trimmed; formula text (ending in .Formula) is unwrapped and rewrapped.
        /// Repeated additions of the same token collapse to its Sum form, e.g. Length+Length maps to LengthSum.
        /// </summary>
        public static string NormalizeQuantityType(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Formula text is not trimmed, because StripFormula does not trim; plain text is.
            bool wasFormula = value.EndsWith(".Formula");
            string expr = wasFormula ? StripFormula(value) : value.Trim();

            // Collapse repeated additions of the same token, e.g. Length+Length -> LengthSum.
            var repeated = System.Text.RegularExpressions.Regex.Match(expr, @"^(Length|Area|Volume|Count|Number|NumberCount|NumberLength|NumberArea|NumberVolume|NumberMass)(\+\1)+$");
            if (repeated.Success)
                expr = repeated.Groups[1].Value + "Sum";

            // A formula keeps its wrapper: "(Length+Length).Formula" strips to "Length+Length",
            // collapses to "LengthSum", and is rewrapped as "LengthSum.Formula".
            return wasFormula ? FormatFormula(expr) : expr;
        }

        /// <summary>
        /// Splits a formula expression into tokens used by QuantityType validation and statistics.
        /// Supports the older Sum tokens and the newer multi-number aggregate tokens.
        /// </summary>
        public static List<string> TokenizeQuantityType(string typeExpr)
        {
            string core = StripFormula(typeExpr ?? "");
            // Longer Sum names come before their prefixes so "LengthSum" is not split into
            // "Length" plus leftovers. A number may carry a letter suffix ("45m"), characters
            // matching no alternative, such as spaces, are dropped, and "(Length/-45).Formula"
            // yields Length, /, -, 45.
            var matches = System.Text.RegularExpressions.Regex.Matches(core,
                @"NumberCountSum|NumberLengthSum|NumberAreaSum|NumberVolumeSum|NumberMassSum|NumberSum|LengthSum|AreaSum|VolumeSum|CountSum|Length|Area|Volume|Count|Number|[\d.]+[a-zA-Z]*|[+\-*/()]");
            return new List<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(matches), m => m.Value));
        }

        /// <summary>
        /// Dimension of a single operand token.
        /// Returns 1, 2, 3 for Length/Area/Volume and their Sum forms,
        /// 0 for Count, -1 for Number tokens, and -2 for any other token.
        /// </summary>
        public static int OperatorDimension(string token)
        {
            // Operators, numeric literals and any unlisted word fall to the default -2.
            switch (token)
            {
                case "Length": case "LengthSum": return 1;
                case "Area":   case "AreaSum":   return 2;
                case "Volume": case "VolumeSum": return 3;
                case "Count":  case "CountSum":  return 0;
                case "Number": case "NumberSum": case "NumberCountSum": case "NumberLengthSum": case "NumberVolumeSum": case "NumberAreaSum": case "NumberMassSum": return -1;
                default: return -2;
            }
        }

        /// <summary>
        /// True when the formula consists of a single aggregate (Sum) token.
        /// </summary>
        public static bool IsAggregateOnly(string typeExpr)
        {
            // The test runs on the stripped core, so "LengthSum.Formula" and "(LengthSum).Formula"
            // both qualify, while plain "LengthSum " with a trailing space does not.
            string core = StripFormula(typeExpr ?? "");
            return System.Text.RegularExpressions.Regex.IsMatch(core,
                @"^(LengthSum|AreaSum|VolumeSum|CountSum|NumberSum|NumberCountSum|NumberLengthSum|NumberAreaSum|NumberVolumeSum|NumberMassSum)$");
        }

        /// <summary>
        /// Clears pending import state so the next user selection is not treated as automatic import.
        /// </summary>
        public static void ClearPendingImport()
        {
            PendingImport = ObjectId.Null;
        }

        // Maps a pure-Sum QuantityType to the command that reproduces its value;
        // any other expression maps to the composite calculation command.
        public static string TargetEditorCommand(string typeExpr)
        {
            // Past this check, the core is one of the ten Sum tokens, so the default branch
            // receives only the Number-based Sum tokens.
            if (!IsAggregateOnly(typeExpr)) return "CompositeCalculation";
            string core = StripFormula(typeExpr ?? "");
            switch (core)
            {
                case "LengthSum":  return "LengthStats";
                case "AreaSum":    return "AreaStats";
                case "VolumeSum":  return "VolumeStats";
                case "CountSum":   return "CountEntities";
                default:           return "NumberSum";
            }
        }

        /// <summary>
        /// Sets quantity type
        /// </summary>
        public static void SetQuantityType(Entity entity, Transaction transaction, string typeValue)
        {
            // Normalizing first means, for example, "Length+Length" is stored as "LengthSum".
            typeValue = NormalizeQuantityType(typeValue);
            EnsureRegApps(transaction, "QuantityType");

            var buf = entity.XData;
            var newBuf = new ResultBuffer();
            if (buf != null)
            {
                // skip turns on at the QuantityType name and off again at the next application
                // name, dropping exactly the old QuantityType section.
                bool skip = false;
                foreach (TypedValue tv in buf)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == "QuantityType";
                    if (!skip)
                        newBuf.Add(tv);
                }
            }

            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "QuantityType"));
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            if (!string.IsNullOrEmpty(typeValue))
            {
                // Long values are split into strings of at most 250 UTF-8 bytes, which
                // GetQuantityType joins again.
                foreach (string chunk in ChunkByBytes(typeValue, 250))
                    newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));

            entity.XData = newBuf;
        }

        /// <summary>
        /// Splits by UTF-8 byte count and never cuts a character. With maxBytes 4, "abc€" (6 bytes)
        /// first tries 4 bytes; byte 4 is a continuation byte, so the chunk shrinks to "abc", and
        /// the next chunk is "€".
        /// </summary>
        public static List<string> ChunkByBytes(string s, int maxBytes)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(s)) return result;
            var bytes = System.Text.Encoding.UTF8.GetBytes(s);
            int i = 0;
            while (i < bytes.Length)
            {
                int len = Math.Min(maxBytes, bytes.Length - i);
                // Don't split in the middle of a multi-byte char: step back while next byte is a continuation.
                while (len > 1 && i + len < bytes.Length && (bytes[i + len] & 0xC0) == 0x80)
                    len--;
                result.Add(System.Text.Encoding.UTF8.GetString(bytes, i, len));
                i += len;
            }
            return result;
        }

        /// <summary>
        /// Sets unit XData
        /// </summary>
        public static void SetQuantityUnit(Entity entity, Transaction transaction, string unitValue)
        {
            // A null or empty unit leaves any existing unit data in place rather than clearing it.
            if (string.IsNullOrEmpty(unitValue))
                return;
            EnsureRegApps(transaction, "QuantityUnit");

            var buf = entity.XData;
            var newBuf = new ResultBuffer();
            if (buf != null)
            {
                bool skip = false;
                foreach (TypedValue tv in buf)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == "QuantityUnit";
                    if (!skip)
                        newBuf.Add(tv);
                }
            }

            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "QuantityUnit"));
            // The unit is written as one string with no brace group and no chunking.
            newBuf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, unitValue));

            entity.XData = newBuf;
        }

        /// <summary>
        /// Reads unit string
        /// </summary>
        public static string GetQuantityUnit(Entity entity)
        {
            var buf = entity.GetXDataForApplication("QuantityUnit");
            if (buf == null)
                return null;
            foreach (TypedValue tv in buf)
            {
                // Only the first 1000 string is returned, matching the single string
                // SetQuantityUnit writes.
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    return tv.Value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Creates a type selection filter
        /// </summary>
        public static SelectionFilter CreateTypeFilter(params string[] dxfNames)
        {
            // The names are joined with commas, e.g. ("LINE", "ARC") becomes "LINE,ARC", which a
            // selection filter matches as alternatives on entity type.
            return new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, string.Join(",", dxfNames))
            });
        }

        /// <summary>
        /// Writes a single string as one or more Code=1000 chunks under the named applicationName.
        /// </summary>
        public static void WriteStringXData(Entity entity, Transaction tr, string appName, string value)
        {
            EnsureRegApps(tr, appName);
            var buf = new ResultBuffer();
            var old = entity.XData;
            if (old != null)
            {
                bool skip = false;
                foreach (TypedValue tv in old)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == appName;
                    if (!skip)
                        buf.Add(tv);
                }
            }
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            // Chunks here are at most 240 bytes; a null or empty value yields no chunks, leaving
            // an empty group that ReadStringXData reads as "".
            foreach (string chunk in ChunkByBytes(value, 240))
                buf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
            entity.XData = buf;
        }

        /// <summary>
        /// Reads a single concatenated string under the named application.
        /// </summary>
        public static string ReadStringXData(Entity entity, string appName)
        {
            try
            {
                var buf = entity.XData;
                if (buf == null)
                    return "";
                // Strings are gathered only after the matching application name and up to the
                // first "}"; missing data or any exception gives "", never null.
                bool inGroup = false;
                var sb = new System.Text.StringBuilder();
                foreach (TypedValue tv in buf)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value?.ToString() == appName)
                    {
                        inGroup = true;
                        continue;
                    }
                    if (inGroup)
                    {
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                            sb.Append(tv.Value?.ToString());
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString && tv.Value?.ToString() == "}")
                            break;
                    }
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes name=value pairs under the named app.
        /// </summary>
        public static void WritePairs(Entity entity, Transaction tr, string appName, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            EnsureRegApps(tr, appName);
            var buf = new ResultBuffer();
            var old = entity.XData;
            if (old != null)
            {
                bool skip = false;
                foreach (TypedValue tv in old)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == appName;
                    if (!skip)
                        buf.Add(tv);
                }
            }
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            // Layout: app name, "{", then for each pair the key string followed by its own "{"
            // value chunks "}", then the closing "}". For ("W","12") this is 1001 app, {, "W", {,
            // "12", }, }.
            foreach (var kv in pairs)
            {
                // Pairs with a null or empty value are left out completely, so their keys are
                // absent when read back.
                if (!string.IsNullOrEmpty(kv.Value))
                {
                    buf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, kv.Key));
                    buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
                    foreach (string chunk in ChunkByBytes(kv.Value, 240))
                        buf.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
                    buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
                }
            }
            buf.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
            entity.XData = buf;
        }

        /// <summary>
        /// Reads name=value pairs from the named app (each key is followed by its value chunks in braces).
        /// </summary>
        public static Dictionary<string, string> ReadPairs(Entity entity, string appName)
        {
            var result = new Dictionary<string, string>();
            try
            {
                var buf = entity.XData;
                if (buf == null)
                    return result;
                string currentKey = null;
                var sb = new System.Text.StringBuilder();
                bool inValue = false;
                bool inApp = false;
                foreach (TypedValue tv in buf)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value?.ToString() == appName)
                    {
                        inApp = true;
                        continue;
                    }
                    if (!inApp)
                        continue;
                    // Outside a value, a string is taken as the next key; inside a value, strings
                    // are appended to it.
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString && !inValue)
                    {
                        currentKey = tv.Value?.ToString();
                    }
                    else if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString && tv.Value?.ToString() == "{")
                    {
                        // The outer "{" arrives with no key pending and is skipped, so it does not
                        // open a value.
                        if (currentKey == null)
                            continue;
                        inValue = true;
                        sb.Clear();
                    }
                    else if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString && inValue)
                    {
                        sb.Append(tv.Value?.ToString());
                    }
                    else if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString && tv.Value?.ToString() == "}")
                    {
                        if (inValue)
                        {
                            if (currentKey != null)
                                result[currentKey] = sb.ToString();
                            inValue = false;
                            currentKey = null;
                        }
                        else break;
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// EnsureRegApps registers names in this database, the active document's, so the entities
        /// being written should belong to that document.
        /// </summary>
        private static Database CurrentDatabase
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database; }
        }
    }
}
