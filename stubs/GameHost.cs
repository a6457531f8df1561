// Stand-in for the host game's flow and its content, kept as small as the plug-in's steps need: the ship scene
// (round, terminal, time, one player, the monitor), three vanilla moons with their enemy, scrap and interior tables,
// a few vanilla items, the moons' outdoor scenes, a plain interior, and the round itself (route, land, play the
// day, leave). GameHost is the host-side driver the example and the tests call, step by step as the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using System.Runtime.CompilerServices;

/// <summary>
/// Drives a round of the host game step by step for the example and the tests, building all of its
/// content in code. StartGame resets the engine and the navmesh data, then loads the ship scene,
/// whose registered builder creates the moons, enemies, items, round manager, terminal and one
/// player inside an inactive Systems object before activating it; after that, the content libraries
/// add theirs. Land, PlayDay and Leave then run the day. Land has the round manager load the moon's
/// outdoor scene, whose builder installs the dungeon generator and a baked navmesh; on moons that
/// spawn enemies and scrap, it also rolls an interior and spawns its props and scrap, and spawn
/// rounds then fire on a timer as frames advance. Leave despawns the enemies, unloads the scene,
/// removes its navmesh and counts the day. All built prefabs sit under one inactive parent that
/// survives scene loads and is destroyed by the next StartGame.
/// </summary>
public static class GameHost
{
    public static BaseUnityPlugin Plugin { get; private set; }
    static GameObject prefabs, fire, main, vent, breaker;
    static readonly List<NavMeshDataInstance> levelNav = new();

    /// <summary>The mod loader's step: reads config from configDir and creates the plug-in, which runs its Awake. Once per process.</summary>
    public static BaseUnityPlugin LoadPlugin(Type pluginType, string configDir)
    {
        if (Plugin) return Plugin;
        Paths.ConfigPath = configDir;
        return Plugin = Chainloader.LoadPlugin(pluginType);
    }

    /// <summary>Starts the game: the ship scene wakes (StartOfRound.Awake), the libraries add their content, the terminal starts.</summary>
    public static StartOfRound StartGame()
    {
        Engine.Reset();
        NavMesh.RemoveAllNavMeshData(); levelNav.Clear();
        if (prefabs) Object.DestroyImmediate(prefabs);           // the last game's content goes; this game builds its own
        SceneManager.Content["SampleSceneRelay"] = _ => BuildShip();
        SceneManager.LoadScene("SampleSceneRelay", LoadSceneMode.Single);
        var sor = StartOfRound.Instance;
        LethalLib.Modules.Items.AddToGame(sor);
        LethalLevelLoader.PatchedContent.AddToGame(sor, Object.FindObjectOfType<Terminal>());
        Engine.Frame();
        return sor;
    }

    /// <summary>Types one sentence at the terminal and returns its answer.</summary>
    public static string Type(string sentence)
    {
        var t = Object.FindObjectOfType<Terminal>();
        t.BeginUsingTerminal();
        return t.Submit(sentence);
    }

    /// <summary>Lands on the current level with the given map seed: the level loads, the interior is generated, props and scrap spawn;
    /// frames run until every player has generated the level.</summary>
    public static void Land(int seed)
    {
        var sor = StartOfRound.Instance;
        sor.randomMapSeed = seed;
        sor.inShipPhase = false;
        RoundManager.Instance.LoadNewLevel(seed, sor.currentLevel);
        sor.shipHasLanded = true;
        do Engine.Frame(); while (!RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers);
    }

    /// <summary>Plays the day for the given in-game seconds, the player walking toward walkTo (if given) at 3 m/s.</summary>
    public static void PlayDay(float seconds, Vector3? walkTo = null, float dt = 0.05f)
    {
        var p = StartOfRound.Instance.localPlayerController;
        for (float t = 0; t < seconds; t += dt)
        {
            if (walkTo.HasValue && p && !p.isPlayerDead)
            {
                p.isInHangarShipRoom = false;
                var d = walkTo.Value - p.transform.position;
                if (d.magnitude > 0.05f) p.transform.position += d.normalized * Mathf.Min(3f * dt, d.magnitude);
            }
            Engine.Frame(dt);
        }
    }

