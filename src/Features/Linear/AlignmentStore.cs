/*
 * Keeps named alignment records in one drawing-wide dictionary under the named objects dictionary,
 * with one Xrecord per id that holds the record's JSON split into text chunks. ReadAll and TryRead
 * open their own transaction and only read. Write and Remove run inside a transaction the caller
 * supplies and leave committing to the caller. OpenDictionary is the shared way in and creates the
 * dictionary only when writing, while ReadOne rebuilds and parses a single entry. PromptRecord
 * uses ReadAll to let the user pick a record at the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 线路参数存储：每条线路以 JSON 分块写入命名字典下的一个 Xrecord
    /// （1071 记块数，1000 存数据块）。
    /// </summary>
    public static class AlignmentStore
    {
        /// <summary>
        /// Key of the child dictionary in the drawing's named objects dictionary; changing it hides
        /// records already stored in existing drawings.
        /// </summary>
        public const string DictionaryName = "CADQTO_ALIGNMENTS";

        /// <summary>
        /// Returns every record that parses, sorted by id ignoring case; entries that fail in
        /// ReadOne are skipped silently, and a null database or a missing dictionary gives an empty
        /// list.
        /// </summary>
        public static List<AlignmentRecord> ReadAll(Database database)
        {
            var result = new List<AlignmentRecord>();
            if (database == null)
            {
                return result;
            }

            using (var tr = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionary(tr, database, createIfMissing: false);
                if (dictionary == null)
                {
                    tr.Commit();
                    return result;
                }

                // Keys are collected first so records are read in sorted order rather than
                // dictionary order, e.g. ids "b", "A", "c" come back as A, b, c.
                var ids = new List<string>();
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    if (entry.Key != null)
                    {
                        ids.Add(entry.Key);
                    }
                }
                ids.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var id in ids)
                {
                    var record = ReadOne(tr, dictionary, id, out _);
                    if (record != null)
                    {
                        result.Add(record);
                    }
                }
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// Unlike ReadAll, this reports why a single record could not be read; whenever false is
        /// returned, record is null and error is set.
        /// </summary>
        public static bool TryRead(Database database, string id, out AlignmentRecord record, out string error)
        {
            record = null;
            error = null;
            if (database == null)
            {
                error = "没有数据库";
                return false;
            }
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionary(tr, database, createIfMissing: false);
                if (dictionary == null)
                {
                    error = "本图还没有线路参数";
                    tr.Commit();
                    return false;
                }
                // Checking Contains first means ReadOne is only ever called with a key that is
                // present in the dictionary.
                if (string.IsNullOrWhiteSpace(id) || !dictionary.Contains(id))
                {
                    error = "找不到线路：" + id;
                    tr.Commit();
                    return false;
                }
                record = ReadOne(tr, dictionary, id, out error);
                tr.Commit();
            }
            return record != null;
        }

        /// <summary>
        /// Inserts or replaces the record under its id, and the caller must commit tr for the
        /// change to persist. A blank id is set to "main" and Version is forced to 1 on the passed
        /// object itself, so the caller sees both changes.
        /// </summary>
        public static void Write(Transaction tr, Database database, AlignmentRecord record)
        {
            if (tr == null || database == null || record == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(record.Id))
            {
                record.Id = "main";
            }
            record.Version = AlignmentRecord.CurrentVersion;
            var dictionary = OpenDictionary(tr, database, createIfMissing: true);
            var json = AlignmentRecordCodec.ToJson(record);
            // The stored layout is one 1071 count followed by one 1000 entry per chunk of at most
            // 2000 characters, e.g. three chunks give 1071=3 and then three 1000 values; ReadOne
            // rejoins the 1000 values in this order.
            var chunks = AlignmentRecordCodec.Split(json, AlignmentRecordCodec.MaxChunkBytes);
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataInteger32, chunks.Count) };
            foreach (var chunk in chunks)
            {
                values.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }

            // An existing entry is rewritten in place so its Xrecord keeps its object id; a new
            // one must be added to the dictionary and registered with the transaction.
            if (dictionary.Contains(record.Id))
            {
                var xr = (Xrecord)tr.GetObject(dictionary.GetAt(record.Id), OpenMode.ForWrite);
                using (var buffer = new ResultBuffer(values.ToArray()))
                {
                    xr.Data = buffer;
                }
            }
            else
            {
                var xr = new Xrecord();
                using (var buffer = new ResultBuffer(values.ToArray()))
                {
                    xr.Data = buffer;
                }
                dictionary.SetAt(record.Id, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }

        /// <summary>
        /// Returns false without changing anything for a blank id or when nothing is stored under
        /// it. The dictionary stays even after its last entry is removed, and the caller commits
        /// tr.
        /// </summary>
        public static bool Remove(Transaction tr, Database database, string id)
        {
            if (tr == null || database == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            var dictionary = OpenDictionary(tr, database, createIfMissing: false);
            if (dictionary == null || !dictionary.Contains(id))
            {
                return false;
            }
            // OpenDictionary opened it for read because createIfMissing is false, so it is
            // upgraded before the remove.
            if (!dictionary.IsWriteEnabled)
            {
                dictionary.UpgradeOpen();
            }
            ObjectId removedId = dictionary.Remove(id);
            tr.GetObject(removedId, OpenMode.ForWrite).Erase();
            return true;
        }

        /// <summary>
        /// When only one record exists it is returned without a prompt. With several, it lists each
        /// id and name and asks for an id, and Enter picks the first in sorted order. Returns null
        /// when no records exist, the prompt is cancelled, or the typed id matches none, compared
        /// ignoring case.
        /// </summary>
        public static AlignmentRecord PromptRecord(Document document, Editor editor)
        {
            var records = ReadAll(document?.Database);
            if (records.Count == 0)
            {
                editor?.WriteMessage("\n本图还没有线路参数，先用 XLCX 建一条\n");
                return null;
            }
            if (records.Count == 1)
            {
                return records[0];
            }
            editor.WriteMessage("\n本图线路：");
            foreach (var record in records)
            {
                editor.WriteMessage("\n  " + record.Id + "　" + record.Name);
            }
            editor.WriteMessage("\n");
            var input = editor.GetString(new PromptStringOptions("\n输入线路标识（回车=第一条）")
            {
                AllowSpaces = false,
                UseDefaultValue = true,
                DefaultValue = records[0].Id
            });
            if (input.Status != PromptStatus.OK)
            {
                return null;
            }
            var found = records.FirstOrDefault(record => string.Equals(record.Id, input.StringResult, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                editor.WriteMessage("\n没有这个标识：" + input.StringResult + "\n");
            }
            return found;
        }

        /// <summary>
        /// Returns null only when the dictionary is absent and createIfMissing is false. With
        /// createIfMissing true the result is always open for write, either upgraded or newly
        /// created under the named objects dictionary.
        /// </summary>
        private static DBDictionary OpenDictionary(Transaction tr, Database database, bool createIfMissing)
        {
            var named = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (named.Contains(DictionaryName))
            {
                var dictionary = (DBDictionary)tr.GetObject(named.GetAt(DictionaryName), OpenMode.ForRead);
                if (createIfMissing)
                {
                    dictionary.UpgradeOpen();
                }
                return dictionary;
            }
            if (!createIfMissing)
            {
                return null;
            }
            named.UpgradeOpen();
            var created = new DBDictionary();
            named.SetAt(DictionaryName, created);
            tr.AddNewlyCreatedDBObject(created, true);
            return created;
        }

        /// <summary>
        /// Collects the 1000 text values in buffer order and parses their join; every error message
        /// includes the id.
        /// </summary>
        private static AlignmentRecord ReadOne(Transaction tr, DBDictionary dictionary, string id, out string error)
        {
            error = null;
            var xr = tr.GetObject(dictionary.GetAt(id), OpenMode.ForRead) as Xrecord;
            if (xr == null)
            {
                error = "字典项不是 XRecord：" + id;
                return null;
            }
            var chunks = new List<string>();
            int expected = -1;
            var buffer = xr.Data;
            if (buffer == null)
            {
                error = "XRecord 为空：" + id;
                return null;
            }
            // The buffer returned by Data is disposed once its values have been read.
            using (buffer)
            {
                foreach (var value in buffer)
                {
                    switch (value.TypeCode)
                    {
                        case (short)DxfCode.ExtendedDataAsciiString:
                            if (value.Value is string text)
                            {
                                chunks.Add(text);
                            }
                            break;
                        // Either integer code is accepted for the chunk count, and only the first
                        // one seen is kept.
                        case (short)DxfCode.ExtendedDataInteger16:
                        case (short)DxfCode.ExtendedDataInteger32:
                            if (expected < 0)
                            {
                                expected = Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);
                            }
                            break;
                    }
                }
            }

            if (chunks.Count == 0)
            {
                error = "XRecord 没有数据块：" + id;
                return null;
            }
            if (!AlignmentRecordCodec.TryFromJson(AlignmentRecordCodec.Join(chunks), out var record, out error))
            {
                error = "参数解析失败（" + id + "）：" + error;
                return null;
            }
            return record;
        }
    }
}
