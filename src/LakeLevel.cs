/*
 * Adds one extra moon by building a SelectableLevel in code and handing it to LethalLevelLoader
 * when the plugin registers. Harmony patches then fill its tables from an existing moon while
 * StartOfRound wakes, and add the extra terminal nouns whenever a terminal starts or is used. On
 * landing, AllMobs merges every other moon's enemies into the tables first, and LogMobs later
 * de-duplicates and logs them. Register must run before any patched method fires, because every
 * patch reads the shared static Level and Ext and returns early while they are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;

namespace LakeNoodle
{
    // Shared SelectableLevel instance and a stub planet prefab (LethalLevelLoader refuses a null PlanetPrefab).
    internal static class LakeLevel
    {
        /// <summary>
        /// Scene name loaded when the moon is played. Fill also uses it to find the moon whose
        /// video reel, icon and fallback interiors are borrowed.
        /// </summary>
        internal const string BaseScene = "Level1Experimentation"; // cloned enemy/scrap tables
        /// <summary>
        /// Single level instance. The patches compare against it by reference, so it must never be
        /// replaced after it is registered.
        /// </summary>
        internal static SelectableLevel Level;
        /// <summary>
        /// LethalLevelLoader wrapper around Level. Validate uses it to pick out this moon, and the
        /// terminal code reads its TerminalNoun from it.
        /// </summary>
        internal static ExtendedLevel Ext;
        internal static ConfigEntry<int> RoutePrice;
        /// <summary>
        /// Kept in a static field so the hidden stub object stays referenced for the whole session.
        /// </summary>
        private static GameObject planetStub;

        /// <summary>
        /// Text shown on the moon's terminal info page through OverrideInfoNodeDescription.
        /// </summary>
        internal const string Info =
    "24-LAKE NOODLE\n" +
    "----------------------\n\n" +
    "POPULATION: One (1) wooden moose. Several geese. Allegedly.\n\n" +
    "CONDITIONS: Crisp autumn mornings over a calm lake. Fog rolls in off the water at dusk.\n" +
    "The loons will not stop. Camp PA system still operational, unfortunately.\n\n" +
    "FIELD REPORT (Camp Counsellor 'Noodlehead'): Hi! Sorry! I parked the ship somewhere near the big sign, " +
    "or the other sign. If you find it can you tell me? The dock is VERY slippery (probably). The geese are NOT " +
    "friendly, they are not even a little bit friendly, do not make eye contact, do not make noise near them, do " +
    "not let them see your snacks. If the moose statue is looking at you, it wasn't before. That's normal I think. " +
    "Bring back my iced coffee, I left it in a cabin. Or the lodge. Sorry eh!\n\n";

        internal static bool IsCurrent
        {
            // True only while a round exists and its currentLevel is this exact instance. A copied
            // or equal-looking level never matches.
            get { return StartOfRound.Instance != null && Level != null && StartOfRound.Instance.currentLevel == Level; }
        }

        internal static bool Is(SelectableLevel l)
        {
            // Reference comparison, and null on either side gives false.
            return l != null && Level != null && l == Level;
        }

        /// <summary>
        /// Only ever read in AllMobs. While it is null the merge still runs, and only an explicit
        /// false turns the merge off.
        /// </summary>
        internal static ConfigEntry<bool> AllEnemies;

        internal static void Register(ConfigFile cfg)
        {
            // A negative config value is raised to 0 when it is applied to Ext below, so -50
            // becomes a free route.
            RoutePrice = cfg.Bind("Moon", "RoutePrice", 0, "Credits to route to 24 Lake Noodle (0 = free).");
            // Applies every Harmony attribute in this class. The patched methods all return early
            // until Level and Ext are assigned below.
            new Harmony("alravio.lakenoodle.level").PatchAll(typeof(LakeLevel));
            Level = ScriptableObject.CreateInstance<SelectableLevel>();
            Level.name = "LakeNoodleLevel";
            Level.PlanetName = "24 Lake Noodle";
            // The moon loads the same scene as the BaseScene moon, so only its tables and info
            // text set it apart.
            Level.sceneName = BaseScene;
            Level.LevelDescription = "POPULATION: Geese, one wooden moose\nCONDITIONS: Crisp autumn air, dusk fog off the lake\nFAUNA: Extremely territorial waterfowl";
            Level.riskLevel = "B";
            Level.timeToArrive = 1.0f;
            Level.planetHasTime = true;
            Level.spawnEnemiesAndScrap = true;
            Level.DaySpeedMultiplier = 1f;
            // Starting scrap range. Fill later keeps at least these values, as 10 and 16.
            Level.minScrap = 10; Level.maxScrap = 16;
            // Empty lists and arrays are placeholders so nothing reads null before Fill runs. They
            // are replaced when StartOfRound wakes.
            Level.Enemies = new List<SpawnableEnemyWithRarity>();
            Level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
            Level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
            Level.spawnableScrap = new List<SpawnableItemWithRarity>();
            Level.spawnableMapObjects = new SpawnableMapObject[0];
            Level.spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
            Level.randomWeathers = new RandomWeatherWithVariables[0];
            Level.dungeonFlowTypes = new IntWithRarity[0];

            // Stub planet prefab (LethalLevelLoader requires a non-null prefab).
            planetStub = new GameObject("LakeNoodlePlanetStub");
            // The stub is inactive and hidden, and marked to survive scene loads. It therefore
            // never renders and is never unloaded while it stands in as the planet prefab.
            planetStub.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(planetStub);
            planetStub.hideFlags = HideFlags.HideAndDontSave;
            planetStub.AddComponent<Animator>();
            // Only a placeholder. Fill swaps in the source moon's real planet prefab.
            Level.planetPrefab = planetStub;

            // Register with LethalLevelLoader. dungeonFlowTypes stay empty (vanilla) until Fill copies them.
            Ext = ScriptableObject.CreateInstance<ExtendedLevel>();
            Ext.name = "LakeNoodleExtendedLevel";
            Ext.SelectableLevel = Level;
            Ext.contentSourceName = "LakeNoodle";
            // Wrapped so that a failure here only logs a warning and registration still continues.
            try { Ext.RoutePrice = Mathf.Max(0, RoutePrice.Value); } catch (Exception e) { Plugin.Log.LogWarning("RoutePrice set: " + e.Message); }
            // Per-moon terminal info panel.
            Ext.OverrideInfoNodeDescription = Info;
            // If this assignment throws, it is ignored and the moon keeps whatever noun the loader
            // gives it. AddRouteAliases reads the noun back from Ext.TerminalNoun rather than
            // assuming this value.
            try { Ext.OverrideRouteNoun = "lakenoodle"; } catch {}
            // Registers the moon as one ExtendedMod that holds just this ExtendedLevel.
            LethalLevelLoader.PatchedContent.RegisterExtendedMod(ExtendedMod.Create("LakeNoodle", "DorsaDex",
                new ExtendedContent[] { Ext }));
            Plugin.Log.LogInfo("[LakeNoodle] 24 Lake Noodle registered with LethalLevelLoader (route price " + RoutePrice.Value + ").");
        }

        // LLL refuses to validate levels without a PlanetPrefab ("Level's PlanetPrefab is not set."),
        // so neutralise that one check for our level.
        [HarmonyPatch(typeof(ExtendedLevel), "TryValidateContent")]
        [HarmonyPostfix]
        static void Validate(ExtendedLevel __instance, ref (bool, string) __result)
        {
            // Only this moon's failure is overturned, and only when the message mentions
            // PlanetPrefab. Any other validation failure, and any other level, keeps its original
            // result.
            if (__instance == Ext && !__result.Item1 && __result.Item2 != null && __result.Item2.Contains("PlanetPrefab"))
                __result = (true, "");
        }

        // Enemies whose merged rarity is clamped lower on Lake Noodle.
        static readonly HashSet<string> Lethal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Jester", "Nutcracker", "Girl", "RadMech", "Clay Surgeon", "Maneater", "Butler",
              "ForestGiant", "Earth Leviathan", "Spring" };

        // Our tables are filled at StartOfRound.Awake with a high priority. The source is the first level
        // whose name starts with "Vow", otherwise vanilla Experimentation, otherwise the first level.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void Fill(StartOfRound __instance)
        {
            // Any exception is logged and ends the copying early, leaving the placeholders or
            // earlier values in place.
            try
            {
                SelectableLevel[] levels = __instance.levels;
                if (levels == null || levels.Length == 0 || Level == null) return;
                // Picks the source moon in this order: the first level whose asset name starts
                // with "Vow", then the BaseScene level, then levels[0]. With no Vow moon in the
                // list, the tables come from Experimentation.
                SelectableLevel normal = levels.FirstOrDefault(l => l != null && l.name.StartsWith("Vow"))
                                          ?? levels.FirstOrDefault(l => l != null && l.sceneName == BaseScene) ?? levels[0];
                // Separate source for cosmetic fields and fallback interiors. It is always the
                // BaseScene moon when one exists, even when normal is a Vow moon.
                SelectableLevel baseLv = levels.FirstOrDefault(l => l != null && l.sceneName == BaseScene) ?? normal;
                // Cloned into new entry objects, so later rarity changes in Merge do not alter the
                // source moon's entries.
                Level.Enemies = Clone(normal.Enemies);
                Level.OutsideEnemies = Clone(normal.OutsideEnemies);
                Level.DaytimeEnemies = Clone(normal.DaytimeEnemies);

                // Scrap gets a new list with the same entries, while map objects and weathers
                // below reuse the source's array.
                Level.spawnableScrap = new List<SpawnableItemWithRarity>(normal.spawnableScrap ?? new List<SpawnableItemWithRarity>());
                Level.spawnableMapObjects = normal.spawnableMapObjects ?? new SpawnableMapObject[0];
                // Outside objects stay empty.
                Level.spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
                Level.enemySpawnChanceThroughoutDay = normal.enemySpawnChanceThroughoutDay;
                Level.outsideEnemySpawnChanceThroughDay = normal.outsideEnemySpawnChanceThroughDay;
                Level.daytimeEnemySpawnChanceThroughDay = normal.daytimeEnemySpawnChanceThroughDay;
                Level.spawnProbabilityRange = normal.spawnProbabilityRange;
                Level.daytimeEnemiesProbabilityRange = normal.daytimeEnemiesProbabilityRange;
                // Never let the moon have tiny power caps.
                Level.maxEnemyPowerCount = Math.Max(normal.maxEnemyPowerCount, 10);
                Level.maxOutsideEnemyPowerCount = Math.Max(normal.maxOutsideEnemyPowerCount, 8);
                Level.maxDaytimeEnemyPowerCount = Math.Max(normal.maxDaytimeEnemyPowerCount, 6);
                Level.minScrap = Math.Max(normal.minScrap, 10);
                Level.maxScrap = Math.Max(normal.maxScrap, 16);
                Level.minTotalScrapValue = normal.minTotalScrapValue;
                Level.maxTotalScrapValue = normal.maxTotalScrapValue;
                Level.factorySizeMultiplier = normal.factorySizeMultiplier;
                Level.specialEnemyRarity = normal.specialEnemyRarity ?? new OverrideEnemyRarity();
                Level.randomWeathers = normal.randomWeathers ?? new RandomWeatherWithVariables[0];
                // Interiors are filled only while empty, so a later StartOfRound.Awake keeps the
                // first copy. ToArray gives this moon its own array.
                if (Level.dungeonFlowTypes == null || Level.dungeonFlowTypes.Length == 0)
                    Level.dungeonFlowTypes = (normal.dungeonFlowTypes ?? baseLv.dungeonFlowTypes ?? new IntWithRarity[0]).ToArray();
                // Let the cabin interior apply its forced setup now, still during Awake.
                try { if (CabinInterior.Enabled != null) CabinInterior.ForceManor(UnityEngine.Object.FindObjectOfType<RoundManager>()); }
                catch (Exception ce) { Plugin.Log.LogWarning("[LakeNoodle] cabin force at Awake: " + ce.Message); }
                // Cosmetic fields come from the BaseScene moon. The planet prefab prefers the
                // normal moon's, and then falls back to the base moon's.
                Level.videoReel = baseLv.videoReel;
                Level.planetPrefab = normal.planetPrefab != null ? normal.planetPrefab : baseLv.planetPrefab;
                // Weather is left to the copied randomWeathers rather than forced.
                Level.overrideWeather = false;
                Level.levelIncludesSnowFootprints = false;
                Level.levelIconString = baseLv.levelIconString;
                Plugin.Log.LogInfo("[LakeNoodle] tables copied from " + normal.PlanetName + ": " + Level.Enemies.Count + " inside / "
                    + Level.OutsideEnemies.Count + " outside enemies, " + Level.spawnableScrap.Count + " scrap, "
                    + Level.dungeonFlowTypes.Length + " interiors, planet '" + ((object)Level.planetPrefab == null ? null : Level.planetPrefab.name) + "'.");
            }
            catch (Exception e) { Plugin.Log.LogError("[LakeNoodle] Fill: " + e); }
        }

        // Add the aliases (lake, noodle, 24, lakenoodle) as extra route/info nouns that point at the moon's
        // own route and info nodes, then "confirm" routes. Runs on terminal start and on every terminal use.
        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void TermStart(Terminal __instance) { AddRouteAliases(__instance, true); }
        /// <summary>
        /// Runs before the player uses the terminal. It passes log false, so only alias additions
        /// are logged, not repeated "not found" warnings.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        [HarmonyPrefix]
        static void TermBegin(Terminal __instance) { AddRouteAliases(__instance, false); }

        /// <summary>
        /// Can run many times. Aliases it created earlier are found again by name and skipped, so
        /// each word is added once.
        /// </summary>
        static void AddRouteAliases(Terminal t, bool log)
        {
            try
            {
                if (t == null || t.terminalNodes == null || Ext == null) return;
                // Works on a copy of the keyword list. The terminal's array is replaced only when
                // something was added.
                var all = t.terminalNodes.allKeywords.ToList();
                TerminalKeyword route = all.FirstOrDefault(k => k != null && k.word == "route" && k.isVerb);
                TerminalKeyword info = all.FirstOrDefault(k => k != null && k.word == "info" && k.isVerb);
                string noun = Ext.TerminalNoun;
                // The moon's main noun keyword, found by the noun LethalLevelLoader reports.
                // Without it, or without the route verb, the method returns and tries again on the
                // next call.
                TerminalKeyword mainNoun = all.FirstOrDefault(k => k != null && k.word == noun && !k.isVerb);
                if (route == null || mainNoun == null)
                {
                    if (log) Plugin.Log.LogWarning("[LakeNoodle] terminal: route verb " + (route != null) + " / noun '" + noun + "' " + (mainNoun != null) + " not found yet.");
                    return;
                }
                // The existing route and info results for the main noun. New aliases reuse them,
                // so typing an alias opens the same nodes and cost prompt as the real noun.
                var mainRouteCompat = route.compatibleNouns?.FirstOrDefault(c => c != null && c.noun == mainNoun);
                var mainInfoCompat = info?.compatibleNouns?.FirstOrDefault(c => c != null && c.noun == mainNoun);
                TerminalNode routeResult = mainRouteCompat?.result;
                if (routeResult == null)
                {
                    if (log) Plugin.Log.LogWarning("[LakeNoodle] terminal: no route node for '" + noun + "' yet.");
                    return;
                }
                var added = new List<string>(); var skipped = new List<string>();
                foreach (string w in Aliases)
                {
                    // The main noun is already registered, so it is never duplicated as an alias.
                    if (w == noun) continue;
                    TerminalKeyword existing = all.FirstOrDefault(k => k != null && k.word == w);
                    if (existing != null)
                    {
                        // A word owned by another keyword is left alone and reported as skipped. A
                        // word owned by one of this method's own aliases is passed over silently.
                        if (existing.name != "LakeNoodleAlias_" + w)
                            skipped.Add(w + " (taken by '" + existing.name + "', verb '" + existing.defaultVerb?.word + "')");
                        continue;
                    }
                    TerminalKeyword a = ScriptableObject.CreateInstance<TerminalKeyword>();
                    a.name = "LakeNoodleAlias_" + w;
                    // Each alias is a noun whose default verb is route, so typing the alias alone
                    // behaves as routing to the moon.
                    a.word = w; a.isVerb = false; a.defaultVerb = route;
                    a.compatibleNouns = new CompatibleNoun[0];
                    // Keeps the created keyword from being unloaded as an unused asset.
                    a.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    all.Add(a);
                    added.Add(w);
                    // A new array is built with one more CompatibleNoun, pairing the alias with
                    // the main route node.
                    route.compatibleNouns = (route.compatibleNouns ?? new CompatibleNoun[0])
                        .Concat(new[] { new CompatibleNoun(a, routeResult) }).ToArray();
                    // The info verb gets a matching entry only when the main noun had an info
                    // result.
                    if (mainInfoCompat != null)
                        info.compatibleNouns = info.compatibleNouns.Concat(new[] { new CompatibleNoun(a, mainInfoCompat.result) }).ToArray();
                }
                if (added.Count > 0) t.terminalNodes.allKeywords = all.ToArray();
                if (log || added.Count > 0)
                {
                    // Finds the confirm option of the route node, and is used only to report its
                    // reroute flag and cost in the log.
                    TerminalNode confirmNode = routeResult.terminalOptions?.FirstOrDefault(o => o != null && o.noun != null && o.noun.word == "confirm")?.result;
                    // -1 means there is no round yet, or Level is not in StartOfRound.levels.
                    int idx = StartOfRound.Instance != null ? System.Array.IndexOf(StartOfRound.Instance.levels, Level) : -1;
                    Plugin.Log.LogInfo("[LakeNoodle] terminal: route noun '" + noun + "' + aliases ["
                        + string.Join(", ", Aliases.Where(a => a != noun && (added.Contains(a) || all.Any(k => k.name == "LakeNoodleAlias_" + a)))) + "]"
                        + (skipped.Count > 0 ? ", skipped [" + string.Join("; ", skipped) + "]" : "")
                        + "; levelID " + Level.levelID + ", StartOfRound.levels index " + idx + "; route node '" + routeResult.name
                        + "' buyRerouteToMoon " + routeResult.buyRerouteToMoon + " displayPlanetInfo " + routeResult.displayPlanetInfo + "; "
                        + "confirm node '" + confirmNode?.name + "' buyRerouteToMoon " + (confirmNode != null ? confirmNode.buyRerouteToMoon.ToString() : "?") + ", itemCost " + (confirmNode != null ? confirmNode.itemCost.ToString() : "?")
                        + ". Type: lake noodle (or noodle / 24) then confirm.");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[LakeNoodle] terminal aliases: " + e); }
        }

        // Logs our spawn tables when landing here.
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void LogMobs(SelectableLevel newLevel)
        {
            // Helper that removes duplicate enemy types in place as well as formatting them.
            // Logging therefore changes the real table when duplicates exist.
            string F(List<SpawnableEnemyWithRarity> l)
            {
                if (l == null) return "";
                // Keep one entry per enemy type (the one with the highest rarity).
                List<SpawnableEnemyWithRarity> dedup = l.Where(x => x != null && x.enemyType != null)
                    .GroupBy(x => x.enemyType).Select(g => g.OrderByDescending(x => x.rarity).First()).ToList();
                // For example, Jester 10 and Jester 20 leave one Jester 20. Null entries and
                // entries with no enemyType are also dropped. The list is rewritten only if its
                // count changed.
                if (dedup.Count != l.Count) { l.Clear(); l.AddRange(dedup); }
                return string.Join(", ", l.Select(x => x.enemyType.enemyName + " " + x.rarity));
            }
            try
            {
                // Runs after AllMobs, because it has the last priority, so it sees and cleans the
                // merged tables.
                if (Level == null || newLevel != Level) return;
                string a = F(Level.Enemies), b = F(Level.OutsideEnemies), c = F(Level.DaytimeEnemies);
                Plugin.Log.LogInfo("[LakeNoodle] spawns: " + (Level.Enemies?.Count ?? 0) + " indoor, " + (Level.OutsideEnemies?.Count ?? 0) + " outdoor, "
                    + (Level.DaytimeEnemies?.Count ?? 0) + " daytime (power " + Level.maxEnemyPowerCount + "/" + Level.maxOutsideEnemyPowerCount + "/" + Level.maxDaytimeEnemyPowerCount
                    + "). Indoor: " + a + ". Outdoor: " + b + ". Daytime: " + c + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] spawn log: " + e.Message); }
        }

        /// <summary>
        /// Copies each non-null entry into a new object with the same enemyType and rarity. A null
        /// list gives an empty list.
        /// </summary>
        static List<SpawnableEnemyWithRarity> Clone(List<SpawnableEnemyWithRarity> l)
        {
            return l == null ? new List<SpawnableEnemyWithRarity>()
                : l.Where(x => x != null).Select(x => new SpawnableEnemyWithRarity(x.enemyType, x.rarity)).ToList();
        }

        // Extra route nouns accepted for the moon.
        internal static readonly string[] Aliases = { "lake", "noodle", "24", "lakenoodle" };

        // Merge every other level's spawn tables (vanilla + modded) into ours when landing here.
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void AllMobs(SelectableLevel newLevel)
        {
            try
            {
                // Ends early for any other level, before a round exists, or when AllEnemies is set
                // to false.
                if (Level == null || newLevel != Level || StartOfRound.Instance == null || (AllEnemies != null && !AllEnemies.Value)) return;
                // Sources are all other levels with enemies and scrap enabled, except the
                // CompanyBuilding scene.
                List<SelectableLevel> others = StartOfRound.Instance.levels.Where(l => l != null && l != Level
                    && l.spawnEnemiesAndScrap && l.sceneName != "CompanyBuilding").ToList();
                int added = 0;
                // Indoor, outdoor and daytime tables merge separately, and all three add to one
                // shared count.
                Merge(ref Level.Enemies, l => l.Enemies, others, ref added);
                Merge(ref Level.OutsideEnemies, l => l.OutsideEnemies, others, ref added);
                Merge(ref Level.DaytimeEnemies, l => l.DaytimeEnemies, others, ref added);
                Plugin.Log.LogInfo("[LakeNoodle] spawns: merged " + added + " enemy types from " + others.Count + " other moons (vanilla + modded).");
            }
            catch (Exception e) { Plugin.Log.LogError("[LakeNoodle] all-mobs merge: " + e); }
        }

        static void Merge(ref List<SpawnableEnemyWithRarity> mine, Func<SelectableLevel, List<SpawnableEnemyWithRarity>> pick, List<SelectableLevel> others, ref int added)
        {
            // A null table is replaced by a new list, and ref makes the caller's field hold it.
            if (mine == null) mine = new List<SpawnableEnemyWithRarity>();
            var have = new HashSet<EnemyType>(mine.Where(x => x != null && x.enemyType != null).Select(x => x.enemyType));
            // Collects each enemy type's positive rarities from all other moons. Types that appear
            // only with rarity 0 still get an empty list and are handled below.
            var rare = new Dictionary<EnemyType, List<int>>();
            foreach (SelectableLevel l in others)
                foreach (SpawnableEnemyWithRarity x in pick(l) ?? new List<SpawnableEnemyWithRarity>())
                {
                    // Entries without an enemy prefab are never merged.
                    if (x?.enemyType == null || x.enemyType.enemyPrefab == null) continue;
                    List<int> list;
                    if (!rare.TryGetValue(x.enemyType, out list)) rare[x.enemyType] = list = new List<int>();
                    if (x.rarity > 0) list.Add(x.rarity);
                }
            // Ordered by enemy name, so additions come in a stable order whatever the order of the
            // moons.
            foreach (var kv in rare.OrderBy(k => k.Key.enemyName))
            {
                EnemyType t = kv.Key;
                // Geese are never merged in.
                if (t.enemyName == "Canada Goose") continue;
                // The Lethal names are matched against both the display name and the asset name,
                // ignoring case.
                bool high = Lethal.Contains(t.enemyName) || Lethal.Contains(t.name);
                // Uses the average of the positive rarities, or 10 if there are none. For example,
                // 30, 50 and 0 average to 40, which stays 40 for a normal enemy but becomes 22 for
                // a Lethal one.
                int rarity = kv.Value.Count > 0 ? (int)Math.Round(kv.Value.Average()) : 10;
                rarity = high ? Mathf.Clamp(rarity, 5, 22) : Mathf.Clamp(rarity, 8, 60);
                SpawnableEnemyWithRarity dupe = mine.FirstOrDefault(x => x != null && x.enemyType == t);
                // An enemy already present keeps its own rarity clamped into the same band. If
                // that rarity is 0 or below, it takes the merged value instead. It is not counted
                // as added.
                if (dupe != null) { dupe.rarity = dupe.rarity <= 0 ? rarity : (high ? Mathf.Clamp(dupe.rarity, 5, 22) : Mathf.Clamp(dupe.rarity, 8, 60)); continue; }
                // Guards against adding a type that is already held.
                if (!have.Add(t)) continue;
                mine.Add(new SpawnableEnemyWithRarity(t, rarity));
                added++;
            }
        }
    }
}
