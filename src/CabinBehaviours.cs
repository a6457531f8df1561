/*
 * Animates small props and, after a level loads, moves objects onto cabin geometry. FireFlicker
 * scales and tilts up to three flame parts with Perlin noise, and CabinFlicker varies an HDRP
 * light's lumen output the same way. ChestLid flips an open flag on Toggle; Update then eases the
 * lid toward that state, while Toggle resizes the collider. CabinRuntime scans every half second
 * for 90 seconds once CabinBuilder.Doors has entries. It passes each vent and breaker box to Snap,
 * which presses it against the nearest wall, and moves each interior exit teleport onto a door
 * entry. Instance IDs are recorded so that no object is handled twice.
 */
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace LakeNoodle;
// ============================================================= lake cabin (runtime-built, reproducible)
internal class FireFlicker : MonoBehaviour
{
    /// <summary>
    /// Slots 0..2 hold the children whose names end in "core", "mid" and "outer". A slot stays null
    /// when no child matches, and Update skips it.
    /// </summary>
    readonly Transform[] g = new Transform[3];
    float seed;

    void Start()
    {
        // A random offset into noise space keeps separate fires from flickering in step.
        seed = UnityEngine.Random.value * 50f;
        var names = new[] { "core", "mid", "outer" };
        var ts = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < 3; i++)
        {
            int gi = i;
            // The root itself is excluded, and the first match in hierarchy order wins, so a child
            // named "flame_core" fills slot 0.
            g[gi] = System.Linq.Enumerable.FirstOrDefault(ts, t => t != transform && t.name.EndsWith(names[gi]));
        }
    }

    void Update()
    {
        float t = Time.time;
        for (int i = 0; i < 3; i++)
        {
            if (g[i] == null) continue;
            // Each part samples at its own offset and rate (4.5, 5.8 and 7.1 for a), so the layers
            // move independently. PerlinNoise gives roughly 0..1.
            float a = Mathf.PerlinNoise(seed + i * 3.1f, t * (4.5f + i * 1.3f));
            float b = Mathf.PerlinNoise(seed + i * 7.7f, t * (3.2f + i) + 5f);
            // Height ranges from 0.7 to 1.3, while width and depth stay within ±7.5% and ±5%. With
            // a = b = 0.5 the scale is exactly (1, 1, 1).
            g[i].localScale = new Vector3(1f + 0.15f * (b - 0.5f), 0.7f + 0.6f * a, 1f + 0.1f * (a - 0.5f));
            // Tilts up to ±5° about X and ±8° about Z.
            g[i].localRotation = Quaternion.Euler((b - 0.5f) * 10f, 0f, (a - 0.5f) * 16f);
        }
    }
}

internal class ChestLid : MonoBehaviour
{
    internal Transform lid;     // hinged lid
    internal BoxCollider box;   // player-walk collider (knee-high when open)
    internal InteractTrigger trig;
    bool open;
    float angle; // 0 = closed, -105° = open

    /// <summary>
    /// Toggle only flips state and resizes the collider; the lid's motion happens frame by frame in
    /// Update.
    /// </summary>
    public void Toggle(PlayerControllerB p)
    {
        open = !open;
        if (trig != null) trig.hoverTip = open ? "Close chest : [E]" : "Open chest : [E]";
        if (box != null)
        {
            // walkable while open: unblock the knee zone
            box.center = open ? new Vector3(0f, 0.95f, -0.33f) : new Vector3(0f, 0.45f, 0f);
            // When open, the box becomes a thin slab from 0.6 to 1.3 m high, 0.26 to 0.40 m back.
            // When closed, it is a block from 0.2 to 0.7 m high.
            box.size = open ? new Vector3(1.1f, 0.7f, 0.14f) : new Vector3(1.1f, 0.5f, 0.65f);
        }
    }

    void Update()
    {
        if (lid == null) return;
        // At 320° per second, a full 105° swing takes about 0.33 s.
        angle = Mathf.MoveTowards(angle, open ? -105f : 0f, 320f * Time.deltaTime);
        lid.localRotation = Quaternion.Euler(angle, 0f, 0f);
    }
}

