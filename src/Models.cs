/*
 * Builds goose and scenery meshes at runtime and returns each model's movable groups by name so
 * callers can pose them. Load first reads models.json, which holds a palette and a primitive
 * description of every model. It then tries models2.json plus a gzipped binary of vertex and index
 * data. If that second step fails, Build falls back to assembling groups from primitives through
 * Prim.Add. Both paths tag each renderer with an LNRenderKeys list of palette keys, and
 * ApplyMaterials must run after Build to turn those keys into materials.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LakeNoodle;

/// <summary>
/// Code-built 3D models, built from the embedded model data.
///
/// Part layout (in local space, before scale is applied):
/// • each model group gets its own transform placed at its pivot
/// • the neck, wings and legs are separate groups so they can move on their own
/// </summary>
internal static class LNModels
{
    /// <summary>
    /// One primitive of the fallback model: a shape type, a transform, a palette colour and an
    /// optional group name.
    /// </summary>
    [System.Serializable]
    public class Part
    {
        public string t;        // box|cyl|cone|sph|hemi
        public float[] p, s, r; // pos, size, euler deg
        public string c, g;     // palette color, model group
    }
    [System.Serializable]
    public class Model { public string name; public Part[] parts; }
    [System.Serializable]
    public class Data { public LNMat.Pal[] palette; public Model[] models; }
    private static Data data;
    /// <summary>
    /// Returns at once after the first successful load. If reading models.json throws, data stays
    /// null and the next call tries again.
    /// </summary>
    internal static void Load()
    {
        if (data != null) return;
        data = JsonUtility.FromJson<Data>(System.Text.Encoding.UTF8.GetString(Res.Get("models.json")));
        // Palette entries load first, and the mesh data's palette at a later step overwrites
        // entries with the same key.
        foreach (var c in data.palette) LNMat.Palette[c.key] = c;

        // Prefer the v2 mesh geometry when it loads.
        try
        {
            // Any failure in this block sets data2 back to null, so every later Build uses the
            // primitive path.
            data2 = JsonUtility.FromJson<Data2>(System.Text.Encoding.UTF8.GetString(Res.Get("models2.json")));
            byte[] vb;
            using (var ms = new System.IO.MemoryStream(Res.Get("models2.bin.gz")))
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new System.IO.MemoryStream()) { gz.CopyTo(o); vb = o.ToArray(); }
            // The decompressed buffer holds vertexFloats 4-byte floats followed by 4-byte ints for
            // the indices. For example, vertexFloats 800 is 100 vertices of 8 floats in 3200
            // bytes, and all remaining bytes are indices.
            int vBytes = data2.vertexFloats * 4;
            vbuf = new float[data2.vertexFloats]; System.Buffer.BlockCopy(vb, 0, vbuf, 0, vBytes);
            ibuf = new int[(vb.Length - vBytes) / 4]; System.Buffer.BlockCopy(vb, vBytes, ibuf, 0, vb.Length - vBytes);
            foreach (var c in data2.palette) LNMat.Palette[c.key] = c;
            Plugin.Log.LogInfo($"[LakeNoodle] v2 models: {data2.models.Length} models, {vbuf.Length/8} verts, {ibuf.Length/3} tris.");
        }
        catch (System.Exception ex) { data2 = null; Plugin.Log.LogError("[LakeNoodle] v2 models failed, using primitive fallback: " + ex); }
    }
    private static Data2 data2;
    private static float[] vbuf; private static int[] ibuf;
    // v2 model types
    [System.Serializable] public class Sub { public string mat; public int vstart, vcount, istart, icount; }
    [System.Serializable] public class Grp { public string name; public float[] pivot; public Sub[] subs; }
    /// <summary>
    /// Box collider centre, size and Euler rotation in model space.
    /// </summary>
    [System.Serializable] public class Col { public float[] c, s, r; }
    [System.Serializable] public class Model2 { public string name; public Grp[] groups; public Col[] cols; }
    [System.Serializable] public class Data2 { public int version; public LNMat.Pal[] palette; public Model2[] models; public int vertexFloats; }
    // built-mesh cache keyed by model/group/scale
    private static readonly Dictionary<string, Mesh> meshCache = new();
    private static Mesh GroupMesh(Model2 m, Grp g, float scale)
    {
        // Scale is rounded to three decimals in the key, so 1 and 1.0001 share one cached mesh.
        string key = m.name + "/" + g.name + "/" + scale.ToString("0.###");
        // A cached mesh that was destroyed compares null and is rebuilt.
        if (meshCache.TryGetValue(key, out var ex) && ex != null) return ex;
        // The group mesh copies the whole span from the lowest sub start to the highest sub end.
        // For example, subs at 100+50 and 150+30 give vmin 100, vmax 180 and vn 80.
        int vmin = g.subs.Min(s => s.vstart), vmax = g.subs.Max(s => s.vstart + s.vcount), vn = vmax - vmin;
        var verts = new Vector3[vn]; var nrm = new Vector3[vn]; var uv = new Vector2[vn];
        for (int i = 0; i < vn; i++)
        {
            // Each vertex is 8 floats: position, normal, then UV.
            int o = (vmin + i) * 8;
            // Only positions are scaled, because a uniform scale leaves normal directions
            // unchanged.
            verts[i] = new Vector3(vbuf[o], vbuf[o + 1], vbuf[o + 2]) * scale;
            nrm[i] = new Vector3(vbuf[o + 3], vbuf[o + 4], vbuf[o + 5]);
            uv[i] = new Vector2(vbuf[o + 6], vbuf[o + 7]);
        }
        var mesh = new Mesh { name = "LakeNoodle_" + m.name + "_" + g.name };
        // A 16-bit index format cannot address more than 65535 vertices, so large groups switch to
        // 32-bit indices.
        if (vn > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = verts; mesh.normals = nrm; mesh.uv = uv;
        mesh.subMeshCount = g.subs.Length;
        for (int s = 0; s < g.subs.Length; s++)
        {
            var su = g.subs[s];
            // Shifts sub-relative indices into this mesh. For example, a sub at vstart 150 with
            // vmin 100 adds 50 to each index.
            var idx = new int[su.icount]; int rebase = su.vstart - vmin;
            for (int i = 0; i < su.icount; i++) idx[i] = ibuf[su.istart + i] + rebase;
            // Bounds are skipped per submesh and computed once below.
            mesh.SetTriangles(idx, s, false);
        }
        mesh.RecalculateBounds();
        try { mesh.RecalculateTangents(); } catch { }
        // Passing false keeps the CPU copy, so the mesh stays readable.
        mesh.UploadMeshData(false);
        // Keeps cached meshes from being freed by an unused-asset sweep while the cache still
        // refers to them.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        meshCache[key] = mesh;
        return mesh;
    }
    /// <summary>Build from v2 geometry: one MeshRenderer per group, placed at the group's pivot.</summary>
    private static Dictionary<string, Transform> Build2(Model2 m, Transform parent, int layer, float scale, bool colliders, int colliderLayer)
    {
        var map = new Dictionary<string, Transform>();
        foreach (var g in m.groups)
        {
            var go = new GameObject(m.name + "_" + g.name); go.layer = layer;
            // The group transform sits at its scaled pivot, so rotating it moves the group about
            // that point.
            go.transform.SetParent(parent, false); go.transform.localPosition = V(g.pivot) * scale;
            go.AddComponent<MeshFilter>().sharedMesh = GroupMesh(m, g, scale);
            go.AddComponent<MeshRenderer>();
            // Keys follow submesh order, which ApplyMaterials relies on to pair slots with
            // materials.
            go.AddComponent<LNRenderKeys>().keys = g.subs.Select(su => su.mat).ToArray();
            map[g.name] = go.transform;
        }
        if (colliders && m.cols != null)
            foreach (var c in m.cols)
            {
                // A negative colliderLayer means the colliders share the model's layer.
                var go = new GameObject("col") { layer = colliderLayer >= 0 ? colliderLayer : layer };
                go.transform.SetParent(parent, false);
                go.transform.localPosition = V(c.c) * scale; go.transform.localRotation = Quaternion.Euler(V(c.r));
                var col = go.AddComponent<BoxCollider>(); col.size = V(c.s) * scale;
            }
        return map;
    }
    /// <summary>
    /// Throws if no model has that name, because First finds no match.
    /// </summary>
    internal static Model Get(string n) { Load(); return data.models.First(m => m.name == n); }
    private static Vector3 V(float[] a) => new(a[0], a[1], a[2]);
    /// <summary>
    /// Build a model under <paramref name="parent"/> and return its group
    /// transforms by group name.
    /// </summary>
    internal static Dictionary<string, Transform> Build(string model, Transform parent,
        int layer, float scale = 1f, bool colliders = false, int colliderLayer = -1)
    {
        Load();
        // The mesh path is used only when the mesh data loaded and contains this model name.
        if (data2?.models.FirstOrDefault(x => x.name == model) is Model2 m2)
            return Build2(m2, parent, layer, scale, colliders, colliderLayer);
        var md = Get(model);
        var made = new Dictionary<string, Transform>();
        // Parts with no group name all merge into a single body group.
        foreach (var grp in md.parts.GroupBy(p => string.IsNullOrEmpty(p.g) ? "body" : p.g))
        {
            var go = new GameObject(model + "_" + grp.Key);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            // Groups missing from Pivots pivot at the origin. Vertices are shifted by minus the
            // pivot so they stay in place under the moved transform. For example, a neck part at
            // (0,1,.3) ends up at local (0,.3,0) before scaling.
            var piv = Pivots.TryGetValue(grp.Key, out var pv) ? pv : Vector3.zero;
            go.transform.localPosition = piv * scale;
            var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
            var subs = new List<List<int>>(); var colNames = new List<string>();
            foreach (var p in grp)
            {
                // Each distinct colour gets one submesh, in the order it first appears.
                int si = colNames.IndexOf(p.c);
                if (si < 0) { colNames.Add(p.c); subs.Add(new List<int>()); si = colNames.Count - 1; }
                var rot = Quaternion.Euler(LNModels.V(p.r)); var pos = LNModels.V(p.p); var sc = LNModels.V(p.s);
                // Normals are multiplied by the inverse scale so they stay perpendicular to
                // non-uniformly scaled surfaces. Nz avoids dividing by zero.
                Prim.Add(p.t, V, N, U, subs[si],
                    v => (rot * Vector3.Scale(v, sc) + pos - piv) * scale,
                    n => (rot * Vector3.Scale(n, new Vector3(1 / Nz(sc.x), 1 / Nz(sc.y), 1 / Nz(sc.z)))).normalized);
                // Colliders sit under the same parent and scale as the model.
                // Parts whose colour is listed in NoCollide get none.
                if (colliders && !NoCollide.Contains(p.c))
                {
                    var cg = new GameObject("col") { layer = colliderLayer >= 0 ? colliderLayer : layer };
                    cg.transform.SetParent(parent, false);
                    // Colliders hang off the model parent rather than the group, so they use the
                    // part's unshifted position.
                    cg.transform.localPosition = pos * scale; cg.transform.localRotation = rot;
                    var bc = cg.AddComponent<BoxCollider>();
                    // Box sizes are full extents, while the other primitives span -1 to 1 on each
                    // axis, so their size is twice the absolute scale. Spheres shrink to 80%. For
                    // example, a sphere with scale 0.1 and model scale 1 gets a box of 0.16.
                    bc.size = p.t == "box" ? sc * scale :
                        new Vector3(Mathf.Abs(sc.x) * 2, Mathf.Abs(sc.y) * 2, Mathf.Abs(sc.z) * 2) * scale * (p.t == "sph" ? .8f : 1f);
                    // A hemisphere spans only y from 0 to its y scale, so its box is half height
                    // and raised by half that height.
                    if (p.t == "hemi") { bc.center = new Vector3(0, sc.y * .5f * scale, 0); bc.size = new Vector3(Mathf.Abs(sc.x) * 2, Mathf.Abs(sc.y), Mathf.Abs(sc.z) * 2) * scale; }
                }
            }
            var mesh = new Mesh { name = model + "_" + grp.Key };
            if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(V); mesh.SetNormals(N); mesh.SetUVs(0, U);
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds(); try { mesh.RecalculateTangents(); } catch { }
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<LNRenderKeys>().keys = colNames.ToArray();
            made[grp.Key] = go.transform;
        }
        return made;
    }
    /// <summary>
    /// Clamps magnitudes below 1e-4 to positive 1e-4. For example, 0 becomes 1e-4, whose reciprocal
    /// is 10000.
    /// </summary>
    private static float Nz(float f) => Mathf.Abs(f) < 1e-4f ? 1e-4f : f;
    /// <summary>
    /// Apply the declared material slots in the same order as the meshes were created.
    /// </summary>
    internal static void ApplyMaterials(GameObject root)
    {
        // Includes inactive children so hidden parts also receive materials.
        foreach (var rk in root.GetComponentsInChildren<LNRenderKeys>(true))
        {
            var mr = rk.GetComponent<MeshRenderer>();
            if (mr == null) continue;
            // One material per key, so the slot count matches the submesh count.
            mr.sharedMaterials = rk.keys.Select(LNMat.Get).ToArray();
        }
    }

    /// <summary>
    /// Palette colour names whose parts get no collider. Only the primitive path checks this set.
    /// </summary>
    internal static readonly HashSet<string> NoCollide = new() { "maple1", "maple2", "maple3", "pine", "lamp", "eye", "goosewhite" };

    /// <summary>
    /// Pivot positions of the movable groups used by the primitive fallback.
    /// </summary>
    internal static readonly Dictionary<string, Vector3> Pivots = new()
    {
        { "neck", new Vector3(0, .7f, .3f) },
        { "wingL", new Vector3(.2f, .62f, -.1f) }, { "wingR", new Vector3(-.2f, .62f, -.1f) },
        { "legL", new Vector3(.12f, .34f, .05f) }, { "legR", new Vector3(-.12f, .34f, .05f) }
    };
}

/// <summary>Palette keys of a renderer's material slots, in submesh order.</summary>
public class LNRenderKeys : MonoBehaviour
{
    public string[] keys;
}
