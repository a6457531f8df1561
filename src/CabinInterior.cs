/*
 * Pins a custom level's interior to the manor dungeon flow and builds a procedural cabin under the
 * generated dungeon. Init binds an on/off setting and then installs two Harmony prefixes on
 * RoundManager. The first runs before floor generation and rewrites the level's flow list so the
 * manor entry is its only option. The second runs before the level is finished and passes the
 * dungeon's container object and the round's map seed to CabinBuilder. MeshBuilder accumulates boxes and
 * cylinders under string material keys, and one Build call turns them into a single GameObject
 * with one submesh and one material per key.
 */
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace LakeNoodle
{
    /// <summary>
    /// While Lake Noodle is the active level, its interior is pinned to the
    /// manor flow and, once the dungeon has been generated, a bespoke log
    /// cabin is built under the dungeon's root.
    /// </summary>
    internal static class CabinInterior
    {
        /// <summary>
        /// Assigned only in Init and read by both patches; it stays null until Init has run.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal const string ManorFlow = "Level2Flow";

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Interior", "CabinInterior", true,
                "24 Lake Noodle builds its own bespoke log-cabin interior. false = Vow's normal interior mix.");
            // Patching happens after the Bind call, so neither prefix can run before Enabled is
            // set.
            new Harmony("alravio.lakenoodle.cabin").PatchAll(typeof(CabinInterior));
        }

        /// <summary>Pins the level's interior to the manor flow, whose geometry the bespoke cabin replaces. Nothing changes when it is already pinned.</summary>
        internal static void ForceManor(RoundManager rm)
        {
            // Any missing piece makes this return with the level's flow list left as it was.
            if (!Enabled.Value || LakeLevel.Level == null || rm == null || rm.dungeonFlowTypes == null)
                return;
            // Looks up the manor flow by its asset name in the RoundManager's global flow array.
            // The level's IntWithRarity entries refer to flows by their position in that array.
            int idx = Array.FindIndex(rm.dungeonFlowTypes, f => f != null && f.dungeonFlow != null
                && f.dungeonFlow.name == ManorFlow);
            if (idx < 0) { Plugin.Log.LogWarning("[LakeNoodle] cabin: Manor flow not found; keeping the normal interiors."); return; }
            var p = LakeLevel.Level.dungeonFlowTypes;
            // Only the sole entry's id is compared; its rarity is not checked.
            if (p != null && p.Length == 1 && p[0].id == idx) return;   // already authored
            // A single entry means the roll can only pick the manor flow, whatever rarity it
            // carries.
            LakeLevel.Level.dungeonFlowTypes = new IntWithRarity[] { new IntWithRarity(idx, 300, null) };
            Plugin.Log.LogInfo($"[LakeNoodle] cabin: base flow set to Manor (index {idx}); its geometry is replaced by the bespoke cabin.");
        }

        // Runs before the new floor is generated, so Lake Noodle always rolls
        // the manor flow that the cabin is built on.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static void BeforeFloor(RoundManager __instance)
        {
            // Exceptions are logged here instead of being raised into floor generation.
            try { if (LakeLevel.IsCurrent) ForceManor(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[LakeNoodle] cabin force: {e}"); }
        }

        /// <summary>
        /// Runs as a prefix, so the cabin is added before the game's own finishing step for the
        /// level.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static void BeforeFinish(RoundManager __instance)
        {
            try
            {
                if (!LakeLevel.IsCurrent || !Enabled.Value) return;
                var gen = __instance.dungeonGenerator;
                if (gen == null || gen.Root == null)
                { Plugin.Log.LogWarning("[LakeNoodle] cabin: no dungeon root."); return; }
                // Container fallback order: the generator's current dungeon, then any Dungeon
                // component under the root (inactive ones included, because of the true argument),
                // then the root itself.
                var dng = gen.Generator?.CurrentDungeon;
                var container = dng != null ? dng.gameObject : null;
                if (container == null)
                {
                    var stock = gen.Root.GetComponentInChildren<Dungeon>(true);
                    container = stock != null ? stock.gameObject : gen.Root;
                }
                var sw = Stopwatch.StartNew();
                // The round's randomMapSeed is passed through, so every build in the same round
                // gets the same seed.
                CabinBuilder.Build(container, StartOfRound.Instance.randomMapSeed);
                Plugin.Log.LogInfo($"[LakeNoodle] cabin: bespoke log cabin built under '{container.name}' in {sw.ElapsedMilliseconds} ms.");
            }
            catch (Exception e) { Plugin.Log.LogError($"[LakeNoodle] cabin build: {e}"); }
        }
    }

    /// <summary>Accumulates geometry grouped by material key; Build emits one GameObject with one submesh per key. Everything is built directly in world space, so the root is placed at the origin.</summary>
    internal class MeshBuilder
    {
        /// <summary>
        /// Per-key geometry buffers. v, n and u grow in step, one entry per vertex, and t holds
        /// triangle indices into this key's own lists.
        /// </summary>
        class Buffers
        {
            public System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
            public System.Collections.Generic.List<Vector3> n = new System.Collections.Generic.List<Vector3>();
            public System.Collections.Generic.List<Vector2> u = new System.Collections.Generic.List<Vector2>();
            public System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();
        }
        readonly System.Collections.Generic.Dictionary<string, Buffers> byKey = new System.Collections.Generic.Dictionary<string, Buffers>();
        /// <summary>
        /// Get-or-create, so the first use of a key allocates its buffers.
        /// </summary>
        Buffers Get(string k) { Buffers s; if (!byKey.TryGetValue(k, out s)) byKey[k] = s = new Buffers(); return s; }

        /// <summary>Capped cylinder from a to b. UV.x runs along the axis (one unit per 1.6 m),
        /// V around the ring; the caps get a small disc in the middle of the texture.</summary>
        public void Cyl(string key, Vector3 a, Vector3 b, float r, int sides = 10)
        {
            var s = Get(key);
            // Axis segments shorter than 1 cm add no geometry. len is also needed for the UV
            // length.
            var ax = b - a; float len = ax.magnitude; if (len < 0.01f) return; ax /= len;
            // Crossing with up fails when the axis is near vertical, so right is used instead once
            // |ax.y| reaches 0.9. This keeps u non-zero.
            var u = Vector3.Cross(ax, Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var w = Vector3.Cross(ax, u);
            int i0 = s.v.Count;
            // The loop runs sides+1 times, so the seam vertex is duplicated and V can reach 1.
            // Vertices alternate between the a-end and the b-end. With the default 10 sides this
            // makes 22 side vertices and 20 triangles.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                var n = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                s.v.Add(a + n * r); s.n.Add(n); s.u.Add(new Vector2(0, i / (float)sides));
                // Example: a 3.2 m log runs U from 0 to 2.
                s.v.Add(b + n * r); s.n.Add(n); s.u.Add(new Vector2(len / 1.6f, i / (float)sides));
            }
            for (int i = 0; i < sides; i++)
            {
                // q is the a-end vertex of ring step i, and q+1 is its b-end partner. Two
                // triangles span to step i+1.
                int q = i0 + i * 2;
                s.t.Add(q); s.t.Add(q + 2); s.t.Add(q + 1);
                s.t.Add(q + 2); s.t.Add(q + 3); s.t.Add(q + 1);
            }
            foreach (var (c0, side) in new[] { (a, -1f), (b, 1f) })
            {
                // Each cap is a fan: a centre vertex plus sides+1 rim vertices, all with the flat
                // normal ±ax. The winding is flipped between the a and b caps so both face
                // outward.
                int ci = s.v.Count; s.v.Add(c0); s.n.Add(ax * side); s.u.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    var n = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                    s.v.Add(c0 + n * r); s.n.Add(ax * side); s.u.Add(new Vector2(0.5f + 0.15f * Mathf.Cos(ang), 0.5f + 0.15f * Mathf.Sin(ang)));
                }
                for (int i = 0; i < sides; i++) { if (side > 0) { s.t.Add(ci); s.t.Add(ci + 1 + i); s.t.Add(ci + 2 + i); } else { s.t.Add(ci); s.t.Add(ci + 2 + i); s.t.Add(ci + 1 + i); } }
            }
        }

        /// <summary>Box around c, rotated by rot, with every face's UVs scaled by 1/uvs.</summary>
        public void Box(string key, Vector3 c, Vector3 size, Quaternion rot, float uvs = 2f)
        {
            var s = Get(key); var h = size * 0.5f;
            // Every face gets its own 4 vertices so normals stay flat. That makes 24 vertices and
            // 12 triangles per box.
            var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var ax in axes)
            {
                var u = Mathf.Abs(ax.y) > 0.5f ? Vector3.right : Mathf.Abs(ax.x) > 0.5f ? Vector3.forward : Vector3.right;  // x faces take Z as their U direction, all others X
                var w = Vector3.Cross(ax, u);
                int i0 = s.v.Count;
                for (int i = 0; i < 4; i++)
                {
                    // For i = 0..3 the signs (su, sw) are (-,-), (+,-), (+,+), (-,+), which walks
                    // the quad's corners in order.
                    float su = (i == 1 || i == 2) ? 1f : -1f, sw = (i >= 2) ? 1f : -1f;
                    // Unrotated corner offset: the face normal plus the two in-plane directions,
                    // scaled component-wise by the half size.
                    var p = Vector3.Scale(ax + u * su + w * sw, h);
                    s.v.Add(c + rot * p); s.n.Add(rot * ax);
                    // UVs come from the unrotated offset, so rotation does not change them. With
                    // uvs = 2, a 4 m face spans -1 to 1.
                    s.u.Add(new Vector2(Vector3.Dot(p, u) / uvs, Vector3.Dot(p, w) / uvs));
                }
                // Pick the winding that faces along the face's outward normal.
                if (Vector3.Dot(Vector3.Cross(s.v[i0 + 1] - s.v[i0], s.v[i0 + 2] - s.v[i0]), rot * ax) >= 0)
                { s.t.Add(i0); s.t.Add(i0 + 1); s.t.Add(i0 + 2); s.t.Add(i0); s.t.Add(i0 + 2); s.t.Add(i0 + 3); }
                else { s.t.Add(i0); s.t.Add(i0 + 2); s.t.Add(i0 + 1); s.t.Add(i0); s.t.Add(i0 + 3); s.t.Add(i0 + 2); }
            }
        }

        public int Tris => byKey.Values.Sum(s => s.t.Count / 3);

        /// <summary>Fraction of non-degenerate triangles whose indexed winding agrees with their own vertex normals.</summary>
        public float WindingOk()
        {
            // Triangles with near-zero area are skipped and do not count toward n. With no counted
            // triangles the result is 1.
            int bad = 0, n = 0;
            foreach (var s in byKey.Values)
                for (int i = 0; i + 2 < s.t.Count; i += 3)
                {
                    int a = s.t[i], b = s.t[i + 1], c = s.t[i + 2];
                    var wn = Vector3.Cross(s.v[b] - s.v[a], s.v[c] - s.v[a]);
                    if (wn.sqrMagnitude < 1e-12f) continue;
                    n++;
                    // The summed vertex normals act as the triangle's intended facing. A zero or
                    // negative dot counts as a mismatch.
                    if (Vector3.Dot(wn, s.n[a] + s.n[b] + s.n[c]) <= 0) bad++;
                }
            return n == 0 ? 1f : (n - bad) / (float)n;
        }

        public GameObject Build(string name, Transform parent, int layer)
        {
            var go = new GameObject(name);
            go.layer = layer;
            // The root is placed at the origin and then parented with worldPositionStays true.
            // This keeps the world-space vertex positions where they were built, whatever the
            // parent's transform.
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            go.transform.SetParent(parent, true);
            // With no keys the object has no MeshFilter or MeshRenderer.
            if (byKey.Count == 0) return go;
            var keys = byKey.Keys.ToArray();
            var verts = new System.Collections.Generic.List<Vector3>();
            var norms = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            // 32-bit indices let the combined mesh pass 65,535 vertices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            var subs = new System.Collections.Generic.List<int[]>();
            foreach (var k in keys)
            {
                // Each key's indices are shifted by the vertex count already merged. Example: if
                // the first key has 24 vertices, the second key's index 0 becomes 24.
                var s = byKey[k]; int off = verts.Count;
                verts.AddRange(s.v); norms.AddRange(s.n); uvs.AddRange(s.u);
                subs.Add(s.t.Select(i => i + off).ToArray());
            }
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs);
            // Submesh i and material i both come from keys[i], and that shared keys array keeps
            // the two in the same order.
            mesh.subMeshCount = keys.Length;
            for (int i = 0; i < keys.Length; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds();
            // Any exception from tangent recalculation is discarded, so the mesh is still
            // assigned.
            try { mesh.RecalculateTangents(); } catch { }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = keys.Select(k => LNMat.Get(k)).ToArray();
            return go;
        }
    }
}