internal class CabinFlicker : MonoBehaviour
{
    internal HDAdditionalLightData hd;
    /// <summary>
    /// Update scales this by 0.7..1.25, so 800 gives about 560..1000 lm.
    /// </summary>
    internal float baseLm = 800f;
    float seed;
    void Start() => seed = UnityEngine.Random.value * 100f;
    void Update()
    {
        if (hd == null) return;
        float n = Mathf.PerlinNoise(seed, Time.time * 3.1f);
        hd.SetIntensity(baseLm * (0.7f + 0.55f * n), LightUnit.Lumen);
    }
}

/// <summary>
/// Cabin runtime: for the first 90 s after start, snaps enemy vents and breaker boxes flush onto the nearest cabin
/// wall (16-ray test) and poses interior entrance teleports at the cabin doorways, with their entrancePoint 1.7 m inside.
/// </summary>
internal class CabinRuntime : MonoBehaviour
{
    /// <summary>
    /// Holds the IDs of vents, breakers and interior teleports already handled, so repeated scans
    /// never move an object twice.
    /// </summary>
    readonly HashSet<int> done = new HashSet<int>();
    float t0, next;

    private static void Snap(Transform t, string what, Transform front)
    {
        try
        {
            if (Object.FindObjectOfType<CabinRuntime>() == null) return; // cabin-only
            var origin = t.position + Vector3.up * 0.4f;
            // bd starts above the 4 m ray length, so bd > 8 after the loop means no wall hit
            // qualified.
            RaycastHit best = default; float bd = 9f;
            for (int k = 0; k < 16; k++) // 16 rays at 22.5 deg steps
            {
                var d = Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward;
                // Mask 2048 selects layer 11 only. A hit counts only on a collider named "c" under
                // "CabinColliders" whose surface is within about 17° of vertical. The nearest such
                // hit across all 16 directions wins.
                foreach (var h in Physics.RaycastAll(origin, d, 4f, 2048, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && h.collider.transform.parent != null
                        && h.collider.transform.parent.name == "CabinColliders" && h.collider.name == "c"
                        && Mathf.Abs(h.normal.y) < 0.3f && h.distance < bd) { bd = h.distance; best = h; }
            }
            if (bd > 8f) { Plugin.Log.LogWarning($"[LakeNoodle] cabin snap {what}: no wall within 4 m of {t.position}."); return; }
            // This is the wall normal flattened to the horizontal plane, pointing off the wall.
            var pn = new Vector3(best.normal.x, 0f, best.normal.z).normalized;
            if (front != null) // back to the wall, front outward
            {
                var fromF = front.position - t.position; fromF.y = 0f;
                // The object rotates only when the front lies more than 0.1 m away horizontally
                // and more than 60° off the normal. It then turns about Y by the angle that lines
                // that direction up with the normal.
                if (fromF.sqrMagnitude > 0.01f && Vector3.Dot(fromF.normalized, pn) < 0.5f)
                {
                    float corr = Vector3.SignedAngle(fromF.normalized, pn, Vector3.up);
                    t.rotation = Quaternion.Euler(0f, corr, 0f) * t.rotation;
                }
            }
            // visual back from renderer bounds (skip spans over 4.33 m and renderers well in front)
            float vb = float.MaxValue; int n = 0;
            // vb becomes the smallest projection onto pn of any bounds corner, which is the point
            // deepest toward the wall.
            foreach (var r in t.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                var b = r.bounds;
                if (b.size.magnitude > 4.33f || Vector3.Dot(b.center - t.position, pn) < -0.6f) continue;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the signs of x, y and z, enumerating all eight
                    // corners.
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    vb = Mathf.Min(vb, Vector3.Dot(corner, pn));
                }
                n++;
            }
            // With no usable renderer, the pivot itself serves as the back.
            if (n == 0) vb = Vector3.Dot(t.position, pn);
            float wall = Vector3.Dot(best.point, pn);
            float before = vb - wall;
            // Moves the object along the normal so its back sits 0.015 m past the wall plane. With
            // wall = 2.00 and vb = 2.30, it moves by -0.315.
            t.position += pn * (wall - 0.015f - vb);
            Plugin.Log.LogInfo($"[LakeNoodle] cabin snap {what}: wall {bd:F2} m away, visible back was {before:F2} m off the log face -> now -0.015 (embedded); {n} renderers; front {(front != null ? Vector3.Dot((front.position - t.position).normalized, pn).ToString("F2") : "n/a")}.");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[LakeNoodle] cabin snap {what}: {e.Message}"); }
    }

    void Start() => t0 = Time.time;

    void Update()
    {
        // A scan runs at most every 0.5 s and stops 90 s after Start.
        if (Time.time < next || Time.time - t0 > 90f) return;
        next = Time.time + 0.5f;
        try
        {
            var doors = CabinBuilder.Doors;
            // Objects seen before doors exist are not marked, so a later scan picks them up.
            if (doors.Count == 0) return;
            foreach (var v in Object.FindObjectsOfType<EnemyVent>()) // never auto-destroy: a bad node is a vent that won't recycle, not a soft-lock
                if (v != null && !done.Contains(v.GetInstanceID()))
                {
                    // The ID is recorded before Snap, so a failed snap is never retried.
                    done.Add(v.GetInstanceID());
                    Snap(v.transform, "vent", v.floorNode);
                }
            foreach (var b in Object.FindObjectsOfType<BreakerBox>())
                if (b != null && !done.Contains(b.GetInstanceID()))
                {
                    done.Add(b.GetInstanceID());
                    Snap(b.transform, "breaker", null);
                }
            // interior teleports: to a cabin doorway, entrancePoint 1.7 m in; hide renderers, keep the root collider (interaction).
            foreach (var et in Object.FindObjectsOfType<EntranceTeleport>())
                if (et != null && !et.isEntranceToBuilding && !done.Contains(et.GetInstanceID()))
                {
                    // entranceId indexes the door list, clamped into range. With two doors, id 5
                    // uses door 1 and id -1 uses door 0.
                    var (pos, outw) = doors[Mathf.Clamp(et.entranceId, 0, doors.Count - 1)];
                    et.transform.position = pos + outw * 0.3f;
                    et.transform.rotation = Quaternion.LookRotation(outw);
                    foreach (var r in et.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    // disable child colliders; the root's own collider becomes our trigger box
                    foreach (var col in et.GetComponentsInChildren<Collider>(true))
                        if (col.gameObject != et.gameObject) col.enabled = false;
                    var box = et.GetComponent<BoxCollider>();
                    // A trigger box is added only when the root has no collider at all. An
                    // existing root collider that is not a BoxCollider is left unchanged.
                    if (box == null && et.GetComponent<Collider>() == null)
                    {
                        box = et.gameObject.AddComponent<BoxCollider>();
                        box.isTrigger = true;
                    }
                    if (box != null)
                    {
                        box.enabled = true;
                        // Gives a 2 m wide, 0.6 m deep volume from floor level to 2.6 m.
                        box.center = new Vector3(0f, 1.3f, 0f);
                        box.size = new Vector3(2f, 2.6f, 0.6f);
                    }
                    if (et.entrancePoint != null)
                    {
                        // The point is lifted 5 cm so it does not sit at the door's base height.
                        et.entrancePoint.position = pos + outw * 1.7f + Vector3.up * 0.05f;
                        et.entrancePoint.rotation = Quaternion.LookRotation(outw);
                    }
                    // The ID is marked only after posing completes, so a teleport whose posing
                    // throws is retried on a later scan.
                    done.Add(et.GetInstanceID());
                    Plugin.Log.LogInfo($"[LakeNoodle] cabin: interior entrance {et.entranceId} posed at cabin door {pos}, entrancePoint clear inside; exit link found: {et.FindExitPoint()}.");
                }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[LakeNoodle] cabin runtime: {e.Message}");
            // After an exception, the next scan waits 5 s instead of 0.5 s.
            next = Time.time + 5f;
        }
    }
}
