// The round (the moon, its tables, route words, the enemy merge, the ship offset, scrap, the monitor video and cleanup)
// through the host's flow, then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Xunit;
using Object = UnityEngine.Object;

namespace LakeNoodle.Tests;

/// <summary>
/// Each test starts from the base's reset: config entries changed with Set are back at their
/// earlier values, Random is seeded with 7, the played-audio list is empty and the log is marked.
/// The tests run one at a time in the shared "host" collection, so the plug-in's static level and
/// lists carry over between them.
/// </summary>
public class RoundTests : HostTest
{
    public RoundTests(HostFixture f) : base(f) { }

    /// <summary>
    /// Expected terminal reply to any lake route word; the cost shown is 0.
    /// </summary>
    const string LakeRoute = "The cost to route to 24 Lake Noodle is 0. Please CONFIRM or DENY.";
    /// <summary>
    /// Looks a level up by its asset name, such as "VowLevel"; First throws if no level has that
    /// name.
    /// </summary>
    static SelectableLevel Moon(string asset) => StartOfRound.Instance.levels.First(l => l.name == asset);
    /// <summary>
    /// Flattens an enemy table to "name rarity" strings, such as "Jester 5", so two tables compare
    /// entry by entry and in order.
    /// </summary>
    static string[] Table(System.Collections.Generic.List<SpawnableEnemyWithRarity> l) => l.Select(e => e.enemyType.enemyName + " " + e.rarity).ToArray();
    static Item Scrap(string name) => LakeScrap.Defs.First(d => d.name == name).item;
    /// <summary>
    /// The position is set before the NetworkObject is spawned, and the component of type T is read
    /// from the spawned copy of the item's prefab.
    /// </summary>
    static T Spawn<T>(string item, Vector3 at) where T : Component
    {
        var go = Object.Instantiate(Scrap(item).spawnPrefab); go.transform.position = at; go.GetComponent<NetworkObject>().Spawn();
        return go.GetComponent<T>();
    }
    /// <summary>
    /// Spawns one goose through the round manager with yaw 0 and index -1. The TryGet result is not
    /// checked: if it failed, no stays unset and GetComponent throws.
    /// </summary>
    static GooseAI Goose(Vector3 at)
    {
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, GooseAI.Type).TryGet(out var no);
        // One frame passes before the GooseAI component is read back.
        Engine.Frame();
        return no.GetComponent<GooseAI>();
    }

    [Fact]
    public void Job2_MoonRegisteredValidatedAndListed()
    {
        var sor = GameHost.StartGame();
        Assert.Contains(LakeLevel.Ext, PatchedContent.ExtendedMods.SelectMany(m => m.contents));
        // The lake level must sit in the game's level list at the index given by its own levelID.
        Assert.Same(LakeLevel.Level, sor.levels[LakeLevel.Level.levelID]);
        Assert.NotNull(LogLine("Added 24 Lake Noodle as level 3, route noun 'lakenoodle'"));
        Assert.Equal(LakeRoute, GameHost.Type("lakenoodle"));
    }

    [Fact]
    public void Job3_TablesCopiedFromTheVowMoonAtAwake()
    {
        GameHost.StartGame();
        var vow = Moon("VowLevel"); var lake = LakeLevel.Level;
        Assert.Equal(Table(vow.Enemies), Table(lake.Enemies));
        // No entry object is shared with Vow's list, so merging into the lake's table later leaves
        // Vow's entries unchanged.
        Assert.DoesNotContain(lake.Enemies, vow.Enemies.Contains);           // copies: the merge leaves Vow alone
        Assert.Equal(vow.spawnableScrap, lake.spawnableScrap);
        Assert.Same(vow.planetPrefab, lake.planetPrefab);
        // Both values are expected to be exactly 10 after the copy.
        Assert.Equal((10, 10), (lake.maxEnemyPowerCount, lake.minScrap));    // raised to the floors
        Assert.NotNull(LogLine("tables copied from 56 Vow: 4 inside / 2 outside enemies, 2 scrap"));
    }

    [Fact]
    public void Job4_RouteWordsRouteLikeTheMoonsNoun()
    {
        GameHost.StartGame();
        Assert.NotNull(LogLine("route noun 'lakenoodle' + aliases [lake, noodle, 24]"));
        foreach (var w in new[] { "lake", "noodle", "24", "lakenoodle" })
        {
            // Each word is tried after routing to Vow first, so it has to route away from another
            // moon and not just repeat the current one.
            GameHost.Type("vow"); GameHost.Type("confirm");
            Assert.Equal(LakeRoute, GameHost.Type(w));
            Assert.Equal("Routing autopilot to 24 Lake Noodle.", GameHost.Type("confirm"));
            Assert.True(LakeLevel.IsCurrent);
        }
        Assert.Equal(LakeLevel.Info, GameHost.Type("info noodle"));
        // A word that is not registered gets the terminal's no-action reply.
        Assert.Equal("[There was no action supplied with the word.]", GameHost.Type("moose"));
    }

    [Fact]
    public void Job5_LandingMergesTheOtherMoonsEnemies()
    {
        RouteToLake(); GameHost.Land(1);
        // The inside table after landing with seed 1, in its original order.
        Assert.Equal(new[] { "Hoarding bug 30", "Girl 22", "Spring 22", "Jester 5" }, Table(LakeLevel.Level.Enemies));
        Assert.Contains("MouthDog 20", Table(LakeLevel.Level.OutsideEnemies));     // only Experimentation has it
        // MouthDog is the only new type here, so the count is 1 even though two moons were read.
        Assert.NotNull(LogLine("merged 1 enemy types from 2 other moons"));
    }

    [Fact]
    public void Job6_LegacyShipOffsetLowersShipAndNavmeshAndRestores()
    {
        Set("Ship", "EnableLegacyShipOffset", true);
        var sor = RouteToLake();
        var ship = sor.shipAnimatorObject.transform; float y = ship.localPosition.y;
        GameHost.Land(1);
        var nav = GameObject.Find("PlayerShipNavmesh").transform; float navLow = nav.position.y;
        // The default lower-by is 0.9, so the ship's local y drops by exactly that much on
        // landing.
        Assert.Equal(y - 0.9f, ship.localPosition.y, 3);
        Engine.Frame();
        Assert.Equal(y - 0.9f, ship.localPosition.y, 3);                     // held, not lowered twice
        // Leaving restores the ship's y and raises the navmesh by 0.9 from its landed height.
        sor.ShipHasLeft();
        Assert.Equal(y, ship.localPosition.y, 3);
        Assert.Equal(navLow + 0.9f, nav.position.y, 3);
        GameHost.Leave();

        // Landings 2 and 3 check the other two restore points: unloading the moon scene and
        // disconnecting.
        GameHost.Land(2);
        Assert.Equal(y - 0.9f, ship.localPosition.y, 3);
        SceneManager.UnloadSceneAsync(sor.currentLevel.sceneName);
        Assert.Equal(y, ship.localPosition.y, 3);

        GameHost.Land(3);
        Assert.Equal(y - 0.9f, ship.localPosition.y, 3);
        GameNetworkManager.Instance.Disconnect();
        Assert.Equal(y, ship.localPosition.y, 3);
    }

    [Fact]
    public void Job11_ScrapRegisteredCopiedInjectedAndSpawnedWithMaterials()
    {
        var sor = GameHost.StartGame();
        var items = LakeScrap.Defs.Select(d => d.item).ToList();
        // Every LakeScrap item must be in the game's item list once the game starts.
        Assert.All(items, i => Assert.Contains(i, sor.allItemsList.itemsList));
        var all = sor.allItemsList.itemsList; var shovel = all.First(i => i.itemName == "Shovel"); var horn = all.First(i => i.itemName == "Clown horn");
        var stick = Scrap("Hockey stick"); var squeaky = Scrap("Squeaky goose");
        // The hockey stick reuses the shovel's grab and use animations and icon; the squeaky goose
        // reuses the clown horn's grab animation and icon.
        Assert.Equal((shovel.grabAnim, shovel.useAnim, shovel.itemIcon), (stick.grabAnim, stick.useAnim, stick.itemIcon));
        Assert.Equal((horn.grabAnim, horn.itemIcon), (squeaky.grabAnim, squeaky.itemIcon));
        Assert.Equal(horn.itemIcon.name, Scrap("Poutine").itemIcon.name);    // plain items: the first scrap icon

        // Landing on Vow first checks that the lake's scrap is never injected into another moon's
        // table.
        GameHost.Type("vow"); GameHost.Type("confirm"); GameHost.Land(1);
        Assert.DoesNotContain(Moon("VowLevel").spawnableScrap, s => items.Contains(s.spawnableItem));
        GameHost.Leave();
        GameHost.Type("lake"); GameHost.Type("confirm"); GameHost.Land(1234);
        // On the lake, the entries for these items follow the Defs order, and each rarity equals
        // its def's weight.
        Assert.Equal(LakeScrap.Defs.Select(d => (d.item, d.weight)),
            LakeLevel.Level.spawnableScrap.Where(s => items.Contains(s.spawnableItem)).Select(s => (s.spawnableItem, s.rarity)));
        var ours = RoundManager.Instance.spawnedScrap.Where(g => items.Contains(g.itemProperties)).ToList();
        Assert.NotEmpty(ours);
        Assert.All(ours, g =>
        {
            Assert.True(g.transform.position.y < -150f);                         // in the interior
            // Each LNRenderKeys must hold one key per material on its renderer that is not null.
            Assert.All(g.GetComponentsInChildren<LNRenderKeys>(), k =>
                Assert.Equal(k.keys.Length, k.GetComponent<MeshRenderer>().sharedMaterials.Count(m => m)));
        });
    }

    [Fact]
    public void Job11_HockeyStickHitsAndSqueakyGooseHonksThroughTheGamesItemCode()
    {
        GameHost.StartGame();
        var player = StartOfRound.Instance.localPlayerController; var at = player.transform.position;
        // The goose is placed one unit along z from the player, where the swing is expected to
        // reach it.
        var goose = Goose(at + new Vector3(0f, 0f, 1f));
        var stick = Spawn<HockeyStickItem>("Hockey stick", at); var squeaky = Spawn<SqueakyGooseItem>("Squeaky goose", at);
        Engine.Frame();
        int hp = goose.enemyHP;
        stick.UseItem(player);
        // One swing takes exactly 1 HP.
        Assert.Equal(hp - 1, goose.enemyHP);
        var heard = AudioSource.Played.Where(p => p.source == stick.shovelAudio).Select(p => p.clip.name).ToArray();
        // The first two clips played on the stick's source are the reel and then the swing; a hit
        // sound follows.
        Assert.Equal(new[] { "LakeNoodle_stick_reel", "LakeNoodle_stick_swing" }, heard[..2]);
        Assert.Contains(stick.shovelAudio.lastPlayed, stick.hitSFX);

        squeaky.UseItem(player);
        Assert.Contains(squeaky.noiseAudio.lastPlayed, squeaky.noiseSFX);
        Assert.Contains(squeaky.noiseAudioFar.lastPlayed, squeaky.noiseSFXFar);
        // Pitch is expected within 1 ± 0.07.
        Assert.InRange(squeaky.noiseAudio.pitch, 0.93f, 1.07f);
        var noise = RoundManager.Instance.noises.Last();
        // The last noise registered has range 60 and loudness between 0.7 and 1.
        Assert.True(noise.range == 60f && noise.loudness >= 0.7f && noise.loudness <= 1f);
    }

    [Fact]
    public void Job13_MonitorPlaysTheExtractedVideoWhileTheMoonIsRouted()
    {
        var reel = RouteToLake().screenLevelVideoReel;
        // The video is expected as a file URI inside the temporary cache folder, and the file
        // there must not be empty.
        Assert.Equal(new Uri(Path.Combine(Application.temporaryCachePath, "LakeNoodle_preview_1.0.11.mp4")).AbsoluteUri, reel.url);
        Assert.True(new FileInfo(new Uri(reel.url).LocalPath).Length > 0);
        // The reel must play from the URL, loop, and have an active GameObject.
        Assert.True(reel.source == VideoSource.Url && reel.isPlaying && reel.gameObject.activeSelf && reel.isLooping);
        Assert.NotNull(LogLine("monitor video: playing " + reel.url));
    }

    [Fact]
    public void Job14_TrackedGeeseRemovedAtEachCleanupPoint()
    {
        var sor = GameHost.StartGame();
        // Six cleanup points, each with the reason text the log line is expected to carry.
        var points = new (string why, Action act)[]
        {
            ("ship has left", sor.ShipHasLeft), ("UnloadSceneObjectsEarly", RoundManager.Instance.UnloadSceneObjectsEarly),
            ("ResetShip", sor.ResetShip), ("disconnect", GameNetworkManager.Instance.Disconnect),
            ("scene loaded: CompanyBuilding", () => SceneManager.LoadScene("CompanyBuilding", LoadSceneMode.Additive)),
            ("scene loaded: MainMenu", () => SceneManager.LoadScene("MainMenu", LoadSceneMode.Single)),
        };
        foreach (var (why, act) in points)
        {
            Goose(new Vector3(20f, 0f, 0f));                                     // with any gaggle companions
            var geese = LNCleanup.Tracked.Where(g => g).ToList();
            // Moving the geese out of the scene means a scene load alone cannot destroy them, so
            // only the cleanup can.
            foreach (var g in geese) Object.DontDestroyOnLoad(g.gameObject);     // kept across scenes
            act();
            Engine.Frame();
            // Unity's overloaded equality makes a destroyed goose compare equal to null.
            Assert.All(geese, g => Assert.True(g == null));
            Assert.NotNull(LogLine($"cleanup ({why}): {geese.Count} goose/geese."));
        }
    }

    // ---------------------------------------------------------------- rules

    [Fact]
    public void MergeClampsLethalAndOtherBandsFillsZeroRarityAndSkipsGeese()
    {
        GameHost.StartGame();
        // Builds a fresh enemy type whose asset name and enemy name are the same, with a new
        // prefab object.
        EnemyType T(string n) { var t = ScriptableObject.CreateInstance<EnemyType>(); t.name = n; t.enemyName = n; t.enemyPrefab = new GameObject(n); return t; }
        // Blob goes on two moons, Experimentation at 100 and Vow at 40, and is expected to end at
        // 60.
        var blob = T("Blob");
        // Expected results: Nutcracker 90 becomes 22, Maneater 1 becomes 5, Centipede 2 becomes 8,
        // Thumper 0 becomes 10, and Canada Goose does not appear at all.
        Moon("ExperimentationLevel").Enemies.AddRange(new SpawnableEnemyWithRarity[] { new(T("Nutcracker"), 90), new(T("Maneater"), 1),
            new(blob, 100), new(T("Centipede"), 2), new(T("Thumper"), 0), new(T("Canada Goose"), 50) });
        Moon("VowLevel").Enemies.Add(new(blob, 40));
        GameHost.Type("lake"); GameHost.Type("confirm"); GameHost.Land(1);
        // existing entries clamped into their band (Jester's 0 takes the merged 5), then the new ones by name
        Assert.Equal(new[] { "Hoarding bug 30", "Girl 22", "Spring 22", "Jester 5", "Blob 60", "Centipede 8", "Maneater 5", "Nutcracker 22", "Thumper 10" },
            Table(LakeLevel.Level.Enemies));
    }

    [Fact]
    public void LogMobsKeepsOneEntryPerEnemyWithTheHighestRarity()
    {
        // With AllEnemies off no merge runs, so the test sees only the logging pass.
        Set("Spawns", "AllEnemies", false);
        RouteToLake();
        var lake = LakeLevel.Level;
        // Adds a second Spring entry at 90 and a null entry; after landing, one Spring at 90
        // remains and the null is gone.
        lake.Enemies.Add(new(lake.Enemies.First(e => e.enemyType.enemyName == "Spring").enemyType, 90));
        lake.Enemies.Add(null);
        GameHost.Land(1);
        Assert.Equal(new[] { "Hoarding bug 30", "Girl 30", "Spring 90", "Jester 0" }, Table(lake.Enemies));
        Assert.NotNull(LogLine("Indoor: Hoarding bug 30, Girl 30, Spring 90, Jester 0."));
    }

    [Fact]
    public void ValidateOverturnsOnlyThisMoonsPlanetPrefabRefusal()
    {
        var other = ScriptableObject.CreateInstance<ExtendedLevel>();
        other.SelectableLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        // Another level with no planet prefab is still refused with the stock message.
        Assert.Equal((false, "Level's PlanetPrefab is not set."), other.TryValidateContent());
        // The shared lake level's prefab is put back in finally, so later tests still have it.
        var planet = LakeLevel.Level.planetPrefab;
        LakeLevel.Level.planetPrefab = null;
        try { Assert.Equal((true, ""), LakeLevel.Ext.TryValidateContent()); }
        finally { LakeLevel.Level.planetPrefab = planet; }
    }

    [Fact]
    public void AliasWordOwnedByAnotherKeywordIsSkipped()
    {
        GameHost.StartGame();
        var list = Object.FindObjectOfType<Terminal>().terminalNodes;
        // Removes the lake's alias keywords, then gives Vow the word "noodle", so that word now
        // belongs to another moon.
        list.allKeywords = list.allKeywords.Where(k => !k.name.StartsWith("LakeNoodleAlias_")).ToArray();
        Terminal.AddMoon(list, Moon("VowLevel"), "noodle", 0, "");
        Assert.Equal("The cost to route to 56 Vow is 0. Please CONFIRM or DENY.", GameHost.Type("noodle"));
        Assert.NotNull(LogLine("aliases [lake, 24], skipped [noodle (taken by 'noodle', verb 'route')]"));
        // The alias that was not taken still routes to the lake.
        Assert.Equal(LakeRoute, GameHost.Type("24"));
    }

    [Fact]
    public void LowerByIsZeroWhenOffAndClampedToZeroToThree()
    {
        // With the legacy offset off, which is the default, the value is 0.
        Assert.Equal(0f, ShipLandingFix.LowerBy);
        Set("Ship", "EnableLegacyShipOffset", true);
        // 5 is clamped down to 3 and -1 up to 0; NaN falls back to 0.9.
        foreach (var (set, want) in new[] { (5f, 3f), (-1f, 0f), (float.NaN, 0.9f) })
        {
            Set("Ship", "LegacyLowerBy", set);
            Assert.Equal(want, ShipLandingFix.LowerBy);
        }
    }

    [Fact]
    public void MonitorVideoRestoredWhenAnotherMoonIsRouted()
    {
        var reel = RouteToLake().screenLevelVideoReel;
        Assert.True(reel.isPlaying);
        GameHost.Type("vow"); GameHost.Type("confirm");
        // Routing elsewhere puts the reel back on its clip source, with an empty URL and stopped.
        Assert.Equal((VideoSource.VideoClip, "", false), (reel.source, reel.url, reel.isPlaying));
    }

    [Fact]
    public void ScrapWhoseBuildFailsKeepsNoItem()
    {
        var broken = new LakeScrap.Def { id = "Broken", name = "Broken", model = "NoSuchModel", kind = "plain" };
        // Build is private and static, so it is reached by reflection; Invoke wraps the thrown
        // error, which ThrowsAny still matches.
        var build = typeof(LakeScrap).GetMethod("Build", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.ThrowsAny<Exception>(() => build.Invoke(null, new object[] { broken }));
        Assert.Null(broken.item);                                           // so Inject never adds it
    }

    [Fact]
    public void ScrapInjectAddsNothingOnALevelThatDoesNotSpawnScrap()
    {
        RouteToLake();
        var lake = LakeLevel.Level;
        // The leftover Poutine entry is expected to be gone after landing, and no other lake item
        // is added.
        lake.spawnableScrap.Add(new(Scrap("Poutine"), 99));                 // left from an earlier landing
        lake.spawnEnemiesAndScrap = false;
        // The flag is restored in finally because the lake level is shared with later tests.
        try { GameHost.Land(1); }
        finally { lake.spawnEnemiesAndScrap = true; }
        Assert.DoesNotContain(lake.spawnableScrap, s => LakeScrap.Defs.Any(d => d.item == s.spawnableItem));
    }
}
