// The goose: the test goose meeting a player on the moon, then the rules its spawns, states, pecks, hits and
// power bookkeeping rest on. The goose reads its config once at registration, so tests set its statics and put them back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LakeNoodle.Tests;

/// <summary>
/// xUnit calls Dispose after each test, which puts back the goose statics a test changed.
/// </summary>
public class GooseTests : HostTest, IDisposable
{
    /// <summary>
    /// Snapshots the goose's static config and its type's MaxCount when the test class is made.
    /// </summary>
    readonly (bool, bool, float, int, int, int) saved = (GooseAI.TestForce, GooseAI.AllMoons, GooseAI.GaggleChance, GooseAI.GaggleMin, GooseAI.GaggleMax, GooseAI.Type.MaxCount);
    public GooseTests(HostFixture f) : base(f) { }
    public void Dispose() => (GooseAI.TestForce, GooseAI.AllMoons, GooseAI.GaggleChance, GooseAI.GaggleMin, GooseAI.GaggleMax, GooseAI.Type.MaxCount) = saved;

    /// <summary>
    /// Counts played clips whose name starts with the given goose clip prefix, so "goose_honk"
    /// would also count "goose_honk3".
    /// </summary>
    static int Plays(string clip) => AudioSource.Played.Count(p => p.clip.name.StartsWith("LakeNoodle_" + clip));
    static List<SpawnableEnemyWithRarity> Geese(List<SpawnableEnemyWithRarity> list) => list.Where(e => e.enemyType == GooseAI.Type).ToList();

    /// <summary>Lands on the Vow moon (no camp to build) with the player out of the ship at the given spot; geese come alone
    /// and no spawn round runs (no nodes to patrol to).</summary>
    static StartOfRound LandOnVow(Vector3 player)
    {
        // A gaggle chance of 0 keeps every spawn to a single goose.
        GooseAI.GaggleChance = 0f;
        var sor = GameHost.StartGame();
        GameHost.Type("vow"); GameHost.Type("confirm");
        RoundManager.Instance.spawnInterval = 1000f;
        GameHost.Land(5);
        // The player is taken out of the ship and placed at the given spot.
        sor.localPlayerController.isInHangarShipRoom = false;
        sor.localPlayerController.transform.position = player;
        return sor;
    }

