/*
 * Defines six scrap items, turns each into a networked item prefab when the plugin loads, and
 * wires them into level scrap tables. Register builds one Def per item, binds its spawn weight and
 * calls Build. Build creates the prefab: model, collider, audio, scan node and a grabbable
 * component chosen by kind, and the item is then registered with LethalLib. Two Harmony patches
 * finish the job. CopyVanilla copies animations and icons from vanilla items once StartOfRound
 * exists, and Inject rewrites the scrap list of each level just before it loads. The three small
 * item classes apply the mod's materials before the game's own Start runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace LakeNoodle;

internal static class LakeScrap
{
    /// <summary>
    /// min and max are the value range in displayed units, weight is the default spawn weight, w is
    /// its bound config entry, and item stays null if Build fails.
    /// </summary>
    internal class Def
    {
        public string id, name, model, kind;
        public int min, max, weight;
        public float lbs;
        public bool twoHanded, metal;
        public Vector3 rest, grab;
        public ConfigEntry<int> w;
        public Item item;
    }

    internal static readonly List<Def> Defs = new List<Def>();
    static bool allMoons;
    /// <summary>
    /// Read once at registration; Build clamps it to at least 1.
    /// </summary>
    static int stickDamage;

    internal static void Register(ConfigFile cfg)
    {
        allMoons = cfg.Bind("Scrap", "SpawnOnAllMoons", false, "Also add the six Lake Noodle scrap items to every other moon (same weights).").Value;
        stickDamage = cfg.Bind("Scrap", "HockeyStickDamage", 1, "Hockey Stick hit force (vanilla shovel = 1).").Value;
        // kind decides the component Build adds: "stick" becomes a Shovel subclass, "horn" becomes
        // a NoisemakerProp subclass, and anything else becomes a plain PhysicsProp.
        Defs.Add(new Def { id = "HockeyStick", name = "Hockey stick", model = "HockeyStick", kind = "stick", min = 40, max = 80, weight = 30, lbs = 6f, twoHanded = true, rest = new Vector3(0f, 0f, 90f) });
        Defs.Add(new Def { id = "MapleSyrupJug", name = "Maple syrup jug", model = "MapleSyrupJug", kind = "plain", min = 50, max = 110, weight = 40, lbs = 9f });
        Defs.Add(new Def { id = "PoutineBox", name = "Poutine", model = "PoutineBox", kind = "plain", min = 20, max = 60, weight = 45, lbs = 2f });
        Defs.Add(new Def { id = "IcedCoffeeCup", name = "Iced coffee", model = "IcedCoffeeCup", kind = "plain", min = 15, max = 45, weight = 50, lbs = 1f });
        Defs.Add(new Def { id = "NoodleStrainer", name = "Noodle strainer", model = "NoodleStrainer", kind = "plain", min = 30, max = 70, weight = 35, lbs = 4f, metal = true });
        Defs.Add(new Def { id = "SqueakyGoose", name = "Squeaky goose", model = "SqueakyGoose", kind = "horn", min = 35, max = 75, weight = 30, lbs = 2f });
        foreach (var d in Defs)
        {
            // The weight is bound before Build, so its config entry exists even for an item whose
            // build throws.
            d.w = cfg.Bind("Scrap", d.id + "Weight", d.weight, "Spawn weight of the " + d.name + " on 24 Lake Noodle (0 disables).");
            try { Build(d); }
            catch (Exception e) { Plugin.Log.LogError($"[LakeNoodle] scrap {d.id}: {e}"); }
        }
        // Applies the CopyVanilla and Inject patches declared in this class.
        new Harmony("alravio.lakenoodle.scrap").PatchAll(typeof(LakeScrap));
    }

    static void Build(Def d)
    {
        var go = NetworkPrefabs.CreateNetworkPrefab("LakeNoodle_" + d.id);
        int layer = LayerMask.NameToLayer("Props");
        go.layer = layer;
        // Assigning an undefined tag throws in Unity, so a missing tag is ignored and the prefab
        // keeps its default tag.
        try { go.tag = "PhysicsProp"; } catch { }

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "LakeNoodle_" + d.id;
        item.itemName = d.name;
        item.spawnPrefab = go;
        item.isScrap = true;
        // scrap value is shown at 0.4x, so store the pre-scaled range
        item.minValue = Mathf.RoundToInt(d.min / 0.4f);
        item.maxValue = Mathf.RoundToInt(d.max / 0.4f);
        // The hockey stick's 6 gives 1 + 6 / 105 ≈ 1.057.
        item.weight = 1f + d.lbs / 105f;
        item.twoHanded = d.twoHanded;
        item.twoHandedAnimation = d.twoHanded;
        item.canBeGrabbedBeforeGameStart = true;
        item.isConductiveMetal = d.metal;
        item.restingRotation = d.rest;
        item.verticalOffset = 0.05f;
        item.highestSalePercentage = 80;
        item.grabAnim = d.twoHanded ? "HoldLung" : "";
        item.dropSFX = LNAudio.Get(d.metal ? "item_drop_metal" : "item_drop_plastic");
        item.grabSFX = LNAudio.Get("item_drop_plastic");
        item.itemSpawnsOnGround = true;
        item.syncGrabFunction = false;
        item.syncUseFunction = false;
        item.syncDiscardFunction = false;
        item.syncInteractLRFunction = false;
        item.toolTips = d.kind == "stick" ? new[] { "Swing : [LMB]" }
            : d.kind == "horn" ? new[] { "Squeeze : [LMB]" }
            : new string[0];
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.holdButtonUse = d.kind == "stick";
        item.itemIsTrigger = false;
        item.saveItemVariable = false;
        item.isDefensiveWeapon = d.kind == "stick";

        // The model is built as children of the prefab root. The bounds below are taken from its
        // mesh filters.
        LNModels.Build(d.model, go.transform, layer, 1f, false, -1);

        var bounds = default(Bounds);
        bool first = true;
        // The mesh bounds are merged after shifting each by its local position. With no meshes the
        // bounds stay zero-sized at the origin.
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            Bounds b = mf.sharedMesh.bounds;
            b.center += mf.transform.localPosition;
            if (first) { bounds = b; first = false; }
            else bounds.Encapsulate(b);
        }
        var box = go.AddComponent<BoxCollider>();
        box.center = bounds.center;
        // Each axis is at least 0.15, so a flat or tiny model still gets a usable collider.
        box.size = Vector3.Max(bounds.size, Vector3.one * 0.15f);
        box.isTrigger = false;

        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 30f;

        // A child object on the ScanNode layer, centred on the model, carries a 0.6 trigger box
        // and the scan text.
        var scanGo = new GameObject("ScanNode");
        scanGo.transform.SetParent(go.transform, false);
        scanGo.layer = LayerMask.NameToLayer("ScanNode");
        scanGo.transform.localPosition = bounds.center;
        var scanBox = scanGo.AddComponent<BoxCollider>();
        scanBox.isTrigger = true;
        scanBox.size = Vector3.one * 0.6f;
        var scan = scanGo.AddComponent<ScanNodeProperties>();
        scan.headerText = d.name;
        scan.subText = "Value: ";
        scan.nodeType = 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;

        GrabbableObject grabbable;
        if (d.kind == "stick")
        {
            var stick = go.AddComponent<HockeyStickItem>();
            stick.shovelAudio = audio;
            // A configured force of 0 or less is raised to 1.
            stick.shovelHitForce = Mathf.Max(1, stickDamage);
            stick.reelUp = LNAudio.Get("stick_reel");
            stick.swing = LNAudio.Get("stick_swing");
            stick.hitSFX = LNAudio.Many(new[] { "stick_hit0", "stick_hit1", "stick_bonk" });
            grabbable = stick;
        }
        else if (d.kind == "horn")
        {
            // A second source for the distant honk clips. It has a wider range than the near
            // source, from 10 to 70.
            var farGo = new GameObject("FarAudio");
            farGo.transform.SetParent(go.transform, false);
            var far = farGo.AddComponent<AudioSource>();
            far.playOnAwake = false;
            far.spatialBlend = 1f;
            far.rolloffMode = AudioRolloffMode.Linear;
            far.minDistance = 10f;
            far.maxDistance = 70f;
            var horn = go.AddComponent<SqueakyGooseItem>();
            horn.noiseAudio = audio;
            horn.noiseAudioFar = far;
            horn.noiseSFX = LNAudio.Many(new[] { "squeak_honk0", "squeak_honk1", "squeak_honk2" });
            horn.noiseSFXFar = LNAudio.Many(new[] { "squeak_honk_far0", "squeak_honk_far1", "squeak_honk_far2" });
            horn.noiseRange = 60f;
            horn.minLoudness = 0.7f;
            horn.maxLoudness = 1f;
            horn.minPitch = 0.93f;
            horn.maxPitch = 1.07f;
            horn.useCooldown = 0.35f;
            grabbable = horn;
        }
        else
        {
            grabbable = go.AddComponent<LakeScrapItem>();
        }
        // These settings apply whichever component was chosen above.
        grabbable.itemProperties = item;
        grabbable.grabbable = true;
        grabbable.grabbableToEnemies = true;
        grabbable.isInFactory = true;
        grabbable.mainObjectRenderer = go.GetComponentInChildren<MeshRenderer>(true);
        // Only reached when every earlier step succeeded, so a failed item is never registered
        // and its d.item stays null.
        Items.RegisterItem(item);
        d.item = item;
    }

    // borrow animations, offsets and icons from the vanilla shovel / clown horn
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    static void CopyVanilla(StartOfRound __instance)
    {
        try
        {
            // Null-safe, because the item list may not be filled when Awake runs.
            var all = __instance.allItemsList?.itemsList;
            if (all == null) return;
            var shovel = all.FirstOrDefault(i => i != null && i.itemName == "Shovel");
            var clownHorn = all.FirstOrDefault(i => i != null && i.itemName == "Clown horn");
            var anyScrap = all.FirstOrDefault(i => i != null && i.isScrap && i.itemIcon != null);
            foreach (var d in Defs)
            {
                if (d.item == null) continue;
                // Plain items have no vanilla source and only receive the fallback icon.
                var src = d.kind == "stick" ? shovel : d.kind == "horn" ? clownHorn : null;
                if (src != null)
                {
                    d.item.grabAnim = src.grabAnim;
                    d.item.useAnim = src.useAnim;
                    d.item.pocketAnim = src.pocketAnim;
                    d.item.throwAnim = src.throwAnim;
                    // These overwrite the values Build set, so for the stick and the horn the
                    // vanilla item's handling wins.
                    d.item.twoHanded = src.twoHanded;
                    d.item.twoHandedAnimation = src.twoHandedAnimation;
                    d.item.holdButtonUse = src.holdButtonUse;
                    d.item.positionOffset = src.positionOffset;
                    d.item.rotationOffset = src.rotationOffset;
                    d.item.requiresBattery = false;
                    d.item.itemIcon = src.itemIcon;
                }
                // Any item still without an icon takes the icon of the first vanilla scrap item
                // that has one.
                if (d.item.itemIcon == null && anyScrap != null)
                    d.item.itemIcon = anyScrap.itemIcon;
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[LakeNoodle] scrap vanilla copy: " + e); }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
    [HarmonyPrefix]
    static void Inject(SelectableLevel newLevel)
    {
        try
        {
            if (newLevel == null) return;
            // A level with no scrap list gets an empty one so the items can still be added.
            var list = newLevel.spawnableScrap ?? (newLevel.spawnableScrap = new List<SpawnableItemWithRarity>());
            foreach (var d in Defs)
            {
                if (d.item == null) continue;
                // Earlier entries for the item are removed first, so loading the same level again
                // does not stack duplicates.
                list.RemoveAll(x => x != null && x.spawnableItem == d.item);
                // The configured weight applies only when the level spawns scrap and is the lake
                // moon or SpawnOnAllMoons is on; otherwise it is 0. A weight of 0 leaves the item
                // removed.
                int rarity = newLevel.spawnEnemiesAndScrap && (LakeLevel.Is(newLevel) || allMoons) ? d.w.Value : 0;
                if (rarity > 0) list.Add(new SpawnableItemWithRarity(d.item, rarity));
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[LakeNoodle] scrap inject: " + e); }
    }
}

internal static class ScrapLook
{
    /// <summary>
    /// A material failure is logged and the item still starts, with plain colours.
    /// </summary>
    internal static void Setup(GrabbableObject g)
    {
        LNCleanup.Normalize(g.gameObject);
        try { LNModels.ApplyMaterials(g.gameObject); }
        catch (Exception e) { Plugin.Log.LogError("scrap materials: " + e); }
    }
}

public class LakeScrapItem : PhysicsProp
{
    public override void Start()
    {
        // Setup runs before the base Start, so the materials are in place before the game's own
        // item setup.
        ScrapLook.Setup(this);
        base.Start();
    }
}

public class HockeyStickItem : Shovel
{
    public override void Start()
    {
        ScrapLook.Setup(this);
        base.Start();
    }
}

public class SqueakyGooseItem : NoisemakerProp
{
    public override void Start()
    {
        ScrapLook.Setup(this);
        base.Start();
    }
}
