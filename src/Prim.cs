/*
 * Appends the triangles of one unit-sized primitive to shared vertex, normal, UV and index lists.
 * Each point passes through the caller's xf transform and each normal through nf. Every triangle
 * gets its own three vertices, so faces never share vertices. Boxes, cylinders, cones, spheres and
 * hemispheres are supported, and any other type name adds nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LakeNoodle;

internal static class Prim
{
    /// <summary>Quad/tri mesh for a primitive with transform.</summary>
    internal static void Add(string t, List<Vector3> V, List<Vector3> N, List<Vector2> U, List<int> I,
        System.Func<Vector3, Vector3> xf, System.Func<Vector3, Vector3> nf)
    {
        // Winding is taken from the transformed positions, so mirroring or negative scales in xf
        // still give outward faces.
        void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc)
        {
            int baseI = V.Count; V.Add(xf(a)); V.Add(xf(b)); V.Add(xf(c));
            N.Add(nf(na)); N.Add(nf(nb)); N.Add(nf(nc));
            // UVs come from the untransformed local coordinates, with x plus z as a simple planar
            // projection.
            U.Add(new Vector2(a.x + a.z, a.y)); U.Add(new Vector2(b.x + b.z, b.y)); U.Add(new Vector2(c.x + c.z, c.y));
            // winding derived from the face normal so faces point outward
            var fc = Vector3.Cross(V[baseI + 1] - V[baseI], V[baseI + 2] - V[baseI]);
            // The sum of the three transformed normals gives the intended outward direction to
            // compare with the geometric normal.
            var fn = (N[baseI] + N[baseI + 1] + N[baseI + 2]);
            if (Vector3.Dot(fc, fn) < 0) { I.Add(baseI); I.Add(baseI + 2); I.Add(baseI + 1); }
            else { I.Add(baseI); I.Add(baseI + 1); I.Add(baseI + 2); }
        }
        // Splits the quad along the a-c diagonal, with one flat normal for both halves.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n) { Tri(a, b, c, n, n, n); Tri(a, c, d, n, n, n); }
        switch (t)
        {
            case "box":
                // Corners of a cube centred on the origin with side 1.
                var v = new[] {
                    new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f),
                    new Vector3(-.5f,-.5f, .5f), new Vector3(.5f,-.5f, .5f), new Vector3(.5f,.5f, .5f), new Vector3(-.5f,.5f, .5f)};
                Quad(v[4], v[5], v[6], v[7], Vector3.forward); Quad(v[1], v[0], v[3], v[2], Vector3.back);
                Quad(v[5], v[1], v[2], v[6], Vector3.right); Quad(v[0], v[4], v[7], v[3], Vector3.left);
                Quad(v[7], v[6], v[2], v[3], Vector3.up); Quad(v[0], v[1], v[5], v[4], Vector3.down);
                break;
            case "cyl":
            case "cone":
                // 16 segments around a radius-1 circle, spanning y from -1 to 1. The cone's apex
                // is at y = 1.
                int seg = 16; bool cone = t == "cone";
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                    Vector3 p0 = new(Mathf.Cos(a0), 0, Mathf.Sin(a0)), p1 = new(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    // side
                    Vector3 b0 = p0 + Vector3.down, b1 = p1 + Vector3.down, t0 = cone ? Vector3.up : p0 + Vector3.up, t1 = cone ? Vector3.up : p1 + Vector3.up;
                    // Cone side normals lean upward by mixing in half of the up vector before
                    // normalising.
                    Vector3 n0 = cone ? (p0 + Vector3.up * .5f).normalized : p0, n1 = cone ? (p1 + Vector3.up * .5f).normalized : p1;
                    Tri(b0, t0, t1, n0, n0, n1); if (!cone) Tri(b0, t1, b1, n0, n1, n1); else Tri(b0, t1, b1, n0, n1, (p1 + Vector3.up * .5f).normalized);
                    // caps
                    Tri(Vector3.down, b1, b0, Vector3.down, Vector3.down, Vector3.down);
                    if (!cone) Tri(Vector3.up, t0, t1, Vector3.up, Vector3.up, Vector3.up);
                }
                break;
            case "sph":
            case "hemi":
                // The number of latitude bands: 5 over 90 degrees for a hemisphere and 10 over 180
                // degrees for a sphere, so each band is 18 degrees.
                int R = t == "hemi" ? 5 : 10;
                Vector3 P(int i, int j)
                {
                    // th is elevation, from 0 to pi/2 for a hemisphere and from -pi/2 to pi/2 for
                    // a sphere. For example, a sphere with j = 5 gives 0, the equator.
                    float th = t == "hemi" ? j * (Mathf.PI * 0.5f) / R : j * Mathf.PI / R - Mathf.PI * 0.5f;
                    // 16 longitude steps. i = 16 wraps round to the same point as i = 0, which
                    // closes the ring.
                    float ph = i * Mathf.PI * 2 / 16;
                    return new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(th), Mathf.Cos(th) * Mathf.Sin(ph));
                }
                for (int j = 0; j < R; j++) for (int i = 0; i < 16; i++)
                    {
                        var p = P(i, j); var q = P(i + 1, j); var r = P(i + 1, j + 1); var s = P(i, j + 1);
                        // On a unit sphere each position is also its normal.
                        Tri(p, s, r, p, s, r); Tri(p, r, q, p, r, q);
                    }
                // Closes the hemisphere with a downward-facing disk at y = 0.
                if (t == "hemi") for (int i = 0; i < 16; i++) Tri(Vector3.zero, P(i, 0), P(i + 1, 0), Vector3.down, Vector3.down, Vector3.down);
                break;
        }
    }
}
