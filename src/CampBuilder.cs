/*
 * Builds a lakeside camp inside the Level1Experimentation scene whenever that scene loads while
 * LakeLevel reports it is current. One height function, H, combines a base dish, lake ellipses,
 * peninsulas, an island, a sandbar and outer ridges. It drives the terrain mesh and its collider,
 * the water mesh, every placed model's ground height and all scatter tests, so they always agree.
 * Build runs in a fixed order: hide the scene's own scenery, register flat building pads, generate
 * terrain and water, place models, signs, trees, shore props and invisible walls, apply materials,
 * move the entrances and item-ship node, then start the navmesh bake. Static state (O, Root,
 * flats, navs, sceneHandle) is shared by every step and reset or replaced at the start of each
 * build.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using UnityEngine.Rendering;
using TMPro;

namespace LakeNoodle
{
    /// <summary>
    /// Replaces Experimentation's scenery with a lakeside camp around the ship's landing spot:
    /// a heightfield terrain with a lake, peninsulas, an island and distant ridges, a water
    /// surface, a lodge, a fire tower, a boathouse, cabins, a dock, campfires, camp speakers,
    /// a moose statue, signboards, trees, shoreline boulders and driftwood, plus invisible
    /// boundary and lake walls. The vanilla entrances and item-ship landing node are moved
    /// into the camp.
    /// </summary>
    internal static class CampBuilder
    {
        /// <summary>
        /// PadY is the world height of the flat ground around the ship, WaterDrop how far the lake
        /// surface sits below it, and Size the side of the square terrain in metres; LakeWalls also
        /// uses WaterDrop as a lake-distance limit of 1.4.
        /// </summary>
        internal const float PadY = -2.85f, WaterDrop = 1.4f, Size = 700f;
        /// <summary>
        /// 281 × 281 = 78,961 vertices, more than 16-bit indices can address, which is why the
        /// terrain mesh uses 32-bit indices.
        /// </summary>
        internal const int N = 281;                                   // vertices per side; cells are 2.5 m
        /// <summary>
        /// Y is always 0, so camp-local heights from H are also world heights.
        /// </summary>
        internal static Vector3 O;                                    // camp base (world), moves with the ship
        internal static GameObject Root;                              // scene root object holding the whole camp
        /// <summary>
        /// Lake surface height: -2.85 - 1.4 = -4.25, the reference for shelves, lake bed, sandbar,
        /// fences and scatter bands.
        /// </summary>
        internal static float WaterY => PadY - WaterDrop;
        private static readonly Vector2 LakeC = new Vector2(-30, 190);
        /// <summary>
        /// Lake ellipses as (centre, radii) in camp-local XZ; LakeD measures to the nearest one in
        /// radius units, so the lake is the union of all four.
        /// </summary>
        private static readonly (Vector2 p, Vector2 r)[] Blobs =
        {
            (LakeC, new Vector2(160, 115)), (new Vector2(125, 150), new Vector2(62, 48)),
            (new Vector2(-190, 125), new Vector2(60, 52)), (new Vector2(-20, 95), new Vector2(55, 40)),
        };
        /// <summary>
        /// Ellipses where H lifts land back out of the lake to about 2.4 m above the water, keeping
        /// whichever height is higher.
        /// </summary>
        private static readonly (Vector2 p, Vector2 r)[] Peninsulas =
            { (new Vector2(122, 232), new Vector2(36, 42)), (new Vector2(-165, 238), new Vector2(34, 44)) };
        /// <summary>
        /// H raises a mound within 30 m of this point, and tree and shore scatter keep 32 to 33 m
        /// away from it.
        /// </summary>
        internal static readonly Vector2 IslandC = new Vector2(-20, 128);
        /// <summary>
        /// Ends of a sandbar from the dock shore to the island; H lifts the lake bed along this
        /// segment to 0.28 m below the surface.
        /// </summary>
        internal static readonly Vector2 SpitA = new Vector2(-20, 68), SpitB = new Vector2(-20, 119);
        /// <summary>
        /// ClearNav removes every valid instance in this list and then empties it.
        /// </summary>
        internal static readonly List<NavMeshDataInstance> navs = new List<NavMeshDataInstance>();
        /// <summary>
        /// Flat pads as (centre, radius, target height) that H blends the ground toward; Build
        /// fills it before generating terrain, because every H call reads it.
        /// </summary>
        private static readonly List<(Vector2 at, float r, float target)> flats = new List<(Vector2, float, float)>();
        /// <summary>
        /// Compared against on scene unload and when choosing item-ship nodes to move; -1 means
        /// none.
        /// </summary>
        private static int sceneHandle = -1;
        /// <summary>
        /// Environment children with these names stay active; HideVanilla only disables chosen
        /// colliders and door visuals inside them.
        /// </summary>
        private static readonly HashSet<string> keepEnv = new HashSet<string>
        {
            "Lighting", "Teleports", "NavMeshColliders", "OutOfBounds", "SpawnBlockers",
            "DustStorm", "FireExitDoorContainer", "OutsideEntranceVisualDoorsContainer",
            "Indoors", "IndoorsVolume", "StormVolume",
        };
        /// <summary>
        /// A group containing a transform with one of these tags stays active and only loses its
        /// renderers, colliders and terrains.
        /// </summary>
        private static readonly HashSet<string> KeepTags = new HashSet<string>
        {
            "MapPropsContainer",
            "ItemShipLandingNode", "OutsideAINode", "SpawnDenialPoint", "OutsideLevelNavMesh",
            "MoldAttractionPoint", "TerrainContourMap", "MapCamera", "InsideEntranceDoor",
        };
        /// <summary>
        /// Read during each build: one goes to LakeAtmosphere.Setup, the other decides whether the
        /// moose gets MooseStatue.
        /// </summary>
        private static ConfigEntry<bool> ambienceOn, mooseOn;

        /// <summary>
        /// Runs once at plugin start: binds both config entries and hooks the build and cleanup to
        /// scene events, so the camp is rebuilt on every matching load.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            ambienceOn = cfg.Bind("Atmosphere", "Ambience", true, "Loon calls, lake wind and the dopey camp PA announcements.");
            mooseOn = cfg.Bind("Atmosphere", "StaringMoose", true, "The wooden moose statue turns to face the nearest player whenever nobody is looking at it.");
            SceneManager.sceneLoaded += (s, m) =>
            {
                // Exceptions are logged instead of escaping the scene-load callback; whatever was
                // built before the failure stays in the scene.
                try { if (s.name == "Level1Experimentation" && LakeLevel.IsCurrent) Build(s); }
                catch (System.Exception e) { Plugin.Log.LogError("[LakeNoodle] camp build failed: " + e); }
            };
            // When the scene with the stored handle unloads, the camp's NavMesh data is removed
            // with it.
            SceneManager.sceneUnloaded += s => { if (s.handle == sceneHandle) ClearNav(); };
        }

        /// <summary>
        /// Removes every still-valid NavMesh instance, empties the list and resets sceneHandle to
        /// -1; with an empty list it only resets the handle.
        /// </summary>
        private static void ClearNav()
        {
            foreach (var d in navs) if (d.valid) d.Remove();
            navs.Clear();
            sceneHandle = -1;
        }

        // ---------- terrain math: visual and colliders use the exact same function ----------

        private static float BaseH(float x, float z)
        {
            // Ground before any pad, lake or ridge shaping: PadY plus two octaves of Perlin noise,
            // plus a slope of 0.1 m per metre beyond 150 m, eased to PadY near the ship. Pads take
            // this as their target so they sit at natural ground level.
            float r = Mathf.Sqrt(x * x + z * z);
            // The broad octave spans about ±3.5 m and the fine one about ±0.6 m.
            float n = (Mathf.PerlinNoise(x * 0.012f + 31.7f, z * 0.012f + 7.3f) - 0.5f) * 7f
                    + (Mathf.PerlinNoise(x * 0.05f + 3.1f, z * 0.05f + 91f) - 0.5f) * 1.2f;
            // Dips below -0.6 are compressed to a fifth so hollows stay shallow: n = -1.6 becomes
            // -0.6 + (-1.0 × 0.2) = -0.8.
            if (n < -0.6f) n = -0.6f + (n + 0.6f) * 0.2f;
            // At r = 250 the outward slope adds (250 - 150) × 0.1 = 10 m.
            float h = PadY + n + Mathf.Max(0f, r - 150f) * 0.1f;
            // rim is 0 inside 30 m and 1 beyond 48 m; at r = 40, InverseLerp gives 0.556 and
            // SmoothStep about 0.58, so the height is 58% of the way from PadY to h.
            float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 48f, r));
            return Mathf.Lerp(PadY, h, rim);   // dead flat around the ship, dish over ~48 m
        }

        /// <summary>
        /// Eased 0-to-1 ramp of v from a to b; passing a &gt; b makes it fall instead.
        /// </summary>
        private static float Sm(float a, float b, float v) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, v));
        /// <summary>
        /// Normalised distance to the nearest lake ellipse: below 1 inside, 1 on its rim. Two noise
        /// terms move the result by up to about ±0.15 and ±0.03 to roughen the shoreline.
        /// </summary>
        private static float LakeD(float x, float z)
        {
            float d = 99f;
            foreach (var s in Blobs)
            {
                // Dividing by the radii turns each ellipse into a unit circle; (130, 190) against
                // LakeC with radius 160 gives dx = 1, dz = 0, exactly on the rim.
                float dx = (x - s.p.x) / s.r.x, dz = (z - s.p.y) / s.r.y;
                d = Mathf.Min(d, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return d - (Mathf.PerlinNoise(x * 0.018f + 50f, z * 0.018f + 20f) - 0.5f) * 0.3f
                     - (Mathf.PerlinNoise(x * 0.06f, z * 0.06f + 5f) - 0.5f) * 0.06f;
        }

        /// <summary>
        /// Ridged mountains for the outer ring: zero inside 190 m, full strength from 300 m.
        /// </summary>
        private static float Mtn(float x, float z)
        {
            float m = Sm(190, 300, Mathf.Sqrt(x * x + z * z));
            if (m <= 0f) return 0f;
            // Ridged noise: 1 where Perlin returns 0.5, falling to 0 at its extremes, giving sharp
            // crests.
            float R(float k, float ox, float oz) => 1f - Mathf.Abs(2f * Mathf.PerlinNoise(x * k + ox, z * k + oz) - 1f);
            float big = R(0.009f, 11.3f, 4.7f), mid = R(0.024f, 2.1f, 8.8f), det = R(0.06f, 5f, 1f);
            // Squaring sharpens the crests; the weights add up to 1, so at full strength the
            // ridges rise between 40 m and 290 m.
            return m * (40f + 250f * (big * big * 0.55f + mid * mid * 0.3f + det * det * 0.15f));
        }

        /// <summary>
        /// The single height function for camp-local (x, z). Stages apply in order: base ground,
        /// pads, lake carving, then peninsulas, island and sandbar lifted with Max, and ridges
        /// last.
        /// </summary>
        internal static float H(float x, float z)
        {
            float h = BaseH(x, z);
            float forceFlat = 0f;
            // Each pad holds its target within its radius and blends back over 10 m more; for a 9
            // m pad at d = 14, t = SmoothStep(0.5) = 0.5, giving the half-way height and forceFlat
            // 0.5.
            foreach (var f in flats)
            {
                float d = Vector2.Distance(new Vector2(x, z), f.at);
                if (d < f.r + 10f)
                {
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(f.r, f.r + 10f, d));
                    h = Mathf.Lerp(f.target, h, t);
                    forceFlat = Mathf.Max(forceFlat, 1f - t);
                }
            }
            float lk = LakeD(x, z);
            // At forceFlat 1 the lake distance is raised to at least 1.3, above the 1.25 carving
            // limit, so a pad is never cut into.
            lk = Mathf.Lerp(lk, Mathf.Max(lk, 1.3f), forceFlat); // keep build pads dry
            // From lk 1.25 to 1 the ground eases down to a shelf at most 0.5 m above the water;
            // from 0.98 to 0.55 it eases to the bed at WaterY - 4.5 = -8.75.
            if (lk < 1.25f)
            {
                // Shore shelf just above the waterline, then the lake bed well below it.
                float top = Mathf.Min(h, WaterY + 0.5f);
                float sub = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.25f, 1f, lk));
                h = Mathf.Lerp(h, top, sub);
                h = Mathf.Lerp(h, WaterY - 4.5f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.98f, 0.55f, lk)));
            }
            foreach (var p in Peninsulas)
            {
                // Same normalised ellipse distance as LakeD, without noise; land is full height
                // inside 0.45 and fades to the lake bed at the rim.
                float pd = Mathf.Sqrt(Mathf.Pow((x - p.p.x) / p.r.x, 2) + Mathf.Pow((z - p.p.y) / p.r.y, 2));
                if (pd < 1f)
                    h = Mathf.Max(h, Mathf.Lerp(WaterY - 4.5f,
                        WaterY + 2.4f + (Mathf.PerlinNoise(x * 0.08f, z * 0.08f) - 0.5f) * 1.2f, 1f - Sm(0.45f, 1f, pd)));
            }
            // The mound is full height, WaterY + 3.6 ≈ -0.65 with ±0.8 m noise, within 9 m and
            // slopes to the bed by 29 m.
            float ido = Vector2.Distance(new Vector2(x, z), IslandC);
            if (ido < 30f)
                h = Mathf.Max(h, Mathf.Lerp(WaterY - 4.5f,
                    WaterY + 3.6f + (Mathf.PerlinNoise(x * 0.15f + 3, z * 0.15f + 9) - 0.5f) * 1.6f, 1f - Sm(9f, 29f, ido)));
            // The sandbar is at full height within 2.2 m of the SpitA–SpitB segment and gone
            // beyond 5.2 m.
            float sp = DistSeg(new Vector2(x, z), SpitA, SpitB);
            if (sp < 5.4f)
                h = Mathf.Max(h, Mathf.Lerp(WaterY - 4.5f, WaterY - 0.28f, 1f - Sm(2.2f, 5.2f, sp)));
            // Sm(1, 1.9, lk) is 0 inside a lake ellipse and 1 from 1.9 radii out.
            return h + Mtn(x, z) * Sm(1f, 1.9f, lk);   // ridges, but never inside the lake
        }

        /// <summary>
        /// Turns camp-local (x, z) into a world point on the ground plus an optional lift; correct
        /// only because O.y is 0.
        /// </summary>
        internal static Vector3 W(float x, float z, float up = 0f) => new Vector3(O.x + x, H(x, z) + up, O.z + z);

        // ---------- build ----------

        private static void Build(Scene scene)
        {
            float t0 = Time.realtimeSinceStartup;
            ClearNav();
            sceneHandle = scene.handle;
            flats.Clear();
            // Camp base: the ship's elevator position. Everything camp is a child of Root.
            var sor = StartOfRound.Instance;
            // Uses a fixed point when there is no elevator transform; Y is dropped so heights stay
            // absolute.
            O = sor.elevatorTransform != null ? new Vector3(sor.elevatorTransform.position.x, 0f, sor.elevatorTransform.position.z)
                                             : new Vector3(2.8f, 0f, -14f);
            // Captured before Root is added, so HideVanilla, the entrance search and the nav bake
            // see only the scene's own roots.
            var roots = scene.GetRootGameObjects();
            HideVanilla(roots);
            Root = new GameObject("LakeNoodleCamp"); SceneManager.MoveGameObjectToScene(Root, scene);
            // Camp geometry uses the Room layer or 0; walls and fences use the Colliders layer,
            // falling back to the same layer as the geometry.
            int L = LayerMask.NameToLayer("Room");
            if (L < 0) L = 0;
            int wallLayer = LayerMask.NameToLayer("Colliders"); if (wallLayer < 0) wallLayer = L;
            var lodgeAt = new Vector2(62, 25);
            var towerAt = new Vector2(-92, -45);               // fire tower
            var boathouseAt = new Vector2(32, 63);
            var cabins  = new[] { new Vector2(45, -32), new Vector2(74, -6), new Vector2(84, 46) };
            // Must come before BuildTerrain because H reads flats; the target is BaseH, not H, so
            // each pad takes the natural height at its centre. Buildings get 9 m pads.
            foreach (var b in new[] {lodgeAt, towerAt, boathouseAt}.Concat(cabins))
                flats.Add((b, 9f, BaseH(b.x, b.y)));
            flats.Add((new Vector2(40, 6), 4f, BaseH(40, 6)));     // the moose's plinth
            // Terrain and water are both sampled from H, so their shapes already include the pads
            // registered above.
            BuildTerrain(L);
            BuildWater();
            // Buildings face the ship at the camp origin; lodge and tower are kept for
            // MoveEntrances.
            var lodge = Place("Lodge", lodgeAt, Face(lodgeAt, Vector2.zero), L, true);
            var tower = Place("Tower", towerAt, Face(towerAt, Vector2.zero), L, true);
            Place("Boathouse", boathouseAt, Face(boathouseAt, LakeC), L, true);
            // Cabins turn 15 degrees past facing the ship.
            foreach (var c in cabins) Place("Cabin", c, Face(c, Vector2.zero) + 15f, L, true);
            Place("Dock", new Vector2(-20, 60), 0f, L, true, WaterY);  // stops over the lake
            Place("Campfire", new Vector2(55, -14), 0f, L, true);
            Place("Campfire", new Vector2(-4, 44), 0f, L, true);          // the lakeshore
            Place("Campfire", new Vector2(70, 30), 0f, L, true);
            // The same three points are passed to LakeAtmosphere below; changing one list without
            // the other puts the sound away from the speaker.
            foreach (var c in new[] { new Vector2(20, -22), new Vector2(50, 40), new Vector2(-34, 28) })
                Place("Speaker", c, Face(c, Vector2.zero), L, true);
            var moose = Place("Moose", new Vector2(40, 6), Face(new Vector2(40, 6), Vector2.zero), L, true);
            // The big sign's text box is 5.4 × 1.2 m at 2.5 m height; small signs use 2.2 × 0.62 m
            // at 1.9 m.
            Sign("BigSign", new Vector2(-12, -28), "Welcome to Lake Noodle\n— Camp Noodlehead —", 5.4f, 1.2f, 2.5f, L);
            Sign("Sign", new Vector2(24, -6), "SHIP THIS WAY\n← →", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(-16, 47), "DANGER: VERY SLIPPERY\n(probably)", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(-40, 42), "NO GEESE BEYOND\nTHIS POINT", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(-55, -28), "FIRE TOWER →\n(or ←, honestly not sure)", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(38, 16), "LODGE\n(the big cabin, eh)", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(18, 48), "LAKE ↑\n(it's wet)", 2.2f, 0.62f, 1.9f, L);
            Sign("Sign", new Vector2(46, 0), "DO NOT LOOK AT\nTHE MOOSE", 2.2f, 0.62f, 1.9f, L);
            // Trees keep 15 m from the buildings, dock, moose and big sign.
            Trees(L, new[] { lodgeAt, towerAt, boathouseAt, new Vector2(-20, 60), new Vector2(40, 6), new Vector2(-12, -28) }.Concat(cabins).ToArray());
            Boundary(wallLayer);
            Shore(L);
            Island(L);
            LakeWalls(wallLayer);
            // Materials go on once all camp geometry exists.
            LNModels.ApplyMaterials(Root);
            // Needs the lodge and tower already placed and the scene's entrances still reachable
            // through roots.
            MoveEntrances(roots, lodge, tower);
            MoveItemShip();
            if (mooseOn.Value) moose.AddComponent<MooseStatue>();
            var atmo = new GameObject("LakeNoodleAtmosphere"); atmo.transform.SetParent(Root.transform, false);
            // Speaker sounds sit 4.8 m above the ground at each speaker; the lake sound sits at H
            // of LakeC, the lake bed height there.
            atmo.AddComponent<LakeAtmosphere>().Setup(ambienceOn.Value,
                new[] { new Vector2(20, -22), new Vector2(50, 40), new Vector2(-34, 28) }
                    .Select(p => W(p.x, p.y, 4.8f)).ToArray(), W(LakeC.x, LakeC.y, 0f));
            // The nav bake starts after all of the above.
            Root.AddComponent<CampNav>().Begin(roots);
            Plugin.Log.LogInfo($"[LakeNoodle] camp built around ship ({O.x:F1}, {O.z:F1}) in {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms; navmesh bake started.");
        }

        /// <summary>
        /// Yaw in degrees that turns a model's +Z toward to: Atan2(dx, dz) is measured from +Z
        /// toward +X, so from the lodge at (62, 25) toward the origin gives about -112 degrees.
        /// </summary>
        private static float Face(Vector2 from, Vector2 to)
        {
            var d = to - from; return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Switches off the scene's own scenery and keeps its systems working: Systems and
        /// NodesAndPoints are skipped, Environment is handled child by child, and every other root
        /// is handled as one group.
        /// </summary>
        private static void HideVanilla(GameObject[] roots)
        {
            int count = 0;
            foreach (var r in roots)
            {
                if (r.name == "Systems" || r.name == "NodesAndPoints") continue;
                // Environment is handled child by child, every other root as a whole.
                IEnumerable<Transform> objs = r.name == "Environment"
                    ? r.transform.Cast<Transform>() : new List<Transform> { r.transform };
                // Iterates over a snapshot of the children.
                foreach (var o in objs.ToList())
                {
                    // Kept Environment groups: the listed names plus any name starting with
                    // Lighting or containing Volume.
                    if (r.name == "Environment" && (keepEnv.Contains(o.name) || o.name.StartsWith("Lighting") || o.name.Contains("Volume")))
                    {
                        // Kept groups stay active; only their stray colliders and door visuals go.
                        if (o.name == "NavMeshColliders")
                            foreach (var c in o.GetComponentsInChildren<Collider>(true))
                                if (c.name != "PlayerShipNavmesh") c.enabled = false;
                        if (o.name == "FireExitDoorContainer" || o.name == "OutsideEntranceVisualDoorsContainer")
                        {
                            foreach (var rd in o.GetComponentsInChildren<Renderer>(true)) rd.enabled = false;
                            foreach (var c in o.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                        }
                        continue;
                    }
                    // Groups with nothing worth keeping are deactivated whole; the rest only lose
                    // their renderers, colliders (bar entrance triggers) and terrains.
                    bool Keep(Transform c) => KeepTags.Contains(c.tag);
                    // A group is deactivated only if nothing below it, inactive children included,
                    // has a keep tag, a NetworkObject, an EntranceTeleport or a Light.
                    if (!o.GetComponentsInChildren<Transform>(true).Any(Keep)
                        && !o.GetComponentInChildren<Unity.Netcode.NetworkObject>(true)
                        && !o.GetComponentInChildren<EntranceTeleport>(true)
                        && !o.GetComponentInChildren<Light>(true))
                        { o.gameObject.SetActive(false); count++; continue; }
                    // Groups that must stay active lose only visuals, terrains and collision;
                    // colliders on EntranceTeleport objects stay enabled.
                    foreach (var rd in o.GetComponentsInChildren<Renderer>(true)) rd.enabled = false;
                    foreach (var c in o.GetComponentsInChildren<Collider>(true))
                        if (c.GetComponent<EntranceTeleport>() == null) c.enabled = false;
                    foreach (var tn in o.GetComponentsInChildren<Terrain>(true)) tn.enabled = false;
                    count++;
                }
            }
            var container = GameObject.FindGameObjectWithTag("MapPropsContainer");
            Plugin.Log.LogInfo($"[LakeNoodle] hid {count} Experimentation object group(s); MapPropsContainer {(container != null ? "active ('" + container.name + "')" : "NOT FOUND")}.");
        }

        /// <summary>
        /// One mesh serves as both the render mesh and the collider, split into six submeshes by
        /// surface; the LNRenderKeys names follow the submesh indices.
        /// </summary>
        private static void BuildTerrain(int layer)
        {
            // The mesh origin is the camp base, so mesh X/Z are camp-local and Y equals world
            // height.
            var go = new GameObject("LakeNoodleTerrain"); go.layer = layer; go.transform.SetParent(Root.transform, false);
            go.transform.position = new Vector3(O.x, 0f, O.z);
            // Setting an undefined tag throws; the empty catch leaves the object untagged.
            try { go.tag = "Grass"; } catch { }
            var verts = new Vector3[N * N]; var uv = new Vector2[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    // Grid runs from -350 to +350 m in 2.5 m steps; i = 140 gives x = 0.
                    float x = -350f + i * Size / (N - 1), z = -350f + j * Size / (N - 1);
                    verts[j * N + i] = new Vector3(x, H(x, z), z);
                    // The texture repeats every 4 m.
                    uv[j * N + i] = new Vector2(x / 4f, z / 4f);
                }
            var groups = new List<int>[6];
            for (int i = 0; i < 6; i++) groups[i] = new List<int>();
            for (int j = 0; j < N - 1; j++)
                for (int i = 0; i < N - 1; i++)
                {
                    // Cell centre from opposite corners; wd is its height above the pad.
                    int p = j * N + i; var c = (verts[p] + verts[p + N + 1]) * 0.5f;
                    float wd = c.y - PadY;
                    float r = Mathf.Sqrt(c.x * c.x + c.z * c.z);
                    // rough adds the height change along the cell's two edges from its first
                    // corner; 1 m in X and 0.9 m in Z gives 1.9, enough for dirt.
                    float rough = Mathf.Abs(verts[p + 1].y - verts[p].y) + Mathf.Abs(verts[p + N].y - verts[p].y);
                    // mixed: 0 grass, 1 dirt (path), 2 sand, 3 wet pebble, 4 rock, 5 snow cap
                    int mix = wd > 88f + 30f * Mathf.PerlinNoise(c.x * 0.02f + 7f, c.z * 0.02f) ? 5
                            : (wd > 38f || rough > 5.2f) ? 4
                            : c.y < WaterY + 0.7f ? (Mathf.PerlinNoise(c.x * 0.15f, c.z * 0.15f + 3f) > 0.45f ? 3 : 2)
                            : (r < 34f || rough > 1.8f || PathNear(c.x, c.z)) ? 1 : 0;
                    // Two triangles per cell, wound so their faces point up, added to that
                    // surface's submesh.
                    groups[mix].AddRange(new[] { p, p + N, p + 1, p + 1, p + N, p + N + 1 });
                }
            var mesh = new Mesh { name = "LakeNoodleTerrainMesh", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts; mesh.uv = uv; mesh.subMeshCount = 6;
            for (int i = 0; i < 6; i++) mesh.SetTriangles(groups[i], i);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // A failed tangent calculation is ignored and the mesh is used anyway.
            try { mesh.RecalculateTangents(); } catch { }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();   // real materials are applied by LNModels, last thing
            go.AddComponent<LNRenderKeys>().keys = new[] { "grass", "dirt", "sand", "pebble", "rock", "snow" };
            // The collider uses the render mesh itself, so it matches the heightfield exactly.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// True within 2.2 to 3 m (noise-varied) of a straight path from the ship to the lodge,
        /// tower, dock shore, boathouse or first cabin; used for dirt texture and tree rejection.
        /// </summary>
        private static bool PathNear(float x, float z)
        {
            var p = new Vector2(x, z);
            var spurs = new[] { new Vector2(62, 25), new Vector2(-92, -45), new Vector2(-20, 52), new Vector2(32, 63), new Vector2(45, -32) };
            foreach (var s in spurs)
                if (DistSeg(p, Vector2.zero, s) < 2.2f + 0.8f * Mathf.PerlinNoise(x * 0.2f, z * 0.2f)) return true;
            return false;
        }

        /// <summary>
        /// Projects p onto the a–b line, clamps t to the segment and measures to that point; p =
        /// (3, 4), a = (0, 0), b = (0, 10) gives t = 0.4 and distance 3.
        /// </summary>
        private static float DistSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            var d = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
            return Vector2.Distance(p, a + d * t);
        }

        /// <summary>
        /// A flat water mesh at WaterY on a 5 m grid covering x -270..220 and z 20..350; only
        /// submerged cells near the lake get faces, and neighbouring cells share vertices.
        /// </summary>
        private static void BuildWater()
        {
            var go = new GameObject("LakeNoodleWater"); go.transform.SetParent(Root.transform, false);
            go.transform.position = new Vector3(O.x, WaterY, O.z);
            // A 5 m grid over the lake area; cells that are dry or outside the lake are skipped.
            var hs = new float[99, 67];
            // Each grid height is sampled once and reused by the cell test and the depth UV.
            for (int i = 0; i <= 98; i++)
                for (int j = 0; j <= 66; j++) hs[i, j] = H(-270 + i * 5, 20 + j * 5);
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            var map = new int[99, 67];
            for (int i = 0; i <= 98; i++) for (int j = 0; j <= 66; j++) map[i, j] = -1;
            // Creates each grid vertex on first use and returns its index; map holds -1 until
            // then.
            int Vi(int i, int j)
            {
                if (map[i, j] < 0)
                {
                    map[i, j] = verts.Count;
                    verts.Add(new Vector3(-270 + i * 5, 0, 20 + j * 5));
                    // U is the depth below the surface divided by 5, clamped to 0.02–0.98: a bed
                    // at WaterY - 2.5 gives 0.5.
                    uvs.Add(new Vector2(Mathf.Clamp((WaterY - hs[i, j]) / 5f, 0.02f, 0.98f), 0.5f));
                }
                return map[i, j];
            }
            for (int i = 0; i < 98; i++)
                for (int j = 0; j < 66; j++)
                {
                    // A cell is kept when its lowest corner is at most 5 cm above the surface, so
                    // the water runs slightly into the shore.
                    float altCell = Mathf.Min(Mathf.Min(hs[i, j], hs[i + 1, j]), Mathf.Min(hs[i, j + 1], hs[i + 1, j + 1]));
                    if (altCell > WaterY + 0.05f) continue;                 // dry ground
                    Vector2 cc = new Vector2(-270 + (i + 0.5f) * 5, 20 + (j + 0.5f) * 5);
                    // Low ground more than 1.35 lake radii from every ellipse gets no water.
                    if (LakeD(cc.x, cc.y) > 1.35f) continue;                // outside the lake
                    int i0 = Vi(i, j), i1 = Vi(i + 1, j), i2 = Vi(i + 1, j + 1), i3 = Vi(i, j + 1);
                    tris.AddRange(new[] { i0, i3, i2, i0, i2, i1 });
                }
            var mesh = new Mesh { name = "LakeNoodleWaterMesh", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            // All normals point straight up because the surface is flat.
            var ns = new Vector3[verts.Count]; for (int i = 0; i < ns.Length; i++) ns[i] = Vector3.up; mesh.normals = ns;
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();   // LNModels applies the water material
            go.AddComponent<LNRenderKeys>().keys = new[] { "water" };
        }

        /// <summary>
        /// Collider layer passed to LNModels.Build: the Colliders layer, or 0 if that name is not
        /// defined.
        /// </summary>
        internal static int ColLayer => LayerMask.NameToLayer("Colliders") is int i && i >= 0 ? i : 0;
        /// <summary>
        /// Creates an empty object under Root at camp-local p, on the ground from H unless y is
        /// given, turned by yaw, and passes it to LNModels.Build. Callers set localScale
        /// afterwards.
        /// </summary>
        internal static GameObject Place(string model, Vector2 p, float yaw, int layer, bool colliders, float? y = null)
        {
            var go = new GameObject(model); go.layer = layer;
            go.transform.SetParent(Root.transform, false);
            go.transform.position = new Vector3(O.x + p.x, y ?? H(p.x, p.y), O.z + p.y);
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            LNModels.Build(model, go.transform, layer, 1f, colliders, ColLayer);
            return go;
        }

        /// <summary>
        /// Cached across builds once found.
        /// </summary>
        private static TMP_FontAsset font;
        /// <summary>
        /// Places a sign model facing faceTo, or the ship by default, and adds a TextMeshPro label;
        /// a failure in the text part is logged as a warning so the build continues.
        /// </summary>
        private static void Sign(string model, Vector2 p, string text, float w, float h, float y, int layer, Vector2? faceTo = null)
        {
            var go = Place(model, p, Face(p, faceTo ?? Vector2.zero), layer, true);
            try
            {
                // Arrows fall back to ASCII when the font has no glyph for them.
                if (font == null) font = TMP_Settings.defaultFontAsset != null ? TMP_Settings.defaultFontAsset
                    : Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
                // Only ← is tested; when it is missing, all three arrows are replaced.
                if (font != null && !font.HasCharacter('←'))
                    text = text.Replace("←", "<-").Replace("→", "->").Replace("↑", "^");
                var sgo = new GameObject("Text"); sgo.layer = layer;
                sgo.transform.SetParent(go.transform, false);
                // The text sits at height y, just in front of the board, a little further out on
                // the big sign.
                sgo.transform.localPosition = new Vector3(0, y, model == "BigSign" ? 0.15f : 0.13f);
                // Signs face outward; the text must face back toward the path someone is walking.
                sgo.transform.localRotation = Quaternion.Euler(0, 180, 0);
                var tmp = sgo.AddComponent<TextMeshPro>();
                if (font != null) tmp.font = font;
                tmp.text = text; tmp.alignment = TextAlignmentOptions.Center; tmp.color = new Color(0.98f, 0.96f, 0.88f);
                // Auto-sizing fits the text into the w × h rectangle at a size between 0.3 and 8.
                tmp.enableAutoSizing = true; tmp.fontSizeMin = 0.3f; tmp.fontSizeMax = 8f; tmp.fontStyle = FontStyles.Bold;
                tmp.rectTransform.sizeDelta = new Vector2(w, h);
                // Outline settings have their own try, so a failure there still leaves the text.
                try { tmp.outlineColor = new Color32(24, 12, 5, 255); tmp.outlineWidth = 0.16f; tmp.enableVertexGradient = false; tmp.overrideColorTags = false; } catch { }
                var tr = sgo.GetComponent<MeshRenderer>();
                // Shadow-free text.
                if (tr != null) { tr.shadowCastingMode = ShadowCastingMode.Off; tr.receiveShadows = false; }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[LakeNoodle] sign text: " + e.Message); }
        }

        /// <summary>
        /// Scatters up to 420 trees from a fixed seed, so the layout repeats as long as H and the
        /// tests stay the same. The number of random draws depends on which tests and branches run,
        /// so changing any of them shifts every later tree.
        /// </summary>
        private static void Trees(int layer, Vector2[] avoid)
        {
            var rnd = new System.Random(2424);
            int placed = 0;
            // The try limit ends the loop even when fewer than 420 spots pass.
            for (int tries = 0; tries < 14000 && placed < 420; tries++)
            {
                float x = (float)(rnd.NextDouble() * 430 - 215), z = (float)(rnd.NextDouble() * 430 - 215);
                float ring = Mathf.Sqrt(x * x + z * z);
                if (ring < 40f || ring > 218f) continue;   // keep the ship clearing and off the borders
                var p = new Vector2(x, z);
                float y = H(x, z), lk = LakeD(x, z);
                // Rejects spots less than 0.9 m above the water, more than 34 m above the pad,
                // near the island, on a path, or within 15 m of an avoided point.
                if (y < WaterY + 0.9f || y - PadY > 34f || Vector2.Distance(p, IslandC) < 32f || PathNear(x, z)
                    || avoid.Any(q => Vector2.Distance(p, q) < 15f)) continue;
                // Wider 7 m clearance along the main routes to the lodge, tower and dock shore.
                if (new[] { new Vector2(62, 25), new Vector2(-92, -45), new Vector2(-20, 52) }
                        .Any(s => DistSeg(p, Vector2.zero, s) < 7f)) continue;
                // Bank spots within 1.8 lake radii always pass here; inland spots are dropped half
                // the time within 110 m and 30% of the time beyond.
                bool bank = lk < 1.8f;
                if (!bank && rnd.NextDouble() < (ring < 110f ? 0.5 : 0.3)) continue;
                // Rejects slopes steeper than 2.4 m of height change over 2.5 m in X or Z.
                if (Mathf.Abs(H(x + 2.5f, z) - y) > 2.4f || Mathf.Abs(H(x, z + 2.5f) - y) > 2.4f) continue;
                // Inland within 115 m, r < 0.3 gives a maple; otherwise r below 0.82 on the bank
                // or 0.65 inland gives a spruce, and the rest are pines. A second draw picks one
                // of two variants.
                string m; float s2; double r = rnd.NextDouble();
                if (!bank && ring < 115 && r < 0.3) { m = rnd.NextDouble() < 0.5 ? "MapleTree" : "MapleTree2"; s2 = 0.85f + (float)rnd.NextDouble() * 0.5f; }
                else if (r < (bank ? 0.82 : 0.65)) { m = rnd.NextDouble() < 0.5 ? "SpruceTall" : "SpruceTall2"; s2 = 0.85f + (float)rnd.NextDouble() * 0.65f; }
                else { m = rnd.NextDouble() < 0.5 ? "PineTree" : "PineTree2"; s2 = 0.95f + (float)rnd.NextDouble() * 0.6f; }
                Place(m, p, (float)rnd.NextDouble() * 360f, layer, true).transform.localScale = Vector3.one * s2;
                placed++;
            }
            Plugin.Log.LogInfo($"[LakeNoodle] trees placed: {placed}.");
        }

        /// <summary>
        /// Scatters up to 110 boulders and 40 driftwood logs along the shore from a fixed seed,
        /// drawing candidates from x -250..230 and z 20..235.
        /// </summary>
        private static void Shore(int layer)
        {
            var rnd = new System.Random(7424);
            int rocks = 0, logs = 0;
            for (int tries = 0; tries < 6000 && (rocks < 110 || logs < 40); tries++)
            {
                float x = (float)(rnd.NextDouble() * 480 - 250), z = (float)(rnd.NextDouble() * 215 + 20);
                var p = new Vector2(x, z);
                float d = LakeD(x, z), y = H(x, z);
                // Keeps only the shore band: 0.85 to 1.2 lake radii, and from 0.9 m below to 2.5 m
                // above the water.
                if (d < 0.85f || d > 1.2f || y < WaterY - 0.9f || y > WaterY + 2.5f) continue;
                if (Mathf.Abs(x + 20f) < 8f && z > 40f && z < 125f) continue;     // the dock needs its clearing
                // Keeps away from the island and the boathouse.
                if (Vector2.Distance(p, IslandC) < 33f || Vector2.Distance(p, new Vector2(32, 63)) < 14f) continue;
                // About 70% boulders while logs remain; once logs reach 40 every candidate becomes
                // a boulder.
                if (rocks < 110 && (rnd.NextDouble() < 0.7 || logs >= 40))
                {
                    float k = 0.7f + (float)rnd.NextDouble() * 1.7f;
                    // Boulders sink by a quarter of their scale: k = 2 sits 0.5 m lower.
                    Place("Boulder", p, (float)rnd.NextDouble() * 360f, layer, true, y - 0.25f * k).transform.localScale = Vector3.one * k;
                    rocks++;
                }
                else if (logs < 40 && y > WaterY - 0.2f)
                {
                    // Logs need ground no more than 0.2 m below the water, sit 6 cm above it and
                    // get no colliders; a candidate that fails this places nothing.
                    Place("Driftwood", p, (float)rnd.NextDouble() * 360f, layer, false, y + 0.06f)
                        .transform.localScale = Vector3.one * (0.8f + (float)rnd.NextDouble() * 0.7f);
                    logs++;
                }
            }
            Plugin.Log.LogInfo($"[LakeNoodle] shoreline: {rocks} boulders, {logs} driftwood logs.");
        }

        private static void Island(int layer)
        {
            var rnd = new System.Random(88);
            // Spruces spiralling out from the island's centre.
            for (int i = 0; i < 12; i++)
            {
                // Steps of 2.4 radians spread the trees around the island; the first stands at the
                // centre, the rest 1.5 to 8 m out.
                float a = i * 2.4f, s = i == 0 ? 0f : 1.5f + (float)rnd.NextDouble() * 6.5f;
                var p = IslandC + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s;
                Place(i % 3 == 2 ? "SpruceTall2" : "SpruceTall", p, (float)rnd.NextDouble() * 360f, layer, true)
                    .transform.localScale = Vector3.one * (1.35f + (float)rnd.NextDouble() * 0.7f);
            }
            // Seven boulders on an arc from 0.6 to 5.4 radians, 11 to 17 m from the centre.
            for (int i = 0; i < 7; i++)
            {
                float a = 0.6f + i * 0.8f;
                var p = IslandC + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (11f + (float)rnd.NextDouble() * 6f);
                Place("Boulder", p, (float)rnd.NextDouble() * 360f, layer, true).transform.localScale = Vector3.one * (0.8f + (float)rnd.NextDouble() * 1.2f);
            }
            Place("Campfire", IslandC + new Vector2(5, -5.5f), 0f, layer, true);
            // Faces SpitA, the shore end of the sandbar.
            Sign("Sign", IslandC + new Vector2(-6.5f, -11f), "SPIRIT ISLAND\n(not haunted, probably)", 2.2f, 0.62f, 1.9f, layer, SpitA);
        }

        /// <summary>
        /// Four invisible box walls 238 m from the camp base on each side: 480 m long, 2 m thick
        /// and 700 m tall.
        /// </summary>
        private static void Boundary(int layer)
        {
            var go = new GameObject("LakeNoodleBoundary"); go.transform.SetParent(Root.transform, false);
            var walls = new (Vector3 c, Vector3 s)[]
            {
                (new Vector3(0, 0, 238), new Vector3(480f, Size, 2)), (new Vector3(0, 0, -238), new Vector3(480f, Size, 2)),
                (new Vector3(238, 0, 0), new Vector3(2f, Size, 480)), (new Vector3(-238, 0, 0), new Vector3(2f, Size, 480)),
            };
            foreach (var w in walls)
            {
                var c = new GameObject("Wall") { layer = layer }; c.transform.SetParent(go.transform, false);
                // Centres are offsets from O, and O.y is 0, so each wall spans -350 to +350 m in
                // height.
                c.transform.position = O + w.c; var box = c.AddComponent<BoxCollider>(); box.size = w.s;
            }
        }

        /// <summary>
        /// Marks deep-water points on a 3 m grid and puts an invisible box on each marked point
        /// next to an unmarked one, ringing the deep water.
        /// </summary>
        private static void LakeWalls(int layer)
        {
            var go = new GameObject("LakeNoodleShore"); go.transform.SetParent(Root.transform, false);
            float thr = WaterY - 0.45f;
            // 160 × 77 points cover x -240..237 and z 15..243.
            var wet = new bool[160, 77];   // 3 m grid from (-240,15)
            for (int i = 0; i < 160; i++)
                for (int j = 0; j < 77; j++)
                {
                    float x = -240 + i * 3, z = 15 + j * 3;
                    // Wet means ground more than 0.45 m below the surface and within 1.4 lake
                    // radii, leaving out a strip around the dock.
                    wet[i, j] = H(x, z) < thr && LakeD(x, z) < WaterDrop
                        && !(Mathf.Abs(x + 20) < 3.2f && z > 46 && z < 73);   // gap for the dock
                }
            // Points off the grid count as wet, so the grid border never gets a fence.
            bool Wet(int i, int j) => i < 0 || j < 0 || i >= 160 || j >= 77 || wet[i, j];
            int n = 0;
            for (int i = 0; i < 160; i++)
                for (int j = 0; j < 77; j++)
                    if (wet[i, j] && (!Wet(i - 1, j) || !Wet(i + 1, j) || !Wet(i, j - 1) || !Wet(i, j + 1)))
                    {
                        var c = new GameObject("Fence") { layer = layer };
                        c.transform.SetParent(go.transform, false);
                        // Boxes 3.4 m wide on a 3 m grid overlap by 0.4 m, leaving no gaps; they
                        // are 7 m tall and centred 2 m above the water, so they reach from 1.5 m
                        // below to 5.5 m above it.
                        c.transform.position = new Vector3(O.x + -240 + i * 3, WaterY + 2f, O.z + 15 + j * 3);
                        c.AddComponent<BoxCollider>().size = new Vector3(3.4f, 7f, 3.4f);
                        n++;
                    }
            Plugin.Log.LogInfo($"[LakeNoodle] lake fence cells: {n}.");
        }

        /// <summary>
        /// Moves every building entrance teleport in the scene into the camp: entrance 0 to the
        /// lodge, all others to the tower. Everything after the trigger and interact setup only
        /// measures and logs.
        /// </summary>
        private static void MoveEntrances(GameObject[] roots, GameObject lodge, GameObject tower)
        {
            // Layer bits used both for the trigger layer test and for the diagnostic raycast.
            const int interactMask = 1 << 6 | 1 << 8 | 1 << 9 | 1 << 30;
            foreach (var e in roots.SelectMany(r => r.GetComponentsInChildren<EntranceTeleport>(true)))
            {
                if (!e.isEntranceToBuilding) continue;
                // The main entrance goes to the lodge, any other to the tower.
                bool main = e.entranceId == 0;
                var bld = main ? lodge.transform : tower.transform;
                // Door and exit points are offsets in the building's own frame, so they follow its
                // yaw; the exit lies further out along local +Z.
                var pos = main ? bld.TransformPoint(0, 1.3f, 3.95f) : bld.TransformPoint(0, 1.3f, 2.6f);
                var exitAt = main ? bld.TransformPoint(0, 0.6f, 6.5f) : bld.TransformPoint(0, 0.6f, 4.6f);
                exitAt.y = Mathf.Max(exitAt.y, H(exitAt.x - O.x, exitAt.z - O.z) + 0.3f);   // never below the ground
                // The teleport faces level from the door toward the exit.
                var fwd = Vector3.ProjectOnPlane(exitAt - pos, Vector3.up).normalized;
                var rot = Quaternion.LookRotation(fwd, Vector3.up);
                // Original layer and active state are kept for the log line.
                int lyr0 = e.gameObject.layer; bool actWas = e.gameObject.activeInHierarchy;
                var hiddenModel = e.GetComponentsInParent<Transform>(true)
                    .Where(t => !t.gameObject.activeSelf).Select(t => t.name).ToArray();
                // Parents that HideVanilla deactivated are switched back on, so the teleport is
                // active in the hierarchy.
                for (var t = e.transform; t != null; t = t.parent)   // re-activate any hidden parent
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                e.transform.position = pos; e.transform.rotation = rot;
                foreach (var v in e.GetComponents<MeshRenderer>()) v.enabled = false;   // invisible; the camp model shows
                if (e.entrancePoint != null)
                {
                    e.entrancePoint.position = exitAt;
                    e.entrancePoint.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(exitAt - pos, Vector3.up).normalized);
                }
                // Triggers outside the interact layers, or on layer 8, move to layer 9.
                if ((interactMask >> e.gameObject.layer & 1) == 0 || e.gameObject.layer == 8)
                    e.gameObject.layer = 9;
                // Every collider on the teleport is re-enabled and a trigger box is fitted to the doorway.
                var mine = e.GetComponents<Collider>();
                // Counts the colliders that were disabled before this point, for the log.
                int activated = 0;
                foreach (var c in mine) if (!c.enabled) { c.enabled = true; activated++; }
                var vanilla = e.GetComponent<BoxCollider>();
                // An existing BoxCollider is reused, otherwise one is added, so the teleport
                // always ends with a 2.2 × 2.6 × 1 m trigger centred on itself.
                var trig = vanilla == null ? e.gameObject.AddComponent<BoxCollider>() : vanilla;
                trig.enabled = true; trig.isTrigger = true;
                trig.center = Vector3.zero; trig.size = new Vector3(2.2f, 2.6f, 1.0f);
                var ic = e.GetComponent<InteractTrigger>();
                var icState = "none";
                if (ic != null)
                {
                    ic.enabled = true; ic.interactable = true;
                    icState = $"interactable {ic.interactable} hold {ic.timeToHold}";
                }
                // Diagnostics: whether a ray from the approach reaches the trigger, whether the
                // exit anchor has room for a player, and what solid colliders sit at the door.
                Physics.SyncTransforms();
                // Transforms were synced first so the queries see the moved trigger; the ray
                // starts 3 m out along the facing and 0.3 m up, aims back at the door and can hit
                // triggers.
                var ray0 = pos + rot * (Vector3.forward * 3f) + Vector3.up * 0.3f;
                string rayHit = "no hit";
                if (Physics.Raycast(ray0, (pos - ray0).normalized, out var h,
                        5f, interactMask,
                        QueryTriggerInteraction.Collide))
                    rayHit = $"'{h.collider.name}' layer {h.collider.gameObject.layer} trigger {h.collider.isTrigger} dist {h.distance:F2}";
                // Tests a standing-size capsule, 0.5 to 1.8 m above the exit with a 0.4 m radius,
                // against all solid colliders.
                bool exitBlocked = Physics.CheckCapsule(exitAt + Vector3.up * 0.5f, exitAt + Vector3.up * 1.8f, 0.4f,
                    ~0, QueryTriggerInteraction.Ignore);
                // Up to 12 distinct solid colliders in the box around the door, by name and layer.
                var solids = Physics.OverlapBox(pos, new Vector3(1.6f, 1.5f, 1.6f), rot,
                        ~0, QueryTriggerInteraction.Ignore).Select(c => $"{c.name}(L{c.gameObject.layer})")
                    .Distinct().Take(12).ToArray();
                Plugin.Log.LogInfo($"[LakeNoodle] entrance {e.entranceId} -> {(main ? "Main Lodge" : "Fire Lookout Tower")}: door {pos} exit {exitAt} (ground {H(exitAt.x - O.x, exitAt.z - O.z):F2}); trigger layer {lyr0}->{e.gameObject.layer}, "
                    + $"active {actWas}->{e.gameObject.activeInHierarchy}{(hiddenModel.Length > 0 ? " (re-activated " + string.Join("/", hiddenModel) + ")" : "")}, "
                    + $"colliders {mine.Length} ({activated} re-enabled), {icState}; interact ray from the approach: {rayHit}; exit blocked: {exitBlocked}; solids near door: [{string.Join(", ", solids)}].");
            }
        }

        /// <summary>
        /// Moves item-ship landing nodes whose scene handle equals sceneHandle to camp-local (-18,
        /// 22), shifting each node's whole group with it.
        /// </summary>
        private static void MoveItemShip()
        {
            foreach (var n in GameObject.FindGameObjectsWithTag("ItemShipLandingNode"))
            {
                if (n.scene.handle != sceneHandle) continue;
                // Climbs to the ancestor just below a scene root, or stops at the root if the node
                // is one, so the group moves as a unit.
                var node = n.transform; while (node.parent && node.parent.parent) node = node.parent;
                var pad = W(-18, 22);
                // Shifts the group by the difference, so the tagged node itself lands on the
                // ground point W(-18, 22) wherever it sits inside the group.
                node.position += pad - n.transform.position;
            }
        }
    }
}