    /// <summary>The player turns to look toward a point (a level turn of the body; the camera turns with it).</summary>
    public static void LookAt(Vector3 point)
    {
        var t = StartOfRound.Instance.localPlayerController.transform;
        var d = Vector3.ProjectOnPlane(point - t.position, Vector3.up);
        if (d.sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(d);
    }

    /// <summary>The ship leaves: ShipHasLeft, the early unload that despawns the enemies, then the level scene unloads.</summary>
    public static void Leave()
    {
        var sor = StartOfRound.Instance; var rm = RoundManager.Instance;
        sor.ShipHasLeft();
        sor.inShipPhase = true; sor.shipHasLanded = false;
        Engine.Frame();
        rm.UnloadSceneObjectsEarly();
        Engine.Frame();
        if (sor.currentLevel != null) SceneManager.UnloadSceneAsync(sor.currentLevel.sceneName);
        foreach (var n in levelNav) n.Remove();                 // the scene's own baked navmesh goes with it
        levelNav.Clear();
        rm.dungeonFinishedGeneratingForAllPlayers = false;
        sor.gameStats.daysSpent++;
        Engine.Frame();
    }

    /// <summary>Back to the main menu: the ship resets, the session disconnects and the menu scene loads.</summary>
    public static void QuitToMenu()
    {
        StartOfRound.Instance?.ResetShip();
        GameNetworkManager.Instance?.Disconnect();
        SceneManager.LoadScene("MainMenu", LoadSceneMode.Single);
        Engine.Frame();
    }

    // ---------------------------------------------------------------- content
    static GameObject Prefab(string name, params Type[] components)
    {
        if (!prefabs) { prefabs = new GameObject("HostPrefabs"); prefabs.SetActive(false); Object.DontDestroyOnLoad(prefabs); }
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        foreach (var c in components) go.AddComponent(c);
        return go;
    }

    static EnemyType Enemy(string name, float power = 1f, int max = 3, bool outside = false, bool daytime = false)
    {
        var t = ScriptableObject.CreateInstance<EnemyType>();
        t.name = name.Replace(" ", ""); t.enemyName = name; t.PowerLevel = power; t.MaxCount = max; t.isOutsideEnemy = outside; t.isDaytimeEnemy = daytime;
        t.enemyPrefab = Prefab(name, typeof(NetworkObject), typeof(NavMeshAgent), typeof(EnemyAI));
        t.enemyPrefab.GetComponent<EnemyAI>().enemyType = t;
        return t;
    }

    static Item MakeItem(string name, Type component, bool scrap, int min, int max, string grab = "HoldLung")
    {
        var i = ScriptableObject.CreateInstance<Item>();
        i.name = name.Replace(" ", ""); i.itemName = name; i.isScrap = scrap; i.minValue = min; i.maxValue = max; i.grabAnim = grab;
        i.useAnim = scrap ? "" : "UseShovel"; i.itemIcon = new Sprite { name = name + "Icon" };
        i.spawnPrefab = Prefab(name, typeof(NetworkObject), typeof(BoxCollider), component);
        i.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = i;
        return i;
    }

    static SelectableLevel Moon(string asset, string planet, string scene, int levelID)
    {
        var l = ScriptableObject.CreateInstance<SelectableLevel>();
        l.name = asset; l.PlanetName = planet; l.sceneName = scene; l.levelID = levelID; l.spawnEnemiesAndScrap = true; l.planetHasTime = true;
        l.minScrap = 6; l.maxScrap = 10; l.maxEnemyPowerCount = 4; l.maxOutsideEnemyPowerCount = 3; l.maxDaytimeEnemyPowerCount = 2;
        l.planetPrefab = Prefab(planet + "Planet");
        l.enemySpawnChanceThroughoutDay = AnimationCurve.Constant(0f, 1f, 1f);
        l.outsideEnemySpawnChanceThroughDay = AnimationCurve.Constant(0f, 1f, 1f);
        l.daytimeEnemySpawnChanceThroughDay = AnimationCurve.Constant(0f, 1f, 1f);
        return l;
    }
    static List<SpawnableEnemyWithRarity> Spawns(params (EnemyType t, int r)[] e) => e.Select(x => new SpawnableEnemyWithRarity(x.t, x.r)).ToList();

    static void BuildShip()
    {
        var systems = new GameObject("Systems");
        systems.SetActive(false);                       // serialised state is in place before anything wakes

        // the vanilla enemies, items and moons
        var bug = Enemy("Hoarding bug", 1f, 8); var jester = Enemy("Jester", 3f, 1); var girl = Enemy("Girl", 2f, 1);
        var spring = Enemy("Spring", 1f, 3); var dog = Enemy("MouthDog", 2f, 3, outside: true); var giant = Enemy("ForestGiant", 2f, 3, outside: true);
        var worm = Enemy("Earth Leviathan", 2f, 2, outside: true); var bird = Enemy("Manticoil", 1f, 6, daytime: true); var bees = Enemy("Red Locust Bees", 1f, 3, daytime: true);
        var shovel = MakeItem("Shovel", typeof(Shovel), false, 0, 0, "HoldShovel");
        var horn = MakeItem("Clown horn", typeof(NoisemakerProp), true, 52, 72, "HoldLung");
        var axle = MakeItem("Large axle", typeof(PhysicsProp), true, 36, 56, "HoldLung");
        var bottles = MakeItem("Bottles", typeof(PhysicsProp), true, 44, 56, "HoldLung");
        var apparatus = MakeItem("Apparatus", typeof(LungProp), true, 80, 80, "HoldLung");
        var shovelProp = shovel.spawnPrefab.GetComponent<Shovel>(); shovelProp.shovelHitForce = 1;

        var exp = Moon("ExperimentationLevel", "41 Experimentation", "Level1Experimentation", 0);
        exp.Enemies = Spawns((bug, 50), (jester, 5)); exp.OutsideEnemies = Spawns((dog, 20)); exp.DaytimeEnemies = Spawns((bird, 30));
        exp.spawnableScrap = new List<SpawnableItemWithRarity> { new(axle, 40), new(bottles, 30), new(horn, 10) };
        exp.dungeonFlowTypes = new[] { new IntWithRarity(0, 300), new IntWithRarity(1, 20) };
        var vow = Moon("VowLevel", "56 Vow", "Level3Vow", 1);
        vow.Enemies = Spawns((bug, 30), (girl, 30), (spring, 40), (jester, 0)); vow.OutsideEnemies = Spawns((giant, 50), (worm, 20)); vow.DaytimeEnemies = Spawns((bird, 40), (bees, 25));
        vow.spawnableScrap = new List<SpawnableItemWithRarity> { new(axle, 30), new(bottles, 50) };
        vow.dungeonFlowTypes = new[] { new IntWithRarity(0, 200), new IntWithRarity(1, 100) };
        vow.maxEnemyPowerCount = 7; vow.maxOutsideEnemyPowerCount = 6; vow.maxDaytimeEnemyPowerCount = 5; vow.minScrap = 8; vow.maxScrap = 12;
        var company = Moon("CompanyBuildingLevel", "71 Gordion", "CompanyBuilding", 2);
        company.spawnEnemiesAndScrap = false; company.planetHasTime = false;
        company.Enemies = new(); company.OutsideEnemies = new(); company.DaytimeEnemies = new(); company.spawnableScrap = new();

        var sor = systems.AddComponent<StartOfRound>();
        sor.levels = new[] { exp, vow, company };
        sor.currentLevel = company;
        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        sor.allItemsList.itemsList.AddRange(new[] { shovel, horn, axle, bottles, apparatus });

        var rm = systems.AddComponent<RoundManager>();
        rm.dungeonFlowTypes = new[] { "Level1Flow", "Level2Flow", "Level3Flow" }.Select(n =>
        {
            var f = ScriptableObject.CreateInstance<DungeonFlow>(); f.name = n; return new IndoorMapType { dungeonFlow = f };
        }).ToArray();
        rm.apparatus = apparatus;
        systems.AddComponent<TimeOfDay>();
        var gnm = systems.AddComponent<GameNetworkManager>();
        var terminal = systems.AddComponent<Terminal>();
        terminal.terminalNodes = TerminalContent(sor.levels);

        // the ship: its animator container, the elevator the camp is centred on, the monitor and one player
        var ship = new GameObject("HangarShip"); ship.transform.SetParent(systems.transform, false);
        ship.transform.position = new Vector3(0f, 0.3f, -14f);
        sor.shipAnimatorObject = ship;
        var elevator = new GameObject("ElevatorTransform"); elevator.transform.SetParent(ship.transform, false);
        elevator.transform.localPosition = new Vector3(2.8f, 0f, 0f);
        sor.elevatorTransform = elevator.transform;
        var monitor = new GameObject("ScreenLevelVideoReel"); monitor.transform.SetParent(ship.transform, false);
        sor.screenLevelVideoReel = monitor.AddComponent<VideoPlayer>();
        monitor.SetActive(false);
        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        player.transform.SetParent(systems.transform, false);
        player.transform.position = elevator.transform.position + new Vector3(0f, 0f, 2f);
        var pc = player.AddComponent<PlayerControllerB>();
        var body = player.AddComponent<BoxCollider>(); body.center = new Vector3(0f, 1f, 0f); body.size = new Vector3(0.8f, 2f, 0.8f);
        var cam = new GameObject("PlayerCamera") { tag = "MainCamera" }; cam.transform.SetParent(player.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        pc.gameplayCamera = cam.AddComponent<Camera>();
        pc.itemAudio = player.AddComponent<AudioSource>();
        pc.isPlayerControlled = true; pc.isInHangarShipRoom = true;
        sor.localPlayerController = pc; sor.allPlayerScripts = new[] { pc }; gnm.localPlayerController = pc;

        systems.SetActive(true);
        RoundManager.Instance = rm; GameNetworkManager.Instance = gnm;
        SceneManager.Content["Level1Experimentation"] = s => BuildOutdoors(s, true);
        SceneManager.Content["Level3Vow"] = s => BuildOutdoors(s, false);
        SceneManager.Content["CompanyBuilding"] = _ => new GameObject("CompanyEnvironment");
    }

    /// <summary>Route and info verbs, confirm/deny, and each moon's noun with its route, confirm and info nodes.</summary>
    static TerminalNodesList TerminalContent(SelectableLevel[] levels)
    {
        TerminalKeyword Word(string w, bool verb) { var k = ScriptableObject.CreateInstance<TerminalKeyword>(); k.name = w; k.word = w; k.isVerb = verb; return k; }
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        var route = Word("route", true); var info = Word("info", true); var confirm = Word("confirm", false); var deny = Word("deny", false);
        list.allKeywords = new[] { route, info, confirm, deny };
        foreach (var l in levels) Terminal.AddMoon(list, l, new string(l.PlanetName.ToLowerInvariant().Where(char.IsLetter).ToArray()), 0, l.PlanetName + "\n----------------------\n" + l.LevelDescription);
        return list;
    }

    static GameObject Child(string name, Transform parent, Vector3 localPos, params Type[] components)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = localPos;
        foreach (var c in components) go.AddComponent(c);
        return go;
    }
    static BoxCollider Box(GameObject go, Vector3 size, Vector3 center = default) { var b = go.AddComponent<BoxCollider>(); b.size = size; b.center = center; return b; }
    static MeshRenderer Visual(GameObject go)
    {
        var m = new Mesh { name = go.name + "Mesh" };
        m.SetVertices(new List<Vector3> { new(-0.5f, 0, -0.5f), new(0.5f, 0, -0.5f), new(0.5f, 1, 0.5f), new(-0.5f, 1, 0.5f) });
        m.SetTriangles(new List<int> { 0, 2, 1, 0, 3, 2 }, 0);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        return go.AddComponent<MeshRenderer>();
    }

    /// <summary>A moon's outdoor scene: scenery to keep and to hide, nodes, the building's main entrance and fire exit, and its baked navmesh.</summary>
    static void BuildOutdoors(Scene scene, bool experimentation)
    {
        var env = new GameObject("Environment");
        var lighting = Child("Lighting", env.transform, new Vector3(0, 60, 0), typeof(Light));
        lighting.GetComponent<Light>().type = LightType.Directional;
        var nav = Child("NavMeshColliders", env.transform, Vector3.zero);
        var shipNav = Child("PlayerShipNavmesh", nav.transform, new Vector3(0f, 0f, -14f)); Box(shipNav, new Vector3(20f, 0.5f, 12f));
        var cliff = Child("CliffCollider", nav.transform, new Vector3(60f, 0f, 40f)); Box(cliff, new Vector3(10f, 8f, 10f));
        foreach (var door in new[] { "FireExitDoorContainer", "OutsideEntranceVisualDoorsContainer" })
        {
            var d = Child(door, env.transform, new Vector3(40f, 0f, 30f)); Visual(d); Box(d, new Vector3(2f, 3f, 0.3f));
        }
        var terrain = Child("Terrain", env.transform, Vector3.zero, typeof(Terrain));
        Visual(Child("Rocks", terrain.transform, new Vector3(20f, 0f, 20f))); Box(terrain.transform.GetChild(0).gameObject, new Vector3(4, 3, 4));
        var props = Child("Props", env.transform, Vector3.zero);
        Child("MapPropsContainer", props.transform, Vector3.zero).tag = "MapPropsContainer";
        Visual(Child("Barrels", props.transform, new Vector3(-30f, 0f, 10f)));

        var systems = new GameObject("Systems");
        var gen = Child("DungeonGenerator", systems.transform, Vector3.zero, typeof(RuntimeDungeon)).GetComponent<RuntimeDungeon>();
        gen.Root = Child("LevelGenerationRoot", systems.transform, new Vector3(0f, -200f, 0f));
        RoundManager.Instance.dungeonGenerator = gen;

        var nodes = new GameObject("NodesAndPoints");
        for (int i = 0; i < 6; i++)
            Child("OutsideAINode" + i, nodes.transform, new Vector3(Mathf.Cos(i) * 50f, 0f, Mathf.Sin(i) * 50f - 14f)).tag = "OutsideAINode";
        var shipNodes = Child("ItemShipNodes", nodes.transform, Vector3.zero);
        Child("ItemShipLandingNode", shipNodes.transform, new Vector3(-12f, 0f, -20f)).tag = "ItemShipLandingNode";

        for (int id = 0; id < 2; id++)
        {
            var e = new GameObject(id == 0 ? "EntranceTeleportA" : "EntranceTeleportB");
            e.transform.position = new Vector3(id == 0 ? 40f : -45f, 0f, id == 0 ? 30f : 60f);
            var et = e.AddComponent<EntranceTeleport>(); et.isEntranceToBuilding = true; et.entranceId = id;
            et.entrancePoint = Child("EntrancePoint", e.transform, new Vector3(0f, 0f, -1.5f)).transform;
            Box(e, new Vector3(2f, 3f, 1f)); e.AddComponent<InteractTrigger>(); Visual(e);
        }
        levelNav.Add(NavMesh.AddBaked(new Bounds(new Vector3(0f, 0f, 0f), new Vector3(300f, 40f, 300f))));
    }

    /// <summary>The plain interior a flow generates under the generator's root: tiles, a light, a volume, the synced props' markers, scrap and map markers, AI nodes.</summary>
    internal static GameObject BuildInterior(RuntimeDungeon gen, string flow, System.Random rng)
    {
        var root = Child(flow, gen.Root.transform, Vector3.zero, typeof(Dungeon));
        gen.Generator.CurrentDungeon = root.GetComponent<Dungeon>();
        for (int i = 0; i < 3; i++)
        {
            var tile = Child("Tile" + i, root.transform, new Vector3(i * 12f, 0f, 0f));
            Visual(tile); Box(tile, new Vector3(12f, 0.2f, 12f));
            Child("AINode", tile.transform, new Vector3(0f, 0.5f, (float)rng.NextDouble() * 4f)).tag = "AINode";
            Child("ScrapSpawn", tile.transform, new Vector3(2f, 0.5f, 2f), typeof(RandomScrapSpawn));
        }
        var lamp = Child("HallLight", root.transform, new Vector3(6f, 3f, 0f));
        UnityEngine.Rendering.HighDefinition.GameObjectExtension.AddHDLight(lamp, UnityEngine.Rendering.HighDefinition.HDLightTypeAndShape.Point).SetIntensity(600f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        var vol = Child("LocalVolume", root.transform, new Vector3(12f, 2f, 0f), typeof(UnityEngine.Rendering.Volume)).GetComponent<UnityEngine.Rendering.Volume>();
        vol.isGlobal = false; vol.sharedProfile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>(); vol.sharedProfile.name = "InteriorProfile";
        Child("MapObjectSpot", root.transform, new Vector3(18f, 0.5f, 3f), typeof(RandomMapObject));

        if (!fire)
        {
            fire = Prefab("FireExitDoor", typeof(EntranceTeleport));
            var ft = fire.GetComponent<EntranceTeleport>(); ft.entranceId = 1; ft.isEntranceToBuilding = false;
            ft.entrancePoint = Child("EntrancePoint", fire.transform, new Vector3(0f, 0f, 1.5f)).transform;
            main = Prefab("EntranceDoor", typeof(EntranceTeleport));
            var mt = main.GetComponent<EntranceTeleport>(); mt.entranceId = 0; mt.isEntranceToBuilding = false;
            mt.entrancePoint = Child("EntrancePoint", main.transform, new Vector3(0f, 0f, 1.5f)).transform;
            vent = Prefab("VentEntrance", typeof(EnemyVent));
            vent.GetComponent<EnemyVent>().floorNode = Child("floorNode", vent.transform, new Vector3(0f, -1f, 0.5f)).transform; Visual(vent);
            breaker = Prefab("BreakerBox", typeof(BreakerBox));
            Visual(breaker); Child("SwitchTrigger", breaker.transform, new Vector3(0f, 1f, 0.2f), typeof(InteractTrigger));
        }
        var lung = RoundManager.Instance.apparatus != null ? RoundManager.Instance.apparatus.spawnPrefab : Prefab("LungApparatus", typeof(LungProp));
        var markers = new (string n, GameObject p, Vector3 at)[] { ("EntranceSpawn", main, new(0f, 0f, -5f)), ("FireExitSpawn", fire, new(24f, 0f, 5f)),
            ("VentSpawn", vent, new(12f, 0f, 5f)), ("BreakerSpawn", breaker, new(6f, 1f, -5f)), ("ApparatusSpawn", lung, new(24f, 0.5f, -3f)) };
        foreach (var (n, p, at) in markers) Child(n, root.transform, at, typeof(SpawnSyncedObject)).GetComponent<SpawnSyncedObject>().spawnPrefab = p;
        return root;
    }
}

// ---------------------------------------------------------------- the game's own flow
public partial class StartOfRound
{
    public int currentLevelID;
    /// <summary>Routes to the level with this id and refreshes the monitor.</summary>
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels.First(l => l.levelID == levelID);
        SetMapScreenInfoToCurrentLevel();
    }
}

public partial class RoundManager
{
    public Item apparatus;
    /// <summary>Host-side: the scrap spawned this round, and the noises made.</summary>
    public readonly List<GrabbableObject> spawnedScrap = new();
    public readonly List<(Vector3 at, float range, float loudness)> noises = new();
    /// <summary>Seconds between the day's spawn rounds.</summary>
    public float spawnInterval = 10f;
    float nextSpawnAt;
    System.Random rng = new(0);

