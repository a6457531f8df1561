/*
 * Removes every tracked goose network object at round and session boundaries so none carry over.
 * Harmony hooks fire CleanAll when the ship leaves, when scene objects unload early, when the ship
 * resets and just before a disconnect. A scene-load handler does the same when the main menu or
 * company scene loads. Init must run once to install the hooks, and all of them share the Tracked
 * set. Normalize is a separate helper that clears hide flags on an object's hierarchy.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LakeNoodle;

/// <summary>Force despawn (or destroy) every tracked goose/goosewhite between rounds.</summary>
internal static class LNCleanup
{
    /// <summary>
    /// Entries can turn null once Unity destroys their object, so CleanAll skips them and prunes
    /// them.
    /// </summary>
    internal static readonly HashSet<NetworkBehaviour> Tracked = new();

    /// <summary>
    /// Clear the hide flags on every transform under the object.
    /// </summary>
    internal static void Normalize(GameObject go)
    {
        if (go == null) return;
        // Passing true includes inactive children, so hidden parts are cleared too.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.hideFlags = HideFlags.None;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    [HarmonyPostfix]
    private static void OnShipHasLeft() => CleanAll("ship has left");

    [HarmonyPatch(typeof(RoundManager), "UnloadSceneObjectsEarly")]
    [HarmonyPostfix]
    private static void OnUnloadSceneObjectsEarly() => CleanAll("UnloadSceneObjectsEarly");

    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    [HarmonyPostfix]
    private static void OnResetShip() => CleanAll("ResetShip");

    /// <summary>
    /// As a prefix this runs before the original Disconnect body, while the network session is
    /// still up.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPrefix]
    private static void OnDisconnect() => CleanAll("disconnect");

    internal static void CleanAll(string why)
    {
        int n = 0;
        // Iterates over a copy so the set can change during the loop without breaking the
        // enumerator.
        foreach (var nb in new List<NetworkBehaviour>(Tracked))
        {
            // Unity's null check also catches destroyed objects, so n counts only live geese.
            if (nb == null) continue;
            n++;
            try
            {
                var no = nb.NetworkObject;
                var nm = NetworkManager.Singleton;
                // Only the server may despawn, and Despawn(true) also destroys the object. A
                // client can only hide the renderers and wait for the server's despawn. Objects
                // that were never spawned are destroyed locally.
                if (no != null && no.IsSpawned)
                {
                    if (nm != null && nm.IsServer)
                        no.Despawn(true);
                    else
                        foreach (var r in nb.GetComponentsInChildren<Renderer>())
                            r.enabled = false;
                }
                else
                    Object.Destroy(nb.gameObject);
            }
            catch { }
        }
        // Destroy is deferred to the end of the frame, so objects destroyed in this call still
        // compare non-null here and are pruned by a later call.
        Tracked.RemoveWhere(x => x == null);
        if (n > 0) Plugin.Log.LogInfo($"[LakeNoodle] cleanup ({why}): {n} goose/geese.");
    }

    internal static void Init()
    {
        // Guards against patching twice and adding a second scene-load handler, which would run
        // cleanup twice per load.
        if (inited) return;
        inited = true;
        new Harmony("alravio.lakenoodle.cleanup").PatchAll(typeof(LNCleanup));
        SceneManager.sceneLoaded += (s, m) =>
        {
            if (s.name == "MainMenu" || s.name == "CompanyBuilding") CleanAll("scene loaded: " + s.name);
        };
    }

    private static bool inited;
}
