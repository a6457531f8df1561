/*
 * Replaces everything under a host object with a seeded two-storey log cabin, then moves the
 * host's gameplay markers into it. Build first takes the entrances, vents, breaker, apparatus,
 * scrap spawners, map objects and AI nodes from the host and parks them under the cabin root. It
 * hides every other child, grows a grid of 14 m cells into a ground tree and an upper storey, and
 * writes walls, floors, passages, stairs, lights and furniture. Geometry goes into two static
 * builders and a static collider list. Every position passes through W, which adds the origin O
 * and the storey height FY, so callers set FY to LY around upper-storey work and back to zero
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace LakeNoodle;

/// <summary>
/// All state is static and is reset at the top of Build, so one build must finish before the next
/// begins, and later helpers read the fields Build has just set.
/// </summary>
internal static class CabinBuilder
{
    // ===================================================================
    //  The lodge. A walkable log cabin rebuilt in place of the interior:
    //  a seeded tree of ground rooms around a two-cell Great Room, a
    //  second storey reached by stairwells and the Great Room stair,
    //  log walls with doorways, plank floors and panelled ceilings merged
    //  into two meshes, warm lights cloned from a vanilla point light, and
    //  the shell's entrances, vents, scrap spawns, map objects, breaker,
    //  apparatus and AI nodes moved into the new rooms.
    // ===================================================================
    const float P = 14f;       // room pitch
    /// <summary>
    /// Each wall's log line sits one radius outside the room edge, which is why room floors and
    /// ceilings are widened by 0.68 m (two log diameters) in RoomShell.
    /// </summary>
    const float R = 0.17f;     // log radius
    /// <summary>
    /// Also the thickness of floor slabs and the shortest piece Seg keeps. Example for a 4.2 m wall
    /// in LogRun: rows = ceil((4.2 - 0.17) / 0.3) + 1 = 15, so logs sit at y = 0.17 up to 4.37.
    /// </summary>
    const float PITCH = 0.3f;  // log pitch
    const float GW = 2.8f, GH = 3.2f;  // default doorway span & height
    const float PH = 3.4f;     // passage height
    /// <summary>
    /// Everything made by Model is parented under decor. Lights, colliders, meshes and the kept
    /// markers go under root.
    /// </summary>
    static Transform root, decor;
    /// <summary>
    /// An inactive, stripped copy of a vanilla point light. When it is null, Light creates fresh
    /// HDRP lights instead.
    /// </summary>
    static GameObject lightTmpl;
    static int lightsMade;
    static float tmplLumenScale = 1f;
    /// <summary>
    /// World position of the host. W adds it to every room-space point, and collider centres are
    /// stored relative to it.
    /// </summary>
    static Vector3 O;
    static Random rnd;
    /// <summary>
    /// Every log, rafter, panel and frame goes into walls, and every plank or flagstone walking
    /// surface goes into floors. Build turns them into the CabinLogs and CabinFloors objects once
    /// all rooms are done.
    /// </summary>
    static MeshBuilder walls, floors;
    /// <summary>
    /// Collider boxes recorded as centre relative to O, size and layer number. They become
    /// BoxColliders only at the end of Build, so callers must pass W(...) - O or raw room
    /// coordinates with FY added.
    /// </summary>
    static readonly List<(Vector3 lc, Vector3 size, int layer)> cols = [];
    /// <summary>
    /// Outside doors as world position and the unit direction into the cabin. Index 0 is always the
    /// Great Room's front door, and entrance ids index into this list when the exit teleports are
    /// placed.
    /// </summary>
    internal static readonly List<(Vector3 pos, Vector3 inward)> Doors = [];
    /// <summary>
    /// World points just above furniture tops, added by Searchable while furnishing and later
    /// handed out to scrap spawners.
    /// </summary>
    static readonly List<Vector3> searchSpots = [];
    static float FY;               // current storey's height above the ground floor
    const float LY = 4.6f;         // second storey floor height
    const float UH = 3.6f;         // second storey wall height
    /// <summary>
    /// Counts chests that got a working lid trigger; it is reported in the final log only.
    /// </summary>
    static int openables;
    /// <summary>
    /// Hover icon borrowed from any existing InteractTrigger in the scene. It is looked up before
    /// furnishing because MakeOpenable copies it into each chest trigger.
    /// </summary>
    static Sprite icon;

    /// <summary>
    /// Orders a cell pair so that (a,b) and (b,a) give the same key. Every passage set depends on
    /// this. Example: CellPair((1,0),(0,0)) gives ((0,0),(1,0)). It also puts the west or south cell
    /// first, which the doorway gap code relies on.
    /// </summary>
    internal static (Vector2Int, Vector2Int) CellPair(Vector2Int a, Vector2Int b) => (a.x < b.x || (a.x == b.x && a.y < b.y)) ? (a, b) : (b, a);

    /// <summary>
    /// Maps a side letter to the neighbouring cell offset. Any letter other than N, S or E falls
    /// through to west.
    /// </summary>
    internal static Vector2Int SideOffset(char sd) => sd switch
    {
        'N' => new(0, 1), 'S' => new(0, -1), 'E' => new(1, 0), _ => new(-1, 0),
    };

    // stair-local frame: u runs along the flight from its start corner, v is the offset from the wall
    static Vector3 SL(Room r, float u, float y, float v) => r.stairSide switch
    {
        'E' => new(r.x1 - v, y, r.z1 - u), 'W' => new(r.x0 + v, y, r.z0 + u),
        'S' => new(r.x1 - u, y, r.z0 + v), _ => new(r.x0 + u, y, r.z1 - v),
    };
    /// <summary>
    /// Same stair-local point as SL, but passed through W, so it includes O and the current FY.
    /// </summary>
    static Vector3 SW(Room r, float u, float y, float v)
    {
        var l = SL(r, u, y, v);
        return W(l.x, l.y, l.z);
    }
    // world yaw of a stair line (u runs up the slope axis, v is the spanwise offset)
    static float SYaw(Room r, float du, float dv) => Quaternion.LookRotation(SL(r, du, 0, dv) - SL(r, 0, 0, 0)).eulerAngles.y;

    const int SN = 23;          // stair modules
    const float SRUN = 0.42f;   // tread run per module
    const float SU0 = 1f;       // bottom-module offset along the axis
    const float SVC = 0.95f;    // stair centre-line offset from the near wall
    const float SWD = 1.7f;     // stair clear width
    /// <summary>
    /// A flight on a west or east wall runs along z; on north or south walls it runs along x. cv in
    /// Stair and the rug yaws rely on this split.
    /// </summary>
    static bool alongZ(Room r) => r.stairSide == 'W' || r.stairSide == 'E';

    /// <summary>
    /// Because FY is added here, the same room-space call builds on whichever storey FY currently
    /// selects.
    /// </summary>
    static Vector3 W(float x, float y, float z) => O + new Vector3(x, y + FY, z);

    static void Col(Vector3 lc, Vector3 size, int layer) => cols.Add((lc, size, layer));

    /// <summary>
    /// Takes the host whose children form the vanilla interior and an integer seed. The same seed
    /// always yields the same layout, because every random choice below draws from rnd in a fixed
    /// order. Adding or reordering a draw shifts every later room.
    /// </summary>
    internal static void Build(GameObject host, int seed)
    {
        float H0(Transform marker)
        {   // height of the ground under a marker, capped at 2.6 m
            // Casts 8 m down from 0.2 m above the marker, against layers 0, 8 and 11, ignoring
            // triggers. Taking the hit distance minus the 0.2 m start gives how high the marker
            // stood above the surface below it. Example: a hit at 1.6 m gives 1.4 m. A miss gives
            // 0, and results are clamped to 0–2.6 m.
            return Physics.Raycast(marker.position + Vector3.up * .2f, Vector3.down, out var h, 8f, 1 << 0 | 1 << 8 | 1 << 11, QueryTriggerInteraction.Ignore) ? Mathf.Clamp(h.distance - .2f, 0, 2.6f) : 0;
        }
        // The seed is XORed with a fixed constant before seeding, so the cabin's random stream
        // differs from other users of the same seed value.
        rnd = new Random(seed ^ 0x24AE11);
        lightsMade = 0;
        FY = 0f;
        searchSpots.Clear();
        openables = 0;
        icon = null;
        O = host.transform.position;
        cols.Clear();
        Doors.Clear();
        walls = new MeshBuilder();
        floors = new MeshBuilder();

        // The cabin root is parented without keeping world pose and then placed at O explicitly,
        // so root-local and O-relative coordinates coincide.
        var go = new GameObject("LakeNoodleCabin");
        go.transform.SetParent(host.transform, false);
        go.transform.position = O;
        root = go.transform;
        // Every furniture model is a child of this object, so LNModels.ApplyMaterials can later be
        // run over the furniture alone.
        var decorGo = new GameObject("Decor");
        decorGo.transform.SetParent(root, false);
        decor = decorGo.transform;

        // --- harvest the shell's markers, then hide the whole shell ---
        var srcRoot = host.transform;
        // Captured before anything is reparented or hidden, including inactive objects. The
        // AI-node scan below filters this list down to active ones.
        var srcAll = srcRoot.GetComponentsInChildren<Transform>(true);
        var ets = new List<(Transform tf, int id)>();
        var vents = new List<Transform>();
        Transform breaker = null, lung = null;
        int extra = 0;
        var scraps = new List<RandomScrapSpawn>();
        var mapObjs = new List<RandomMapObject>();
        var nodes = new List<Transform>();
        var marked = new Dictionary<Transform, float>();       // ground height under each marker before the move
        var markObj = new Dictionary<Transform, GameObject>(); // which prefab a marker spawns
        // Only active spawn markers are classified, by what their prefab contains. The checks run
        // in order: exit teleports first, then vents, the first breaker only, and the first
        // apparatus only. Anything else is only counted and is hidden with the shell.
        foreach (var spawner in srcRoot.GetComponentsInChildren<SpawnSyncedObject>(false))
        {
            var prefab = spawner.spawnPrefab;
            if (!prefab) continue;
            var et = prefab.GetComponentInChildren<EntranceTeleport>(true);
            // Teleports that are not the building entrance are kept with their entranceId, which
            // later selects a door in Doors.
            if (et && !et.isEntranceToBuilding)
            {
                ets.Add((spawner.transform, et.entranceId));
            }
            else if (prefab.GetComponentInChildren<EnemyVent>(true))
            {
                // The height above the old floor is measured now, before the move, and reapplied
                // over the new floor so the prefab keeps its original mounting height.
                marked[spawner.transform] = H0(spawner.transform);
                markObj[spawner.transform] = prefab;
                vents.Add(spawner.transform);
            }
            else if (!breaker && prefab.GetComponentInChildren<BreakerBox>(true))
            {
                marked[spawner.transform] = H0(spawner.transform);
                markObj[spawner.transform] = prefab;
                breaker = spawner.transform;
            }
            else if (!lung && prefab.GetComponentInChildren<LungProp>(true))
            {
                marked[spawner.transform] = H0(spawner.transform);
                // The apparatus gets no markObj entry because Facing is never called for it.
                lung = spawner.transform;
            }
            else extra++;
        }
        // Scrap and map-object spawners are gathered from active children only, without regard to
        // which SpawnSyncedObject class they fell under.
        scraps.AddRange(srcRoot.GetComponentsInChildren<RandomScrapSpawn>(false));
        mapObjs.AddRange(srcRoot.GetComponentsInChildren<RandomMapObject>(false));
        // AI nodes are found by the AINode tag among the active objects captured earlier.
        foreach (var tf in srcAll)
            if (tf != null && tf.gameObject.activeInHierarchy && tf.CompareTag("AINode")) nodes.Add(tf);
        var build = new List<Transform>();                  // markers that survive the hide below
        build.AddRange(ets.Select(m => m.tf));
        build.AddRange(vents);
        if (breaker) build.Add(breaker);
        if (lung) build.Add(lung);
        build.AddRange(scraps.Select(s => s.transform));
        build.AddRange(mapObjs.Select(s => s.transform));
        build.AddRange(nodes);

        // what stays (reattached to the cabin, renderers off)
        var keep = new GameObject("Spawns").transform;
        keep.SetParent(root, false);
        // Distinct stops a transform listed twice from being handled twice. Reparenting under keep
        // with world pose kept means the hide loop below, which skips root, leaves these markers
        // active. Their renderers are switched off so the placeholder visuals never show in the
        // cabin.
        foreach (var t in build.Distinct())
        {
            t.SetParent(keep, true);
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        // --- dungeon point light and volume to clone, then hide every vanilla tile ---
        lightTmpl = null;
        tmplLumenScale = 1f;
        try
        {
            // Takes point lights with HD data, inactive ones included. An active and enabled light
            // is preferred, otherwise the first found.
            var lampCandidates = srcRoot.GetComponentsInChildren<UnityEngine.Light>(true)
                .Where(l => l && l.type == LightType.Point && l.GetComponent<HDAdditionalLightData>()).ToList();
            var lamp = lampCandidates.FirstOrDefault(l => l.gameObject.activeInHierarchy && l.enabled) ?? lampCandidates.FirstOrDefault();
            if (lamp)
            {
                // The clone keeps world pose under root. Children are destroyed from the last
                // index down because DestroyImmediate shrinks childCount at once. Every component
                // except Transform, Light and HDAdditionalLightData is removed, so clones carry no
                // behaviour from the source.
                var t = Object.Instantiate(lamp.gameObject, root, true);
                t.name = "CabinLightTemplate";
                for (int i = t.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(t.transform.GetChild(i).gameObject);
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Transform) continue;
                    if (c is not UnityEngine.Light and not HDAdditionalLightData) Object.DestroyImmediate(c);
                }
                // Setting the tag is wrapped separately so a tag failure does not abandon the
                // template. The template stays inactive so it never lights anything itself.
                try { t.tag = "Untagged"; } catch { }
                t.SetActive(false);
                lightTmpl = t;
                var hd = t.GetComponent<HDAdditionalLightData>();
                Plugin.Log.LogInfo($"[LakeNoodle] cabin light template: '{lamp.name}' (of {lampCandidates.Count} point lights) intensity {lamp.intensity} range {lamp.range} colour {lamp.color} hd {(hd ? (hd.intensity + " " + hd.lightUnit.ToString()) : "none")}.");
            }
            else Plugin.Log.LogWarning("[LakeNoodle] cabin: no vanilla point light found; using fresh HDRP lights.");

            // Clone the most used local dungeon volume as a box around the cabin.
            var vols = srcRoot.GetComponentsInChildren<Volume>(true).Where(v => v && v.sharedProfile).ToList();
            // Global volumes are ignored. Local volumes are grouped by shared profile, and the
            // profile used by the most volumes wins.
            var bestDef = vols.Where(v => !v.isGlobal).GroupBy(v => v.sharedProfile).OrderByDescending(g => g.Count()).FirstOrDefault();
            Plugin.Log.LogInfo($"[LakeNoodle] cabin: {vols.Count} dungeon volume(s) [{string.Join(", ", vols.Select(v => v.sharedProfile.name).Distinct().Take(6))}].");
            if (bestDef != null)
            {
                // Priority, weight and layer are copied from the first volume in the winning
                // group. The blend distance is fixed at 1 m.
                var src = bestDef.First();
                var volGo = new GameObject("CabinVolume");
                volGo.layer = src.gameObject.layer;        // the dungeon volume's own layer
                volGo.transform.SetParent(root, false);
                var vol = volGo.AddComponent<Volume>();
                vol.isGlobal = false;
                vol.priority = src.priority;
                vol.weight = src.weight;
                vol.blendDistance = 1f;
                vol.sharedProfile = src.sharedProfile;    // reference: we never write to it
                var col = volGo.AddComponent<BoxCollider>();
                col.isTrigger = true;
                // Root-local box. x and z of 7 is the middle of the Great Room's -6..20 span, and
                // the 150 m sides reach well past the furthest cells (grid x -3..4 gives -48..62).
                col.center = new Vector3(7, 4, 7);
                col.size = new Vector3(150, 30, 150);
                Plugin.Log.LogInfo($"[LakeNoodle] cabin: indoor volume '{src.sharedProfile.name}' (priority {src.priority}, layer {volGo.layer}) now covers the cabin.");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] cabin light/volume template: " + e); }
        // Every direct child of the host except the cabin root is deactivated. The loop runs from
        // the last index, and kept markers survive because they now sit under root.
        int hidden = 0;
        for (int i = srcRoot.childCount - 1; i >= 0; i--)
        {
            var t = srcRoot.GetChild(i);
            if (t == root) continue;
            t.gameObject.SetActive(false);
            hidden++;
        }

        // --- the ground floor tree around the Great Room ---
        var rooms = new List<Room>();
        var byCell = new Dictionary<Vector2Int, Room>();
        // These two cells lie just south of the Great Room, in front of its front door, so no room
        // grows there on either storey.
        var blocked = new HashSet<Vector2Int> { new(0, -1), new(1, -1) };   // cells kept clear in front of the Great Room
        // The Great Room covers cells (0,0)–(1,1). Each cell spans its index × 14 ± 6 m, so the
        // room runs -6..20 on both axes and swallows the 2 m passage strips between its own cells.
        var gr = new Room { id = 0, great = true, x0 = -6, x1 = 20, z0 = -6, z1 = 20, h = 9, type = "Great", depth = 0 };
        foreach (var c in new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) })
        {
            gr.cells.Add(c);
            byCell[c] = gr;
        }
        rooms.Add(gr);
        // links removes duplicate pairs, while passages keeps creation order, and that order is
        // the order doorways are cut and passage frames are built.
        var links = new HashSet<(Vector2Int, Vector2Int)>();
        var passages = new List<(Vector2Int a, Vector2Int b)>();
        void Link(Vector2Int a, Vector2Int b)
        { var k = CellPair(a, b); if (links.Add(k)) passages.Add(k); }
        // no link from the Great Room's north-east cell eastwards, where its stair runs
        bool AtGreatStair(Vector2Int a, Vector2Int b) => (byCell.TryGetValue(a, out var p) && p.great && a == new Vector2Int(1, 1) && b.x == 2) || (byCell.TryGetValue(b, out var q) && q.great && b == new Vector2Int(1, 1) && a.x == 2);
        var dirs = new Vector2Int[] { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) };
        // Fifteen rooms besides the Great Room, with a 4000-try cap so a crowded grid cannot loop
        // forever.
        const int WANT = 15;
        int tries = 0;
        while (rooms.Count < WANT + 1 && tries++ < 4000)
        {
            // lengthen the tree: usually grow off a recent (deep) room
            Room from = rnd.NextDouble() < .6
                ? rooms[rooms.Count - 1 - rnd.Next(Math.Min(rooms.Count, 4))]
                : rooms[rnd.Next(rooms.Count)];
            // Steps one cell in a random direction from a random cell of the chosen room.
            var fc = from.cells[rnd.Next(from.cells.Count)];
            var c = fc + dirs[rnd.Next(4)];
            // Rejects occupied or blocked cells, anything outside x -3..4 and y -2..5, and an
            // eastward step from the Great Room's north-east cell, where its own stair runs.
            if (byCell.ContainsKey(c) || blocked.Contains(c) || c.x < -3 || c.x > 4 || c.y < -2 || c.y > 5 || AtGreatStair(fc, c)) continue;
            // A single-cell room, 12 m square around its cell point, with 4.2 m walls.
            var r = new Room { id = rooms.Count, x0 = c.x * P - 6, x1 = c.x * P + 6, z0 = c.y * P - 6, z1 = c.y * P + 6, h = 4.2f };
            r.cells.Add(c);
            rooms.Add(r);
            byCell[c] = r;
            // Each new room links only to the room it grew from, so at this point the ground floor
            // is a tree rooted at the Great Room.
            Link(fc, c);
        }
        // Breadth-first walk from the Great Room over the passages. A neighbour's depth is lowered
        // to one more than the current room's whenever that is shorter, and it is then queued
        // again.
        var dist = new Queue<Room>();
        dist.Enqueue(gr);
        while (dist.Count > 0)
        {
            var w = dist.Dequeue();
            foreach (var (a, b) in passages)
            {
                var ra = byCell[a];
                var rb = byCell[b];
                var o = ReferenceEquals(ra, w) ? rb : ReferenceEquals(rb, w) ? ra : null;
                if (o == null) continue;
                if (o.depth > w.depth + 1) { o.depth = w.depth + 1; dist.Enqueue(o); }
            }
        }
        // Non-great rooms ordered nearest first, with ties broken by creation order. This order
        // decides room types, and its last entry becomes the cellar.
        var rest = rooms.Where(r => !r.great).OrderBy(r => r.depth).ThenBy(r => r.id).ToList();
        var roomTypes = new[]
        {
            "Dining", "Lounge", "Kitchen", "Bunkhouse", "Hall",
            "Trophy", "Bunkhouse", "Hall", "Pantry", "Dining",
            "Hall", "Bunkhouse", "Lounge", "Hall", "Kitchen",
        };
        // Types repeat through the list. With the usual fifteen rooms each entry is used once
        // before the last room is overridden.
        for (int i = 0; i < rest.Count; i++) rest[i].type = roomTypes[i % roomTypes.Length];
        // The deepest room, with the highest id among ties, is the cellar. The exit ordering below
        // puts that same room first, so the cellar is the first candidate for an outside door.
        var cellar = rest.Last();
        cellar.type = "Cellar";

        // --- the second storey: two rooms over the Great Room's north edge, grown over ground rooms ---
        var up = new List<Room>();
        var upCell = new Dictionary<Vector2Int, Room>();
        var upPass = new List<(Vector2Int, Vector2Int)>();
        var greatCells = new HashSet<Vector2Int>(gr.cells);
        Room Up(Vector2Int c)
        {
            // Upper ids start at 100 so they never meet ground ids, which also vary the vent side
            // and furniture order. fy marks the room as upper for RoomShell and Furnish.
            var r = new Room { id = 100 + up.Count, x0 = c.x * P - 6, x1 = c.x * P + 6, z0 = c.y * P - 6, z1 = c.y * P + 6, h = UH, fy = LY, depth = 2 };
            r.cells.Add(c);
            up.Add(r);
            upCell[c] = r;
            return r;
        }
        // Cells (0,2) and (1,2) sit directly north of the Great Room's north cells and open onto
        // its gallery deck.
        Up(new(0, 2));
        Up(new(1, 2));
        upPass.Add((new Vector2Int(0, 2), new Vector2Int(1, 2)));
        tries = 0;
        while (up.Count < 10 && tries++ < 4000)
        {
            var from = up[rnd.Next(up.Count)].cells[0];
            var c = from + dirs[rnd.Next(4)];
            // Never over the Great Room itself, over the blocked front cells or outside the grid.
            if (upCell.ContainsKey(c) || greatCells.Contains(c) || blocked.Contains(c) || c.x < -3 || c.x > 4 || c.y < -2 || c.y > 5) continue;
            // For the first 3000 tries an upper room may only sit above an existing ground room.
            // After that any free cell inside the bounds is accepted.
            if (tries >= 3000 || byCell.ContainsKey(c))   // only over ground rooms, unless growth stalls
            {
                Up(c);
                upPass.Add(CellPair(from, c));
            }
        }

        // --- exits: the deepest rooms get an outside door, one per entrance id ---
        int exits = Math.Max(1, ets.Count == 0 ? 1 : ets.Max(m => m.id));
        // Deepest first, with ties by highest id, so exits sit as far as possible from the front
        // door.
        var deep = rest.OrderByDescending(r => r.depth).ThenByDescending(r => r.id).ToList();
        var exitSide = new Dictionary<Room, char>();
        var noLink = new HashSet<(Vector2Int, Vector2Int)>();
        var stairBlocked = new HashSet<(Vector2Int, Vector2Int)>();
        for (int i = 0; i < exits && i < deep.Count; i++)
        {
            var r = deep[i];
            var c = r.cells[0];
            // Only sides without a passage are considered. Sides facing an empty cell sort first,
            // so the door preferably leads straight outside. noLink then stops the loop pass from
            // opening a doorway on that side.
            var sides = "NSEW".Where(sd => !links.Contains(CellPair(c, c + SideOffset(sd))))
                .OrderBy(sd => byCell.ContainsKey(c + SideOffset(sd)) ? 1 : 0).ToList();
            if (sides.Count != 0)
            {
                exitSide[r] = sides[0];
                noLink.Add(CellPair(c, c + SideOffset(sides[0])));
            }
        }

        // --- up to three stairwells, spread apart, each under an upper room that becomes its gallery ---
        var stairs = new List<Room>();
        // Anchors are in cell units. The first is the Great Room's north edge, so stairwells are
        // pushed away from its existing stair.
        var anchors = new List<Vector2> { new(0.5f, 2f) };
        // Stairwells need an upper room above them. The cellar, exit rooms and the cells under the
        // gallery rooms are excluded.
        var cands = rest.Where(r => r != cellar && !exitSide.ContainsKey(r) && upCell.ContainsKey(r.cells[0])
            && !(r.cells[0].y == 2 && (r.cells[0].x == 0 || r.cells[0].x == 1))).ToList();
        for (int k = 0; k < 3; k++)
        {
            Room best = null;
            char bestSide = ' ';
            float bestDist = -1f;
            foreach (var r in cands)
            {
                if (stairs.Contains(r)) continue;
                var c = r.cells[0];
                // The flight runs along a side with no ground passage, no upper passage and no
                // exit. Sides facing fewer neighbouring rooms on either storey sort first.
                var sides = "NESW".Where(sd =>
                    {
                        var key = CellPair(c, c + SideOffset(sd));
                        return !links.Contains(key) && !upPass.Contains(key) && !noLink.Contains(key);
                    })
                    .OrderBy(sd => (byCell.ContainsKey(c + SideOffset(sd)) ? 1 : 0) + (upCell.ContainsKey(c + SideOffset(sd)) ? 1 : 0)).ToList();
                if (sides.Count == 0) continue;
                // Picks the room whose nearest anchor is farthest away. Example: with anchors
                // (0.5,2) and (3,4), a room at (-2,0) scores min(3.20, 6.40) = 3.20.
                float d = anchors.Min(an => Vector2.Distance(an, c));
                if (d > bestDist)
                {
                    bestDist = d;
                    best = r;
                    bestSide = sides[0];
                }
            }
            // Up to two stairwells are always attempted. A third is added only when it would be at
            // least 2.5 cells from every earlier anchor.
            if (best == null || k == 2 && bestDist < 2.5f) break;
            var gal = upCell[best.cells[0]];
            best.type = "Stairwell";
            gal.type = "Gallery";
            // Both storeys share the side, so SL and SW put the flight, the hole and its railing
            // in the same place on each.
            best.stairSide = gal.stairSide = bestSide;
            var bc = best.cells[0];
            // The flight's wall is removed from ground loops through noLink and from upper loops
            // through stairBlocked.
            noLink.Add(CellPair(bc, bc + SideOffset(bestSide)));
            stairBlocked.Add(CellPair(bc, bc + SideOffset(bestSide)));
            // The opening runs from 2.4 m to 10.66 m along the flight (SU0 + 23 × 0.42) and 2.05 m
            // out from the wall. Taking min and max turns it into a box in room coordinates.
            // Example for 'N': x0+2.4..x0+10.66 by z1-2.05..z1.
            var h0 = SL(best, 2.4f, 0f, 0f);
            var h1 = SL(best, 10.66f, 0f, 2.05f);
            gal.hasHole = best.hasHole = true;
            gal.hx0 = best.hx0 = Mathf.Min(h0.x, h1.x);
            gal.hx1 = best.hx1 = Mathf.Max(h0.x, h1.x);
            gal.hz0 = best.hz0 = Mathf.Min(h0.z, h1.z);
            gal.hz1 = best.hz1 = Mathf.Max(h0.z, h1.z);
            stairs.Add(best);
            anchors.Add(bc);
        }

        // --- loops: extra doorways between neighbouring rooms, and every room gets two ways out where it can ---
        int groundLoops = 0, upperLoops = 0;
        // Each east or north neighbour pair is tried once, in sorted cell order, and opened with
        // probability 0.7. Pairs inside the Great Room, exits and stair walls are skipped.
        foreach (var c in byCell.Keys.OrderBy(v => v.x).ThenBy(v => v.y).ToList())
            foreach (var d in new[] { new Vector2Int(1, 0), new Vector2Int(0, 1) })
            {
                var n = c + d;
                if (byCell.TryGetValue(n, out var other) && other != byCell[c] && !AtGreatStair(c, n) && !noLink.Contains(CellPair(c, n)) && !links.Contains(CellPair(c, n)) && rnd.NextDouble() < .7)
                {
                    Link(c, n);
                    groundLoops++;
                }
            }
        // Counts the ground passages touching room r. It is recounted after every link added
        // below.
        int Degree(Room r) => passages.Count(p => byCell[p.Item1] == r || byCell[p.Item2] == r);
        // Then each room with fewer than two doorways gets links in N, E, S, W order to any
        // neighbour allowed by the same rules until it has two or runs out of sides.
        foreach (var r in rest)
        {
            var c = r.cells[0];
            foreach (var sd in "NESW")
            {
                if (Degree(r) >= 2) break;
                var n = c + SideOffset(sd);
                if (byCell.ContainsKey(n) && !AtGreatStair(c, n) && !noLink.Contains(CellPair(c, n)) && !links.Contains(CellPair(c, n)))
                {
                    Link(c, n);
                    groundLoops++;
                }
            }
        }
        // Upper loops use probability 0.75 and are blocked only by stair walls, since exits exist
        // only on the ground floor.
        foreach (var c in upCell.Keys.OrderBy(v => v.x).ThenBy(v => v.y).ToList())
            foreach (var d in new[] { new Vector2Int(1, 0), new Vector2Int(0, 1) })
            {
                var n = c + d;
                if (upCell.ContainsKey(n) && !stairBlocked.Contains(CellPair(c, n)) && !upPass.Contains(CellPair(c, n)) && rnd.NextDouble() < .75)
                {
                    upPass.Add(CellPair(c, n));
                    upperLoops++;
                }
            }
        // the two rooms over the Great Room also open onto its gallery
        int UpDegree(Room r) => upPass.Count(p => upCell[p.Item1] == r || upCell[p.Item2] == r)
            + (r.cells[0].y == 2 && (r.cells[0].x == 0 || r.cells[0].x == 1) ? 1 : 0);
        foreach (var r in up)
        {
            var c = r.cells[0];
            foreach (var sd in "NESW")
            {
                if (UpDegree(r) >= 2) break;
                var n = c + SideOffset(sd);
                if (upCell.ContainsKey(n) && !stairBlocked.Contains(CellPair(c, n)) && !upPass.Contains(CellPair(c, n)))
                {
                    upPass.Add(CellPair(c, n));
                    upperLoops++;
                }
            }
        }

        // --- doorway gaps on both rooms of every passage ---
        foreach (var (a, b) in passages)
        {
            var ra = byCell[a];
            var rb = byCell[b];
            if (a.x != b.x)
            {
                float s = a.y * P;
                ra.gaps.Add(('E', s));
                rb.gaps.Add(('W', s));
            }
            else
            {
                float s = a.x * P;
                ra.gaps.Add(('N', s));
                rb.gaps.Add(('S', s));
            }
        }
        foreach (var (a, b) in upPass)
        {
            var ra = upCell[a];
            var rb = upCell[b];
            if (a.x != b.x)
            {
                ra.gaps.Add(('E', a.y * P));
                rb.gaps.Add(('W', a.y * P));
            }
            else
            {
                ra.gaps.Add(('N', a.x * P));
                rb.gaps.Add(('S', a.x * P));
            }
        }
        // Raised openings in the Great Room's north wall at deck height, centred on x 0 and 14,
        // matched by south doorways in the two upper rooms behind it.
        gr.ugaps.Add(('N', 0f, LY));
        gr.ugaps.Add(('N', P, LY));
        upCell[new Vector2Int(0, 2)].gaps.Add(('S', 0f));
        upCell[new Vector2Int(1, 2)].gaps.Add(('S', P));
        // Upper rooms are named by index, and gallery rooms keep their type.
        var upNames = new[] { "Landing", "Master", "Attic", "Bunkroom", "Study", "Attic", "Bunkroom", "Study", "Master", "Attic" };
        for (int i = 0; i < up.Count; i++)
            if (up[i].type != "Gallery") up[i].type = upNames[i % upNames.Length];

        // --- outside doors: the Great Room's south front, then one per exit room ---
        Doors.Add((W(7, 0, gr.z0), Vector3.forward));
        DoorModel(W(7, 0, gr.z0 + .02f), Vector3.forward);
        for (int i = 0; i < exits && i < deep.Count; i++)
        {
            var r = deep[i];
            if (exitSide.TryGetValue(r, out var sd))
            {
                // The door sits 0.3 of r.HW or r.HD along the chosen wall from the point r.C(0),
                // inset 0.02 m.
                var (p, inward) = WallPoint(r, sd, .3f, .02f);
                Doors.Add((p, inward));
                DoorModel(p, inward);
            }
        }
        if (!icon)
            icon = Object.FindObjectsOfType<InteractTrigger>().Select(x => x.hoverIcon).FirstOrDefault(x => x != null);

        // --- shell, passages and stairs, then the second storey ---
        foreach (var r in rooms) RoomShell(r);
        foreach (var (a, b) in passages) Passage(a, b);
        foreach (var r in stairs) Stair(r);
        FY = LY;
        foreach (var r in up) RoomShell(r);
        foreach (var (a, b) in upPass) Passage(a, b);
        Passage(new Vector2Int(0, 1), new Vector2Int(0, 2));
        Passage(new Vector2Int(1, 1), new Vector2Int(1, 2));
        // FY must be 0 again before the Great Room and ground furnishing, which use ground
        // heights.
        FY = 0f;
        GreatRoom(gr);
        foreach (var r in rest) Furnish(r, r == cellar);
        // FY is raised only around each upper Furnish call so nothing else is built at the wrong
        // height.
        foreach (var r in up)
        {
            FY = LY;
            Furnish(r, false);
            FY = 0f;
        }

        // Runs after every wall, floor, stair and furniture frame has been added. Anything added
        // to walls or floors later would not appear.
        var goMesh = walls.Build("CabinLogs", root, 8);
        var flMesh = floors.Build("CabinFloors", root, 8);
        try { flMesh.tag = "Wood"; } catch { }         // wooden footsteps on the cabin floors
        var cGo = new GameObject("CabinColliders");
        cGo.transform.SetParent(root, false);
        // Every collider object is put on layer 11. The recorded layer only decides the object
        // name, and the Wood tag for floors, which gives wooden footsteps.
        foreach (var (lc, size, layer) in cols)
        {
            var bgo = new GameObject(layer == 8 ? "floor" : "c");
            bgo.layer = 11;
            bgo.transform.SetParent(cGo.transform, false);
            bgo.transform.position = O + lc;
            var b = bgo.AddComponent<BoxCollider>();
            b.size = size;
            if (layer == 8) try { bgo.tag = "Wood"; } catch { }
        }

        // --- spots for AI nodes, scrap, map objects and vents in every room ---
        var nodeSpots = new List<Vector3>();
        var scrapSpots = new List<Vector3>();
        var mapSpots = new List<Vector3>();
        var ventDown = new List<(Vector3 at, Vector3 inward)>();
        var ventUp = new List<(Vector3 at, Vector3 inward)>();
        // Collects AI node, floor scrap, map-object and vent spots for one room. The Great Room
        // returns early, so it gets no map-object spot and no vent.
        void Spots(Room r, bool upper)
        {
            var c = r.C(0);
            if (r.great)
            {
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        nodeSpots.Add(W(c.x + dx * 8, .1f, c.z + dz * 7));
                nodeSpots.Add(W(1, 4.7f, 17));
                nodeSpots.Add(W(12, 4.7f, 17));
                foreach (var o in new[] { new Vector3(-4, 0, -5), new Vector3(5, 0, -7), new Vector3(8, 0, 3), new Vector3(10, 0, -9) })
                    scrapSpots.Add(W(c.x + o.x, .3f, c.z + o.z));
                scrapSpots.Add(W(4, 4.9f, 17.5f));
                return;
            }
            nodeSpots.Add(W(c.x, .1f, c.z));
            nodeSpots.Add(W(c.x + 3.5f, .1f, c.z + 3.5f));
            nodeSpots.Add(W(c.x - 3.5f, .1f, c.z - 3.5f));
            foreach (var o in new[] { new Vector3(2.5f, 0, -2.5f), new Vector3(-2.5f, 0, 2.5f), new Vector3(0, 0, 3) })
                scrapSpots.Add(W(c.x + o.x, .3f, c.z + o.z));
            // Integer offset from -3 to 3 m on each axis.
            mapSpots.Add(W(c.x + rnd.Next(-3, 4), .05f, c.z + rnd.Next(-3, 4)));
            // The vent wall cycles with the room id. Example: id 5 gives 'W', and if the stair
            // runs along the west wall the next letter, 'N', is used instead.
            var side = "SWNE"[r.id % 4];
            if (side == r.stairSide) side = "SWNE"[(r.id + 1) % 4];
            var vent = WallPoint(r, side, -.38f, 0f);
            // Ground stairwells get one node at the foot of the flight and one at its top, at 4.7
            // m, so the flight is joined to the upper floor.
            if (r.stairSide != ' ' && !upper)
            {
                nodeSpots.Add(SW(r, .4f, .1f, SVC));
                nodeSpots.Add(SW(r, 11.26f, 4.7f, SVC));
            }
            (upper ? ventUp : ventDown).Add(vent);
        }
        foreach (var r in rooms) Spots(r, false);
        FY = LY;
        foreach (var r in up) Spots(r, true);
        FY = 0f;

        // every third vent goes upstairs while both lists last
        var ventOrder = new List<(Vector3 at, Vector3 inward)>();
        // Builds the vent order, taking every third slot from upstairs while both lists last and
        // the rest from downstairs. Example: D0, D1, U0, D2, D3, U1, then leftovers from whichever
        // list remains.
        for (int slot = 0, nextDown = 0, nextUp = 0; nextDown < ventDown.Count || nextUp < ventUp.Count;)
        {
            if (slot % 3 == 2 && nextUp < ventUp.Count || nextDown >= ventDown.Count) ventOrder.Add(ventUp[nextUp++]);
            else ventOrder.Add(ventDown[nextDown++]);
            slot++;
        }

        // AI nodes: reuse the shell's nodes, add new ones for the remaining spots
        for (int i = 0; i < nodes.Count; i++)
            nodes[i].position = nodeSpots[i % nodeSpots.Count] + (i >= nodeSpots.Count ? new Vector3(1.2f * (i / nodeSpots.Count), 0, 1.2f) : Vector3.zero);
        // Spots left over when there are fewer vanilla nodes get new tagged nodes under the
        // kept-markers object.
        for (int i = nodes.Count; i < nodeSpots.Count; i++)
        {
            var n = new GameObject("CabinAINode") { tag = "AINode" };
            n.transform.SetParent(keep, false);
            n.transform.position = nodeSpots[i];
        }

        // scrap: mostly on furniture tops, every fourth spawn on the open floor
        var shelfSpots = searchSpots.OrderBy(_ => rnd.Next()).ToList();
        int onFurniture = 0, floorUsed = 0;
        for (int i = 0; i < scraps.Count; i++)
        {
            var s = scraps[i];
            s.spawnWithParent = null;
            // Each spawner uses a furniture spot while any remain, except that every fourth goes
            // to the floor while floor spots last. Furniture spawns copy the exact spot with a 0.1
            // m range, so items rest on the top.
            if (onFurniture < shelfSpots.Count && (i % 4 != 3 || floorUsed >= scrapSpots.Count))
            {
                s.transform.position = shelfSpots[onFurniture++];
                s.spawnedItemsCopyPosition = true;
                s.itemSpawnRange = .1f;
                continue;
            }
            // Floor spots wrap once used up, and the spawn range is held between 1 and 2.2 m.
            s.transform.position = scrapSpots[floorUsed++ % scrapSpots.Count];
            s.spawnedItemsCopyPosition = false;
            s.itemSpawnRange = Mathf.Clamp(s.itemSpawnRange, 1f, 2.2f);
        }
        // Map objects cycle through the spots, shifting 1.5 m along x on each wrap. With no spots
        // they all go to the cabin origin.
        for (int i = 0; i < mapObjs.Count; i++)
            mapObjs[i].transform.position = mapSpots.Count > 0 ? mapSpots[i % mapSpots.Count] + new Vector3(i / Math.Max(1, mapSpots.Count) * 1.5f, 0, 0) : O;

        // vents against a wall, turned so their own heading faces into the room
        string ventInfo = "none";
        for (int i = 0; i < vents.Count; i++)
        {
            // The yaw of the inward direction minus the prefab's own local heading turns that
            // heading to point into the room. Example: inward (0,0,-1) is yaw 180; a heading of 90
            // gives rotation 90. Extra vents beyond the spot count are shifted 1.3 m sideways per
            // wrap.
            var (at, inward) = ventOrder[i % ventOrder.Count];
            var (deg, platform, away) = Facing(markObj[vents[i]], true);
            float yaw = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;
            vents[i].rotation = Quaternion.Euler(0, yaw - deg, 0);
            vents[i].position = at + inward * .3f + Vector3.up * marked[vents[i]] + Vector3.Cross(Vector3.up, inward) * (float)(i / ventOrder.Count) * 1.3f;
            if (i == 0) ventInfo = $"floorNode-derived local yaw {deg:F0} ({away}), back extent {platform:F2} m, flush +0.10 m";
        }

        // breaker on a kitchen wall without a doorway, apparatus in the cellar
        var kitchen = rest.FirstOrDefault(r => r.type == "Kitchen") ?? rest[0];
        string breakerInfo = "none";
        if (breaker)
        {
            var (p, inward) = WallPoint(kitchen, kitchen.gaps.Any(g => g.Item1 == 'N') ? 'S' : 'N', .33f, 0f);
            var (deg, platform, away) = Facing(markObj[breaker], false);
            breaker.rotation = Quaternion.Euler(0, Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg - deg, 0);
            // The breaker keeps its old mounting height when it was more than 0.3 m up, otherwise
            // it is placed at 1.4 m.
            breaker.position = p + inward * .15f + Vector3.up * (marked[breaker] > .3f ? marked[breaker] : 1.4f);
            breakerInfo = $"local yaw {deg:F0} ({away}), back {platform:F2}";
        }
        if (lung)
        {
            var c = cellar.C(0);
            // 1.5 m south of the cellar's point c, at its original height plus 0.05 m.
            lung.position = W(c.x, marked[lung] + .05f, c.z - 1.5f);
        }

        foreach (var (tf, id) in ets)
        {
            // An id outside the door list is clamped to the nearest valid door. Each teleport
            // stands 0.3 m inside its door, facing inward.
            var (pos, inward) = Doors[Mathf.Clamp(id, 0, Doors.Count - 1)];
            tf.position = pos + inward * .3f;
            tf.rotation = Quaternion.LookRotation(inward);
        }

        // materials, then a report of shaders and slots with missing/unsupported shaders
        LNModels.ApplyMaterials(decor.gameObject);
        // Counts material slots that are empty, have no shader, or whose shader is not supported
        // on this device.
        int missing = 0;
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            foreach (var mm in mr.sharedMaterials)
                if (mm == null || !mm.shader || !mm.shader.isSupported) missing++;
        var shaders = root.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(mr => mr.sharedMaterials).Where(mm => mm).Select(mm => mm.shader.name).Distinct();
        Plugin.Log.LogInfo($"[LakeNoodle] cabin materials: shaders [{string.Join(",", shaders)}], {missing} missing/unsupported slots; winding ok logs {walls.WindingOk():P1}, floors {floors.WindingOk():P1}; {lightsMade} lights ({(lightTmpl ? "cloned vanilla" : "fresh HDRP")}).");
        try
        {
            // The local player's camera when there is one, otherwise Camera.main. It is used only
            // to report whether its culling mask includes the shell layers.
            var cam = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null
                ? StartOfRound.Instance.localPlayerController.gameplayCamera : Camera.main;
            foreach (var sh in new[] { goMesh, flMesh })
            {
                var mf = sh.GetComponent<MeshFilter>();
                var mr = sh.GetComponent<MeshRenderer>();
                Plugin.Log.LogInfo($"[LakeNoodle] cabin shell '{sh.name}': layer {sh.layer} ({LayerMask.LayerToName(sh.layer)}), camera renders it {(cam != null ? ((cam.cullingMask & (1 << sh.layer)) != 0).ToString() : "?")}, " +
                    $"{(mf && mf.sharedMesh ? mf.sharedMesh.vertexCount + " verts " + mf.sharedMesh.triangles.Length / 3 + " tris " + mf.sharedMesh.indexFormat : "no mesh")}, world bounds {(mr ? mr.bounds.ToString() : "-")}, enabled {(mr && mr.enabled)}.");
            }
            if (cam != null)
                Plugin.Log.LogInfo($"[LakeNoodle] cabin: camera '{cam.name}' cullingMask 0x{cam.cullingMask:X8}; cabin origin {O}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] cabin shell log: " + e.Message); }

        // Added after all geometry, lights and markers are in place.
        go.AddComponent<CabinRuntime>();
        Plugin.Log.LogInfo($"[LakeNoodle] cabin: {rooms.Count} rooms ({string.Join(",", rest.Select(w => w.type + "@d" + w.depth))}), {passages.Count} passages, {walls.Tris + floors.Tris} tris, {cols.Count} colliders; hid {hidden} vanilla tiles; " +
            $"moved ETs {ets.Count} [{string.Join(",", ets.Select(m => m.id))}], vents {vents.Count}, breaker {breaker != null}, apparatus {lung != null}, scrap spawns {scraps.Count}, map objects {mapObjs.Count}, AI nodes {nodes.Count}->{Math.Max(nodes.Count, nodeSpots.Count)}; {extra} other placeholders dropped; doors {Doors.Count}.");
        Plugin.Log.LogInfo($"[LakeNoodle] cabin 1.0.10: {rooms.Count + up.Count} rooms ({rooms.Count} ground incl. Great Room, {up.Count} upstairs), loops {groundLoops} ground / {upperLoops} upper, stairwells {stairs.Count} [{string.Join(",", stairs.Select(st => "" + st.cells[0] + st.stairSide))}], doorways {GW}x{GH} m, passages {PH} m; exits {exitSide.Count}.");
        Plugin.Log.LogInfo($"[LakeNoodle] cabin 1.0.7: second floor {up.Count} rooms ({string.Join(",", up.Select(u => u.type))}) at y+{LY}, {upPass.Count + 2} upper passages; vents {vents.Count} ({ventOrder.Count(v => v.at.y > O.y + 2f)} upstairs spots) {ventInfo}; breaker {breakerInfo}; " +
            $"searchable spots {searchSpots.Count} (scrap on furniture {Math.Min(onFurniture, scraps.Count)}/{scraps.Count}), openable chests {openables} (hover icon {icon != null}).");
    }

    /// <summary>
    /// t is a fraction of r.HW or r.HD along the wall, measured from r.C(0). inset moves the point
    /// into the room, and a negative inset pushes it outside the wall line. The returned direction
    /// is the unit vector pointing into the room.
    /// </summary>
    static (Vector3 p, Vector3 inward) WallPoint(Room r, char side, float t, float inset)
    {
        switch (side)
        {
            case 'N': return (W(r.C(0).x + t * r.HW, 0, r.z1 - inset), Vector3.back);
            case 'S': return (W(r.C(0).x + t * r.HW, 0, r.z0 + inset), Vector3.forward);
            case 'E': return (W(r.x1 - inset, 0, r.C(0).z + t * r.HD), Vector3.left);
            default: return (W(r.x0 + inset, 0, r.C(0).z + t * r.HD), Vector3.right);
        }
    }

    // log run along a wall: doorway gaps stay clear; alternate rows run past the corners
    static void LogRun(Func<float, float, Vector3> pt, float a0, float a1, float h, List<(float c, float lo, float hi)> gaps, bool evenExt)
    {
        int rows = Mathf.CeilToInt((h - R) / PITCH) + 1;
        for (int row = 0; row < rows; row++)
        {
            float y = R + row * PITCH;
            // The N/S walls (evenExt true) extend on even rows and the E/W walls on odd rows.
            // Their ends therefore alternate past each corner like notched logs.
            bool oddRow = (row % 2 == 0) == evenExt;
            // A long row runs 0.72 m past both wall ends, a short one only a log radius.
            float e0 = a0 - (oddRow ? .72f : R), e1 = a1 + (oddRow ? .72f : R);
            var segs = new List<(float, float)> { (e0, e1) };
            foreach (var g in gaps)
            {
                // A doorway cuts a row only where the log's vertical extent overlaps the opening.
                // There is 5 cm of slack at the bottom, so a log resting just under a raised
                // opening stays whole.
                if (y + R <= g.lo + .05f || y - R >= g.hi) continue;
                var ns = new List<(float, float)>();
                foreach (var (p, q) in segs)
                {
                    // Each doorway removes a 2.8 m span. Leftover pieces no longer than 0.1 m are
                    // dropped rather than drawn as slivers.
                    float s0 = g.c - GW / 2, s1 = g.c + GW / 2;
                    if (s1 <= p || s0 >= q) ns.Add((p, q));
                    else { if (s0 > p + .1f) ns.Add((p, s0)); if (q > s1 + .1f) ns.Add((s1, q)); }
                }
                segs = ns;
            }
            // Log radii vary between 0.94 and 1.06 of R, drawn from the seeded stream, so wall
            // building also consumes random numbers.
            foreach (var (p, q) in segs) walls.Cyl("cedarlog", pt(p, y), pt(q, y), R * (.94f + .12f * (float)rnd.NextDouble()), 10);
        }
    }

    static void Wall(Room r, char side, float h, float gh = GH)   // log wall along one side of a room, with its doorways, colliders and door frames
    {
        bool alongX = side is 'N' or 'S';
        float a = alongX ? r.x0 : r.z0, b = alongX ? r.x1 : r.z1;
        // The wall sits one log radius outside the room edge on the named side.
        float line = side == 'N' ? r.z1 + R : side == 'S' ? r.z0 - R : side == 'E' ? r.x1 + R : r.x0 - R;

        // ground doorways run from the floor, upper doorways start at their own height
        var gaps = r.gaps.Where(g => g.Item1 == side).Select(g => (c: g.Item2, lo: 0f, hi: gh))
            .Concat(r.ugaps.Where(g => g.Item1 == side).Select(g => (c: g.Item2, lo: g.Item3, hi: g.Item3 + gh)))
            .OrderBy(g => g.c).ToList();
        Func<float, float, Vector3> pt = alongX
            ? (u, y) => W(u, y, line)
            : (u, y) => W(line, y, u);
        LogRun(pt, a, b, h, gaps, alongX);
        var posts = gaps.Select(g => g.c).Distinct().OrderBy(c => c).ToList();
        var backL = a - .34f;
        // Solid colliders fill the stretches between doorways, from 0.34 m before the wall's start
        // to 0.34 m past its end. The extra post at b + 0.34 + GW/2 closes the last stretch
        // exactly at b + 0.34. Example: a wall from 8 to 20 with a doorway at 14 gives 7.66–12.6
        // and 15.4–20.34.
        foreach (float lc in posts.Concat(new[] { b + .34f + GW / 2 }))
        {
            float p1 = Mathf.Min(lc - GW / 2, b + .34f);
            if (p1 > backL + .05f) ColSeg(alongX, line, backL, p1, 0, h);
            backL = lc + GW / 2;
        }
        foreach (var c in posts)
        {
            float top = 0;
            // At each doorway the column is filled between stacked openings and from the top
            // opening up to the wall height.
            foreach (var g in gaps.Where(g => g.c == c).OrderBy(g => g.lo))   // wall above and between stacked openings
            {
                if (g.lo > top + .01f) ColSeg(alongX, line, c - GW / 2, c + GW / 2, top, g.lo);
                top = g.hi;
            }
            ColSeg(alongX, line, c - GW / 2, c + GW / 2, top, h);
        }

        // door frames: two jambs, a header, and a sill under raised openings
        foreach (var (c, lo, hi) in gaps)
        {
            // The jambs stand 6 cm outside the opening, the header sits just above its top, and
            // raised openings also get a sill.
            foreach (float sgn in new[] { -1f, 1f })
                walls.Box("rafter", pt(c + sgn * (GW / 2 + .06f), lo + gh / 2), alongX ? new Vector3(.14f, gh, .5f) : new Vector3(.5f, gh, .14f), Quaternion.identity, 2);
            walls.Box("rafter", pt(c, hi + .08f), alongX ? new Vector3(3.1f, .16f, .5f) : new Vector3(.5f, .16f, 3.1f), Quaternion.identity, 2);
            if (lo > .01f)
                walls.Box("rafter", pt(c, lo - .06f),
                    alongX ? new Vector3(3.1f, .14f, .55f) : new Vector3(.55f, .14f, 3.1f), Quaternion.identity, 2);
        }
    }

    /// <summary>
    /// y0 and y1 are storey-relative, so FY is added here. The colliders are 0.34 m thick, one log
    /// diameter, and pieces thinner than 1 cm are skipped.
    /// </summary>
    static void ColSeg(bool alongX, float line, float u0, float u1, float y0, float y1)
    {
        float um = (u0 + u1) / 2, uw = u1 - u0;
        float vm = (y0 + y1) / 2 + FY, vw = y1 - y0;
        if (vw <= .01f || uw <= .01f) return;
        Col(alongX ? new Vector3(um, vm, line) : new Vector3(line, vm, um), alongX ? new Vector3(uw, vw, .34f) : new Vector3(.34f, vw, uw), 11);
    }

    /// <summary>
    /// With apply set and a hole in the room, splits the rectangle into up to four strips around
    /// the hole: full-width strips south and north of it, then strips west and east between them.
    /// Example: 0..12 by 0..12 with a hole 2..10 by 9..12 gives 0..12 by 0..9, then 0..2 and 10..12
    /// by 9..12.
    /// </summary>
    static IEnumerable<(float, float, float, float)> Cut(float x0, float x1, float z0, float z1, Room r, bool apply)
    {
        if (!apply || !r.hasHole) { yield return (x0, x1, z0, z1); yield break; }
        float a = r.hx0, b = r.hx1, c = r.hz0, dd = r.hz1;
        if (c > z0) yield return (x0, x1, z0, c);
        if (dd < z1) yield return (x0, x1, dd, z1);
        if (a > x0) yield return (x0, a, c, dd);
        if (b < x1) yield return (b, x1, c, dd);
    }

    /// <summary>
    /// Splits [a,b] around [h0,h1], keeping only pieces longer than PITCH. Callers pass h0 = 1e9 to
    /// mean no hole, which returns the whole span.
    /// </summary>
    static IEnumerable<(float, float)> Seg(float a, float b, float h0, float h1)
    {
        if (h0 >= b || h1 <= a) { yield return (a, b); yield break; }
        if (h0 - a > PITCH) yield return (a, h0);
        if (b - h1 > PITCH) yield return (h1, b);
    }

    static void RoomShell(Room r)
    {
        foreach (var side in "NESW") Wall(r, side, r.h, GH);
        var big = r.x1 - r.x0 + .68f;          // logs overhang each wall by one radius, so the floor
        var bigz = r.z1 - r.z0 + .68f;         // slab is +2R in world space, else a thin skirt of bare
        var bc = r.C(0);                       // ground shows through at every wall-meets-ground seam
        var cellar = r.type == "Cellar";
        // An upper room cuts the stair hole out of its floor, and a ground stairwell cuts the same
        // rectangle out of its ceiling.
        bool upper = r.fy > .01f, holed = !upper && r.hasHole;
        foreach (var (x0, x1, z0, z1) in Cut(bc.x - big / 2, bc.x + big / 2, bc.z - bigz / 2, bc.z + bigz / 2, r, upper))
        {
            // A 0.3 m slab centred at -0.15, so its top is flush with the storey floor. The
            // collider is 0.5 m thick but also tops out at 0.
            floors.Box(cellar ? "flagstone" : "cabinplanks", W((x0 + x1) / 2, -.15f, (z0 + z1) / 2),
                new(x1 - x0, PITCH, z1 - z0), Quaternion.identity, cellar ? 2.5f : 1.6f);
            Col(W((x0 + x1) / 2, -.25f, (z0 + z1) / 2) - O, new(x1 - x0, .5f, z1 - z0), 8);
        }

        foreach (var (x0, x1, z0, z1) in Cut(bc.x - big / 2, bc.x + big / 2, bc.z - bigz / 2, bc.z + bigz / 2, r, !upper))
        {
            // The ceiling panel sits on top of the wall height, from r.h to r.h + 0.24 m.
            walls.Box("pinepanel", W((x0 + x1) / 2, r.h + .12f, (z0 + z1) / 2), new(x1 - x0, .24f, z1 - z0), Quaternion.identity, 2.5f);
            Col(W((x0 + x1) / 2, r.h + .2f, (z0 + z1) / 2) - O, new(x1 - x0, .4f, z1 - z0), 11);
        }

        // rafters across the room, cut around a stair hole
        float spacing = r.great ? 3.25f : 3f;
        // Rafters run along z at regular spacing. Only ground stairwells cut them, for rafters
        // within 0.25 m of the hole's x range.
        for (float u = r.x0 + spacing / 2; u < r.x1; u += spacing)
            foreach (var (a, b) in Seg(r.z0 - .1f, r.z1 + .1f, holed && u > r.hx0 - .25f && u < r.hx1 + .25f ? r.hz0 : 1e9f, r.hz1))
                walls.Cyl("rafter", W(u, r.h - .16f, a), W(u, r.h - .16f, b), .15f, 8);
        // The middle beam runs along x at the z of r.C(0), cut when that line passes within a log
        // pitch of the hole.
        if (!r.great)                               // one beam along the room's middle
            foreach (var (a, b) in Seg(r.x0 - .1f, r.x1 + .1f, holed && bc.z > r.hz0 - PITCH && bc.z < r.hz1 + PITCH ? r.hx0 : 1e9f, r.hx1))
                walls.Cyl("cedarlog", W(a, r.h - .42f, bc.z), W(b, r.h - .42f, bc.z), .2f, 10);

        var warm = cellar ? new Color(1f, .5f, .24f) : new Color(1f, .62f, .32f);
        // Lumen falls from 950 at depth 0 to 300 at depth 6 or more. Example: depth 3 gives 625 lm
        // before Light triples it. Halls and the cellar flicker. The Great Room has its own
        // lights.
        if (!r.great) Light(W(bc.x, r.h - .9f, bc.z), warm, Mathf.Lerp(950, 300, Mathf.Clamp01(r.depth / 6f)), 11, r.type is "Hall" or "Cellar");
    }

    // ------------------------------------------------------------------
    //  The stairwell flight: 23 stacked treads rising 0.2 m each along the
    //  wall, a stringer and handrail with posts, a framed hole in the
    //  ceiling above with railings round it on the gallery, and a warm
    //  light over the flight.
    // ------------------------------------------------------------------
    static void Stair(Room r)
    {
        var z = alongZ(r);
        // Maps (across, height, along) sizes onto world axes, so each box is axis-aligned with the
        // flight.
        Vector3 cv(float across, float hh, float along) => z ? new(across, hh, along) : new(along, hh, across);
        float rise = .2f;
        float run = SN * SRUN;
        for (int i = 0; i < SN; i++)
        {
            // Tread i tops out at (i+1) × 0.2 m, so the 23rd reaches 4.6 m, flush with the upper
            // floor. Its centre sits at 1 + 0.42 × (i + 0.5) along the flight.
            float riserTop = (i + 1) * rise, dv = 1f + SRUN * (i + .5f);
            floors.Box("cabinplanks", SW(r, dv, riserTop - .06f, SVC), cv(SWD, .12f, .36f + .1f), Quaternion.identity, 2f);
            if (riserTop > .16f)                                        // solid riser block under each tread
                walls.Box("pinepanel", SW(r, dv, (riserTop - .12f) / 2, SVC), cv(SWD - .04f, riserTop - .12f, SRUN), Quaternion.identity, 2.5f);
            // Each step's collider is a solid block from the floor to the tread top, so players
            // walk up a stack of boxes.
            Col(SW(r, dv, riserTop / 2, SVC) - O, cv(SWD, riserTop, SRUN), 8);
        }
        var bot = SW(r, SU0, 0, SVC);
        var top = SW(r, SU0 + run, LY, SVC);
        // The stringer is tilted along the line from the flight's foot to its top on the upper
        // floor.
        var q = Quaternion.LookRotation((top - bot).normalized);
        var len = (top - bot).magnitude;
        walls.Box("rafter", SW(r, SU0 + run / 2, 2.1f, SVC + .9f), new Vector3(.12f, .32f, len), q, 2);   // stringer along the open side
        walls.Cyl("carved", SW(r, SU0, 1f, SVC + .9f), SW(r, SU0 + run, 5.6f, SVC + .9f), .05f, 8);      // handrail
        for (int i = 0; i <= SN; i += 3)                            // handrail posts every third tread
        {
            float u2 = SU0 + SRUN * i, v2 = rise * i;
            walls.Cyl("woodlight", SW(r, u2, v2, SVC + .9f), SW(r, u2, v2 + 1, SVC + .9f), .04f, 8);
        }
        for (int i = 0; i < SN; i += 3)                             // rail colliders along the open side
        {
            float u2 = SU0 + SRUN * (i + 1.5f), v2 = rise * (i + 3);
            // Rail colliders sit 1.87 m from the wall, just outside the 0.95 + 0.9 m line of the
            // handrail.
            Col(SW(r, u2, v2 + .5f, 1.87f) - O, cv(.1f, 1, 1.26f), 11);
        }
        // These values must match the hole cut in Build: 2.4 m to SU0 + run (10.66 m) along the
        // flight, and 2.05 m out from the wall.
        float hl = 2.4f, he = SU0 + run, vh = 2.05f;                // the ceiling hole over the flight
        walls.Box("rafter", SW(r, (hl + he) / 2, 4.34f, vh - .06f), cv(.12f, .5f, he - hl), Quaternion.identity, 2);
        walls.Box("rafter", SW(r, hl + .06f, 4.34f, vh / 2), cv(vh, .5f, .12f), Quaternion.identity, 2);
        for (float u2 = hl + 1f; u2 <= he - .99f; u2 += 2f) Model("RailSegment", SW(r, u2, LY, vh + .08f), z ? 90 : 0);   // railing round the hole
        Model("RailSegment", SW(r, hl - .08f, LY, vh / 2), z ? 0 : 90);
        Col(SW(r, (hl + he - .26f) / 2, 5.15f, vh + .08f) - O, cv(.15f, 1.1f, he - .26f - hl), 11);
        Col(SW(r, hl - .08f, 5.15f, vh / 2) - O, cv(vh + .1f, 1.1f, .15f), 11);
        Light(SW(r, 6, LY - .7f, 4.5f), new Color(1f, .62f, .32f), 500, 9, false);
    }

    static void StairFurnish(Room r, bool upper)
    {
        // Items placed near v 11.75 stand against the wall opposite the flight and face back
        // towards it. backYaw faces items at the far end of the flight, and frontYaw faces items
        // near its foot, into the room.
        float wallYaw = SYaw(r, 0, -1), backYaw = SYaw(r, -1, 0), frontYaw = SYaw(r, 1, 0);
        Searchable("ShelfUnit", SW(r, 2.9f, 0, 11.75f), wallYaw);
        Searchable("Chest", SW(r, 9, 0, 11.55f), wallYaw);
        Model("CabinWindow", SW(r, 9, 1.7f, 11.98f), wallYaw);
        if (!upper)
        {
            Model("GoosePlaque", SW(r, 2.9f, 2.3f, 11.95f), wallYaw);
            Searchable("Crate", SW(r, 11.5f, 0, 9.6f), backYaw);
            Model("Barrel", SW(r, 11.45f, 0, 8.3f), backYaw);
            Model("Lantern", SW(r, 11.7f, 0, 10.6f), backYaw);
            Model("Rug", SW(r, 6, 0, 6.8f), alongZ(r) ? 90 : 0);
            return;
        }
        Model("Bench", SW(r, .45f, 0, 9.2f), frontYaw + 90);
        Model("Armchair", SW(r, 1.2f, 0, 3.4f), frontYaw);
        Model("Lantern", SW(r, .3f, 0, 10.8f), frontYaw);
        Model("Rug", SW(r, 6.5f, 0, 7.2f), alongZ(r) ? 90 : 0);
        Model("MoosePlaque", SW(r, 5, 2.2f, 11.95f), wallYaw);
    }

    // a doorway between two cells: a plank sill, a lintel panel and log jambs either side
    static void Passage(Vector2Int a, Vector2Int b)
    {
        // The strip between two cells runs from edge + 6 to edge + 8 on the cell line. Example:
        // (0,0)–(1,0) covers x 6..8 along z = 0. A sill slab and a lintel panel span it, with log
        // jambs either side.
        bool alongX = a.x != b.x;
        float line = alongX ? a.y * P : a.x * P;
        float s0 = (alongX ? a.x : a.y) * P + 6, s1 = s0 + 2;
        Func<float, float, float, Vector3> at = alongX ? (u, y, v) => W(u, y, v) : (u, y, v) => W(v, y, u);
        float mid = (s0 + s1) / 2;
        floors.Box("cabinplanks", at(mid, -.15f, line), alongX ? new Vector3(GW, PITCH, GH) : new Vector3(GH, PITCH, GW), Quaternion.identity, 1.6f);
        Col(at(mid, -.25f, line) - O, alongX ? new Vector3(GW, .5f, GH) : new Vector3(GH, .5f, GW), 8);
        walls.Box("pinepanel", at(mid, PH + .1f, line), alongX ? new Vector3(2.4f, .2f, 3.6f) : new Vector3(3.6f, .2f, 2.4f), Quaternion.identity, 2f);
        Col(at(mid, PH + .2f, line) - O, alongX ? new Vector3(2.4f, .4f, 3.6f) : new Vector3(3.6f, .4f, 2.4f), 11);
        foreach (float sgn in new[] { -1f, 1f })
        {
            // The jamb logs stand one log radius beyond half the doorway span from the line, and
            // each side gets one tall collider.
            float lv = line + sgn * (GW / 2 + R);          // jamb logs flanking the opening
            for (float y = R; y < PH; y += PITCH)
            {
                walls.Cyl("cedarlog", at(s0 - .1f, y, lv), at(s1 + .1f, y, lv), R, 10);
            }
            Col(at(mid, PH / 2, lv) - O, alongX ? new Vector3(2.4f, PH, .34f) : new Vector3(.34f, PH, 2.4f), 11);
        }
    }

    // the Great Room: a gallery deck along its north wall on log posts, a stair up its east side, a hearth and furniture
    static void GreatRoom(Room g)
    {
        // The deck covers the northern 6 m of the Great Room (z 14..20) at the upper floor height.
        float edge = g.z1 - 6f;
        float deck = LY;
        floors.Box("cabinplanks", W(7, deck - .15f, (edge + g.z1) / 2), new Vector3(26.2f, PITCH, 6.2f), Quaternion.identity, 1.6f);
        // Room-space coordinates are passed to Col directly, which is only right because FY is
        // zero while the Great Room is built.
        Col(new Vector3(7, deck - .15f, (edge + g.z1) / 2), new Vector3(26.2f, PITCH, 6.2f), 8);
        for (float x = -6f; x <= 20.01f; x += 2.6f)
            walls.Box("rafter", W(x, deck - .42f, (edge + g.z1) / 2), new Vector3(.22f, .26f, 6.1f), Quaternion.identity, 2);
        walls.Box("rafter", W(7, deck - .45f, edge), new Vector3(26.2f, .36f, .32f), Quaternion.identity, 2);
        foreach (float x in new[] { -5f, .5f, 6f, 11.5f, 17f })
        {
            walls.Cyl("cedarlog", W(x, 0, edge), W(x, deck - .3f, edge), .2f, 12);
            Col(new Vector3(x, (deck - .3f) / 2, edge), new Vector3(.4f, deck - .3f, .4f), 11);
        }
        float railEnd = g.x1 - 1.9f;
        // Railing pieces run along the deck edge but stop 1.9 m short of the east wall, leaving
        // room for the stair to arrive.
        for (float x = g.x0 + 1; x <= railEnd - .99f; x += 2) Model("RailSegment", W(x, deck, edge + .05f), 0);
        Col(new Vector3((g.x0 + railEnd) / 2, deck + .55f, edge + .05f), new Vector3(railEnd - g.x0, 1.1f, .15f), 11);

        // the stair up to the gallery along the east wall
        float sx = g.x1 - SVC;
        float sz0 = edge - SN * SRUN;
        for (int i = 0; i < SN; i++)
        {
            float y = (i + 1) * .2f, sz = sz0 + SRUN * (i + .5f);
            floors.Box("cabinplanks", W(sx, y - .07f, sz), new Vector3(SWD, .14f, SRUN + .04f), Quaternion.identity, 2);
            Col(new Vector3(sx, y - .1f, sz), new Vector3(SWD, .2f, SRUN), 8);
        }
        // The stringer's length and pitch come from the 4.6 m rise over the 9.66 m run.
        float len = Mathf.Sqrt(deck * deck + SN * SRUN * SN * SRUN);
        var q = Quaternion.Euler(-Mathf.Atan2(deck, SN * SRUN) * Mathf.Rad2Deg, 0, 0);
        foreach (float dx in new[] { -.9f, .9f })
            walls.Box("rafter", W(sx + dx, deck / 2 - .2f, sz0 + SN * SRUN / 2), new Vector3(.12f, .32f, len), q, 2);
        walls.Cyl("carved", W(sx - SVC, 1, sz0), W(sx - SVC, deck + 1, edge), .05f, 8);
        for (int i = 0; i <= SN; i += 3)
        {
            float sz = sz0 + SRUN * i, y = .2f * i;
            walls.Cyl("woodlight", W(sx - SVC, y, sz), W(sx - SVC, y + 1, sz), .04f, 8);
        }
        walls.Cyl("cedarlog", W(sx - SVC, 0, sz0), W(sx - SVC, 1.15f, sz0), .09f, 10);

        // hearth corner on the west wall
        Model("Fireplace", W(g.x0, 0, 7), 90);
        Light(W(g.x0 + 1.9f, 1, 7), new Color(1f, .5f, .2f), 2600, 16, true);
        // The light is created at the hearth first, then the fire model receives a FireFlicker
        // component.
        Model("HearthFire", W(g.x0 + 1.55f, .31f, 7), 90).AddComponent<FireFlicker>();
        Model("RedRug", W(g.x0 + 5.4f, 0, 7), 0);
        Model("RockingChair", W(g.x0 + 4.1f, 0, 5.2f), -110);
        Model("RockingChair", W(g.x0 + 4.1f, 0, 8.8f), -70);
        Searchable("Chest", W(g.x0 + .5f, 0, 3.4f), 90);
        Searchable("Chest", W(g.x0 + .5f, 0, 10.6f), 90);
        Model("Sofa", W(g.x0 + 7.6f, 0, 7), -90);
        Model("CoffeeTable", W(g.x0 + 5.8f, 0, 7), 0);
        Model("Lantern", W(g.x0 + 5.8f, .46f, 7), 0);
        Searchable("Chest", W(10, 0, g.z0 + .5f), 0);

        // dining table and the chandelier
        Searchable("SlabTable", W(12, 0, 8), 90);
        Model("Bench", W(11, 0, 8), 90);
        Model("Bench", W(13, 0, 8), -90);
        Model("Lantern", W(12, .82f, 8), 0);
        Model("Chandelier", W(7, g.h, 4), 0);
        Light(W(7, g.h - 2.6f, 4), new Color(1f, .7f, .4f), 1800, 20, true);
        Light(W(7, deck - 1, 17), new Color(1f, .6f, .3f), 500, 9, false);

        // the gallery deck
        Model("Bed", W(g.x0 + 2, deck, g.z1 - 1.1f), 180);
        Searchable("Nightstand", W(g.x0 + 3.4f, deck, g.z1 - .4f), 180);
        Model("Lantern", W(g.x0 + 3.3f, deck + .56f, g.z1 - .4f), 0);
        Light(W(g.x0 + 3.4f, deck + .9f, g.z1 - .6f), new Color(1f, .62f, .3f), 450, 7, true);
        Searchable("Chest", W(g.x0 + .5f, deck, 15.4f), 90);
        Searchable("Dresser", W(7, deck, g.z1 - .3f), 180);
        Searchable("ShelfUnit", W(10.2f, deck, g.z1 - .25f), 180);
        Model("Ladder", W(g.x0 + .55f, deck, 17.2f), 90);

        // windows on both storeys
        foreach (float x in new[] { 1f, 13f })
        {
            Model("CabinWindow", W(x, 1.7f, g.z0 + .02f), 0);
            Model("CabinWindow", W(x, 6.4f, g.z0 + .02f), 0);
            Model("CabinWindow", W(x + 3, 7, g.z1 - .02f), 180);
        }
        foreach (float y in new[] { 0f, 8f })
            Model("CabinWindow", W(g.x1 - .02f, 6.6f, y), -90);
        Model("CabinWindow", W(g.x0 + .02f, 6.6f, 0), 90);
        Model("CabinWindow", W(g.x0 + .02f, 6.6f, 14), 90);
        Model("MoosePlaque", W(g.x1 - .05f, 2.4f, -2.5f), -90);

        // sitting corner under the gallery
        Model("Rug", W(3.5f, 0, 17), 0);
        Model("Sofa", W(3.5f, 0, 19.2f), 180);
        Model("Armchair", W(1.9f, 0, 16.5f), 120);
        Model("Armchair", W(5.6f, 0, 16.5f), -120);
        Model("CoffeeTable", W(3.5f, 0, 17), 0);
        // AddFireLight puts a flickering light just in front of the stove.
        AddFireLight(Model("Stove", W(10, 0, 19.3f), 180).transform);
        Searchable("ShelfUnit", W(7, 0, g.z1 - .25f), 180);
        Model("Rug", W(12, 0, 8), 90);

        // odds and ends along the south wall
        Model("Barrel", W(1.5f, 0, -5.4f), 0);
        Model("Barrel", W(2.3f, 0, -5.3f), 40);
        Searchable("Crate", W(12.5f, 0, -5.4f), 10);
        Model("Crate", W(13.3f, 0, -5.4f), 35);
        Model("GoosePlaque", W(g.x0 + .05f, 2.6f, -3.2f), 90);
        Model("Paddle", W(g.x1 - .06f, 1.8f, 2.5f), -90);
    }

    static void Furnish(Room r, bool cellarRoom)
    {
        // Stairwells and galleries skip the room-type layouts and use StairFurnish, with the
        // storey taken from fy.
        if (r.stairSide != ' ')
        {
            StairFurnish(r, r.fy > .01f);
            return;
        }
        // The side order is a fixed function of the room id. Example: id 0 gives keys N 3, E 4, S
        // 3, W 2, so the order is W, N, S, E, with N before S because OrderBy keeps ties in order.
        var sideOrder = "NESW".OrderBy(sd => (sd + r.id * 7) % 5).ToArray();   // deterministic per-room side order
        var c = r.C(0);
        (Vector3 p, float yaw) WallSpot(char side, float t, float inset)
        {
            // Returns the wall point and the yaw that faces into the room.
            var (p, inward) = WallPoint(r, side, t, inset);
            return (p, Quaternion.LookRotation(inward).eulerAngles.y);
        }

        // Hang places decor only. Rest goes through Searchable, so it adds surfaces and scrap
        // spots.
        void Hang(string m, char side, float t, float inset, float y = 0, float dyaw = 0)
        { var (p, yaw) = WallSpot(side, t, inset); Model(m, p + Vector3.up * y, yaw + dyaw); }

        void Rest(string m, char side, float t, float inset, float y = 0, float dyaw = 0)
        { var (p, yaw) = WallSpot(side, t, inset); Searchable(m, p + Vector3.up * y, yaw + dyaw); }

        // This local P, an offset from the point r.C(0), hides the room-pitch constant P inside
        // Furnish.
        Vector3 P(float dx, float y, float dz) => W(c.x + dx, y, c.z + dz);

        // Every ordinary room gets a window on its fourth side and a lantern on its third.
        Hang("CabinWindow", sideOrder[3], -.65f, .02f, 1.7f, 0);
        Hang("Lantern", sideOrder[2], .85f, .25f);

        switch (r.type)
        {
            case "Dining":
                Searchable("SlabTable", P(0, 0, 0), 90);
                Model("Bench", P(-1, 0, 0), 90);
                Model("Bench", P(1, 0, 0), -90);
                Model("Lantern", P(0, .82f, 0), 0);
                Hang("MoosePlaque", sideOrder[0], .65f, .05f, 2.2f, 0);
                Hang("GoosePlaque", sideOrder[1], -.65f, .05f, 2.1f, 0);
                Rest("ShelfUnit", sideOrder[1], .65f, .25f);
                Rest("Chest", sideOrder[2], -.65f, .45f);
                break;

            case "Lounge":
            case "Trophy":
                Model("Rug", P(0, 0, 0), 0);
                Model("CoffeeTable", P(0, 0, 0), 0);
                Hang("Sofa", sideOrder[0], .65f, .6f);
                Hang("Armchair", sideOrder[1], .6f, .7f);
                Hang("Armchair", sideOrder[1], -.6f, .7f);
                { var (p, yaw) = WallSpot(sideOrder[2], -.65f, .7f); AddFireLight(Model("Stove", p, yaw).transform); }
                Model("Canoe", P(0, r.h - 1.7f, 0), 90);
                Hang("Paddle", sideOrder[0], -.7f, .1f, .9f);
                Rest("Chest", sideOrder[0], -.65f, .45f);
                Rest("Dresser", sideOrder[3], .65f, .3f);
                if (r.type == "Trophy")
                {
                    Hang("MoosePlaque", sideOrder[3], .65f, .05f, 2.3f, 0);
                    Hang("GoosePlaque", sideOrder[0], -.3f, .05f, 2.3f, 0);
                }

                break;

            case "Bunkhouse":
            case "Bunkroom":
                Hang("Bed", sideOrder[0], -.65f, 1.05f);
                Hang("Bed", sideOrder[0], .65f, 1.05f);
                Rest("Chest", sideOrder[0], -.65f, 2.5f);
                Rest("Chest", sideOrder[0], .65f, 2.5f);
                Hang("Bed", sideOrder[1], .65f, 1.05f);
                Rest("Nightstand", sideOrder[1], .3f, .3f);
                Hang("Lantern", sideOrder[1], .3f, .3f, .56f);
                Model("Rug", P(0, 0, 0), 90);
                Rest("Dresser", sideOrder[2], -.65f, .3f);
                break;

            case "Master":
                Hang("Bed", sideOrder[0], -.6f, 1.05f);
                Rest("Nightstand", sideOrder[0], -.93f, .25f);
                Hang("Lantern", sideOrder[0], -.93f, .25f, .56f);
                Rest("Chest", sideOrder[0], -.6f, 2.45f);
                Rest("Dresser", sideOrder[1], .65f, .3f);
                Rest("ShelfUnit", sideOrder[1], -.65f, .25f);
                Hang("Armchair", sideOrder[2], -.6f, .7f);
                // The red rug is shrunk to fit a single room.
                Model("RedRug", P(0, 0, 0), 0).transform.localScale = new(.75f, 1, .6f);
                Hang("MoosePlaque", sideOrder[2], .65f, .05f, 2.2f, 0);
                break;

            case "Pantry":
            case "Kitchen":
                Rest("Counter", sideOrder[0], -.65f, .32f);
                Rest("Counter", sideOrder[0], .65f, .32f);
                Rest("ShelfUnit", sideOrder[1], .65f, .25f);
                Rest("ShelfUnit", sideOrder[1], -.65f, .25f);
                Hang("Barrel", sideOrder[2], -.75f, .5f);
                Hang("Barrel", sideOrder[2], -.6f, 1.2f);
                Rest("Crate", sideOrder[3], .7f, .5f);
                Searchable("SlabTable", P(0, 0, 0), 0);
                break;

            case "Attic":
                Rest("ShelfUnit", sideOrder[0], -.65f, .25f);
                Rest("ShelfUnit", sideOrder[0], .65f, .25f);
                Rest("ShelfUnit", sideOrder[1], .65f, .25f);
                Rest("Crate", sideOrder[2], -.7f, .5f);
                Rest("Crate", sideOrder[2], -.45f, .5f, 0, 25);
                Hang("Barrel", sideOrder[1], -.7f, .5f);
                Hang("Barrel", sideOrder[3], .7f, .5f);
                Rest("Chest", sideOrder[3], -.3f, .45f);
                Hang("Paddle", sideOrder[2], .6f, .1f, .9f);
                break;

            case "Study":
                Searchable("SlabTable", P(0, 0, 0), 0);
                Model("Lantern", P(.4f, .82f, 0), 0);
                Model("Armchair", P(0, 0, 1.4f), 180);
                Hang("Armchair", sideOrder[2], -.6f, .7f);
                Rest("ShelfUnit", sideOrder[0], -.65f, .25f);
                Rest("ShelfUnit", sideOrder[0], .65f, .25f);
                Hang("MoosePlaque", sideOrder[1], .65f, .05f, 2.2f, 0);
                Hang("GoosePlaque", sideOrder[1], -.65f, .05f, 2.1f, 0);
                Rest("Chest", sideOrder[2], .65f, .45f);
                break;

            case "Landing":
                Model("Rug", P(0, 0, 0), 90);
                Hang("Bench", sideOrder[0], .65f, .45f, 0, 90);
                Rest("ShelfUnit", sideOrder[1], -.65f, .25f);
                Rest("Chest", sideOrder[1], .65f, .45f);
                Hang("GoosePlaque", sideOrder[2], -.65f, .05f, 2.1f, 0);
                break;

            case "Cellar":
                foreach (var cp in new[] { new Vector3(-3, 0, -3), new Vector3(3, 0, -3), new Vector3(-3, 0, 3), new Vector3(3, 0, 3) })
                {
                    walls.Cyl("cedarlog", W(c.x + cp.x, 0, c.z + cp.z), W(c.x + cp.x, r.h, c.z + cp.z), .2f, 10);
                    // Col takes O-relative coordinates, so the storey height is added here by
                    // hand.
                    Col(new(c.x + cp.x, r.h / 2 + FY, c.z + cp.z), new(.4f, r.h, .4f), 11);
                }
                { var (p, yaw) = WallSpot(sideOrder[0], .65f, .7f); AddFireLight(Model("Stove", p, yaw).transform); }
                Hang("Barrel", sideOrder[1], -.7f, .5f);
                Hang("Barrel", sideOrder[1], -.55f, 1.2f);
                Rest("Crate", sideOrder[2], .7f, .5f);
                Rest("Crate", sideOrder[2], .45f, .5f, 0, 20);
                Hang("Canoe", sideOrder[2], -.4f, 1.2f, 0, 90);
                Rest("ShelfUnit", sideOrder[3], .65f, .25f);
                Rest("Chest", sideOrder[1], .65f, .45f);
                break;

            default:                                // halls and anything else: a crate, a barrel, a bench and a chest
                Rest("Crate", sideOrder[0], .7f, .5f);
                Hang("Barrel", sideOrder[1], -.7f, .5f);
                Hang("Bench", sideOrder[2], -.6f, .45f, 0, 90);
                Hang("CabinWindow", sideOrder[0], -.65f, .02f, 1.7f, 0);
                Rest("Chest", sideOrder[1], .65f, .45f);
                break;
        }
    }

    /// <summary>
    /// Places the model, then adds invisible layer-11 box colliders as its children for the
    /// surfaces. Each scrap spot is turned into a world point with the model's own transform.
    /// Models without a case here are placed with no surface and no spots.
    /// </summary>
    static GameObject Searchable(string model, Vector3 p, float yaw)
    {
        var g = Model(model, p, yaw);
        var t = g.transform;
        void Top(Vector3 h, Vector3 size, params Vector3[] spots)   // a solid top with scrap spots over it
        {
            var go = new GameObject("searchSurface") { layer = 11 };
            go.transform.SetParent(t, false);
            go.transform.localPosition = h;
            var col = go.AddComponent<BoxCollider>();
            col.size = size;
            foreach (var s in spots) searchSpots.Add(t.TransformPoint(s));
        }
        switch (model)
        {
            case "ShelfUnit":                       // four shelves
                foreach (var sh in new float[] { .08f, .58f, 1.08f, 1.58f })
                    Top(new Vector3(0, sh, 0), new Vector3(1.8f, .05f, .45f), new Vector3(-.45f, sh + .12f, .03f), new Vector3(.45f, sh + .12f, .03f));
                // The back panel is a collider with no scrap spots.
                Top(new(0, 1.02f, -.22f), new(1.8f, 2, .04f));   // the back panel: a collider with no spots
                break;
            case "Counter": Top(new(0, .89f, .02f), new(2.5f, .07f, .66f), new(-.6f, 1, .05f), new(.6f, 1, .05f)); break;
            case "SlabTable": Top(new(0, .76f, 0), new(2.4f, .11f, .95f), new(-.75f, .92f, .05f), new(.75f, .92f, -.1f)); break;
            case "Nightstand": Top(new(0, .28f, 0), new(.45f, .55f, .4f), new Vector3(-.08f, .65f, .02f)); break;
            case "Dresser": Top(new(0, .45f, 0), new(1.26f, .9f, .54f), new Vector3(.3f, 1.02f, 0)); break;
            case "Crate": Top(new(0, .3f, 0), new(.7f, .6f, .7f), new Vector3(0, .72f, 0)); break;
            case "Chest":
                // Only the floor of the chest's case gets a surface and a spot; the lid is decor.
                Top(new(0, .06f, 0), new(1, .08f, .55f), new Vector3(0, .18f, 0));  // the case floor; the lid is decor
                MakeOpenable(g);
                break;
        }
        return g;
    }

    // Openable chests: an E-prompt trigger on the case that toggles its lid.
    static void MakeOpenable(GameObject chest)
    {
        try
        {
            // The lid is the first child whose name ends in "lid", in any case. Without one, no
            // trigger is made and the chest stays closed.
            var lid = chest.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x != chest.transform && x.name.ToLowerInvariant().EndsWith("lid"));
            if (!lid) return;
            var go = new GameObject("ChestTrigger");
            // The trigger sits on layer 9 and gets the InteractTrigger tag; a failure to set the
            // tag is ignored.
            go.layer = 9;    // InteractableObject
            try { go.tag = "InteractTrigger"; } catch { }
            go.transform.SetParent(chest.transform, false);
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = new(0, .45f, 0);
            col.size = new(1.1f, .5f, .65f);
            var it = go.AddComponent<InteractTrigger>();
            it.hoverIcon = icon;
            it.disabledHoverIcon = icon;
            it.hoverTip = "Open chest : [E]";
            it.disabledHoverTip = "";
            it.holdTip = "";
            it.interactable = true;
            it.oneHandedItemAllowed = true;
            it.twoHandedItemAllowed = true;
            it.holdInteraction = false;
            it.interactCooldown = true;
            it.cooldownTime = .5f;
            // Every event field gets a fresh UnityEvent before the listener is added, so no event
            // left unset is invoked later. Pressing E calls the lid's Toggle.
            it.holdingInteractEvent = new();
            it.onInteract = new();
            it.onInteractEarly = new();
            it.onStopInteract = new();
            it.onCancelAnimation = new();
            it.onInteractEarlyOtherClients = new();
            var cl = go.AddComponent<ChestLid>();
            cl.lid = lid;
            cl.box = col;
            cl.trig = it;
            it.onInteract.AddListener(cl.Toggle);
            openables++;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] cabin chest: " + e.Message); }
    }

    static (float deg, float platform, string away) Facing(GameObject pf, bool vent)   // local yaw of the prefab's heading and how far it reaches back behind its origin
    {
        var rt = pf.transform;

        // --- heading horizontally ---
        var fwd = Vector3.zero; string away = "default +Z";
        // For a vent, the heading is the direction to its floorNode in the prefab root's space,
        // flattened. Headings shorter than 1 cm are ignored.
        if (vent)                                       // a vent heads towards its floorNode
        {
            var ve = pf.GetComponentInChildren<EnemyVent>(true);
            if (ve && ve.floorNode)
            {
                var d = rt.InverseTransformPoint(ve.floorNode.position);
                d.y = 0;
                if (d.sqrMagnitude > 0.0001f) { fwd = d.normalized;
                    away = "floorNode " + d.ToString("F2"); }
            }
        }
        // Gathers the eight corners of every mesh's bounds in the root's local space to get the
        // prefab's overall box. any stays false when there is no mesh.
        var mn = Vector3.one * 1e9f;
        var mx = -mn;
        bool any = false;
        foreach (var mfr in pf.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mfr.sharedMesh == null) continue;
            var lb = mfr.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var probe = lb.center + Vector3.Scale(lb.extents, new(((i & 1) == 0 ? -1 : 1), ((i & 2) == 0 ? -1 : 1), ((i & 4) == 0 ? -1 : 1)));
                var sp = rt.InverseTransformPoint(mfr.transform.TransformPoint(probe));
                mn = Vector3.Min(mn, sp);
                mx = Vector3.Max(mx, sp);
                any = true;
            }
        }

        if (fwd == Vector3.zero && any)   // otherwise head along the thin axis, towards the switches if it has any
        {
            var size = mx - mn;
            var mid = (mn + mx) / 2;
            // Otherwise the heading lies along whichever of x and z is thinner. Its sign points
            // towards the mean position of the prefab's InteractTriggers, and is positive when
            // there are none.
            var cand = size.x < size.z ? Vector3.right : Vector3.forward;
            var sw = pf.GetComponentsInChildren<InteractTrigger>(true).Select(x => rt.InverseTransformPoint(x.transform.position)).ToList();
            float s = 1f;
            if (sw.Count > 0) { s = Vector3.Dot(sw.Aggregate(Vector3.zero, (acc, v) => acc + v) / sw.Count - mid, cand) >= 0 ? 1 : -1; away = $"thin axis towards {sw.Count} switches"; }
            else away = "thin axis";
            fwd = cand * s;
        }
        if (fwd == Vector3.zero) fwd = Vector3.forward;

        // --- how far it reaches back along that heading, from the nearest corner ---
        float platform = 0;
        if (any)
        {
            platform = 1e9f;
            // The smallest projection of the four footprint corners onto the heading, clamped to
            // -1.2..0.3 m. It only appears in the log text.
            for (int i = 0; i < 4; i++)
            {
                var f0 = new Vector3(((i & 1) == 0 ? mn.x : mx.x), 0, ((i & 2) == 0 ? mn.z : mx.z));
                platform = Mathf.Min(platform, Vector3.Dot(f0, fwd));
            }
            platform = Mathf.Clamp(platform, -1.2f, .3f);
        }

        // The returned yaw is measured from +Z towards +X. Example: a heading of (1,0,0) gives
        // 90°, which callers subtract so it lines up with the wall's inward direction.
        return (Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, platform, away);
    }

    static GameObject Model(string model, Vector3 at, float yaw)
    {
        // The object is created in world space and then filled by LNModels.Build. A build failure
        // is logged and the empty object is still returned, so callers can keep adding components.
        var go = new GameObject(model);
        go.transform.SetParent(decor, true);
        go.transform.position = at;
        go.transform.rotation = Quaternion.Euler(0, yaw, 0);
        try { LNModels.Build(model, go.transform, 0, 1f, false, -1); }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] cabin model " + model + ": " + e.Message); }
        return go;
    }

    static void DoorModel(Vector3 p, Vector3 inward)
    {
        Model("CabinDoor", p, Quaternion.LookRotation(inward).eulerAngles.y);
    }

    // a warm point light: a clone of the vanilla template when there is one, else a fresh HDRP light
    static void Light(Vector3 p, Color c, float lumen, float range, bool flicker)
    {
        try
        {
            GameObject go;
            HDAdditionalLightData hd;
            if (lightTmpl)
            {
                // Clones of the inactive template must be activated and their Light enabled.
                go = Object.Instantiate(lightTmpl, root, false);
                go.name = "CabinLight";
                go.transform.position = p;
                go.SetActive(true);
                go.GetComponent<UnityEngine.Light>().enabled = true;
                hd = go.GetComponent<HDAdditionalLightData>();
            }
            else
            {
                go = new GameObject("CabinLight");
                go.transform.SetParent(root, false);
                go.transform.position = p;
                hd = go.AddHDLight(HDLightTypeAndShape.Point);
            }
            // Requested lumen is tripled and range scaled by 1.4. Example: 950 lm and 11 m becomes
            // 2850 lm and 15.4 m. Shadows are always off, and lightsMade counts only lights that
            // reached this point.
            lumen *= 3f;
            hd.SetColor(c, -1f);
            hd.SetIntensity(lumen, LightUnit.Lumen);
            hd.SetRange(range * 1.4f);
            hd.EnableShadows(false);
            lightsMade++;
            if (flicker)
            {
                // The flicker's base is the tripled lumen, and its hd is set only if it was still
                // empty.
                var f = go.AddComponent<CabinFlicker>();
                f.hd ??= hd;
                f.baseLm = lumen;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] cabin light: " + e.Message); }
    }

    static void AddFireLight(Transform stove)
    {
        // The light goes 0.5 m up and 0.6 m forward in the stove's own frame, so it always sits in
        // front of the door whatever the stove's yaw.
        Light(stove.position + stove.rotation * new Vector3(0, .5f, .6f), new Color(1f, .55f, .25f), 800, 9, true);
    }
}
