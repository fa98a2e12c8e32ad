/*
 * Turns control points into a smooth curve, then into a flat ribbon mesh. GenerateSplinePoints
 * samples a cubic Hermite curve between each pair of neighbors, either at fixed parameter steps or
 * at roughly fixed distances. Its output can be passed straight to GenerateGeometry, which widens
 * each sample into two vertices and fills the given mesh.
 */
using System.Collections.Generic;
using UnityEngine;

public class SplineUtils
{
    /// <summary>
    /// Null or fewer than two points gives an empty array, and exactly two returns the input array
    /// itself. With uniform false and step 0.25, three points give samples at t = 0, 0.25, 0.5 and
    /// 0.75 on each of two segments, plus the last point, nine in all.
    /// </summary>
    public static Vector3[] GenerateSplinePoints(Vector3[] controlPoints, float step, bool uniform)
    {
        if (controlPoints == null || controlPoints.Length < 2)
            return new Vector3[0];

        if (controlPoints.Length == 2)
            return controlPoints;

        List<Vector3> points = new List<Vector3>();
        if (step <= 0) step = 0.01f;

        Vector3 P0, P1, T0, T1;
        // Starting at 1 makes the first decrement give 0. Later decrements keep the overshoot past
        // 1, which carries the spacing into the next segment.
        float t = 1.0f;

        for (int i = 0; i < controlPoints.Length - 1; i++)
        {
            P0 = controlPoints[i];
            P1 = controlPoints[i + 1];

            // Interior points take half their neighbors' difference as tangent; the end points use
            // the segment itself.
            if (i > 0)
            {
                T0 = 0.5f * (controlPoints[i + 1] - controlPoints[i - 1]);
            }
            else
            {
                T0 = controlPoints[i + 1] - controlPoints[i];
            }

            if (i < controlPoints.Length - 2)
            {
                T1 = 0.5f * (controlPoints[i + 2] - controlPoints[i]);
            }
            else
            {
                T1 = controlPoints[i + 1] - controlPoints[i];
            }

            t--;

            while (t < 1)
            {
                float scale = 1.0f;
                // Dividing the step by the speed, which is the length of the Hermite derivative,
                // spaces samples about step apart in space rather than in t.
                if (uniform)
                {
                    Vector3 derivative = (6 * t * t - 6 * t) * P0 + (3 * t * t - 4 * t + 1) * T0 + (-6 * t * t + 6 * t) * P1 + (3 * t * t - 2 * t) * T1;
                    scale = derivative.magnitude;
                }

                Vector3 final = (2 * t * t * t - 3 * t * t + 1) * P0 + (t * t * t - 2 * t * t + t) * T0 + (-2 * t * t * t + 3 * t * t) * P1 + (t * t * t - t * t) * T1;

                points.Add(final);

                // With a zero derivative, scale is 0 and the segment ends at once.
                t = scale > 0 ? t + step / scale : 1.0f;
            }
        }

        // t never reaches 1 inside the loop, so the end point is added here.
        points.Add(controlPoints[controlPoints.Length - 1]);

        return points.ToArray();
    }

    /// <summary>
    /// Needs at least two points. Each point gives one vertex on each side, half the width along
    /// the cross product of the travel direction and normalDirection. Each pair of neighbors gives
    /// two triangles.
    /// </summary>
    public static void GenerateGeometry(Vector3[] points, ref Mesh mesh, Vector3 normalDirection, float width)
    {
        Vector3[] vertices = new Vector3[2 * points.Length];
        Vector4[] normals = new Vector4[2 * points.Length];
        Vector2[] uv = new Vector2[2 * points.Length];
        int[] tris = new int[3 * (2 * points.Length - 2)];

        float offsetUV = 1.0f / points.Length;

        for (int i = 0; i < points.Length; i++)
        {
            if (i == points.Length - 1)
            {
                Vector3 biNormal = Vector3.Cross(points[i] - points[i - 1], normalDirection).normalized;

                vertices[2 * i] = points[i] + biNormal * width / 2;
                vertices[2 * i + 1] = points[i] - biNormal * width / 2;

                normals[2 * i] = (points[i] - points[i - 1]).normalized;
                normals[2 * i + 1] = normals[2 * i];
            }
            else
            {
                Vector3 biNormal = Vector3.Cross(points[i + 1] - points[i], normalDirection).normalized;

                vertices[2 * i] = points[i] + biNormal * width / 2;
                vertices[2 * i + 1] = points[i] - biNormal * width / 2;

                normals[2 * i] = (points[i + 1] - points[i]).normalized;
                normals[2 * i + 1] = normals[2 * i];
            }

            uv[2 * i] = new Vector2(i * offsetUV, 0);
            uv[2 * i + 1] = new Vector2(i * offsetUV, 1);

            if (i != points.Length - 1)
            {
                tris[6 * i] = 2 * i;
                tris[6 * i + 1] = 2 * i + 1;
                tris[6 * i + 2] = 2 * i + 3;
                tris[6 * i + 3] = 2 * i;
                tris[6 * i + 4] = 2 * i + 3;
                tris[6 * i + 5] = 2 * i + 2;
            }
        }

        mesh.Clear();

        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.tangents = normals;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
    }
}
