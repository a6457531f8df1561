/*
 * Adds the goose to each level's spawn lists by a configurable rarity, spawns a delayed morning
 * goose on the lake level, and can force one test goose near the ship. Each goose records in its
 * powerPool which enemy power budget paid for it: 0 means not yet tagged, 1 outside, 2 daytime,
 * 3 a gaggle companion that no budget paid for.
 * The spawn postfixes set that tag, and the despawn prefix reads it to move the goose's power
 * between the daytime and outside totals. Both keys and the daytimeSpawned set are static, so they
 * persist across landings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace LakeNoodle
{
    /// <summary>
    /// The Canada Goose spawns differently from normal enemies:
    /// not at a fixed "max" every night, but with a rarity chance —
    /// and on the lake moon it can also arrive in the morning.
    /// Other moons only get the goose when that is enabled.
    ///
    /// How it works:
    /// - LoadNewLevel (goose rarity): add or remove the goose each landing
    ///   -> in the outside list, and on the lake moon also in the daytime list.
    /// - SpawnRandomDaytimeEnemy / SpawnRandomOutsideEnemy: mark which power pool
    ///   a spawned goose counts against.
    /// - RefreshEnemyVents: morning arrival, and test mode — exactly one goose near the ship.
    /// - Despawn: power correction for a goose that is removed.
    /// </summary>
    internal static class GooseSpawns
    {
        /// <summary>
        /// Pool tags beyond 0, 1 and 2: a gaggle companion is paid from no power budget (it counts
        /// only against the day's cap), so PowerFix moves no power for it and TagDay/TagOut leave
        /// it alone.
        /// </summary>
        internal static class Kind
        {
            internal const int GaggleCompanion = 3;
        }

        /// <summary>
        /// Holds the map seed of the last test spawn, so the test goose appears once per seed
        /// however often the postfix runs.
        /// </summary>
        private static string lastKey;

        /// <summary>
        /// Holds the seed-and-day key of the last morning routine started; for example, seed 1234
        /// on day 3 gives "1234:3".
        /// </summary>
        private static string morningKey;

        // Goose that probably spawned in daytime (SpawnRandomDaytimeEnemy postfix) —
        // these should not also get power > 0 in the outside phase.
        internal static readonly HashSet<GooseAI> daytimeSpawned = new HashSet<GooseAI>();

        /// <summary>
        /// Runs before the level loads, so the spawn lists it edits are the ones used for this
        /// landing.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            try
            {
                if (newLevel == null || GooseAI.Type == null)
                {
                    return;
                }
                List<SpawnableEnemyWithRarity> outside = newLevel.OutsideEnemies ?? (newLevel.OutsideEnemies = new List<SpawnableEnemyWithRarity>());
                // Existing goose entries are removed first, so repeated landings on the same level
                // never stack duplicate entries.
                outside.RemoveAll(x => x != null && x.enemyType == GooseAI.Type);
                bool isLake = LakeLevel.Is(newLevel);
                // With Rarity 30 on the lake level and spawning enabled, rarity is 30. On any other
                // level with AllMoons off, rarity is 0, so the goose is only removed.
                int rarity = newLevel.spawnEnemiesAndScrap && (isLake || GooseAI.AllMoons) ? GooseAI.Rarity : 0;
                if (rarity > 0)
                {
                    outside.Add(new SpawnableEnemyWithRarity(GooseAI.Type, rarity));
                }
                List<SpawnableEnemyWithRarity> daytime = newLevel.DaytimeEnemies ?? (newLevel.DaytimeEnemies = new List<SpawnableEnemyWithRarity>());
                daytime.RemoveAll(x => x != null && x.enemyType == GooseAI.Type);
                // The daytime list gets the goose only on the lake level with AllDay on, using the
                // same weight as the outside list.
                if (isLake && GooseAI.AllDay && rarity > 0)
                {
                    daytime.Add(new SpawnableEnemyWithRarity(GooseAI.Type, rarity));
                }
                // These flags are reset on every landing, so the type always counts as an outside
                // enemy no matter which list spawned it.
                GooseAI.Type.isDaytimeEnemy = false;
                GooseAI.Type.isOutsideEnemy = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LakeNoodle] goose inject: " + e);
            }
        }

        /// <summary>
        /// Resolves the network reference and writes the pool tag; any failure is swallowed and
        /// leaves the goose untagged.
        /// </summary>
        internal static void Tag(NetworkObjectReference nor, int pool)
        {
            try
            {
                if (nor.TryGet(out var networkObject) && networkObject != null)
                {
                    GooseAI goose = networkObject.GetComponent<GooseAI>();
                    if (goose != null)
                    {
                        goose.powerPool = pool;
                    }
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnRandomDaytimeEnemy")]
        [HarmonyPostfix]
        private static void TagDay(RoundManager __instance)
        {
            try
            {
                if (!LakeLevel.IsCurrent)
                {
                    return;
                }
                foreach (EnemyAI spawnedEnemy in __instance.SpawnedEnemies)
                {
                    // Any untagged, non-companion goose not already recorded is treated as coming
                    // from this daytime spawn, because the whole SpawnedEnemies list is scanned
                    // after each call.
                    if (spawnedEnemy is GooseAI gooseAI && !daytimeSpawned.Contains(gooseAI) && gooseAI.powerPool == 0 && !gooseAI.companion)
                    {
                        daytimeSpawned.Add(gooseAI);
                        gooseAI.powerPool = 2;
                    }
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnRandomOutsideEnemy")]
        [HarmonyPostfix]
        private static void TagOut(RoundManager __instance)
        {
            try
            {
                foreach (EnemyAI spawnedEnemy in __instance.SpawnedEnemies)
                {
                    // Geese in daytimeSpawned are skipped so that a daytime goose is not retagged
                    // as outside.
                    if (spawnedEnemy is GooseAI { powerPool: 0 } gooseAI && !gooseAI.companion && !daytimeSpawned.Contains(gooseAI))
                    {
                        gooseAI.powerPool = 1;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A prefix runs while the goose is still in SpawnedEnemies, which the Contains check below
        /// depends on.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "DespawnEnemyGameObject")]
        [HarmonyPrefix]
        private static void PowerFix(RoundManager __instance, NetworkObjectReference enemyNetworkObject)
        {
            try
            {
                if (GooseAI.Type != null && enemyNetworkObject.TryGet(out var networkObject) && networkObject != null)
                {
                    GooseAI goose = networkObject.GetComponent<GooseAI>();
                    if (goose != null && __instance.SpawnedEnemies.Contains(goose))
                    {
                        float power = goose.enemyType.PowerLevel;
                        // For pool 2, power leaves the daytime total (floored at 0) and is added
                        // to outside. For example, PowerLevel 1 with daytime power 0.5 becomes 0,
                        // and outside power rises by 1. Pool 0 only adds to outside. Pool 1
                        // changes nothing.
                        if (goose.powerPool == 2)
                        {
                            __instance.currentDaytimeEnemyPower = Mathf.Max(0f, __instance.currentDaytimeEnemyPower - power);
                            __instance.currentOutsideEnemyPower += power;
                        }
                        else if (goose.powerPool == 0)
                        {
                            __instance.currentOutsideEnemyPower += power;
                        }
                        // Dropping the despawned goose keeps the set from holding removed
                        // instances.
                        daytimeSpawned.Remove(goose);
                    }
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(RoundManager), "RefreshEnemyVents")]
        [HarmonyPostfix]
        private static void Test(RoundManager __instance)
        {
            try
            {
                // The morning check has its own try block, so a failure there cannot block the
                // test spawn below.
                Morning(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LakeNoodle] goose morning: " + ex.Message);
            }
            try
            {
                if (!GooseAI.TestForce || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers || !LakeLevel.IsCurrent)
                {
                    return;
                }
                // The seed string is the per-landing key; a matching lastKey means the test goose
                // for this map already exists.
                string seed = StartOfRound.Instance.randomMapSeed.ToString();
                if (seed == lastKey)
                {
                    return;
                }
                // Searches up to 15 units around a point offset 18 units on both x and z from the
                // ship, across all NavMesh areas.
                if (NavMesh.SamplePosition(StartOfRound.Instance.elevatorTransform.position + new Vector3(18f, 0f, 18f), out var hit, 15f, NavMesh.AllAreas))
                {
                    lastKey = seed;
                    __instance.SpawnEnemyGameObject(hit.position, 0f, -1, GooseAI.Type);
                    Plugin.Log.LogInfo("[LakeNoodle] TEST goose spawned at " + hit.position);
                }
                else
                {
                    Plugin.Log.LogWarning("[LakeNoodle] TEST goose: no navmesh near the ship yet.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[LakeNoodle] goose test spawn: " + e);
            }
        }

        private static void Morning(RoundManager rm)
        {
            try
            {
                // Only the server starts the routine, and only on the lake level once the dungeon
                // is ready for all players.
                if (!GooseAI.AllDay || GooseAI.Rarity <= 0 || !rm.IsServer || !rm.dungeonFinishedGeneratingForAllPlayers || !LakeLevel.IsCurrent)
                {
                    return;
                }
                StartOfRound sor = StartOfRound.Instance;
                string key = sor.randomMapSeed + ":" + sor.gameStats.daysSpent;
                if (key != morningKey)
                {
                    morningKey = key;
                    // The coroutine runs on the RoundManager, so its lifetime is tied to that
                    // object.
                    rm.StartCoroutine(MorningRoutine(rm));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[LakeNoodle] goose morning: " + ex.Message);
            }
        }

        private static IEnumerator MorningRoutine(RoundManager rm)
        {
            // The delay is random, between 20 and 45 seconds. The conditions are checked again
            // after it because the round may have ended in the meantime.
            yield return new WaitForSeconds(UnityEngine.Random.Range(20f, 45f));
            if (rm == null || !LakeLevel.IsCurrent || StartOfRound.Instance.inShipPhase)
            {
                yield break;
            }
            // The spawn chance is Rarity/100 clamped to [0,1]. Rarity 30 gives a 30% chance, and
            // any value of 100 or more always spawns.
            if (UnityEngine.Random.value > Mathf.Clamp01(GooseAI.Rarity / 100f))
            {
                Plugin.Log.LogInfo("[LakeNoodle] morning geese: none this landing.");
                yield break;
            }
            // Refreshes outsideAINodes before reading them.
            rm.GetOutsideAINodes(true);
            GameObject[] nodes = rm.outsideAINodes;
            if (nodes == null || nodes.Length == 0)
            {
                yield break;
            }
            Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
            // Nodes more than 25 units from the ship are preferred. If none qualify, any non-null
            // node is used.
            List<GameObject> candidates = nodes.Where(n => n != null && Vector3.Distance(n.transform.position, ship) > 25f).ToList();
            if (candidates.Count == 0)
            {
                candidates = nodes.Where(n => n != null).ToList();
            }
            // The chosen node is snapped to the NavMesh within 6 units; if nothing is found, no
            // goose spawns.
            if (NavMesh.SamplePosition(candidates[UnityEngine.Random.Range(0, candidates.Count)].transform.position, out var hit, 6f, NavMesh.AllAreas))
            {
                NetworkObjectReference nor = rm.SpawnEnemyGameObject(hit.position, 0f, -1, GooseAI.Type);
                // The spawn count and daytime power are added here directly. Tagging pool 2 lets
                // PowerFix later move that power to outside, and because the tag is non-zero,
                // TagDay and TagOut leave it alone.
                GooseAI.Type.numberSpawned++;
                rm.currentDaytimeEnemyPower += GooseAI.Type.PowerLevel;
                Tag(nor, 2);
                Plugin.Log.LogInfo("[LakeNoodle] morning geese: a Canada Goose arrived at " + hit.position);
            }
        }
    }
}
