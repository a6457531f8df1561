/*
 * Registers the lake moon's content at plugin load and, optionally, lowers the landed ship on that
 * moon. Awake reads the volume and material settings, loads the embedded models and audio, then
 * runs each feature's registration on its own so that one failure only drops that feature. The
 * rest of the file is the legacy ship offset. A scene-load hook starts one persistent runner that
 * pushes the ship container down every frame and moves the ship navmesh down once. Scene unload,
 * the ship leaving and a disconnect each put both back.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using LethalLevelLoader;
using GameNetcodeStuff;
using Unity.Netcode;
using LethalLib.Modules;

namespace LakeNoodle;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    /// <summary>
    /// Starts at 1 and is replaced in Awake by the clamped config value, so anything that reads it
    /// earlier sees full volume.
    /// </summary>
    internal static float Volume = 1f;
    internal static bool HighQualityMaterials = true;
    void Awake()
    {
        Log = Logger;
        InitNetcodePatcher();
        // Values outside the range are pinned to it: a configured 3.5 becomes 2 and -1 becomes 0.
        Volume = Mathf.Clamp(Config.Bind("General", "Volume", 1f, "Volume multiplier for Lake Noodle sounds (goose, loons, camp PA, items), 0-2.").Value, 0f, 2f);
        HighQualityMaterials = Config.Bind("General", "HighQualityMaterials", true, "Procedural detail texture on Lake Noodle models. Set false if anything looks invisible or wrong (plain colours only).").Value;
        // content before any patching, so nothing half-applies if a resource is missing
        try { LNModels.Load(); LNAudio.Load(); }
        catch (Exception e) { Log.LogError("Lake Noodle: failed to load embedded models/audio: " + e); return; }
        // Each registration runs inside its own try, so an exception is logged under its label and
        // the remaining registrations still run.
        void Reg(string n, Action h) { try { h(); } catch (Exception e) { Log.LogError($"Lake Noodle: {n} failed: {e}"); } }
        Reg("moon", () => LakeLevel.Register(Config));
        Reg("ship height", () => ShipLandingFix.Init(Config));
        Reg("camp", () => CampBuilder.Init(Config));
        Reg("Canada Goose", () => GooseAI.Register(Config));
        Reg("scrap", () => LakeScrap.Register(Config));
        Reg("cabin interior", () => CabinInterior.Init(Config));
        Reg("monitor video", () => MonitorVideo.Init());
        LakeLevel.AllEnemies = Config.Bind("Spawns", "AllEnemies", true, "24 Lake Noodle can spawn every enemy found on any other moon (vanilla + modded), at balanced mid-tier weights. false = Vow's list only.");
        LNCleanup.Init();
        Log.LogInfo("Lake Noodle " + MyPluginInfo.PLUGIN_VERSION + " loaded.");
    }

    // required boilerplate so NGO wires our [ClientRpc]/[NetworkVariable] methods
    static void InitNetcodePatcher()
    {
        // Walks every type in this assembly and invokes each non-public static or instance method
        // marked RuntimeInitializeOnLoadMethod, with no target and no arguments. It runs first in
        // Awake, before any feature is registered.
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    m.Invoke(null, null);
    }
}

internal static class ShipLandingFix
{
    internal const float DefaultLowerBy = 0.9f;
    internal static ConfigEntry<bool> EnableEntry;
    internal static ConfigEntry<float> LowerByEntry;
    static ShipLandingRunner runner;
    internal static float LowerBy
    {
        get
        {
            // Reads 0 when the offset is switched off or not yet bound, and Loaded treats 0 as "do
            // nothing".
            if (EnableEntry == null || !EnableEntry.Value) return 0f;
            float v = LowerByEntry != null ? LowerByEntry.Value : DefaultLowerBy;
            // A NaN or infinite config value falls back to 0.9; the result is then clamped, so 5
            // becomes 3 and -1 becomes 0.
            if (float.IsNaN(v) || float.IsInfinity(v)) v = DefaultLowerBy;
            return Mathf.Clamp(v, 0f, 3f);
        }
    }
    internal static void Init(ConfigFile config)
    {
        EnableEntry = config.Bind("Ship", "EnableLegacyShipOffset", false,
            "LEGACY, leave off. Moves the ship down by LegacyLowerBy every frame; this makes the ship vibrate. The camp is built at the right height without it.");
        LowerByEntry = config.Bind("Ship", "LegacyLowerBy", DefaultLowerBy,
            "Only used when EnableLegacyShipOffset is true (metres, 0-3).");
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
        // Restores only when the scene being unloaded is the one the runner started on, so
        // unloading any other scene leaves the offset in place.
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += s =>
        {
            if (runner != null && s.handle == sceneHandle) runner.Restore("scene unloaded");
        };
        // PatchAll on this type applies the ShipLeft postfix and the Disconnect prefix below.
        new Harmony("alravio.lakenoodle.shipheight").PatchAll(typeof(ShipLandingFix));
    }
    /// <summary>
    /// Handle of the level scene last passed to Begin; it stays -1 until the first lowered landing.
    /// </summary>
    static int sceneHandle = -1;

    static void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || !LakeLevel.IsCurrent) return;
        // Only the scene named by the current level counts, so other scenes loaded during the same
        // round are ignored.
        if (scene.name != sor.currentLevel.sceneName || sor.shipAnimatorObject == null) return;
        if (LowerBy <= 0f)
        {
            Plugin.Log.LogInfo("[Landing] Lake Noodle ship offset disabled: the ship stays at its vanilla animation height, the camp terrain pad is raised instead.");
            return;
        }
        if (runner != null && runner.Active) return;   // loading screens etc.
        // The runner is created once on a DontDestroyOnLoad object, so it survives the level
        // unloading and is reused by every later landing.
        if (runner == null)
        {
            var go = new GameObject("LakeNoodleShipLandingFix");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<ShipLandingRunner>();
        }
        sceneHandle = scene.handle;
        runner.Begin(sor.shipAnimatorObject.transform, scene, LowerBy);
    }

    internal static void RestoreAll(string why)
    {
        if (runner != null) runner.Restore(why);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    [HarmonyPostfix]
    static void ShipLeft()
    {
        RestoreAll("ship has left");
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    [HarmonyPrefix]
    static void Disconnect() { RestoreAll("disconnect"); }
}

// LateUpdate = after the Animator and the landing StartCoroutine have both written
// the ship for this frame; we then lower that state and write it back. Terrain renders
// later in the frame, so the ship draws at the lowered height within the same frame.
internal class ShipLandingRunner : MonoBehaviour
{
    /// <summary>
    /// lastBase is the unlowered position that a frame started from, and lastWritten is the lowered
    /// position this runner wrote. Comparing the current position with lastWritten shows whether
    /// anything else has moved the ship since.
    /// </summary>
    Transform ship, nav;
    Vector3 navOriginal, lastWritten, lastBase;
    float amount, navApplied;
    bool haveLast, logged;
    internal bool Active { get; private set; }

    internal void Begin(Transform shipContainer, UnityEngine.SceneManagement.Scene scene, float lowerBy)
    {
        ship = shipContainer;
        amount = lowerBy;
        haveLast = false;
        logged = false;
        nav = null;
        navApplied = 0f;
        Active = true;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                if (tr.name == "PlayerShipNavmesh" && !tr.IsChildOf(ship)) { nav = tr; break; }
        if (nav != null)
        {
            // The local position is saved before the world-space shift, so Restore can return it
            // exactly.
            navOriginal = nav.localPosition;
            nav.position -= Vector3.up * amount;
            navApplied = amount;
        }
        Plugin.Log.LogInfo($"[Landing] Lake Noodle ship: lowering by {amount:F2} m ([Ship] LowerBy).");
    }

    void LateUpdate()
    {
        if (!Active) return;
        if (ship == null) { Active = false; return; }
        if (amount <= 0f) return;
        Vector3 cur = ship.localPosition;
        // If the ship still holds last frame's write, nothing else moved it, and the old base is
        // reused so the offset is not applied twice. For example, with base y 10 and amount 0.9
        // the runner writes 9.1 and keeps writing 9.1. If the animator then writes 10.5, that
        // becomes the base and 9.6 is written.
        Vector3 baseState = (haveLast && (cur - lastWritten).sqrMagnitude < 1e-8f)
            ? lastBase
            : cur;
        Vector3 want = baseState - Vector3.up * amount;
        // The threshold 1e-8 on the squared distance is 0.1 mm, so the transform is not rewritten
        // when it already sits at the target.
        if ((cur - want).sqrMagnitude > 1e-8f)
            ship.localPosition = want;
        lastBase = baseState;
        lastWritten = want;
        haveLast = true;
        // Logged once per Begin, in the first LateUpdate after the round reports that the ship has
        // landed.
        if (!logged && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
        {
            logged = true;
            Plugin.Log.LogInfo($"[Landing] Lake Noodle ship landed: local Y {baseState.y:F3} -> {want.y:F3}, world Y {ship.position.y:F3}.");
        }
    }

    internal void Restore(string why)
    {
        if (!Active) return;
        Active = false;
        // The ship goes back to its base only if it still holds this runner's last write; a
        // position written by anything else since then is left alone.
        if (ship != null && haveLast && (ship.localPosition - lastWritten).sqrMagnitude < 1e-8f)
            ship.localPosition = lastBase;
        if (nav != null && navApplied != 0f)
            nav.localPosition = navOriginal;
        Plugin.Log.LogInfo($"[Landing] Lake Noodle ship offset restored ({why}).");
        // The references are cleared, but the component and its object stay alive for the next
        // Begin.
        ship = null;
        nav = null;
        haveLast = false;
    }
}