    /// <summary>Loads the level's scene, generates the interior, spawns the props and scrap, then refreshes the vents.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        rng = new System.Random(randomSeed);
        SpawnedEnemies.Clear(); spawnedScrap.Clear(); noises.Clear();
        currentDaytimeEnemyPower = currentOutsideEnemyPower = 0f;
        foreach (var e in StartOfRound.Instance.levels.SelectMany(l => l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))) if (e.enemyType) e.enemyType.numberSpawned = 0;
        nextSpawnAt = Time.time + spawnInterval;
        TimeOfDay.Instance.normalizedTimeOfDay = 0f;
        SceneManager.LoadScene(newLevel.sceneName, LoadSceneMode.Additive);
        if (newLevel.spawnEnemiesAndScrap && dungeonGenerator)
        {
            GenerateNewFloor();
            FinishGeneratingLevel();
        }
        StartCoroutine(PlayersFinishGenerating());
    }

    /// <summary>The players generate the level on their own machines and report back (half a second); once all have, the host
    /// marks it finished and refreshes the vents.</summary>
    System.Collections.IEnumerator PlayersFinishGenerating()
    {
        yield return new WaitForSeconds(0.5f);
        dungeonFinishedGeneratingForAllPlayers = true;
        RefreshEnemyVents();
    }

    /// <summary>Rolls the level's interior by weight and builds it under the generator's root.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        var flows = StartOfRound.Instance.currentLevel.dungeonFlowTypes.Where(f => f.rarity > 0 && f.id >= 0 && f.id < dungeonFlowTypes.Length).ToList();
        int id = flows.Count == 0 ? 0 : flows[Pick(flows.Select(f => f.rarity).ToList())].id;
        GameHost.BuildInterior(dungeonGenerator, dungeonFlowTypes[id].dungeonFlow.name, rng);
    }

    /// <summary>Spawns the synced props at their markers, where the markers now stand, then the level's scrap at the scrap spawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel()
    {
        foreach (var m in dungeonGenerator.Root.GetComponentsInChildren<SpawnSyncedObject>(false))
        {
            if (!m.spawnPrefab) continue;
            var go = Object.Instantiate(m.spawnPrefab, m.transform.parent, false);
            go.transform.position = m.transform.position; go.transform.rotation = m.transform.rotation;
            go.GetComponentInChildren<NetworkObject>(true)?.Spawn(true);
        }
        var level = StartOfRound.Instance.currentLevel;
        var spots = dungeonGenerator.Root.GetComponentsInChildren<RandomScrapSpawn>(false);
        var table = level.spawnableScrap.Where(x => x != null && x.spawnableItem && x.rarity > 0).ToList();
        if (spots.Length == 0 || table.Count == 0) return;
        int count = rng.Next(level.minScrap, Math.Max(level.minScrap, level.maxScrap) + 1);
        for (int i = 0; i < count; i++)
        {
            var item = table[Pick(table.Select(x => x.rarity).ToList())].spawnableItem;
            var spot = spots[rng.Next(spots.Length)];
            var at = spot.transform.position + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * spot.itemSpawnRange;
            var go = Object.Instantiate(item.spawnPrefab, null, false);
            go.transform.position = at;
            go.GetComponent<NetworkObject>()?.Spawn();
            var g = go.GetComponent<GrabbableObject>();
            g.scrapValue = rng.Next(item.minValue, Math.Max(item.minValue, item.maxValue) + 1);
            spawnedScrap.Add(g);
        }
    }

    /// <summary>
    /// The body is empty, so no vents are ever collected here; in the game this method gathers the
    /// level's EnemyVent objects for enemies to use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshEnemyVents() { }

    int Pick(List<int> weights)
    {
        int r = rng.Next(Math.Max(1, weights.Sum()));
        for (int i = 0; i < weights.Count; i++) { if (r < weights[i]) return i; r -= weights[i]; }
        return weights.Count - 1;
    }

    public GameObject[] GetOutsideAINodes(bool forceUpdate = false)
    {
        if (forceUpdate || outsideAINodes == null || outsideAINodes.Length == 0 || outsideAINodes.Any(n => !n))
            outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode").OrderBy(n => Vector3.Distance(n.transform.position, StartOfRound.Instance.elevatorTransform.position)).ToArray();
        return outsideAINodes;
    }

    /// <summary>Instantiates the enemy's prefab, spawns it on the network and counts it among the spawned enemies.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var type = enemyType ?? StartOfRound.Instance.currentLevel.Enemies[enemyNumber].enemyType;
        var go = Object.Instantiate(type.enemyPrefab, null, false);
        go.transform.position = spawnPosition; go.transform.rotation = Quaternion.Euler(0f, yRot, 0f);
        var no = go.GetComponentInChildren<NetworkObject>(); no.Spawn(true);
        var ai = go.GetComponent<EnemyAI>(); ai.enemyType = type;
        SpawnedEnemies.Add(ai);
        return no;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnEnemyGameObject(NetworkObjectReference enemyNetworkObject)
    {
        if (!enemyNetworkObject.TryGet(out var no)) return;
        SpawnedEnemies.Remove(no.GetComponent<EnemyAI>());
        no.Despawn(true);
    }

    /// <summary>Despawns every spawned enemy before the level unloads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly()
    {
        foreach (var e in SpawnedEnemies.ToList()) if (e && e.NetworkObject && e.NetworkObject.IsSpawned) DespawnEnemyGameObject(e.NetworkObject);
        SpawnedEnemies.Clear();
    }

    /// <summary>
    /// This only records position, range and loudness, and ignores the other arguments. In the
    /// game, the method also alerts the noise listeners within range, so no enemy reacts to these
    /// noises here.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => noises.Add((noisePosition, noiseRange, noiseLoudness));

    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnRandomDaytimeEnemy() => SpawnFrom(StartOfRound.Instance.currentLevel.DaytimeEnemies, ref currentDaytimeEnemyPower, StartOfRound.Instance.currentLevel.maxDaytimeEnemyPowerCount);
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnRandomOutsideEnemy() => SpawnFrom(StartOfRound.Instance.currentLevel.OutsideEnemies, ref currentOutsideEnemyPower, StartOfRound.Instance.currentLevel.maxOutsideEnemyPowerCount);

    /// <summary>Picks one enemy from the list by weight among those within the power cap and their MaxCount, and spawns it at an outside node.</summary>
    void SpawnFrom(List<SpawnableEnemyWithRarity> list, ref float power, int cap)
    {
        float have = power;
        var ok = list.Where(e => e != null && e.enemyType && e.rarity > 0 && e.enemyType.numberSpawned < e.enemyType.MaxCount && have + e.enemyType.PowerLevel <= cap).ToList();
        var nodes = GetOutsideAINodes();
        if (ok.Count == 0 || nodes.Length == 0) return;
        var t = ok[Pick(ok.Select(e => e.rarity).ToList())].enemyType;
        var node = nodes[rng.Next(nodes.Length)].transform.position;
        if (!NavMesh.SamplePosition(node, out var hit, 4f, NavMesh.AllAreas)) return;
        t.numberSpawned++;
        power += t.PowerLevel;
        SpawnEnemyGameObject(hit.position, (float)rng.NextDouble() * 360f, -1, t);
    }

    /// <summary>While the ship is landed, a spawn round runs every spawnInterval seconds.</summary>
    void Update()
    {
        var sor = StartOfRound.Instance;
        if (!sor || sor.inShipPhase || !dungeonFinishedGeneratingForAllPlayers || !sor.currentLevel.spawnEnemiesAndScrap || Time.time < nextSpawnAt) return;
        nextSpawnAt = Time.time + spawnInterval;
        SpawnRandomDaytimeEnemy();
        SpawnRandomOutsideEnemy();
    }
}

