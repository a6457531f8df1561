// The cabin interior: built on landing from the map seed, props snapped and exits posed, and the rules it rests on.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace LakeNoodle.Tests;

public class CabinTests : HostTest
{
    public CabinTests(HostFixture f) : base(f) { }

    /// <summary>
    /// Layer mask with only bit 11 set (value 2048); both the wall gap rays and the floor ray under
    /// the exit's entrance point use it, so the cabin colliders named "c" and "floor" are only seen
    /// if they sit on that layer.
    /// </summary>
    const int Walls = 1 << 11;

    /// <summary>How far the prop's visible back stands off the nearest cabin wall face (negative: sunk into the logs).</summary>
    static float Gap(Component prop)
    {
        // Uses the world bounds of the first renderer found under the prop, so a prop whose
        // visible mesh is not its first child renderer would be measured by the wrong box.
        var b = prop.GetComponentInChildren<Renderer>().bounds;
        // Casts 3 m rays from the bounds centre along the four horizontal axes and keeps only hits
        // on colliders named "c". Each hit distance has the box's half extent on that axis taken
        // off, so the result is measured from the box face rather than the centre. For example, a
        // wall hit at 0.50 m with extents.z of 0.52 gives -0.02. With no wall hit at all, Min on
        // the empty sequence throws and the test fails.
        return new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
            .SelectMany(d => Physics.RaycastAll(b.center, d, 3f, Walls, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.name == "c").Select(h => h.distance - Mathf.Abs(Vector3.Dot(b.extents, d))))
            .Min();
    }

    [Fact]
    public void LandingBuildsTheCabinSnapsThePropsAndPosesTheExit()
    {
        // Seed 42 fixes the map, so the cabin layout and the props' positions are the same on
        // every run.
        RouteToLake();
        GameHost.Land(42);
        var rm = RoundManager.Instance;
        // Finds the manor flow's position in the round manager's list. The next assert needs the
        // level's flow list to hold exactly that one id, which shows the manor interior was
        // forced.
        int manor = System.Array.FindIndex(rm.dungeonFlowTypes, f => f.dungeonFlow.name == "Level2Flow");
        Assert.Equal(new[] { manor }, LakeLevel.Level.dungeonFlowTypes.Select(f => f.id));
        var dungeon = rm.dungeonGenerator.Generator.CurrentDungeon.transform;
        Assert.Equal("Level2Flow", dungeon.name);
        // There must be exactly one cabin in the scene, and it must be parented straight under the
        // generated dungeon root.
        var cabin = Object.FindObjectOfType<CabinRuntime>().transform;
        Assert.Same(dungeon, cabin.parent);
        // Only direct children are checked: the cabin must be active and every other tile
        // inactive.
        Assert.All(dungeon.Cast<Transform>(), t => Assert.Equal(t == cabin, t.gameObject.activeSelf));   // the generated tiles are hidden
        // Gathers, including inactive objects, every AI node, synced spawn, scrap spawn and map
        // object marker under the dungeon. Each one must have been moved under the cabin and be
        // active, or spawns would land inside hidden tiles.
        var markers = dungeon.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("AINode") || t.GetComponent<SpawnSyncedObject>()
            || t.GetComponent<RandomScrapSpawn>() || t.GetComponent<RandomMapObject>()).ToList();
        Assert.True(markers.Count >= 12);
        Assert.All(markers, m => Assert.True(m.IsChildOf(cabin) && m.gameObject.activeInHierarchy, m.name));
        // Every light under the cabin must be enabled and carry HDRP light data, because a plain
        // Light without it does not render under HDRP.
        Assert.All(cabin.GetComponentsInChildren<Light>(), l => Assert.True(l.enabled && l.GetComponent<HDAdditionalLightData>()));
        Assert.Equal("InteriorProfile", cabin.GetComponentInChildren<Volume>().sharedProfile.name);
        Assert.NotNull(LogLine("cabin light template: 'HallLight'"));
        Assert.NotNull(LogLine("cabin: bespoke log cabin built under 'Level2Flow'"));

