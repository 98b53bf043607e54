/*
 * Counts the pages of a PDF by scanning its raw bytes instead of parsing it fully. It first
 * follows the trailer's /Root to the catalog's /Pages object and reads its /Count, or sums the
 * /Count of its /Kids; objects compressed with Flate are inflated on the way. If that chain yields
 * no positive number, it takes the largest number following any "/Count " in the file. Every
 * failure, from an unreadable file to a missing structure, ends as -1.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace CadQuantityTakeoffToolbox.Features.General;

public static class PdfPageCounter
{
    /// <summary>
    /// The result is either a positive count or -1, including when reading the file throws.
    /// </summary>
    public static int GetPageCount(string pdfPath)
    {
        try
        {
            byte[] data = File.ReadAllBytes(pdfPath);
            var reader = new PdfRawReader(data);
            return reader.GetPageCount();
        }
        catch
        {
            return -1;
        }
    }

    private class PdfRawReader
    {
        private readonly byte[] _data;

        public PdfRawReader(byte[] data)
        {
            _data = data;
        }

        public int GetPageCount()
        {
            // A chain result of zero or less falls through to the whole-file scan.
            int count = FollowReferenceChain();
            if (count > 0)
                return count;

            count = FindMaxCount();
            if (count > 0)
                return count;

            return -1;
        }

        private int FollowReferenceChain()
        {
            int rootRef = FindRootRef();
            if (rootRef < 0)
                return -1;

            int pagesRef = FindRefInObj(rootRef, "/Pages");
            if (pagesRef < 0)
                return -1;

            var objText = GetObjectText(pagesRef);
            if (objText == null)
                return -1;

            return ExtractCount(objText);
        }

        private int FindRootRef()
        {
            // The last "trailer" is used because incremental updates append newer trailers at the
            // end. A file whose trailer lives in a cross-reference stream has no such keyword and
            // goes to the fallback scan.
            int trailerPos = LastIndexOfBytes("trailer");
            if (trailerPos < 0)
                return -1;

            // The text runs from the trailer to the end of the file, with non-printable bytes
            // turned into spaces so the regex can run over binary data.
            var trailer = ExtractAscii(trailerPos);
            // This matches an indirect reference "N G R"; only the object number is kept, and the
            // generation is ignored.
            var m = Regex.Match(trailer, @"/Root\s+(\d+)\s+\d+\s+R");
            if (m.Success)
                return int.Parse(m.Groups[1].Value);

            return -1;
        }

        private int FindRefInObj(int objNum, string key)
        {
            var objText = GetObjectText(objNum);
            if (objText == null)
                return -1;

            var m = Regex.Match(objText, key + @"\s+(\d+)\s+\d+\s+R");
            if (m.Success)
                return int.Parse(m.Groups[1].Value);

            return -1;
        }

        private int ExtractCount(string text)
        {
            var m = Regex.Match(text, @"/Count\s+(\d+)");
            if (m.Success)
                return int.Parse(m.Groups[1].Value);

            // With no /Count of its own, the page tree's children are walked and their counts
            // summed.
            var m2 = Regex.Match(text, @"/Kids\s*\[([^\]]*)\]");
            if (m2.Success)
            {
                int total = 0;
                // The visited set keeps a reference cycle or a repeated kid from being queued
                // twice.
                var visited = new HashSet<int>();
                var pending = new Stack<int>();
                PushKids(m2.Groups[1].Value, visited, pending);
                while (pending.Count > 0)
                {
                    var kidText = GetObjectText(pending.Pop());
                    // A missing or unreadable kid gives -1, so the whole-file /Count scan is tried.
                    if (kidText == null)
                        return -1;
                    // A kid with its own /Count contributes it and is not descended into;
                    // otherwise its /Kids are queued.
                    var km = Regex.Match(kidText!, @"/Count\s+(\d+)");
                    if (km.Success)
                    {
                        int kidCount = int.Parse(km.Groups[1].Value);
                        if (kidCount > 0)
                            total += kidCount;
                        continue;
                    }

                    var kids = Regex.Match(kidText!, @"/Kids\s*\[([^\]]*)\]");
                    if (kids.Success)
                        PushKids(kids.Groups[1].Value, visited, pending);
                }
                return total;
            }

            return -1;
        }

        private static void PushKids(string kidsText, HashSet<int> visited, Stack<int> pending)
        {
            foreach (Match km in Regex.Matches(kidsText, @"(\d+)\s+\d+\s+R"))
            {
                int kidRef = int.Parse(km.Groups[1].Value);
                if (visited.Add(kidRef))
                    pending.Push(kidRef);
            }
        }

        private string? GetObjectText(int objNum)
        {
            // Only generation 0 is looked up, and the first "N 0 obj" in the file that is not the
            // tail of a longer object number is taken.
            byte[] objTag = Encoding.ASCII.GetBytes(objNum + " 0 obj");
            int pos = IndexOfBytes(objTag);
            while (pos > 0 && _data[pos - 1] >= (byte)'0' && _data[pos - 1] <= (byte)'9')
                pos = IndexOfBytes(objTag, pos + 1);
            if (pos < 0)
                return null;

            pos += objTag.Length;
            int endPos = IndexOfBytes(Encoding.ASCII.GetBytes("endobj"), pos);
            if (endPos < 0)
                return null;

            string raw = ExtractAscii(pos, endPos - pos);

            // For Flate-compressed objects, the stream bytes are inflated; any other filter gives
            // null because its content cannot be read here.
            if (raw.Contains("FlateDecode"))
                return DecompressFlate(raw, pos, endPos);

            if (raw.Contains("Filter"))
                return null;

            return raw;
        }

        private string? DecompressFlate(string raw, int objStart, int objEnd)
        {
            try
            {
                int streamPos = IndexOfBytes(Encoding.ASCII.GetBytes("stream"), objStart);
                if (streamPos < 0)
                    return null;

                // Skips past the six characters of the "stream" keyword.
                streamPos += 6;
                int endStream = IndexOfBytes(Encoding.ASCII.GetBytes("endstream"), streamPos);
                if (endStream < 0)
                    return null;

                int len = endStream - streamPos;
                byte[] compressed = new byte[len];
                Array.Copy(_data, streamPos, compressed, 0, len);

                int offset = 0;
                // Skips the line break and blanks between the keyword and the data.
                while (offset < compressed.Length && (compressed[offset] == 0x0D || compressed[offset] == 0x0A || compressed[offset] == 0x20 || compressed[offset] == 0x09))
                    offset++;

                // The two bytes skipped are the zlib header, because DeflateStream reads raw
                // deflate data.
                using var deflate = new DeflateStream(
                    new MemoryStream(compressed, offset + 2, compressed.Length - offset - 2),
                    CompressionMode.Decompress
                );
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                return Encoding.ASCII.GetString(output.ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This is the fallback scan. A page tree's root /Count totals all its descendants, so
        /// among page tree nodes the root's value is the largest.
        /// </summary>
        private int FindMaxCount()
        {
            int maxCount = -1;
            byte[] tag = Encoding.ASCII.GetBytes("/Count ");
            int pos = 0;
            while (true)
            {
                pos = IndexOfBytes(tag, pos);
                if (pos < 0)
                    break;

                pos += tag.Length;
                int val = 0;
                // Only digits immediately after the single space are read, so "/Count  12" reads
                // 0; the scan then carries on from where the digits end.
                while (pos < _data.Length && _data[pos] >= (byte)'0' && _data[pos] <= (byte)'9')
                {
                    val = val * 10 + (_data[pos] - (byte)'0');
                    pos++;
                }
                if (val > maxCount)
                    maxCount = val;
            }

            return maxCount;
        }

        /// <summary>
        /// This is a plain forward search; a start beyond the last possible position returns -1.
        /// </summary>
        private int IndexOfBytes(byte[] needle, int start = 0)
        {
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
                if (match)
                    return i;
            }
            return -1;
        }

        private int LastIndexOfBytes(string text)
        {
            byte[] needle = Encoding.ASCII.GetBytes(text);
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
                if (match)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// A negative length means "to the end of the data". Bytes outside 0x20–0x7E become spaces,
        /// so line breaks still match \s.
        /// </summary>
        private string ExtractAscii(int start, int length = -1)
        {
            if (length < 0)
                length = _data.Length - start;

            var sb = new StringBuilder(length);
            for (int i = start; i < start + length && i < _data.Length; i++)
            {
                byte b = _data[i];
                if (b >= 0x20 && b <= 0x7E)
                    sb.Append((char)b);
                else
                    sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}