public partial class TimeOfDay
{
    /// <summary>In-game seconds a whole day lasts.</summary>
    public float lengthOfDay = 900f;
    void Awake() => Instance = this;
    void Update() { if (StartOfRound.Instance && !StartOfRound.Instance.inShipPhase) normalizedTimeOfDay = Mathf.Clamp01(normalizedTimeOfDay + Time.deltaTime / lengthOfDay); }
}

public partial class Terminal
{
    public int groupCredits = 60;
    TerminalNode pending;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void BeginUsingTerminal() { }

    /// <summary>Host-side: a moon's noun with route, confirm and info nodes on the route and info verbs.</summary>
    public static TerminalKeyword AddMoon(TerminalNodesList list, SelectableLevel level, string noun, int price, string info)
    {
        TerminalNode Node(string n, string text) { var t = ScriptableObject.CreateInstance<TerminalNode>(); t.name = n; t.displayText = text; return t; }
        var key = ScriptableObject.CreateInstance<TerminalKeyword>(); key.name = noun; key.word = noun;
        var route = list.allKeywords.First(k => k.word == "route" && k.isVerb); var infoVerb = list.allKeywords.First(k => k.word == "info" && k.isVerb);
        key.defaultVerb = route;
        var confirmNode = Node(noun + "RouteConfirm", "Routing autopilot to " + level.PlanetName + ".");
        confirmNode.buyRerouteToMoon = level.levelID; confirmNode.itemCost = price;
        var routeNode = Node(noun + "Route", "The cost to route to " + level.PlanetName + " is " + price + ". Please CONFIRM or DENY.");
        routeNode.buyRerouteToMoon = -2; routeNode.displayPlanetInfo = level.levelID; routeNode.itemCost = price;
        routeNode.terminalOptions = new[] { new CompatibleNoun(list.allKeywords.First(k => k.word == "confirm"), confirmNode), new CompatibleNoun(list.allKeywords.First(k => k.word == "deny"), Node(noun + "Deny", "Cancelled order.")) };
        route.compatibleNouns = route.compatibleNouns.Append(new CompatibleNoun(key, routeNode)).ToArray();
        infoVerb.compatibleNouns = infoVerb.compatibleNouns.Append(new CompatibleNoun(key, Node(noun + "Info", info))).ToArray();
        list.allKeywords = list.allKeywords.Append(key).ToArray();
        return key;
    }

