/*
 * Converts GUIDs to and from a fixed 22-character base-64 string. Compress reads the GUID's hex
 * text as one unsigned 128-bit number and writes it most significant digit first. TryParse
 * reverses those steps, and IsValid checks only length and alphabet.
 */
using System.Numerics;
using System.Text;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>构件的全局唯一标识。</summary>
public static class Model3DGlobalId
{
    public const int Length = 22;

    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>新建一个标识。</summary>
    public static string New() => Compress(Guid.NewGuid());

    /// <summary>把 GUID 压缩成 22 位 64 进制字符串。</summary>
    public static string Compress(Guid guid)
    {
        var hex = guid.ToString("N");
        var bytes = new byte[16];
        for (var i = 0; i < 16; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        // Bytes come out in hex-text order, and reversing them makes the little-endian BigInteger
        // equal the number that text spells.
        Array.Reverse(bytes);

        var value = new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
        var output = new StringBuilder(Length);
        for (var i = 0; i < Length; i++)
        {
            // Each step prepends the lowest 6 bits as a digit, e.g. remainder 10 gives 'A' and 63
            // gives '$'.
            output.Insert(0, Alphabet[(int)(value % 64)]);
            value /= 64;
        }
        return output.ToString();
    }

    /// <summary>解回 GUID。</summary>
    public static bool TryParse(string? id, out Guid guid)
    {
        guid = Guid.Empty;
        if (!IsValid(id)) return false;

        var value = BigInteger.Zero;
        foreach (var ch in id!)
        {
            var digit = Alphabet.IndexOf(ch);
            if (digit < 0) return false;
            value = value * 64 + digit;
        }

        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: false);
        // 22 digits can encode 132 bits, so values over 16 bytes are rejected.
        if (bytes.Length > 16) return false;
        var padded = new byte[16];
        Array.Copy(bytes, padded, bytes.Length);
        Array.Reverse(padded);
        var hex = new StringBuilder(32);
        foreach (var b in padded) hex.Append(b.ToString("x2"));
        return Guid.TryParseExact(hex.ToString(), "N", out guid);
    }

    public static bool IsValid(string? id)
    {
        if (string.IsNullOrEmpty(id) || id!.Length != Length) return false;
        foreach (var ch in id)
        {
            if (Alphabet.IndexOf(ch) < 0) return false;
        }
        return true;
    }
}
