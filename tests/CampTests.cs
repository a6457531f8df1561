// The camp on landing, the moose statue and the lake atmosphere, then the rules they rest on.
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace LakeNoodle.Tests;

public class CampTests : HostTest
{
    public CampTests(HostFixture f) : base(f) { }

    /// <summary>
    /// Routes to the lake moon and lands with seed 5, so every camp test sees the same layout.
    /// </summary>
    static StartOfRound LandAtLake() { var sor = RouteToLake(); GameHost.Land(5); return sor; }
    /// <summary>
    /// Calls a non-public static CampBuilder method by name with (x, z) through reflection. A
    /// misspelled name makes GetMethod return null, and the Invoke then throws.
    /// </summary>
    static float Rule(string name, float x, float z) =>
        (float)typeof(CampBuilder).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { x, z });
    /// <summary>
    /// Single fails unless the atmosphere's volume profile holds exactly one Fog override.
    /// </summary>
    static Fog CampFog() => Object.FindObjectOfType<LakeAtmosphere>().GetComponent<Volume>().sharedProfile.components.OfType<Fog>().Single();
    /// <summary>Where the atmosphere's clips (lake loop, loon calls, PA announcements) whose names start with the prefix were played.</summary>
    static Vector3[] Calls(string prefix = "") => AudioSource.Played.Where(p => new[] { "lake_", "loon_", "pa_" }.Any(c => p.clip.name.StartsWith("LakeNoodle_" + c))
        && p.clip.name.StartsWith("LakeNoodle_" + prefix)).Select(p => p.source.transform.position).ToArray();
    /// <summary>
    /// The unsigned yaw, from 0° to 180°, between the moose's facing and the horizontal direction
    /// to a point; 0 means it faces the point.
    /// </summary>
    static float Off(Transform moose, Vector3 at) => Mathf.Abs(Vector3.SignedAngle(moose.forward, Vector3.ProjectOnPlane(at - moose.position, Vector3.up), Vector3.up));

    [Fact]
    public void LandingOnTheMoonBuildsTheCampAndTheSceneUnloadTakesItsNavmesh()
    {
        LandAtLake();
        Engine.Frame();                                           // the bake completes, then the nodes scatter
        // Each fragment must appear in some log line. Together they cover the trees, shoreline,
        // fence, both entrances, the camp origin, the navmesh bake and the AI nodes.
        foreach (var part in new[] { "Experimentation object group(s); MapPropsContainer active", "trees placed: 420.", "shoreline: 110 boulders",
            "lake fence cells: ", "entrance 0 -> Main Lodge", "entrance 1 -> Fire Lookout Tower", "camp built around ship (2.8, -14.0)",
            "navmesh baked: 1 agent type(s)", "outside AI nodes placed: 6." })
            Assert.NotNull(LogLine(part));
        Assert.Null(GameObject.Find("Terrain"));                  // the scene's own ground is hidden
        // The item ship's landing node is moved to camp coordinate (-18, 22).
        Assert.True(Vector3.Distance(CampBuilder.W(-18, 22), GameObject.FindGameObjectWithTag("ItemShipLandingNode").transform.position) < 0.01f);
        foreach (var n in GameObject.FindGameObjectsWithTag("OutsideAINode"))
        {
            // Node positions are taken relative to the camp origin O. Each must lie 29.9 to 210.1
            // m from it horizontally, at least 0.3 m above the water, and within 0.1 m of the
            // navmesh.
            var p = n.transform.position - CampBuilder.O;
            Assert.InRange(Vector2.Distance(new Vector2(p.x, p.z), Vector2.zero), 29.9f, 210.1f);
            Assert.True(p.y >= CampBuilder.WaterY + 0.3f && NavMesh.SamplePosition(n.transform.position, out _, 0.1f, NavMesh.AllAreas));
        }
        // After leaving, the camp's navmesh list must be empty and no navmesh may remain within 3
        // m of (0, 40).
        GameHost.Leave();
        Assert.Empty(CampNav.Navs);
        Assert.False(NavMesh.SamplePosition(CampBuilder.W(0, 40), out _, 3f, NavMesh.AllAreas));
    }

    [Fact]
    public void FramesTurnTheMooseTowardTheNearestOutsidePlayerOnlyWhileNobodyLooks()
    {
        var p = LandAtLake().localPlayerController;
        var moose = Object.FindObjectOfType<MooseStatue>().transform;
        // Puts the player 30 m along +z from the moose.
        p.transform.position = moose.position + new Vector3(0f, 0f, 30f);
        GameHost.LookAt(p.transform.position + Vector3.forward);  // looking away
        float before = Off(moose, p.transform.position);
        GameHost.PlayDay(2f);
        // At 25° a second, 2 s turns the moose 50°, so the drop in its angle to the player must
        // fall between 45° and 51°.
        Assert.InRange(before - Off(moose, p.transform.position), 45f, 51f);   // 25° a second
        GameHost.LookAt(moose.position);
        GameHost.PlayDay(0.3f);                                   // the next scan sees the player looking
        // Once a scan has seen the player looking, the moose's rotation must not change over the
        // next 2 s.
        var held = moose.rotation;
        GameHost.PlayDay(2f);
        Assert.Equal(held, moose.rotation);
    }

    [Fact]
    public void FogThickensThroughTheDayAndTheLakeCallsOnlyWhileThePlayerIsOutside()
    {
        var sor = LandAtLake();
        var fog = CampFog();
        Assert.Equal(420f, fog.meanFreePath.value);
        // The lake ambience is the only source of that clip; it must loop and already be playing
        // on landing.
        var loop = AudioSource.Played.Single(x => x.clip.name == "LakeNoodle_lake_ambience").source;
        Assert.True(loop.loop && loop.isPlaying);
        TimeOfDay.Instance.lengthOfDay = 50f;                     // a day that passes in under a minute
        GameHost.PlayDay(13f, null, 1f);
        Assert.Equal(420f, fog.meanFreePath.value);               // the morning is clear
        Assert.NotEmpty(Calls("loon_"));                          // the first call after 12 s, from over the lake
        // Every loon call must come from within 40 m in x and 30 m in z of the lake point (-30,
        // 190).
        var lake = CampBuilder.W(-30f, 190f);
        Assert.All(Calls("loon_"), q => Assert.True(Mathf.Abs(q.x - lake.x) <= 40f && Mathf.Abs(q.z - lake.z) <= 30f));
        // After 13 + 19 = 32 s of a 50 s day, the day stands at 0.64, and the fog must lie between
        // 100 and 420.
        GameHost.PlayDay(19f, null, 1f);                          // the day at 0.64
        Assert.InRange(fog.meanFreePath.value, 100f, 400f);
        GameHost.PlayDay(10f, null, 1f);                          // the first announcement after 40 s
        // The three PA speakers stand at 4.8 m above the camp ground at these camp coordinates.
        // Each must have played exactly one announcement.
        var speakers = new[] { new Vector2(20, -22), new Vector2(50, 40), new Vector2(-34, 28) }.Select(s => CampBuilder.W(s.x, s.y, 4.8f));
        var pa = Calls("pa_");
        Assert.Equal(3, pa.Length);
        Assert.All(speakers, s => Assert.Contains(pa, q => Vector3.Distance(q, s) < 0.01f));
        // With the player marked inside, the number of atmosphere calls is noted. Another 50 s
        // must add none, while the fog still reaches 45 by the day's end.
        sor.localPlayerController.isInsideFactory = true;
        int heard = Calls().Length;
        GameHost.PlayDay(50f, null, 1f);                          // longer than any call's interval
        Assert.Equal(45f, fog.meanFreePath.value, 0.01f);
        Assert.Equal(heard, Calls().Length);
    }

    [Fact]
    public void WithAmbienceOffNothingSoundsButTheFogRunsAndWithoutTheStaringMooseTheStatueStandsStill()
    {
        // Both atmosphere options are turned off before landing, so nothing is built with them.
        Set("Atmosphere", "Ambience", false);
        Set("Atmosphere", "StaringMoose", false);
        LandAtLake();
        // The moose object is still placed, but it has no MooseStatue behaviour to turn it.
        Assert.NotNull(GameObject.Find("Moose"));
        Assert.Null(Object.FindObjectOfType<MooseStatue>());
        // 45 s of play outlasts the 40 s day, so the fog must reach its final 45 even with the
        // ambience off, and no call may have played.
        TimeOfDay.Instance.lengthOfDay = 40f;
        GameHost.PlayDay(45f, null, 1f);
        Assert.Equal(45f, CampFog().meanFreePath.value, 0.01f);
        Assert.Empty(Calls());
    }

    [Fact]
    public void HeightLakeDistanceAndTheEntranceMove()
    {
        LandAtLake();
        // H takes camp-relative x and z. It returns the pad height at the ship's centre and at
        // (-20, 12).
        Assert.Equal(CampBuilder.PadY, CampBuilder.H(0f, 0f));
        Assert.Equal(CampBuilder.PadY, CampBuilder.H(-20f, 12f));            // flat around the ship
        // The lake point lies more than 4 m under the water level. LakeD there is below 0.5,
        // against above 1.2 at the ship.
        Assert.True(CampBuilder.H(-30f, 190f) < CampBuilder.WaterY - 4f);   // the lake bed
        Assert.True(Rule("LakeD", -30f, 190f) < 0.5f && Rule("LakeD", 0f, 0f) > 1.2f);
        float lodgePad = Rule("BaseH", 62f, 25f);                           // the pad's target is the natural height at its centre
        // A second point on the lodge pad, (68, 30), must share the pad's height, and the lodge
        // must stand at that height.
        Assert.Equal(lodgePad, CampBuilder.H(62f, 25f));
        Assert.Equal(lodgePad, CampBuilder.H(68f, 30f));
        var lodge = GameObject.Find("Lodge").transform; var tower = GameObject.Find("Tower").transform;
        Assert.Equal(lodgePad, lodge.position.y);
        // The outside doors ordered by id: 0 must be the lodge and 1 the tower.
        var doors = Object.FindObjectsOfType<EntranceTeleport>().Where(e => e.isEntranceToBuilding).OrderBy(e => e.entranceId).ToList();
        Assert.Equal(2, doors.Count);
        // Each door must sit at a fixed local point on its building: 3.95 m out on the lodge and
        // 2.6 m out on the tower, 1.3 m up.
        Assert.True(Vector3.Distance(lodge.TransformPoint(0f, 1.3f, 3.95f), doors[0].transform.position) < 0.01f);
        Assert.True(Vector3.Distance(tower.TransformPoint(0f, 1.3f, 2.6f), doors[1].transform.position) < 0.01f);
        foreach (var e in doors)
        {
            var x = e.entrancePoint.position;
            // World positions are turned into camp coordinates by subtracting O before calling H.
            // Each entrance point must stand at least 0.29 m above the ground.
            Assert.True(x.y >= CampBuilder.H(x.x - CampBuilder.O.x, x.z - CampBuilder.O.z) + 0.29f);
            // Each door needs a trigger box collider, layer 9 and an interactable trigger.
            Assert.True(e.GetComponent<BoxCollider>().isTrigger && e.gameObject.layer == 9 && e.GetComponent<InteractTrigger>().interactable);
        }
    }
}
