/*
 * Keeps quantity-takeoff data on AutoCAD entities as extended entity data (XData), where each
 * block starts with a registered application name, and builds quantity expressions and selection
 * filters for the editor commands. Every writer first registers its application name through
 * EnsureRegApps inside the caller's transaction, then builds a new ResultBuffer and assigns it to
 * Entity.XData, so calls must run with the entity open for write. Values longer than one XData
 * string are split by ChunkByBytes and joined again by the matching reader. Quantity expressions
 * pass through NormalizeQuantityType, FormatFormula and StripFormula before TokenizeQuantityType,
 * IsAggregateOnly and TargetEditorCommand inspect them. PendingImport is process-wide static state
 * shared by every document.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// Static helpers for managing AutoCAD XData (extended entity data).
    /// RegApps MUST be registered once per document (passed in via transaction).
    /// </summary>
    public static class XDataManager
    {
        /// <summary>
        /// Shared across all callers and documents; the only change the shown code makes to it is
        /// resetting it to ObjectId.Null in ClearPendingImport.
        /// </summary>
        public static ObjectId PendingImport = ObjectId.Null;

        /// <summary>
        /// Looked up again on every access, so it always refers to whichever document is active at
        /// that moment, not the one active when the class was first used.
        /// </summary>
        private static Database Database =>
            Application.DocumentManager.MdiActiveDocument.Database;

        // ------------------------------------------------------------------ RegApps

        /// <summary>
        /// Registers one or more RegApp names in the RegAppTable for the document.
        /// Must be called with an active transaction.
        /// </summary>
        public static void EnsureRegApps(dynamic transaction, params string[] names)
        {
            // Typed as dynamic so any object with GetObjectId and AddNewlyCreatedDBObject can be
            // passed; WriteLinkedHandles and the other writers pass their Transaction straight
            // through.
            var regTable = (RegAppTable)transaction.GetObject(
                Database.RegAppTableId, OpenMode.ForRead);
            foreach (string name in names)
            {
                // Names already in the table are left untouched, so repeated calls with the same
                // name add nothing.
                if (!regTable.Has(name))
                {
                    if (!regTable.IsWriteEnabled) regTable.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = name };
                    regTable.Add(rec);
                    // The new record must be handed to the transaction, otherwise it would not be
                    // committed with the table.
                    transaction.AddNewlyCreatedDBObject(rec, true);
                }
            }
        }

        // ------------------------------------------------------------------ LinkedHandles

        /// <summary>
        /// Reads the LinkedHandles XData from an entity and returns the list of
        /// hex-handle strings. Returns empty list if not present.
        /// </summary>
        public static List<string> ReadLinkedHandles(Entity entity,
            string appName = "LinkedHandles")
        {
            var result = new List<string>();
            // Missing or erased entities yield an empty list instead of an exception, so callers
            // can loop over the result without checks.
            if (entity == null || entity.IsErased) return result;

            ResultBuffer rb;
            // Any failure while reading, for example an application name not in the RegAppTable,
            // is treated like having no links.
            try { rb = entity.GetXDataForApplication(appName); }
            catch { return result; }

            if (rb == null) return result;

            // Format: ControlString("{") Handle1 Handle2 ... ControlString("}")
            bool inBlock = false;
            // Only handle values between the first "{" and its "}" are collected; the leading
            // RegApp name entry and any values outside the braces are ignored.
            foreach (var tv in rb)
            {
                try
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataControlString
                        && tv.Value.ToString() == "{")
                    { inBlock = true; continue; }

                    if (tv.TypeCode == (short)DxfCode.ExtendedDataControlString
                        && tv.Value.ToString() == "}")
                    { inBlock = false; continue; }

                    if (inBlock && tv.TypeCode == (short)DxfCode.ExtendedDataHandle)
                    {
                        // Handle values may come back as a Handle struct or as some other object,
                        // so both are turned into the same hex string form.
                        string handleStr = tv.Value is Handle h
                            ? h.ToString()
                            : tv.Value?.ToString();
                        // A "0" handle means no object and is skipped, as is an empty string; one
                        // bad value is swallowed by the catch below without stopping the rest.
                        if (!string.IsNullOrEmpty(handleStr) && handleStr != "0")
                        {
                            result.Add(handleStr);
                        }
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Resolves a hex-handle string to an ObjectId in a database.
        /// Returns ObjectId.Null for invalid or erased handles.
        /// </summary>
        public static ObjectId ResolveHandle(Database database, string handle)
        {
            // Null database or empty text returns ObjectId.Null, the same value used for every
            // failure, so callers test only IsNull.
            if (database == null || string.IsNullOrEmpty(handle))
                return ObjectId.Null;

            try
            {
                // Handles are stored as hex text, so "1A3" parses to 419; text that is not valid
                // hex throws and ends in the catch below.
                long handleVal = long.Parse(handle, NumberStyles.HexNumber);
                if (handleVal == 0)
                    return ObjectId.Null;

                // The first argument false asks the database not to create an id when the handle
                // is unknown.
                var objId = database.GetObjectId(false, new Handle(handleVal), 0);
                // Erased objects are filtered out here, so every id this returns points to a live
                // object.
                if (objId.IsNull || objId.IsErased || objId.IsEffectivelyErased)
                    return ObjectId.Null;

                return objId;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Resolves a list of hex-handle strings to ObjectIds in a database.
        /// Invalid handles are skipped.
        /// </summary>
        public static List<ObjectId> ResolveHandles(Database database,
            IEnumerable<string> handles)
        {
            var result = new List<ObjectId>();
            // Each entry goes through ResolveHandle, so bad, zero or erased handles are dropped
            // and the result can be shorter than the input.
            if (database == null || handles == null) return result;

            foreach (string handle in handles)
            {
                var objId = ResolveHandle(database, handle);
                if (!objId.IsNull) result.Add(objId);
            }
            return result;
        }

        /// <summary>
        /// Writes (or overwrites) the LinkedHandles XData on an entity.
        /// </summary>
        public static void WriteLinkedHandles(
            Entity entity,
            Transaction transaction,
            IEnumerable<string> handles,
            string appName = "LinkedHandles")
        {
            // The application name must be in the RegAppTable before XData using it is assigned.
            EnsureRegApps(transaction, appName);

            var existing = entity.XData;
            var rb = new ResultBuffer();

            // Copy all pairs that are NOT under this appName.
            if (existing != null)
            {
                // The array copy is walked by index so the inner loop can jump i forward past the
                // whole block of this application.
                var tvs = existing.AsArray();
                for (int i = 0; i < tvs.Length; i++)
                {
                    if (tvs[i].TypeCode == (short)DxfCode.ExtendedDataRegAppName
                        && tvs[i].Value != null && tvs[i].Value.ToString() == appName)
                    {
                        // Skip this app's content block (find matching close brace)
                        i++;
                        // Depth counting lets nested "{...}" pairs inside the block be skipped
                        // together; the loop stops on the "}" that brings depth back to zero, and
                        // the outer i++ then steps past it.
                        int depth = 0;
                        for (; i < tvs.Length; i++)
                        {
                            if (tvs[i].TypeCode == (short)DxfCode.ExtendedDataControlString)
                            {
                                if (tvs[i].Value?.ToString() == "{") depth++;
                                else if (tvs[i].Value?.ToString() == "}")
                                {
                                    depth--;
                                    if (depth == 0) break;
                                }
                            }
                        }
                    }
                    else
                    {
                        rb.Add(tvs[i]);
                    }
                }
            }

            // The handles are listed once here so a lazy sequence is enumerated a single time.
            var handleList = handles.ToList();
            // The new block goes after every kept entry, laid out as RegApp name, "{", one handle
            // value per link, "}", which is the shape ReadLinkedHandles reads back.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            foreach (var h in handleList)
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataHandle, h));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));

            // Assigning the full buffer replaces the entity's XData for each application name it
            // contains.
            entity.XData = rb;
        }

        /// <summary>
        /// Removes the XData block for the given appName from an entity.
        /// </summary>
        public static void ClearXData(Entity entity, string appName)
        {
            // Nothing happens for a null entity or empty name, and the entity is not changed when
            // the name is absent (see found below).
            if (entity == null || string.IsNullOrEmpty(appName)) return;

            ResultBuffer existing = entity.XData;
            if (existing == null) return;

            var tvs = new List<TypedValue>();
            bool skipUntilClose = false;
            bool found = false;

            // skipUntilClose is reset at every RegApp name entry, so only the entries from the
            // matching name up to the next application name are dropped, whatever braces they
            // contain.
            foreach (var tv in existing)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName
                    && tv.Value != null)
                {
                    // The name match ignores case, so "quantitytype" removes a "QuantityType"
                    // block.
                    skipUntilClose = string.Equals(
                        tv.Value.ToString(), appName, StringComparison.OrdinalIgnoreCase);
                    if (skipUntilClose) found = true;
                }
                if (!skipUntilClose)
                    tvs.Add(tv);
            }
            // The buffer is released once its values are copied into tvs, before any early return.
            existing.Dispose();

            if (!found) return;

            // Re-add the kept items with a closing empty RegApp marker
            tvs.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            // Ending with the application name and no data after it is the AutoCAD way to delete
            // that application's XData when the buffer is assigned.
            var updated = new ResultBuffer(tvs.ToArray());
            try { entity.XData = updated; }
            finally { updated?.Dispose(); }
        }

        /// <summary>
        /// Removes every XData RegApp block on the entity, regardless of appName.
        /// </summary>
        public static void ClearAllXData(Entity entity)
        {
            // Works like ClearXData for every application at once, leaving only bare names so the
            // entity keeps no data for any of them.
            if (entity == null) return;

            var existing = entity.XData;
            if (existing == null) return;

            // Collect every distinct RegApp name present on the entity
            var regApps = new List<string>();
            // Every RegApp name entry is collected; the data values that follow each one are not
            // copied.
            foreach (var tv in existing)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName
                    && tv.Value != null)
                {
                    regApps.Add(tv.Value.ToString());
                }
            }
            existing.Dispose();

            if (regApps.Count == 0) return;

            // A buffer of bare application names, with nothing after each, makes AutoCAD delete
            // the data of each listed application.
            var rb = new ResultBuffer();
            foreach (string regApp in regApps)
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, regApp));

            entity.XData = rb;
        }

        // ------------------------------------------------------------------ Back-compat wrappers

        public static string GetQuantityType(Entity entity)
        {
            // Only the QuantityType block is asked for, so data of other applications cannot leak
            // into the result.
            ResultBuffer rb = entity.GetXDataForApplication("QuantityType");
            if (rb == null) return null;

            // Concatenate all XString chunks of the QuantityType RegApp block.
            // The "{" and "}" wrappers are control strings and are not included.
            var sb = new System.Text.StringBuilder();
            // Joining every ASCII string in order puts back the value that SetQuantityType split
            // into chunks.
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    sb.Append(tv.Value?.ToString());
            }
            string joined = sb.ToString();
            // An empty joined value is reported as null, the same as having no block, so callers
            // see a single "no type" result.
            if (!string.IsNullOrEmpty(joined)) return joined;
            return null;
        }

        // ------------------------------------------------------------------ Quantity Formula Format & Normalizer

        /// <summary>
        /// Wraps a compound expression (+, -, *, /, parentheses or decimal) with parentheses and appends ".Formula".
        /// Simple atomic variables just get ".Formula" appended.
        /// </summary>
        public static string FormatFormula(string expr)
        {
            // Null or empty input is returned as it is, so the result can still be null.
            if (string.IsNullOrEmpty(expr)) return expr;

            bool isAtomic = true;
            foreach (char c in expr)
            {
                // The dot counts as compound so decimals such as "2.5" are wrapped and the suffix
                // is not confused with the number; "Length" gives "Length.Formula" while
                // "Length*2" gives "(Length*2).Formula".
                if ("+-*/()".IndexOf(c) >= 0 || c == '.')
                {
                    isAtomic = false;
                    break;
                }
            }

            if (isAtomic)
                return expr + ".Formula";
            
            return "(" + expr + ").Formula";
        }

        /// <summary>
        /// Strips the trailing ".Formula" suffix and optional enclosing parentheses.
        /// </summary>
        public static string StripFormula(string expr)
        {
            // Text without the suffix is returned unchanged, so calling this on a plain expression
            // is harmless.
            if (string.IsNullOrEmpty(expr) || !expr.EndsWith(".Formula"))
                return expr;

            // 8 is the length of ".Formula", so "(Length*2).Formula" leaves "(Length*2)".
            string body = expr.Substring(0, expr.Length - 8);
            // Only a body that starts with "(" and ends with ")" is a candidate for losing its
            // outer pair.
            if (body.Length >= 2 && body[0] == '(' && body[body.Length - 1] == ')')
            {
                int depth = 0;
                bool match = true;
                for (int i = 0; i < body.Length; i++)
                {
                    if (body[i] == '(') depth++;
                    else if (body[i] == ')')
                    {
                        depth--;
                        if (depth < 0 || (depth == 0 && i < body.Length - 1))
                        {
                            match = false;
                            break;
                        }
                    }
                }
                // The pair is removed only when no ")" ever closes more than was opened and the
                // count first returns to zero at the end, so "(Length*2)" becomes "Length*2" while
                // "(A)/(B)" keeps both pairs.
                if (match && depth == 0)
                    return body.Substring(1, body.Length - 2);
            }
            return body;
        }

        /// <summary>
        /// Normalizes a QuantityType expression: a chain of the same operand
        /// (e.g. "Length+Length") becomes its aggregate form (e.g. "LengthSum").
        /// ".Formula" expressions keep their formula format.
        /// </summary>
        public static string NormalizeQuantityType(string value)
        {
            // Null or empty input is returned as it is, without adding a suffix.
            if (string.IsNullOrEmpty(value)) return value;

            bool wasFormula = value.EndsWith(".Formula");
            // The formula branch strips ".Formula" and its outer parentheses but does not trim
            // spaces, while the plain branch only trims.
            string body = wasFormula ? StripFormula(value) : value.Trim();

            // Replace same-type duplicate chains
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                body, @"^(Length|Area|Volume|Count|Number|NumberCount|NumberLength|NumberArea|NumberVolume|NumberMass)(\+\1)+$");
            // The \1 backreference requires every term to repeat the first operand, so
            // "Length+Length+Length" becomes "LengthSum" but "Length+Area" is left as it is.
            if (m.Success)
                body = m.Groups[1].Value + "Sum";

            // A value that came in with ".Formula" gets it back through FormatFormula, so
            // "(Area+Area).Formula" turns into "AreaSum.Formula".
            return wasFormula ? FormatFormula(body) : body;
        }

        /// <summary>
        /// Tokenizes a QuantityType expression into operands and operators.
        /// </summary>
        public static List<string> TokenizeQuantityType(string typeExpr)
        {
            // A null expression is treated as empty and yields an empty list.
            string expr = StripFormula(typeExpr ?? "");
            // Longer names come first in the alternation so "LengthSum" is one token instead of
            // "Length" followed by other text; "[\d.]+[a-zA-Z]*" keeps a number and its letter
            // suffix together, and characters no alternative matches, such as spaces, are skipped.
            System.Text.RegularExpressions.MatchCollection matches =
                System.Text.RegularExpressions.Regex.Matches(expr, @"NumberCountSum|NumberLengthSum|NumberAreaSum|NumberVolumeSum|NumberMassSum|NumberSum|LengthSum|AreaSum|VolumeSum|CountSum|Length|Area|Volume|Count|Number|[\d.]+[a-zA-Z]*|[+\-*/()]");
            // For "(LengthSum*2)+Area" the result is "(", "LengthSum", "*", "2", ")", "+", "Area".
            return matches.Cast<System.Text.RegularExpressions.Match>().Select(match => match.Value).ToList();
        }

        /// <summary>
        /// Returns the geometric dimension required by a QuantityType operand.
        /// </summary>
        public static int OperandDimension(string token)
        {
            // Length, area and volume give 1, 2 and 3, counts give 0 and the Number family gives
            // -1.
            switch (token)
            {
                case "Length":
                case "LengthSum":
                    return 1;
                case "Area":
                case "AreaSum":
                    return 2;
                case "Volume":
                case "VolumeSum":
                    return 3;
                case "Count":
                case "CountSum":
                    return 0;
                case "Number":
                case "NumberSum":
                case "NumberCountSum":
                case "NumberLengthSum":
                case "NumberVolumeSum":
                case "NumberAreaSum":
                case "NumberMassSum":
                    return -1;
                default:
                    // Anything else, such as an operator, a parenthesis or a numeric literal,
                    // returns -2.
                    return -2;
            }
        }

        /// <summary>
        /// True if the QuantityType expression resolves to a single standalone stats tab.
        /// </summary>
        public static bool IsAggregateOnly(string typeExpr)
        {
            // The anchors allow exactly one aggregate name with nothing else, after ".Formula" and
            // outer parentheses are removed; "LengthSum.Formula" passes while "LengthSum*2" does
            // not.
            return System.Text.RegularExpressions.Regex.IsMatch(StripFormula(typeExpr ?? ""),
                @"^(LengthSum|AreaSum|VolumeSum|CountSum|NumberSum|NumberCountSum|NumberLengthSum|NumberAreaSum|NumberVolumeSum|NumberMassSum)$");
        }

        public static void ClearPendingImport()
        {
            // Drops the stored id so a later reader of PendingImport sees no import waiting.
            PendingImport = ObjectId.Null;
        }

        /// <summary>
        /// Returns the editor command that handles the given QuantityType expression.
        /// </summary>
        public static string TargetEditorCommand(string typeExpr)
        {
            // Every expression that is not a single aggregate, including null or empty input, goes
            // to the composite calculation command.
            if (!IsAggregateOnly(typeExpr))
                return "CompositeCalculation";

            string body = StripFormula(typeExpr ?? "");
            // The same stripping as IsAggregateOnly is repeated so the switch sees the bare name.
            switch (body)
            {
                case "LengthSum":
                    return "LengthStats";
                case "AreaSum":
                    return "AreaStats";
                case "VolumeSum":
                    return "VolumeStats";
                case "CountSum":
                    return "CountEntities";
                // Only the Number aggregates accepted by IsAggregateOnly reach this branch, so all
                // of them share one command.
                default:
                    return "NumberSum";
            }
        }

        /// <summary>
        /// Normalizes the value, then appends a QuantityType block after a copy of the entity's
        /// other XData entries.
        /// </summary>
        public static void SetQuantityType(Entity entity,
            Transaction transaction, string typeValue)
        {
            // Normalization runs first, so "Length+Length" is stored as "LengthSum".
            typeValue = NormalizeQuantityType(typeValue);
            EnsureRegApps(transaction, "QuantityType");
            var existing = entity.XData;
            var rb = new ResultBuffer();

            if (existing != null)
            {
                bool skip = false;
                foreach (var tv in existing)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == "QuantityType";
                    if (!skip)
                        rb.Add(tv);
                }
            }

            // Chunk the value so a single "{...}" block can exceed the 255-byte per-string
            // limit imposed by AutoCAD extended entity data.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "QuantityType"));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            // A null or empty value still writes an empty "{" "}" pair, which GetQuantityType
            // reports as null.
            if (!string.IsNullOrEmpty(typeValue))
            {
                // 250 keeps each UTF-8 chunk under the 255-byte limit; a 600-byte value is stored
                // as chunks of 250, 250 and 100 bytes.
                foreach (var chunk in ChunkByBytes(typeValue, 250))
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));

            entity.XData = rb;
        }

        /// <summary>
        /// Splits by UTF-8 byte count, not by character count, and returns an empty list for null
        /// or empty input.
        /// </summary>
        public static List<string> ChunkByBytes(string s, int maxBytes)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(s)) return result;
            var bytes = System.Text.Encoding.UTF8.GetBytes(s);
            int pos = 0;
            while (pos < bytes.Length)
            {
                // The condition take > 1 keeps at least one byte per step, so pos always advances
                // and the loop ends.
                int take = Math.Min(maxBytes, bytes.Length - pos);
                // Avoid splitting a multi-byte UTF-8 sequence
                while (take > 1 && pos + take < bytes.Length && (bytes[pos + take] & 0xC0) == 0x80)
                    take--;
                // With maxBytes 2 and "aé" (bytes 61 C3 A9), bytes[2] is a continuation byte, so
                // take drops to 1 and the chunks are "a" then "é".
                result.Add(System.Text.Encoding.UTF8.GetString(bytes, pos, take));
                pos += take;
            }
            return result;
        }

        /// <summary>
        /// Appends a QuantityUnit block after a copy of the entity's other XData entries.
        /// </summary>
        public static void SetQuantityUnit(Entity entity,
            Transaction transaction, string unitValue)
        {
            // An empty unit returns before the entity or the RegAppTable is touched.
            if (string.IsNullOrEmpty(unitValue)) return;
            EnsureRegApps(transaction, "QuantityUnit");
            var existing = entity.XData;
            var rb = new ResultBuffer();

            if (existing != null)
            {
                bool skip = false;
                foreach (var tv in existing)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == "QuantityUnit";
                    if (!skip)
                        rb.Add(tv);
                }
            }

            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "QuantityUnit"));
            // The unit is one string right after the name with no braces, which is the layout
            // GetQuantityUnit reads.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, unitValue));
            entity.XData = rb;
        }

        /// <summary>
        /// Returns the first ASCII string in the QuantityUnit block, or null when the block is
        /// missing or has none.
        /// </summary>
        public static string GetQuantityUnit(Entity entity)
        {
            ResultBuffer rb = entity.GetXDataForApplication("QuantityUnit");
            if (rb == null) return null;
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    return tv.Value?.ToString();
            }
            return null;
        }


        // ------------------------------------------------------------------ Selection helpers

        /// <summary>
        /// Creates a SelectionFilter for entity types matching one of the given
        /// AutoCAD DXF type name strings (e.g. "LINE", "POLYLINE", "CIRCLE").
        /// </summary>
        public static SelectionFilter CreateTypeFilter(params string[] dxfNames)
        {
            // AutoCAD LISP-style filter syntax: ((0 . "LINE,POLYLINE"))
            var filterList = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, string.Join(",", dxfNames))
            };
            // For ("LINE", "CIRCLE") the filter holds one DXF code 0 entry "LINE,CIRCLE", which
            // selection treats as a list of allowed type names.
            return new SelectionFilter(filterList);
        }
        /// <summary>
        /// Stores one string value under its own application name, split into chunks of up to 240
        /// bytes inside "{" and "}".
        /// </summary>
        public static void WriteStringXData(Entity entity, Transaction tr,
            string appName, string value)
        {
            EnsureRegApps(tr, appName);
            var existing = entity.XData;
            var rb = new ResultBuffer();

            if (existing != null)
            {
                bool skip = false;
                foreach (var tv in existing)
                {
                    // Skip the old RegApp entry for this app and its data, up to the next
                    // application name; all other entries are copied in their original order.
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == appName;
                    if (!skip)
                        rb.Add(tv);
                }
            }

            // The new block is appended last, after everything that was copied.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            // A null or empty value yields no chunks, leaving an empty brace pair.
            foreach (var chunk in ChunkByBytes(value, 240))
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
            entity.XData = rb;
        }

        /// <summary>
        /// Joins the ASCII strings that follow this application's name, stopping at the first "}",
        /// and returns an empty string when there is no XData or reading fails.
        /// </summary>
        public static string ReadStringXData(Entity entity, string appName)
        {
            try
            {
                ResultBuffer rb = entity.XData;
                // Reads the whole XData rather than asking for one application, so the name match
                // below, which is case-sensitive, picks the block.
                if (rb == null) return "";

                bool inBlock = false;
                var sb = new System.Text.StringBuilder();
                foreach (TypedValue tv in rb)
                {
                    // Collection starts right after the matching name; the "{" itself is skipped
                    // because only ASCII strings are appended.
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName
                        && tv.Value?.ToString() == appName)
                    {
                        inBlock = true;
                        continue;
                    }
                    if (inBlock)
                    {
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                            sb.Append(tv.Value?.ToString());
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString)
                        {
                            // The first "}" ends the read, so any nested block in the value would
                            // cut it short at its own closing brace.
                            if (tv.Value != null && tv.Value.ToString() == "}") break;
                        }
                    }
                }
                return sb.ToString();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Write a set of named string properties as a single RegApp block.
        /// </summary>
        public static void WritePairs(Entity entity, Transaction tr,
            string appName, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            // Each pair becomes a key string followed by its own "{...}" value block, all wrapped
            // in one outer "{...}" under the application name.
            EnsureRegApps(tr, appName);
            var existing = entity.XData;
            var rb = new ResultBuffer();

            if (existing != null)
            {
                // The old RegApp name entry and its data are left out; other entries are copied
                // as they are.
                bool skip = false;
                foreach (var tv in existing)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        skip = tv.Value?.ToString() == appName;
                    if (!skip)
                        rb.Add(tv);
                }
            }

            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));

            // The pairs are enumerated once, in the order given.
            foreach (var kvp in pairs)
            {
                // Pairs with a null or empty value are left out entirely, key included.
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    // Wrap in bounding block
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, kvp.Key));
                    // The nested braces mark where the key ends and the chunked value begins, so a
                    // value longer than 240 bytes can span several strings.
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));

                    foreach (var chunk in ChunkByBytes(kvp.Value, 240))
                        rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));

                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
                }
            }

            // This closes the outer brace opened after the application name.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
            entity.XData = rb;
        }

        /// <summary>
        /// Read a set of named string properties from a RegApp block.
        /// </summary>
        public static Dictionary<string, string> ReadPairs(Entity entity, string appName)
        {
            // Returns an empty dictionary when no name is given, the entity has no XData, or
            // reading throws.
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(appName)) return result;
            try
            {
                ResultBuffer rb = entity.XData;
                if (rb == null) return result;

                string currentKey = null;
                var sb = new System.Text.StringBuilder();
                bool readingValue = false;
                bool inApp = false;
                int appBraceLevel = 0;

                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        // Once the matching block is in progress, the next application name ends
                        // the scan.
                        if (inApp) break; // Next RegApp started
                        // The name match ignores case, and the brace level is reset for each new
                        // application.
                        inApp = string.Equals(tv.Value?.ToString(), appName, StringComparison.OrdinalIgnoreCase);
                        appBraceLevel = 0;
                        continue;
                    }

                    if (inApp)
                    {
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataControlString)
                        {
                            string val = tv.Value?.ToString();
                            // Each "{" inside the block raises the level; a value is collected
                            // only once the level reaches 2.
                            if (val == "{")
                            {
                                appBraceLevel++;
                                // Reaching level 2 starts a fresh value buffer for the key read
                                // last.
                                if (appBraceLevel == 2)
                                {
                                    readingValue = true;
                                    sb.Clear();
                                }
                            }
                            else if (val == "}")
                            {
                                // The collected value is stored only when a key has been read; a
                                // later pair with the same key overwrites the earlier one.
                                if (appBraceLevel == 2 && readingValue)
                                {
                                    if (currentKey != null) result[currentKey] = sb.ToString();
                                    readingValue = false;
                                    currentKey = null;
                                }
                                appBraceLevel--;
                                // Closing back to level 0 ends the application's block and the
                                // scan.
                                if (appBraceLevel <= 0) break;
                            }
                        }
                        else if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                        {
                            if (appBraceLevel == 2 && readingValue)
                            {
                                sb.Append(tv.Value?.ToString());
                            }
                            else if (appBraceLevel <= 1)
                            {
                                // Any ASCII string at level 1 or lower is taken as the key for the
                                // next value block, replacing an earlier key that never got a
                                // value.
                                currentKey = tv.Value?.ToString();
                            }
                        }
                    }
                }
            }
            catch { }
            // Pairs read before an exception are still returned, because the catch only stops the
            // scan.
            return result;
        }
    }
}
