/*
 * Counts the pages of a PDF by scanning its raw bytes. It follows the /Root reference in the last
 * trailer to the catalog, then the catalog's /Pages reference, and reads that object's /Count or
 * sums the counts of its /Kids. An object body is found by searching for 'N 0 obj' through the
 * next 'endobj', flattened to printable ASCII, and inflated first when it mentions FlateDecode. If
 * the chain fails, the largest '/Count ' number anywhere in the file is used. GetPageCount reports
 * any exception, and any result that is not positive, as -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 用原始字节扫描法读取 PDF 页数。
    /// 原理：沿 trailer /Root → Catalog → /Pages 找到页树根，读取其 /Count（或累加 /Kids 的页数）；
    /// 找不到时退回到全文件最大的 /Count 值。
    /// 无外部依赖，直接读取原始字节。
    /// </summary>
    public static class PdfPageCounter
    {
        /// <summary>
        /// The whole file is read into memory. Any exception, from a missing file to a number too
        /// large for int.Parse, becomes -1.
        /// </summary>
        public static int GetPageCount(string pdfPath)
        {
            try
            {
                byte[] data = File.ReadAllBytes(pdfPath);
                PdfRawReader reader = new PdfRawReader(data);
                return reader.GetPageCount();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 直接扫描 PDF 原始字节查找 Page 数量。
        /// PDF 文件结构：trailer (/Root) → Catalog → /Pages (对象号) → Pages 对象/Count。
        /// 先用文本扫描定位 Root /Pages 对象号，再精确提取其 Count 值。
        /// </summary>
        private class PdfRawReader
        {
            private readonly byte[] _data;

            public PdfRawReader(byte[] data)
            {
                _data = data;
            }

            /// <summary>
            /// The structural chain is tried first. The file-wide /Count maximum runs only when the
            /// chain does not give a positive count.
            /// </summary>
            public int GetPageCount()
            {
                // 策略 1：沿引用链 Catalog → Pages 对象号 → Count
                int count = FollowReferenceChain();
                if (count > 0) return count;

                // 策略 2：备用扫描——取全局最大的 /Count
                // 适用于结构异常或使用自定义 PDF 生成器的特殊文件。
                count = FindMaxCount();
                if (count > 0) return count;

                return -1;
            }

            /// <summary>
            /// 从 trailer 的 /Root 引用 → Catalog 对象 → /Pages 引用 → Pages 对象 → /Kids + /Count
            /// </summary>
            private int FollowReferenceChain()
            {
                // Each step returns -1 as soon as its lookup fails, and GetPageCount then falls
                // back.
                int catalogObjNum = FindRootRef();
                if (catalogObjNum < 0) return -1;

                // 跳转到对应 Catalog 对象，在其中找 /Pages ref（example: "/Pages 2 0 R"）
                int pagesObjNum = FindRefInObj(catalogObjNum, "/Pages");
                if (pagesObjNum < 0) return -1;

                // 提取 Pages 对象的 /Count
                string pagesText = GetObjectText(pagesObjNum);
                if (pagesText == null) return -1;

                // ExtractCount takes the first /Count in the text and walks /Kids only when there
                // is none.
                return ExtractCount(pagesText);
            }

            /// <summary>
            /// 从最后一个 trailer 中读取 /Root 引用，返回 Catalog 对象号；找不到返回 -1。
            /// </summary>
            private int FindRootRef()
            {
                // The last 'trailer' keyword is used because incremental updates append newer
                // trailers after older ones. A file without the keyword makes the chain return -1.
                int trailerOffset = LastIndexOf("trailer");
                if (trailerOffset < 0) return -1;

                string trailerText = ExtractAscii(trailerOffset);
                // The pattern matches an indirect reference such as '/Root 1 0 R' and keeps only
                // the object number; the generation number is not captured.
                Match m = Regex.Match(trailerText, @"/Root\s+(\d+)\s+\d+\s+R");
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }

            private int FindRefInObj(int objNum, string key)
            {
                string text = GetObjectText(objNum);
                if (text == null) return -1;

                // This uses the same reference pattern as FindRootRef and takes the first match of
                // key inside the object body.
                Match m = Regex.Match(text, key + @"\s+(\d+)\s+\d+\s+R");
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }

            private int ExtractCount(string text)
            {
                // Each top-level call gets a fresh visited set, so one count does not affect
                // another.
                return ExtractCount(text, new HashSet<int>());
            }

            /// <summary>
            /// 按 /Count 或 /Kids 统计页数；<paramref name="visited"/> 记下已读过的对象号，每个对象只读一次。
            /// </summary>
            private int ExtractCount(string text, HashSet<int> visited)
            {
                if (text == null) return -1;

                Match m = Regex.Match(text, @"/Count\s+(\d+)");
                // The first /Count wins. For a page-tree node that value is the subtree total, so
                // its kids are not read.
                if (m.Success) return int.Parse(m.Groups[1].Value);

                // Simpler: find /Kids array references
                Match m2 = Regex.Match(text, @"/Kids\s*\[([^\]]*)\]");
                if (m2.Success)
                {
                    int total = 0;
                    MatchCollection refs = Regex.Matches(m2.Groups[1].Value, @"(\d+)\s+\d+\s+R");
                    foreach (Match r in refs)
                    {
                        int pageNum = int.Parse(r.Groups[1].Value);
                        // visited.Add returns false for an object already seen, so a reference
                        // cycle or a repeated kid is neither followed again nor counted twice.
                        if (!visited.Add(pageNum)) continue;
                        // Each kid might itself have /Count (intermediate pages) or be a leaf page
                        int childCount = ExtractCount(GetObjectText(pageNum), visited);
                        // A child adds to the total only when its own lookup gives a positive
                        // number, so an unreadable kid adds nothing. Example: kids with /Count 10
                        // and /Count 5 give 15.
                        if (childCount > 0) total += childCount;
                    }
                    return total;
                }
                return -1;
            }

            /// <summary>
            /// 提取指定对象号的对象体（对象头之后到 endobj 之前）。
            /// FlateDecode 压缩的对象先解压其流再返回；其他压缩方式返回 null。
            /// </summary>
            private string GetObjectText(int objNum)
            {
                // Only headers with generation 0 are searched for.
                byte[] objHeader = Encoding.ASCII.GetBytes(objNum + " 0 obj");
                int start = IndexOfBytes(objHeader);
                // Matches preceded by a digit are skipped; otherwise a search for '2 0 obj' would
                // stop inside '12 0 obj'.
                while (start > 0 && _data[start - 1] >= '0' && _data[start - 1] <= '9')
                {
                    start = IndexOfBytes(objHeader, start + 1);
                }
                if (start < 0) return null;

                // The body runs from just after the header to the next 'endobj'.
                start += objHeader.Length;
                int end = IndexOfBytes(
                    Encoding.ASCII.GetBytes("endobj"),
                    start);
                if (end < 0) return null;

                // Non-printable bytes become spaces so that regexes can run over the text. When
                // the body mentions FlateDecode, only the inflated stream is returned, without the
                // dictionary text. A body that mentions any other Filter yields null.
                string raw = ExtractAscii(start, end - start);

                // FlateDecode 压缩对象——解压其流后再匹配
                if (raw.Contains("FlateDecode"))
                    return DecompressFlate(raw, start, end);

                // 其他压缩方式暂不解析
                if (raw.Contains("Filter"))
                    return null;

                return raw;
            }

            /// <summary>
            /// 解压对象中 stream 与 endstream 之间的 FlateDecode 流，失败返回 null。
            /// </summary>
            private string DecompressFlate(string raw, int objStart, int objEnd)
            {
                try
                {
                    // 跳过对象字典区到 "stream" 关键字
                    int streamStart = IndexOfBytes(Encoding.ASCII.GetBytes("stream"), objStart);
                    if (streamStart < 0) return null;

                    // Six is the length of 'stream'. The search starts inside this object's body,
                    // so the keyword found belongs to this object.
                    streamStart += 6; // "stream"

                    // 到 "endstream" 为止是流体
                    int streamEnd = IndexOfBytes(Encoding.ASCII.GetBytes("endstream"), streamStart);
                    if (streamEnd < 0) return null;

                    // len runs up to 'endstream', so any end-of-line bytes just before that
                    // keyword are included in the copy.
                    int len = streamEnd - streamStart;
                    byte[] compressed = new byte[len];
                    Array.Copy(_data, streamStart, compressed, 0, len);

                    // stream 关键字后常跟一个换行 (CRLF/LF)，直接给 inflate 会失败，
                    // 所以先跳过前导空白
                    int skip = 0;
                    while (skip < compressed.Length && (compressed[skip] == 0x0D || compressed[skip] == 0x0A || compressed[skip] == 0x20 || compressed[skip] == 0x09))
                        skip++;

                    using MemoryStream ms = new MemoryStream(compressed, skip + 2, compressed.Length - skip - 2); // +2 skip zlib header
                    using DeflateStream deflate = new DeflateStream(ms, CompressionMode.Decompress);
                    using MemoryStream result = new MemoryStream();
                    // DeflateStream reads raw deflate data, which is why the two zlib header bytes
                    // are skipped when the MemoryStream is built. The inflated bytes are decoded
                    // as ASCII.
                    deflate.CopyTo(result);
                    return Encoding.ASCII.GetString(result.ToArray());
                }
                catch
                {
                    // Any decompression or bounds failure gives null, which the reference lookups
                    // and ExtractCount treat as not found.
                    return null;
                }
            }

            private int FindMaxCount()
            {
                // Only '/Count ' followed by a space is matched, and a match with no digits reads
                // as 0. Example: '/Count 3' and '/Count 12' in the file give 12. With no match at
                // all the result stays -1.
                int max = -1;
                byte[] needle = Encoding.ASCII.GetBytes("/Count ");
                int pos = 0;
                while ((pos = IndexOfBytes(needle, pos)) >= 0)
                {
                    pos += needle.Length;
                    int val = 0;
                    while (pos < _data.Length && _data[pos] >= '0' && _data[pos] <= '9')
                    {
                        val = val * 10 + (_data[pos] - '0');
                        pos++;
                    }
                    if (val > max) max = val;
                }
                return max;
            }

            private int IndexOfBytes(byte[] needle, int start = 0)
            {
                // This is a plain forward scan from start that returns the first matching index or
                // -1. The loop bound keeps the needle from running past the end of the data.
                for (int i = start; i <= _data.Length - needle.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < needle.Length; j++)
                    {
                        if (_data[i + j] != needle[j])
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match) return i;
                }
                return -1;
            }

            private int LastIndexOf(string text)
            {
                byte[] needle = Encoding.ASCII.GetBytes(text);
                // The same comparison runs backwards from the last possible position, so the
                // highest matching index is returned.
                for (int i = _data.Length - needle.Length; i >= 0; i--)
                {
                    bool match = true;
                    for (int j = 0; j < needle.Length; j++)
                    {
                        if (_data[i + j] != needle[j])
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match) return i;
                }
                return -1;
            }

            private string ExtractAscii(int start, int length = -1)
            {
                // A length of -1 means up to the end of the file. The extra bound on i also stops
                // any length that would run past the end.
                if (length < 0) length = _data.Length - start;
                StringBuilder sb = new StringBuilder(length);
                for (int i = start; i < start + length && i < _data.Length; i++)
                {
                    byte b = _data[i];
                    if (b >= 32 && b <= 126)
                        sb.Append((char)b);
                    else
                        sb.Append(' ');
                }
                return sb.ToString();
            }
        }
    }
}