    /// <summary>Host-side: the player submits a sentence. The first known word is taken; a verb looks for its noun among its
    /// compatible nouns, a noun goes through its default verb; an option word answers the pending node's options.</summary>
    public string Submit(string sentence)
    {
        var words = sentence.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword Find(string w) => terminalNodes.allKeywords.FirstOrDefault(k => k && k.word == w)
            ?? (w.Length >= 3 ? terminalNodes.allKeywords.FirstOrDefault(k => k && k.word != null && k.word.StartsWith(w)) : null);
        TerminalNode node = null;
        var first = words.Length > 0 ? Find(words[0]) : null;
        if (pending != null && first != null)
            node = pending.terminalOptions.FirstOrDefault(o => o.noun == first)?.result;
        pending = null;
        if (node == null && first != null)
        {
            var verb = first.isVerb ? first : first.defaultVerb;
            var noun = first.isVerb ? (words.Length > 1 ? Find(words[1]) : null) : first;
            node = verb != null && noun != null ? verb.compatibleNouns.FirstOrDefault(c => c.noun == noun)?.result : null;
        }
        if (node == null) return "[There was no action supplied with the word.]";
        if (node.terminalOptions.Length > 0) pending = node;
        if (node.buyRerouteToMoon >= 0)
        {
            if (groupCredits < node.itemCost) return "You do not have enough credits.";
            if (!StartOfRound.Instance.inShipPhase) return "The autopilot ship is already landed.";
            groupCredits -= node.itemCost;
            StartOfRound.Instance.ChangeLevel(node.buyRerouteToMoon);
        }
        return node.displayText;
    }
}

