/*
 * Keeps ground models in the drawing as JSON split into string chunks inside Xrecords, one Xrecord
 * per terrain id, all under a single named dictionary below the named objects dictionary. ReadAll
 * and TryRead open, read and commit their own transaction, and both decode entries through
 * ReadOne. Write and Remove work inside a transaction the caller supplies, so nothing is stored
 * until the caller commits. OpenDictionary is the only way in: readers pass false, so a drawing
 * with no terrain is never changed by a read, while Write passes true to create the dictionary.
 * PromptRecord uses ReadAll to list the models and ask for an id.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 地面模型的 DWG 仓库。一个图可以有多张地面模型。
    ///
    /// 存储形态：
    ///   NOD 下挂字典 CADQTO_TERRAINS，键=地形 Id，
    ///   值=Xrecord（首项为分片数，其后是 JSON 分片，分片格式见 <see cref="TerrainRecordCodec"/>）。
    /// </summary>
    public static class TerrainStore
    {
        /// <summary>
        /// Key of the container dictionary in the named objects dictionary; terrain already stored
        /// under a different key is not found by any method here.
        /// </summary>
        public const string DictionaryName = "CADQTO_TERRAINS";

        /// <summary>
        /// Returns an empty list, never null, for a null database or a drawing without the
        /// dictionary; entries that ReadOne cannot decode are dropped silently because its error is
        /// discarded.
        /// </summary>
        public static List<TerrainRecord> ReadAll(Database database)
        {
            var result = new List<TerrainRecord>();
            if (database == null)
            {
                return result;
            }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionary(transaction, database, false);
                if (dictionary == null)
                {
                    // The read-only transaction is committed rather than left to dispose, the same
                    // on every exit path below.
                    transaction.Commit();
                    return result;
                }

                // Keys are copied out first so they can be sorted before any record is decoded.
                var ids = new List<string>();
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    if (entry.Key != null)
                    {
                        ids.Add(entry.Key);
                    }
                }

                // 按 Id 排序，保证列出顺序稳定（不受 NOD 内部遍历顺序影响）
                ids.Sort(StringComparer.OrdinalIgnoreCase);

                // Example: keys "b2" and "A1" are read as "A1" then "b2", because the sort ignores
                // case.
                foreach (string id in ids)
                {
                    var record = ReadOne(transaction, dictionary, id, out _);
                    if (record != null)
                    {
                        result.Add(record);
                    }
                }

                transaction.Commit();
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a record was decoded; error can still be non-null on success,
        /// when ReadOne found a chunk count that differs from the declared one.
        /// </summary>
        public static bool TryRead(Database database, string id, out TerrainRecord record, out string error)
        {
            record = null;
            error = null;
            if (database == null)
            {
                error = "没有数据库";
                return false;
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                error = "缺少地形标识";
                return false;
            }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var dictionary = OpenDictionary(transaction, database, false);
                if (dictionary == null)
                {
                    error = "本图还没有地面模型（先跑 DMTJ 建一张）";
                    transaction.Commit();
                    return false;
                }
                // Checked up front so a missing id gets a message with the entry count instead of
                // reaching GetAt inside ReadOne.
                if (!dictionary.Contains(id))
                {
                    error = "找不到地形：" + id + "（本图有 " + dictionary.Count + " 条）";
                    transaction.Commit();
                    return false;
                }

                record = ReadOne(transaction, dictionary, id, out error);
                transaction.Commit();
            }

            return record != null;
        }

        /// <summary>
        /// 把一张地面模型写进字典（新增或覆盖）。调用方开好事务。
        /// Version 固定写 1。
        /// </summary>
        public static void Write(Transaction transaction, Database database, TerrainRecord record)
        {
            // Null arguments make this a silent no-op, so the caller cannot tell that nothing was
            // written.
            if (transaction == null || database == null || record == null)
            {
                return;
            }
            // Changes the caller's record: a blank Id becomes "terrain" and Version is set to 1
            // before serialising.
            if (string.IsNullOrWhiteSpace(record.Id))
            {
                record.Id = "terrain";
            }
            record.Version = TerrainRecord.CurrentVersion;

            var dictionary = OpenDictionary(transaction, database, true);
            List<string> chunks = TerrainRecordCodec.Split(TerrainRecordCodec.ToJson(record));
            // Layout that ReadOne expects: one Int32 holding the chunk count, then each chunk as
            // an ASCII string in order.
            var data = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedInt32, chunks.Count) };
            foreach (string chunk in chunks)
            {
                data.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, chunk));
            }

            // An existing entry is overwritten in place, so the Xrecord keeps its identity and any
            // reference to it stays valid.
            if (dictionary.Contains(record.Id))
            {
                var xrecord = (Xrecord)transaction.GetObject(dictionary.GetAt(record.Id), OpenMode.ForWrite);
                using (var buffer = new ResultBuffer(data.ToArray()))
                {
                    xrecord.Data = buffer;
                }
            }
            else
            {
                var xrecord = new Xrecord();
                using (var buffer = new ResultBuffer(data.ToArray()))
                {
                    xrecord.Data = buffer;
                }
                // The new Xrecord is attached to the dictionary with SetAt before it is registered
                // with the transaction.
                dictionary.SetAt(record.Id, xrecord);
                transaction.AddNewlyCreatedDBObject(xrecord, true);
            }
        }

        /// <summary>
        /// Returns false when the id or the dictionary does not exist; the removal only persists
        /// when the caller commits.
        /// </summary>
        public static bool Remove(Transaction transaction, Database database, string id)
        {
            if (transaction == null || database == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            var dictionary = OpenDictionary(transaction, database, false);
            if (dictionary == null || !dictionary.Contains(id))
            {
                return false;
            }
            // OpenDictionary was called with createIfMissing false, so the dictionary may be open
            // only for reading.
            if (!dictionary.IsWriteEnabled)
            {
                dictionary.UpgradeOpen();
            }
            ObjectId removedId = dictionary.Remove(id);
            transaction.GetObject(removedId, OpenMode.ForWrite).Erase();
            return true;
        }

        /// <summary>
        /// 提示用户从本图现有的地面模型里选一张。只有一张时不问直接返回。
        /// 本图没有地面模型时返回 null。
        /// </summary>
        public static TerrainRecord PromptRecord(Document document, Editor editor)
        {
            // A null document gives a null database, so ReadAll returns an empty list and the "no
            // terrain" message is shown.
            List<TerrainRecord> all = ReadAll(document?.Database);
            if (all.Count == 0)
            {
                editor?.WriteMessage("\n本图还没有地面模型，先跑 DMTJ 从等高线/高程点建一张\n");
                return null;
            }

            // With one model there is no prompt, even if the user might want to cancel.
            if (all.Count == 1)
            {
                return all[0];
            }

            editor.WriteMessage("\n本图地面模型：");
            foreach (TerrainRecord record in all)
            {
                editor.WriteMessage("\n  " + record.Describe());
            }
            editor.WriteMessage("\n");
            // Enter accepts the default, which is the first id in sorted order.
            PromptResult input = editor.GetString(new PromptStringOptions("\n输入地形标识（回车=第一条）")
            {
                AllowSpaces = false,
                UseDefaultValue = true,
                DefaultValue = all[0].Id,
            });
            // Cancel or any other non-OK status returns null, the same as an unknown id, but with
            // no message.
            if (input.Status != PromptStatus.OK)
            {
                return null;
            }

            // Matching ignores case, the same rule ReadAll uses for sorting.
            TerrainRecord chosen = System.Linq.Enumerable.FirstOrDefault(
                all,
                record => string.Equals(record.Id, input.StringResult, StringComparison.OrdinalIgnoreCase));
            if (chosen == null)
            {
                editor.WriteMessage("\n没有这个标识：" + input.StringResult + "\n");
            }

            return chosen;
        }

        /// <summary>
        /// With createIfMissing true the result is always open for writing; with false it is
        /// read-only, or null when the dictionary does not exist.
        /// </summary>
        private static DBDictionary OpenDictionary(Transaction transaction, Database database, bool createIfMissing)
        {
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (namedObjects.Contains(DictionaryName))
            {
                var dictionary = (DBDictionary)transaction.GetObject(namedObjects.GetAt(DictionaryName), OpenMode.ForRead);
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

            // The named objects dictionary is upgraded only on this path, so plain reads never
            // open it for writing.
            namedObjects.UpgradeOpen();
            var created = new DBDictionary();
            namedObjects.SetAt(DictionaryName, created);
            transaction.AddNewlyCreatedDBObject(created, true);
            return created;
        }

        /// <summary>
        /// 读字典里的一条 Xrecord，分片 → Join → JSON → TerrainRecord。
        /// 不自己兜底写默认值。
        /// </summary>
        private static TerrainRecord ReadOne(Transaction transaction, DBDictionary dictionary, string id, out string error)
        {
            error = null;
            // The cast is done with as, so an entry of another object type gives an error message
            // instead of an exception.
            var xrecord = transaction.GetObject(dictionary.GetAt(id), OpenMode.ForRead) as Xrecord;
            if (xrecord == null)
            {
                error = "字典项不是 XRecord：" + id;
                return null;
            }

            var chunks = new List<string>();
            int declared = -1;
            ResultBuffer buffer = xrecord.Data;
            if (buffer == null)
            {
                error = "XRecord 为空：" + id;
                return null;
            }
            try
            {
                // Only ASCII string values are taken as chunks; any other type codes are ignored.
                foreach (TypedValue value in buffer)
                {
                    switch (value.TypeCode)
                    {
                        case (short)DxfCode.ExtendedDataAsciiString:
                            if (value.Value is string chunk)
                            {
                                chunks.Add(chunk);
                            }
                            break;
                        case (short)DxfCode.ExtendedInt16:
                        case (short)DxfCode.ExtendedInt32:
                            // Only the first integer counts as the declared total; later integers
                            // are ignored.
                            if (declared < 0)
                            {
                                declared = System.Convert.ToInt32(
                                    value.Value,
                                    System.Globalization.CultureInfo.InvariantCulture);
                            }
                            break;
                    }
                }
            }
            finally
            {
                // Disposed in finally so the buffer is released even if converting an integer
                // throws.
                buffer.Dispose();
            }

            // No chunks at all is fatal, even when a count was declared.
            if (chunks.Count == 0)
            {
                error = "XRecord 没有数据块：" + id;
                return null;
            }
            // Example: declared 3 while 2 chunks were read sets the message, but a record is still
            // returned if the joined JSON parses.
            if (declared >= 0 && declared != chunks.Count)
            {
                // 不是致命错误：只记下错误，仍照常解析
                error = $"数据块数不符（声明 {declared}，实读到 {chunks.Count}）：{id}";
            }

            // Chunks are joined in the order they are stored, which is the order Write appended
            // them.
            string json = TerrainRecordCodec.Join(chunks);
            if (!TerrainRecordCodec.TryFromJson(json, out TerrainRecord record, out string parseError))
            {
                error = "地形解析失败（" + id + "）：" + parseError;
                return null;
            }

            return record;
        }
    }
}
