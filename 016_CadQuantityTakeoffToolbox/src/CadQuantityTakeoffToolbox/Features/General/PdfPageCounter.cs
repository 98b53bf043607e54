/*
 * Counts the pages of a PDF file by reading the whole file into memory and scanning its bytes,
 * without a PDF library. The parser first follows the trailer's /Root reference to the catalog,
 * then the catalog's /Pages reference, and reads /Count from that object. If that object has no
 * /Count, it walks the /Kids tree instead. If this route gives nothing positive, it falls back to
 * the largest number found after "/Count " anywhere in the file. Objects compressed with
 * FlateDecode are inflated on the fly. Every failure, including a thrown exception, ends as -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 从PDF中获取页数
    /// </summary>
    public static class PdfPageCounter
    {
        /// <summary>
        /// 从PDF中获取页数
        /// </summary>
        /// <param name="pdfPath"> PDF路径</param>
        /// <returns>页数</returns>
        public static int GetPageCount(string pdfPath)
        {
            // Any exception, such as a missing file or a malformed object, is swallowed here, so
            // callers only ever see a count or -1.
            try
            {
                var pdfBytes = File.ReadAllBytes(pdfPath);
                var reader = new PdfDocumentParser(pdfBytes);
                return reader.CountPages();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Holds the file bytes and answers every query by a linear byte search over them. The
        /// parser keeps no index, so each object lookup rescans the data from the start.
        /// </summary>
        private class PdfDocumentParser
        {
            private readonly byte[] pdfData;

            public PdfDocumentParser(byte[] data)
            {
                pdfData = data;
            }

            /// <summary>
            /// 获取PDF页数（自动解压FlateDecode压缩的流）
            /// </summary>
            public int CountPages()
            {
                // Only a positive result is accepted. A catalog walk that gives 0 falls through to
                // the whole-file search, just as a failed walk does.
                int pageCount = TryParseCatalog();
                if (pageCount > 0) return pageCount;

                pageCount = TryCountPageObjects();
                if (pageCount > 0) return pageCount;

                return -1;
            }

            private int TryParseCatalog()
            {
                // Despite the variable name, this holds the object number of the catalog, not a
                // byte offset. ReadObjectContent searches for that number.
                int catalogPos = ReadTrailer();
                if (catalogPos < 0) return -1;

                int pagesPos = FindReference(catalogPos, "/Pages");
                if (pagesPos < 0) return -1;

                string content = ReadObjectContent(pagesPos);
                if (content == null) return -1;

                return ReadCount(content);
            }

            private int ReadTrailer()
            {
                // The search runs backward, so the last "trailer" keyword in the file is used. In
                // a file with appended updates, this is the newest trailer.
                int pos = FindPatternReverse("trailer");
                if (pos < 0) return -1;

                // Reads from the keyword to the end of the file. For "/Root 1 0 R", the result is
                // 1.
                var match = Regex.Match(ReadFromPosition(pos, -1), @"/Root\s+(\d+)\s+\d+\s+R");
                if (match.Success) return int.Parse(match.Groups[1].Value);
                return -1;
            }

            private int FindReference(int tableObjNum, string key)
            {
                string content = ReadObjectContent(tableObjNum);
                if (content == null) return -1;

                // Key is used as a regex prefix. For "/Pages 3 0 R", the result is 3.
                var match = Regex.Match(content, key + @"\s+(\d+)\s+\d+\s+R");
                if (match.Success) return int.Parse(match.Groups[1].Value);
                return -1;
            }

            /// <summary>
            /// Only generation 0 objects are found, and the first match not preceded by a digit wins.
            /// Streams with any filter other than FlateDecode give
            /// null.
            /// </summary>
            private string ReadObjectContent(int objNum)
            {
                // For objNum 2, the prefix is "2 0 obj". A match preceded by a digit, such as "12
                // 0 obj", is skipped, and the search goes on past it.
                byte[] prefix = Encoding.ASCII.GetBytes(objNum + " 0 obj");
                int start = FindBytes(prefix);
                while (start > 0 && pdfData[start - 1] >= '0' && pdfData[start - 1] <= '9') start = FindBytes(prefix, start + 1);
                if (start < 0) return null;

                // The content runs from just after the header to the first "endobj" that follows
                // it. The header text itself is excluded.
                start += prefix.Length;
                int end = FindBytes(Encoding.ASCII.GetBytes("endobj"), start);
                if (end < 0) return null;

                string content = ReadFromPosition(start, end - start);

                // The test covers the whole object text, so "FlateDecode" anywhere in the
                // dictionary sends the object to inflation.
                if (content.Contains("FlateDecode"))
                {
                    return DecompressStream(content, start, end);
                }
                if (content.Contains("Filter"))
                {
                    return null;
                }

                return content;
            }

            private string DecompressStream(string header, int objStart, int objEnd)
            {
                try
                {
                    // The search starts at the object body and adds 6, the length of "stream", so
                    // that the copy starts right after the keyword.
                    int streamStart = FindBytes(Encoding.ASCII.GetBytes("stream"), objStart);
                    if (streamStart < 0) return null;
                    streamStart += 6;

                    int streamEnd = FindBytes(Encoding.ASCII.GetBytes("endstream"), streamStart);
                    if (streamEnd < 0) return null;

                    // The copied span also includes the line break before the stream data and the
                    // bytes just before "endstream".
                    int compressedLen = streamEnd - streamStart;
                    byte[] compressed = new byte[compressedLen];
                    Array.Copy(pdfData, streamStart, compressed, 0, compressedLen);

                    // Leading CR, LF, space and tab bytes are skipped. The next 2 bytes are then
                    // skipped as the zlib header, because DeflateStream accepts only raw deflate
                    // data. If fewer bytes remain, MemoryStream throws and the catch returns null.
                    int skip = 0;
                    while (skip < compressed.Length && (compressed[skip] == 0x0D || compressed[skip] == 0x0A || compressed[skip] == 0x20 || compressed[skip] == 0x09)) skip++;
                    using (var memStream = new MemoryStream(compressed, skip + 2, compressed.Length - skip - 2))
                    using (var deflateStream = new DeflateStream(memStream, CompressionMode.Decompress))
                    using (var outStream = new MemoryStream())
                    {
                        deflateStream.CopyTo(outStream);
                        // Decompressed bytes are read as ASCII, so only the dictionary syntax that
                        // the regexes need survives intact.
                        return Encoding.ASCII.GetString(outStream.ToArray());
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// In a well-formed page tree, the root's /Count is the total, and every nested /Count
            /// is no larger. Taking the maximum therefore picks the total. For "/Count 3 … /Count
            /// 12", the result is 12.
            /// </summary>
            private int TryCountPageObjects()
            {
                int total = -1;
                // Only "/Count" followed by exactly one space is matched. If a non-digit follows,
                // the value read is 0, which never beats a real count.
                byte[] searchBytes = Encoding.ASCII.GetBytes("/Count ");

                int startPos = 0;
                while (true)
                {
                    startPos = FindBytes(searchBytes, startPos);
                    if (startPos < 0) break;

                    startPos += searchBytes.Length;
                    int numVal = 0;
                    while (startPos < pdfData.Length && pdfData[startPos] >= '0' && pdfData[startPos] <= '9')
                    {
                        numVal = numVal * 10 + (pdfData[startPos] - '0');
                        startPos++;
                    }
                    if (numVal > total) total = numVal;
                }

                return total;
            }

            private int FindBytes(byte[] search, int startIndex = 0)
            {
                // Finds the first match at or after startIndex. Once startIndex passes the last
                // possible start, the result is -1.
                for (int i = startIndex; i <= pdfData.Length - search.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < search.Length; j++)
                    {
                        if (pdfData[i + j] != search[j]) { match = false; break; }
                    }
                    if (match) return i;
                }
                return -1;
            }

            private int FindPatternReverse(string pattern)
            {
                byte[] search = Encoding.ASCII.GetBytes(pattern);
                // Finds the last match in the whole file by scanning from the end.
                for (int i = pdfData.Length - search.Length; i >= 0; i--)
                {
                    bool match = true;
                    for (int j = 0; j < search.Length; j++)
                    {
                        if (pdfData[i + j] != search[j]) { match = false; break; }
                    }
                    if (match) return i;
                }
                return -1;
            }

            /// <summary>
            /// Every byte becomes exactly one character, and non-printable bytes become spaces.
            /// String offsets therefore stay equal to byte offsets. A negative length means "to the
            /// end of the data".
            /// </summary>
            private string ReadFromPosition(int pos, int length = -1)
            {
                if (length < 0) length = pdfData.Length - pos;
                StringBuilder sb = new StringBuilder(length);
                for (int i = pos; i < pos + length && i < pdfData.Length; i++)
                {
                    byte c = pdfData[i];
                    if (c >= 32 && c <= 126) sb.Append((char)c);
                    else sb.Append(' ');
                }
                return sb.ToString();
            }

            private int ReadCount(string content)
            {
                // A /Count in the object itself is trusted outright. /Kids is consulted only when
                // no /Count is present.
                var countMatch = Regex.Match(content, @"/Count\s+(\d+)");
                if (countMatch.Success) return int.Parse(countMatch.Groups[1].Value);

                var kidsMatch = Regex.Match(content, @"/Kids\s*\[([^\]]*)\]");
                if (kidsMatch.Success)
                {
                    int total = 0;
                    // The visited set ensures that an object number listed twice, or a cycle of
                    // references, is processed only once. Without it, a cycle would loop forever.
                    var visited = new HashSet<int>();
                    var pending = new Stack<int>();
                    PushKids(kidsMatch.Groups[1].Value, pending);
                    while (pending.Count > 0)
                    {
                        int objNum = pending.Pop();
                        if (!visited.Add(objNum)) continue;

                        // A missing or unreadable kid object gives null here, and -1 is returned
                        // so the whole-file /Count search is tried.
                        string kidContent = ReadObjectContent(objNum);
                        if (kidContent == null) return -1;
                        var kidCountMatch = Regex.Match(kidContent, @"/Count\s+(\d+)");
                        if (kidCountMatch.Success)
                        {
                            // Non-positive kid counts are ignored. Nodes with their own /Count are
                            // not descended into, so their subtrees are never counted twice.
                            int kidCount = int.Parse(kidCountMatch.Groups[1].Value);
                            if (kidCount > 0) total += kidCount;
                            continue;
                        }

                        var kidKidsMatch = Regex.Match(kidContent, @"/Kids\s*\[([^\]]*)\]");
                        if (kidKidsMatch.Success)
                        {
                            PushKids(kidKidsMatch.Groups[1].Value, pending);
                        }
                    }
                    // If no kid contributes a count, the result is 0, and CountPages then falls
                    // back to the whole-file search.
                    return total;
                }

                return -1;
            }

            private static void PushKids(string kids, Stack<int> pending)
            {
                // Each "N G R" reference in the array text pushes its object number N. For "[4 0 R
                // 7 0 R]", 4 and 7 are pushed.
                foreach (Match m in Regex.Matches(kids, @"(\d+)\s+\d+\s+R"))
                {
                    pending.Push(int.Parse(m.Groups[1].Value));
                }
            }
        }
    }
}
