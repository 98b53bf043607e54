/*
 * Converts between triangle index triples and a flat face list, where each face is its vertex
 * count followed by that many vertex indices. It can also split decoded triangles and quads back
 * into triangles. Encode always writes a count of 3. Decode accepts 3 or 4 and stops at the first
 * malformed entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// TIN/三维曲面 SURFACE_FACE_ARRAY 编解码。
///
/// 约定：
/// - face array: [n, v1, v2, ..., vn, n, ...]，n=3 三角形，n=4 四边形
/// - 朝向统一：全部开外法向，否则散度定理体积符号会乱
/// </summary>
public static class SurfaceMeshCodec
{
    /// <summary>三角形序列 → SURFACE_FACE_ARRAY。</summary>
    public static List<int> Encode(IReadOnlyList<(int A, int B, int C)> triangles)
    {
        var array = new List<int>();
        if (triangles == null) return array;
        foreach (var t in triangles)
        {
            // Every face gets a leading 3, so k triangles become 4k integers.
            array.Add(3);
            array.Add(t.A);
            array.Add(t.B);
            array.Add(t.C);
        }
        return array;
    }

    /// <summary>
    /// SURFACE_FACE_ARRAY → 面序列。遇到非 3/4 的顶点数或数组截断时停止。
    /// </summary>
    /// <param name="vertexCount">顶点总数；超出范围的索引会让那个面被丢弃。</param>
    public static List<int[]> Decode(IReadOnlyList<int> faceArray, int vertexCount)
    {
        var faces = new List<int[]>();
        if (faceArray == null || vertexCount <= 0) return faces;

        int index = 0;
        while (index < faceArray.Count)
        {
            int n = faceArray[index];
            // Any other count ends decoding, and the faces already read are kept.
            if (n != 3 && n != 4) break;
            // A face needs n entries after its count; at index 0 with n 3, index 3 must exist, so
            // a 3-entry array yields nothing.
            if (index + n >= faceArray.Count) break;

            var face = new int[n];
            bool valid = true;
            for (int i = 0; i < n; i++)
            {
                face[i] = faceArray[index + 1 + i];
                if (face[i] < 0 || face[i] >= vertexCount) valid = false;
            }
            // The cursor advances even when an index is out of range, so one bad face does not
            // stop the faces after it.
            index += n + 1;
            if (valid) faces.Add(face);
        }
        return faces;
    }

    /// <summary>把面（三角形或四边形）打成三角形序列，用于体积计算。</summary>
    public static List<(int A, int B, int C)> ToTriangles(IReadOnlyList<int[]> faces)
    {
        var triangles = new List<(int A, int B, int C)>();
        if (faces == null) return triangles;
        foreach (var face in faces)
        {
            if (face == null || face.Length < 3) continue;
            triangles.Add((face[0], face[1], face[2]));
            if (face.Length >= 4)
                triangles.Add((face[0], face[2], face[3]));
        }
        return triangles;
    }
}
