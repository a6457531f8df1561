// Stand-in for the libraries the plug-in builds on: the content library (network prefabs, item and enemy
// registration), the level loader (extended levels and mods, level validation) and the dungeon generator's
// types the game exposes. Registration only records what it is given, in public static lists the host reads;
// the host's flow (adding levels, terminal words, items and enemies to the game) lives in the host-side code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject holder;
        // An object with a NetworkObject under an inactive, scene-surviving holder: a prefab that does not run until
        // instantiated, and whose instances are active.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!holder) { holder = new GameObject("NetworkPrefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<Unity.Netcode.NetworkObject>();
            return go;
        }
    }

    public static class Items
    {
        public static List<Item> Registered = new();
        public static void RegisterItem(Item plainItem) => Registered.Add(plainItem);
        /// <summary>Host-side, at game start: the registered items join the game's item list.</summary>
        public static void AddToGame(StartOfRound sor) { foreach (var i in Registered) if (!sor.allItemsList.itemsList.Contains(i)) sor.allItemsList.itemsList.Add(i); }
    }

    public static class Levels
    {
        [System.Flags] public enum LevelTypes { None = 1 }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }
        public static List<(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType)> Registered = new();
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) => Registered.Add((enemy, rarity, levelFlags, spawnType));
    }
}

namespace LethalLevelLoader
{
    public class ExtendedContent : ScriptableObject { }

    public class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel;
        public string contentSourceName, OverrideInfoNodeDescription, OverrideRouteNoun;
        public int RoutePrice { get; set; }

        // The route noun: the override when set, else the planet name lower-cased without digits, spaces or dashes.
        public string TerminalNoun => !string.IsNullOrEmpty(OverrideRouteNoun) ? OverrideRouteNoun
            : new string(((SelectableLevel != null ? SelectableLevel.PlanetName : null) ?? "").ToLowerInvariant()
                .Where(c => !char.IsDigit(c) && c != ' ' && c != '-').ToArray());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public (bool, string) TryValidateContent()
        {
            if (SelectableLevel == null || SelectableLevel.planetPrefab == null) return (false, "Level's PlanetPrefab is not set.");
            return (true, "");
        }
    }

    public class ExtendedMod : ScriptableObject
    {
        public string modName, authorName;
        public List<ExtendedContent> contents = new();
        public static ExtendedMod Create(string modName, string authorName, ExtendedContent[] extendedContents)
        {
            var m = CreateInstance<ExtendedMod>();
            m.name = modName; m.modName = modName; m.authorName = authorName;
            if (extendedContents != null) m.contents.AddRange(extendedContents);
            return m;
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedMod> ExtendedMods = new();
        public static void RegisterExtendedMod(ExtendedMod extendedMod) => ExtendedMods.Add(extendedMod);

        /// <summary>Host-side, at game start: each registered level is validated, added to the game's levels with its
        /// levelID and given its terminal noun with route, confirm and info nodes.</summary>
        public static void AddToGame(StartOfRound sor, Terminal terminal)
        {
            var log = BepInEx.Logging.Logger.CreateLogSource("LethalLevelLoader");
            foreach (var level in ExtendedMods.SelectMany(m => m.contents).OfType<ExtendedLevel>())
            {
                var (ok, why) = level.TryValidateContent();
                if (!ok) { log.LogWarning("Skipping " + level.name + ": " + why); continue; }
                if (sor.levels.Contains(level.SelectableLevel)) continue;
                level.SelectableLevel.levelID = sor.levels.Length;
                sor.levels = sor.levels.Append(level.SelectableLevel).ToArray();
                Terminal.AddMoon(terminal.terminalNodes, level.SelectableLevel, level.TerminalNoun, level.RoutePrice,
                    string.IsNullOrEmpty(level.OverrideInfoNodeDescription) ? level.SelectableLevel.LevelDescription : level.OverrideInfoNodeDescription);
                log.LogInfo("Added " + level.SelectableLevel.PlanetName + " as level " + level.SelectableLevel.levelID + ", route noun '" + level.TerminalNoun + "'.");
            }
        }
    }
}

namespace DunGen
{
    public class Dungeon : MonoBehaviour { }
    public class DungeonGenerator { public Dungeon CurrentDungeon { get; set; } }
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
        public GameObject Root;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
