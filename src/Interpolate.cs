using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catmull-Rom splines through a list of nodes. Each node is passed through; between two nodes
/// "slices" extra points are inserted, so n nodes give (slices + 1) * (n - 1) + 1 points, and node
/// i sits at index i * (slices + 1). A looped spline also runs from the last node back to the
/// first and ends there.
/// </summary>
public static class Interpolate
{
    public static IEnumerable<Vector3> NewCatmullRom(Transform[] nodes, int slices, bool loop)
    {
        var points = new Vector3[nodes.Length];
        for (var i = 0; i < nodes.Length; i++)
        {
            points[i] = nodes[i].position;
        }
        return NewCatmullRom(points, slices, loop);
    }

    public static IEnumerable<Vector3> NewCatmullRom(Vector3[] points, int slices, bool loop)
    {
        var count = points.Length;
        if (count == 0)
            yield break;
        if (count == 1)
        {
            yield return points[0];
            yield break;
        }

        var segments = loop ? count : count - 1;
        for (var segment = 0; segment < segments; segment++)
        {
            var p0 = points[Index(segment - 1, count, loop)];
            var p1 = points[segment];
            var p2 = points[Index(segment + 1, count, loop)];
            var p3 = points[Index(segment + 2, count, loop)];
            for (var step = 0; step <= slices; step++)
            {
                yield return CatmullRom(p0, p1, p2, p3, (float)step / (slices + 1));
            }
        }
        yield return loop ? points[0] : points[count - 1];
    }

    /// <summary>
    /// Past the ends of an open spline the end node is repeated.
    /// </summary>
    private static int Index(int i, int count, bool loop)
    {
        if (loop)
            return ((i % count) + count) % count;
        return Mathf.Clamp(i, 0, count - 1);
    }

    /// <summary>
    /// Point at t (0 to 1) on the segment from p1 to p2, with p0 and p3 shaping the tangents.
    /// </summary>
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return 0.5f * (2f * p1
            + (p2 - p0) * t
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
            + (3f * p1 - p0 - 3f * p2 + p3) * t3);
    }
}