        // the props spawned at the moved markers: vent and breaker flush on a wall, the fire exit at its cabin door
        Assert.InRange(Gap(Object.FindObjectOfType<EnemyVent>()), -0.03f, 0f);
        Assert.InRange(Gap(Object.FindObjectOfType<BreakerBox>()), -0.03f, 0f);
        // Picks the inside-building side of entrance 1; Single fails if there is none or more than
        // one.
        var exit = Object.FindObjectsOfType<EntranceTeleport>().Single(e => !e.isEntranceToBuilding && e.entranceId == 1);
        // Each Doors entry holds a door position and the unit direction pointing into the cabin.
        var (door, inward) = CabinBuilder.Doors[1];
        // The teleport must stand 0.3 m inside door 1. For a door at (5, 0, 2) with inward (0, 0,
        // 1), that is (5, 0, 2.3).
        Assert.True(Vector3.Distance(door + inward * 0.3f, exit.transform.position) < 1e-3f);
        // Casts from 1 m above the entrance point down 2 m, so the floor must lie within 1 m below
        // it.
        Assert.Contains(Physics.RaycastAll(exit.entrancePoint.position + Vector3.up, Vector3.down, 2f, Walls, QueryTriggerInteraction.Ignore),
            h => h.collider.name == "floor");                                                                   // its entrancePoint stands on a cabin floor
        // The arrival point sits deeper in, 1.7 m past the door and 5 cm up, so a player arriving
        // is clear of the door and above the floor surface.
        Assert.True(Vector3.Distance(door + inward * 1.7f + Vector3.up * 0.05f, exit.entrancePoint.position) < 1e-3f);
        // FindExitPoint must return true for this posed exit.
        Assert.True(exit.FindExitPoint());
        Assert.NotNull(LogLine("cabin snap vent: wall"));
        Assert.NotNull(LogLine("cabin snap breaker: wall"));
        Assert.NotNull(LogLine("interior entrance 1 posed at cabin door"));
    }

    [Fact]
    public void TheSameSeedGivesTheSameRoomsAndAnotherSeedAnotherLayout()
    {
        GameHost.StartGame();
        // Builds a cabin under a fresh root and returns its "rooms (" log lines together with the
        // door list. Two builds compare equal only if both the logged rooms and the door poses
        // match.
        string Layout(int seed)
        {
            // The log's line count is read before the build, so LogSince returns only this build's
            // lines and not those of an earlier build.
            int from = BepInEx.Logging.Logger.Lines.Count;
            CabinBuilder.Build(new GameObject("Interior"), seed);
            return string.Join("\n", LogSince(from).Where(l => l.Contains("rooms (")).Append(string.Join(";", CabinBuilder.Doors)));
        }
        var a = Layout(5);
        // The same seed must give an identical string; seed 6 must give a different one.
        Assert.Equal(a, Layout(5));
        Assert.NotEqual(a, Layout(6));
    }

    [Fact]
    public void ForceManorKeepsTheLevelsInteriorsWhenTheManorFlowIsMissing()
    {
        GameHost.StartGame();
        var rm = RoundManager.Instance;
        // The manor flow is removed from the round manager for this test only, so ForceManor
        // cannot find it.
        rm.dungeonFlowTypes = rm.dungeonFlowTypes.Where(f => f.dungeonFlow.name != "Level2Flow").ToArray();
        // The level's flow list is static and shared by every test, so it is saved here and put
        // back in finally.
        var kept = LakeLevel.Level.dungeonFlowTypes;
        // Two interior ids with rarities 200 and 100 stand for the level's normal mix.
        var mix = new[] { new IntWithRarity(0, 200), new IntWithRarity(1, 100) };
        LakeLevel.Level.dungeonFlowTypes = mix;
        try
        {
            CabinInterior.ForceManor(rm);
            // Same checks reference identity: ForceManor must leave the very array in place, not
            // swap in another.
            Assert.Same(mix, LakeLevel.Level.dungeonFlowTypes);
            Assert.NotNull(LogLine("Manor flow not found; keeping the normal interiors."));
        }
        finally { LakeLevel.Level.dungeonFlowTypes = kept; }
    }

    [Fact]
    public void WithTheCabinOffTheInteriorIsLeftAsGenerated()
    {
        // Turns the CabinInterior key off in the Interior section before landing, so no cabin is
        // built.
        Set("Interior", "CabinInterior", false);
        RouteToLake();
        GameHost.Land(42);
        Assert.Null(Object.FindObjectOfType<CabinRuntime>());
        var dungeon = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.transform;
        // With no cabin, every generated tile stays active.
        Assert.All(dungeon.Cast<Transform>(), t => Assert.True(t.gameObject.activeSelf));
        // The vent marker is the one synced-spawn marker whose prefab carries an EnemyVent; it
        // must still be a direct child of the dungeon, and the vent must spawn at its exact
        // position.
        var marker = dungeon.GetComponentsInChildren<SpawnSyncedObject>().Single(m => m.spawnPrefab.GetComponent<EnemyVent>());
        Assert.Same(dungeon, marker.transform.parent);
        Assert.Equal(marker.transform.position, Object.FindObjectOfType<EnemyVent>().transform.position);
        // No log line may contain "] cabin", which covers every cabin log tag, including the snap
        // messages.
        Assert.DoesNotContain(Log, l => l.Contains("] cabin"));
    }

    [Fact]
    public void ChestsToggleTheFireAndLampsFlickerAndSnapNeedsAWall()
    {
        GameHost.StartGame();
        // Builds a cabin directly with seed 3, without landing. The host then has no vanilla point
        // light, which the next log line reports.
        CabinBuilder.Build(new GameObject("Interior"), 3);
        Assert.NotNull(LogLine("no vanilla point light found; using fresh HDRP lights"));
        // A vent placed at (300, 0, 300), far from the cabin, gets one frame to try snapping. It
        // must log that no wall is within 4 m and keep its position unchanged.
        var lone = new GameObject("LoneVent").AddComponent<EnemyVent>();
        lone.transform.position = new Vector3(300f, 0f, 300f);
        Engine.Frame();
        Assert.NotNull(LogLine("cabin snap vent: no wall within 4 m"));
        Assert.Equal(new Vector3(300f, 0f, 300f), lone.transform.position);

        var chest = Object.FindObjectOfType<ChestLid>();
        var trigger = chest.GetComponent<InteractTrigger>();
        // The lid is the first transform under the chest's parent whose name ends with "lid".
        var lid = chest.transform.parent.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith("lid"));
        var player = StartOfRound.Instance.localPlayerController;
        trigger.Interact(player);
        Engine.Run(0.5f);
        // Compares where the lid's local forward points against forward turned by the given angle
        // about X, within 0.01. This checks the hinge angle without depending on how the rotation
        // is stored.
        bool Lid(float deg) => Vector3.Distance(lid.localRotation * Vector3.forward, Quaternion.Euler(deg, 0f, 0f) * Vector3.forward) < 0.01f;
        // After one interaction and 0.5 s the lid is open at -105°. A second interaction closes it
        // to 0°, and the hover tip flips each time.
        Assert.True(Lid(-105f));
        Assert.Equal("Close chest : [E]", trigger.hoverTip);
        trigger.Interact(player);
        Engine.Run(0.5f);
        Assert.True(Lid(0f));
        Assert.Equal("Open chest : [E]", trigger.hoverTip);

        var core = Object.FindObjectOfType<FireFlicker>().GetComponentsInChildren<Transform>().First(t => t.name.EndsWith("core"));
        var lamp = Object.FindObjectOfType<CabinFlicker>().GetComponent<HDAdditionalLightData>();
        // Snapshots the fire core's scale and the lamp's intensity, then runs one 0.1 s frame.
        // Both must change, which shows the flicker scripts run every frame.
        var before = (core.localScale, lamp.intensity);
        Engine.Frame(0.1f);
        Assert.NotEqual(before.localScale, core.localScale);
        Assert.NotEqual(before.intensity, lamp.intensity);
    }

    [Fact]
    public void MBWindsEveryFaceOutwardAndOffsetsEachKeysIndices()
    {
        GameHost.StartGame();
        var mb = new MeshBuilder();
        // A 1×2×3 box, rotated so that its faces are not axis-aligned.
        mb.Box("cedarlog", Vector3.zero, new Vector3(1f, 2f, 3f), Quaternion.Euler(10f, 30f, 0f));
        mb.Cyl("rafter", Vector3.zero, new Vector3(1f, 2f, 0.5f), 0.3f);
        mb.Cyl("rafter", Vector3.zero, Vector3.up * 0.005f, 0.3f);       // shorter than a centimetre: no geometry
        // WindingOk must report exactly 1 for these shapes.
        Assert.Equal(1f, mb.WindingOk());
        // The box gives 12 triangles, two per face on 6 faces. The first cylinder adds 40, and the
        // too-short one adds none.
        Assert.Equal(12 + 40, mb.Tris);
        var go = mb.Build("Logs", null, 8);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        // One submesh per key: both "rafter" cylinders share the second submesh, and "cedarlog"
        // has the first.
        Assert.Equal(2, mesh.subMeshCount);
        var v = mesh.vertices; var box = mesh.GetTriangles(0);
        for (int i = 0; i < box.Length; i += 3)                            // the box sits at the origin: each face turns away from it
            Assert.True(Vector3.Dot(Vector3.Cross(v[box[i + 1]] - v[box[i]], v[box[i + 2]] - v[box[i]]), v[box[i]] + v[box[i + 1]] + v[box[i + 2]]) > 0);
        // The box uses indices 0 to 23, four vertices per face. That is why the rafter submesh
        // starts at 24.
        Assert.Equal(23, mesh.GetTriangles(0).Max());
        Assert.Equal(24, mesh.GetTriangles(1).Min());                      // the second key's indices follow the box's 24 vertices
        // The rafter submesh reaches the last vertex, so the cylinder's vertices end the buffer.
        // Build gives one material per submesh.
        Assert.Equal(mesh.vertexCount - 1, mesh.GetTriangles(1).Max());
        Assert.Equal(2, go.GetComponent<MeshRenderer>().sharedMaterials.Length);
    }
}
