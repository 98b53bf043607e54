// 清单库文件的保护判定：明文 SQLite 库原样使用；加密库本版本不带解密组件，读取时以说明拒绝。
using System;
using System.IO;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class LibCrypto
    {
        /// <summary>SQLite 3 数据库文件头。</summary>
        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// Text of the InvalidDataException that DecryptBytes throws for any non-empty data without
        /// the SQLite header.
        /// </summary>
        internal const string RefusedMessage = "该清单库文件已加密，本版本不含清单库解密组件，无法读取。请使用未加密（明文 SQLite）的清单库文件。";

        /// <summary>文件存在且不是明文 SQLite 库时视为加密库。</summary>
        public static bool IsEncrypted(string path)
        {
            // A null, empty or missing path counts as not encrypted instead of throwing.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var head = new byte[SqliteHeader.Length];
            int read;
            // FileShare.ReadWrite lets the header be read even while another handle has the file
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                read = fs.Read(head, 0, head.Length);
            // An empty file is an empty plain database to SQLite.
            return read != 0 && !IsPlain(head);
        }

        public static byte[] DecryptFile(string path) => DecryptBytes(File.ReadAllBytes(path));

        /// <summary>明文库原样返回；加密库抛出带说明的异常。</summary>
        public static byte[] DecryptBytes(byte[] data)
        {
            // Null and empty input come back unchanged, so DecryptFile on an empty file returns an
            // empty array.
            if (data == null || data.Length == 0 || IsPlain(data)) return data;
            throw new InvalidDataException(RefusedMessage);
        }

        private static bool IsPlain(byte[] data)
        {
            // Data shorter than the 16-byte header is never plain.
            if (data.Length < SqliteHeader.Length) return false;
            // Only the first 16 bytes are compared; everything after them is ignored.
            for (int i = 0; i < SqliteHeader.Length; i++)
                if (data[i] != SqliteHeader[i]) return false;
            return true;
        }
    }
}