public partial class EnemyAI
{
    float intervalLeft;
    /// <summary>The owner runs DoAIInterval every AIIntervalTime seconds while the enemy lives.</summary>
    void TickAI()
    {
        if (isEnemyDead || !IsOwner) return;
        intervalLeft -= Time.deltaTime;
        if (intervalLeft > 0f) return;
        intervalLeft = AIIntervalTime;
        DoAIInterval();
    }
}

public partial class GrabbableObject
{
    public int scrapValue;
    public PlayerControllerB playerHeldBy;
    /// <summary>Host-side: the holder presses use.</summary>
    public void UseItem(PlayerControllerB holder) { playerHeldBy = holder; ItemActivate(true, true); }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public partial class Shovel
{
    /// <summary>A swing: the reel-up and swing sounds, then a hit on the first enemy within reach in front of the holder.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!shovelAudio) return;
        shovelAudio.PlayOneShot(reelUp); shovelAudio.PlayOneShot(swing);
        var from = playerHeldBy ? playerHeldBy.transform : transform;
        var target = Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead && Vector3.Distance(e.transform.position, from.position) < 1.8f)
            .OrderBy(e => Vector3.Distance(e.transform.position, from.position)).FirstOrDefault();
        if (!target) return;
        target.HitEnemy(shovelHitForce, playerHeldBy, true, 1);
        if (hitSFX.Length > 0) shovelAudio.PlayOneShot(hitSFX[Random.Range(0, hitSFX.Length)]);
    }
}