    /// <summary>The host spawns a goose (as the test spawn does) and a frame starts it.</summary>
    static GooseAI Spawn(Vector3 at)
    {
        // Spawns through the round manager and resolves the returned network reference. One 0.05 s
        // frame then starts the goose.
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, GooseAI.Type).TryGet(out var no);
        Engine.Frame(0.05f);
        return no.GetComponent<GooseAI>();
    }

    [Fact]
    public void TestGooseSpawnsNearTheShipWarnsChargesAndPecksThePlayerWalkingUp()
    {
        GooseAI.TestForce = true;
        var sor = RouteToLake();
        // Seed 6010 with TestForce on must spawn the test goose.
        GameHost.Land(6010);
        Assert.NotNull(LogLine("TEST goose spawned"));
        // The goose must appear once, at its own rarity, in both the outside and daytime lists.
        Assert.Equal(GooseAI.Rarity, Assert.Single(Geese(sor.currentLevel.OutsideEnemies)).rarity);
        Assert.Equal(GooseAI.Rarity, Assert.Single(Geese(sor.currentLevel.DaytimeEnemies)).rarity);
        var spot = sor.elevatorTransform.position + new Vector3(18f, 0f, 18f);
        // Of all geese, the one nearest a spot 18 m out on x and z from the elevator must be
        // within 1 m of it.
        var goose = UnityEngine.Object.FindObjectsOfType<GooseAI>().OrderBy(g => Vector3.Distance(g.transform.position, spot)).First();
        Assert.True(Vector3.Distance(goose.transform.position, spot) < 1f);
        var p = sor.localPlayerController;

        GameHost.PlayDay(5f, spot);                       // within WarnRange: it hisses
        // State 1 is the warning. The player takes no damage before the charge.
        Assert.Equal(1, goose.currentBehaviourStateIndex);
        Assert.True(Plays("goose_hiss") > 0);
        Assert.Equal(100, p.health);
        GameHost.PlayDay(3f, spot);                       // still within ChargeRange when the warning ends: charge, peck
        Assert.Equal(2, goose.currentBehaviourStateIndex);
        Assert.True(Plays("goose_peck") > 0);
        // Health must drop by the goose's damage once for each peck sound played.
        Assert.Equal(100 - GooseAI.Damage * Plays("goose_peck"), p.health);
    }

    [Fact]
    public void InjectAddsTheGooseToAnotherMoonsOutsideListOnlyWithSpawnOnAllMoons()
    {
        // Without SpawnOnAllMoons, Vow gets no goose. With it, the goose joins the outside list
        // only.
        var sor = LandOnVow(Vector3.zero);
        Assert.Empty(Geese(sor.currentLevel.OutsideEnemies));
        GooseAI.AllMoons = true;
        sor = LandOnVow(Vector3.zero);
        Assert.Equal(GooseAI.Rarity, Assert.Single(Geese(sor.currentLevel.OutsideEnemies)).rarity);
        Assert.Empty(Geese(sor.currentLevel.DaytimeEnemies));
    }

    [Fact]
    public void GaggleRoomIsMaxCountLessTheLargerOfSpawnedTodayAndGeeseAlive()
    {
        // The player stands 100 m away, so the geese don't react while spawning.
        LandOnVow(new Vector3(0f, 0.3f, 100f));
        (GooseAI.GaggleChance, GooseAI.GaggleMin, GooseAI.GaggleMax) = (1f, 5, 5);
        var type = GooseAI.Type;
        type.numberSpawned = 7;                           // 10 - max(7 spawned, 1 alive): 3 of the 4 companions
        Spawn(new Vector3(0f, 0.3f, 0f));
        // Three companions come from the gaggle pool, and the spawned-today count rises from 7 to
        // 10.
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<GooseAI>().Count(g => g.companion && g.powerPool == GooseSpawns.Kind.GaggleCompanion));
        Assert.Equal(10, type.numberSpawned);
        (type.numberSpawned, type.MaxCount) = (0, 6);     // 6 - max(0 spawned, 5 alive): 1 companion
        // Four geese are alive before this spawn, and five with the leader. 6 - max(0, 5) leaves
        // room for one companion, so four companions in all, and the count becomes 1.
        Spawn(new Vector3(20f, 0.3f, 0f));
        Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<GooseAI>().Count(g => g.companion));
        Assert.Equal(1, type.numberSpawned);
    }

    [Fact]
    public void AWarningThatEndsWithoutAChargeLeavesACooldown()
    {
        // The player starts 12 m away, near enough that a warning starts within 0.3 s.
        var sor = LandOnVow(new Vector3(12f, 0.3f, 0f));
        var p = sor.localPlayerController;
        var goose = Spawn(new Vector3(0f, 0.3f, 0f));
        GameHost.PlayDay(0.3f);
        Assert.Equal(1, goose.currentBehaviourStateIndex);
        p.transform.position = new Vector3(30f, 0.3f, 0f);  // gone beyond ChargeRange when the warning ends
        GameHost.PlayDay(3.5f);
        // The warning ended without a charge, so the goose is back in state 0.
        Assert.Equal(0, goose.currentBehaviourStateIndex);
        // The player returns to 12 m from the goose.
        p.transform.position = goose.transform.position + new Vector3(12f, 0f, 0f);
        GameHost.PlayDay(5f);                             // the cooldown (30 intervals): no new warning yet
        Assert.Equal(0, goose.currentBehaviourStateIndex);
        // Only the first warning's hiss has played. A new warning comes only after 3 more seconds.
        Assert.Equal(1, Plays("goose_hiss"));
        GameHost.PlayDay(3f);
        Assert.Equal(1, goose.currentBehaviourStateIndex);
        // No peck ever happened.
        Assert.Equal(100, p.health);
    }

    [Fact]
    public void AHitChargesTheHitterAndTheLastHitKills()
    {
        var sor = LandOnVow(new Vector3(20f, 0.3f, 0f));   // beyond WarnRange
        var p = sor.localPlayerController;
        var goose = Spawn(new Vector3(0f, 0.3f, 0f));
        // One point of damage sends the goose straight to the charge state.
        goose.HitEnemy(1, p, true, 1);
        Assert.Equal(GooseAI.Hp - 1, goose.enemyHP);
        Assert.Equal(2, goose.currentBehaviourStateIndex);
        GameHost.PlayDay(1.5f);                           // charging the hitter
        // Starting 20 m off, it must have closed to under 12 m after 1.5 s.
        Assert.True(Vector3.Distance(goose.transform.position, p.transform.position) < 12f);
        Assert.False(goose.isEnemyDead);
        // Notes the honk counts before the fatal hit.
        var (big, death) = (Plays("goose_honk_big"), Plays("goose_honk3"));
        // The rest of its HP kills it.
        goose.HitEnemy(GooseAI.Hp - 1, p, true, 1);
        Assert.True(goose.isEnemyDead);
        Assert.Equal((big + 1, death + 1), (Plays("goose_honk_big"), Plays("goose_honk3")));   // the hit's honk, the death honk
        GameHost.PlayDay(2f);
        Assert.InRange(goose.transform.eulerAngles.z, 70f, 81f);   // tipped onto its side
    }

    [Fact]
    public void OnlyAChargingGoosePecksOncePerGooseGateAndOncePerPlayerGate()
    {
        // The goose spawns right on the player, so it touches them at once.
        var at = new Vector3(0f, 0.3f, 0f);
        var p = LandOnVow(at).localPlayerController;
        var a = Spawn(at);
        GameHost.PlayDay(0.5f);                           // touching, but warning
        Assert.Equal(1, a.currentBehaviourStateIndex);
        Assert.Equal(100, p.health);
        // Hitting it starts the charge. The first peck lands within 0.05 s, taking 100 to 88, so
        // each peck removes 12.
        a.HitEnemy(1, p, true, 1);
        GameHost.PlayDay(0.05f);
        Assert.Equal(88, p.health);
        GameHost.PlayDay(1f);                             // its own 1.1 s gate
        Assert.Equal(88, p.health);
        // Steps up to six more 0.05 s frames until the next peck lands, at 76.
        for (int i = 0; i < 6 && p.health == 88; i++) GameHost.PlayDay(0.05f);
        Assert.Equal(76, p.health);
        // Notes the time of the last peck, for the player's own gate.
        float last = Time.time;
        var b = Spawn(at);
        // The second goose charges at once, but the player's gate keeps its peck back until 0.9 s
        // after the last one.
        b.HitEnemy(1, p, true, 1);
        while (Time.time - last < 0.8f) GameHost.PlayDay(0.05f);   // the player's 0.9 s gate holds the second goose too
        Assert.Equal(76, p.health);
        GameHost.PlayDay(0.3f);
        // After 0.3 s more the gate opens and health drops to 64.
        Assert.Equal(64, p.health);
    }

    [Fact]
    public void TagsLeaveCompanionsAloneAndPowerFixMovesPowerPerPool()
    {
        var sor = RouteToLake();
        GameHost.Land(6020);
        var rm = RoundManager.Instance;
        (GooseAI.GaggleChance, GooseAI.GaggleMin, GooseAI.GaggleMax) = (1f, 2, 2);
        // A gaggle size of 2 gives this scout one companion. Then gaggles are turned off.
        var scout = Spawn(new Vector3(20f, 0.3f, 0f));
        GooseAI.GaggleChance = 0f;
        var companion = UnityEngine.Object.FindObjectsOfType<GooseAI>().Single(g => g.companion);
        rm.SpawnRandomDaytimeEnemy();
        var outside = Spawn(new Vector3(30f, 0.3f, 0f));
        rm.SpawnRandomOutsideEnemy();
        var untagged = Spawn(new Vector3(40f, 0.3f, 0f));
        // The scout, companion, outside and untagged geese must carry pools 2, 3, 1 and 0.
        Assert.Equal((2, 3, 1, 0), (scout.powerPool, companion.powerPool, outside.powerPool, untagged.powerPool));

        (rm.currentDaytimeEnemyPower, rm.currentOutsideEnemyPower) = (0.5f, 0f);
        // Starting from 0.5 day power and 0 outside power, each despawn must leave the listed
        // pair. The untagged goose moves the total to (0.5, 1), the outside one leaves it there,
        // the scout moves it to (0, 2), and the companion leaves it there.
        foreach (var (g, day, outs) in new[] { (untagged, 0.5f, 1f), (outside, 0.5f, 1f), (scout, 0f, 2f), (companion, 0f, 2f) })
        {
            rm.DespawnEnemyGameObject(g.NetworkObject);
            Assert.Equal((day, outs), (rm.currentDaytimeEnemyPower, rm.currentOutsideEnemyPower));
        }
    }

    [Fact]
    public void GeeseDespawnInTheShipPhaseOnceFifteenSecondsOld()
    {
        // The player is far away, so the goose never engages.
        var sor = LandOnVow(new Vector3(100f, 0.3f, 0f));
        var goose = Spawn(Vector3.zero);
        GameHost.PlayDay(5f, null, 0.1f);
        sor.inShipPhase = true;
        // The goose is 13 s old in the ship phase and still spawned. Three seconds more make it 16
        // s old, and it is gone.
        GameHost.PlayDay(8f, null, 0.1f);
        Assert.True(goose.NetworkObject.IsSpawned);
        GameHost.PlayDay(3f, null, 0.1f);
        // Unity's equality reports a destroyed object as null.
        Assert.True(goose == null);
    }
}