public partial class NoisemakerProp
{
    /// <summary>A squeeze: a random near and far clip at a pitch within the range, heard as an audible noise.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (noiseSFX.Length == 0 || !noiseAudio) return;
        int i = Random.Range(0, noiseSFX.Length);
        float loud = Random.Range(minLoudness, maxLoudness);
        noiseAudio.pitch = Random.Range(minPitch, maxPitch);
        noiseAudio.PlayOneShot(noiseSFX[i], loud);
        if (noiseAudioFar && noiseSFXFar.Length > 0) noiseAudioFar.PlayOneShot(noiseSFXFar[i % noiseSFXFar.Length], loud);
        RoundManager.Instance.PlayAudibleNoise(transform.position, noiseRange, loud, 0, false, 0);
    }
}

public partial class InteractTrigger
{
    /// <summary>Host-side: a player presses interact on this trigger; an interactable one raises onInteract with that player.</summary>
    public void Interact(PlayerControllerB player) { if (interactable) onInteract.Invoke(player); }
}

public partial class EnemyAICollisionDetect
{
    /// <summary>A player's collider touching this trigger during a frame reaches the enemy's OnCollideWithPlayer.</summary>
    void Update()
    {
        var box = GetComponent<BoxCollider>();
        if (!mainScript || !box) return;
        var t = transform; var s = t.lossyScale;
        var half = new Vector3(box.size.x * s.x, box.size.y * s.y, box.size.z * s.z) * 0.5f;
        foreach (var c in Physics.OverlapBox(t.TransformPoint(box.center), half, t.rotation, 1 << LayerMask.NameToLayer("Player"), QueryTriggerInteraction.Ignore))
            if (c.GetComponent<PlayerControllerB>()) mainScript.OnCollideWithPlayer(c);
    }
}
