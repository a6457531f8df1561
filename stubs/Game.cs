// Stand-in for the host game's own types (global namespace, plus GameNetcodeStuff.PlayerControllerB):
// plain state the plug-in reads and writes, with the methods it calls or patches. Game data classes use
// public fields, as the game's serialised data does. Harmony targets are public, single-named and never
// inlined. The host's flow (loading, spawning, the terminal, the round) lives in the host-side code, not here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

// ---- Rounds, levels, the terminal ----

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public EndOfGameStats gameStats = new();
    public GameObject shipAnimatorObject;
    public Transform elevatorTransform;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public UnityEngine.Video.VideoPlayer screenLevelVideoReel;
    public bool allPlayersDead, inShipPhase = true, isChallengeFile, shipHasLanded;
    public int randomMapSeed;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShipHasLeft() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetShip() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetMapScreenInfoToCurrentLevel() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SwitchMapMonitorPurpose(bool displayInfo = false) { }
}

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public GameObject[] outsideAINodes = new GameObject[0];
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public List<EnemyAI> SpawnedEnemies = new();
    public RuntimeDungeon dungeonGenerator;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public float currentDaytimeEnemyPower, currentOutsideEnemyPower;
}

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    /// <summary>
    /// Disconnect does nothing here. In the game it ends the network session and returns to the
    /// main menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Disconnect() { }
}

public partial class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
}

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, LevelDescription, riskLevel, levelIconString;
    public int levelID, minScrap, maxScrap, minTotalScrapValue, maxTotalScrapValue;
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
    public float timeToArrive, DaySpeedMultiplier = 1f, spawnProbabilityRange, daytimeEnemiesProbabilityRange, factorySizeMultiplier = 1f;
    public bool planetHasTime, spawnEnemiesAndScrap, overrideWeather, levelIncludesSnowFootprints;
    public GameObject planetPrefab;
    public UnityEngine.Object videoReel;
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public AnimationCurve enemySpawnChanceThroughoutDay, outsideEnemySpawnChanceThroughDay, daytimeEnemySpawnChanceThroughDay;
    public OverrideEnemyRarity specialEnemyRarity;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType; public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem; public int rarity;
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
}

public class IntWithRarity
{
    public int id, rarity;
    public IntWithRarity(int id, int rarity, AnimationCurve curve = null) { this.id = id; this.rarity = rarity; }
}

public class IndoorMapType { public DungeonFlow dungeonFlow; }
public class OverrideEnemyRarity { }
public class SpawnableMapObject { }
public class SpawnableOutsideObjectWithRarity { }
public class RandomWeatherWithVariables { }
public class EndOfGameStats { public int daysSpent; }

public partial class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
}

public partial class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords = new TerminalKeyword[0]; }

public partial class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
}

public partial class TerminalNode : ScriptableObject
{
    public string displayText, creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType, itemCost, buyRerouteToMoon = -1, displayPlanetInfo = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class CompatibleNoun
{
    public TerminalKeyword noun; public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

// ---- Enemies ----

public enum CauseOfDeath { Unknown, Bludgeoning }

public partial class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public int spawnInGroupsOf = 1, MaxCount = 1, DiversityPowerLevel, numberSpawned;
    public float PowerLevel = 1f, stunTimeMultiplier = 1f, doorSpeedMultiplier = 1f, loudnessMultiplier = 1f, timeToPlayAudio, normalizedTimeInDayToLeave = 1f;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie = true, canBeStunned, canBeDestroyed, destroyOnDeath, canSeeThroughFog;
}

public class EnemyBehaviourState { public string name; }

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex, enemyHP = 3;
    public float AIIntervalTime = 0.2f, updatePositionThreshold, syncMovementSpeed;
    public bool isEnemyDead, isOutside;

    public virtual void Start() { agent = GetComponent<NavMeshAgent>(); }
    public virtual void Update() => TickAI();
    public virtual void DoAIInterval() { }
    public virtual void OnDestroy() { }
    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }
    public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>
    /// Here only the dead flag is set and the agent switched off, and destroy is ignored. In the
    /// game, passing true despawns the enemy object.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; if (agent) agent.enabled = false; }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);
    public void SwitchToBehaviourState(int stateIndex) { currentBehaviourStateIndex = stateIndex; }
    /// <summary>
    /// checkForPath is ignored here and true is always returned. In the game, passing true makes
    /// the method compute a NavMesh path and return false when the position cannot be reached.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (agent != null) agent.destination = position;
        return true;
    }
    /// <summary>
    /// Here the method refuses only a dead enemy, a null collider, a dead player or a player in the
    /// ship room, and both flags are ignored. The game also requires the player and enemy to be on
    /// the same side of the facility, unless overrideIsInsideFactoryCheck is set.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || other == null) return null;
        var p = other.GetComponent<PlayerControllerB>();
        return p != null && !p.isPlayerDead && !p.isInHangarShipRoom ? p : null;
    }
}

public partial class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public static class WalkieTalkie
{
    /// <summary>
    /// The body is empty here. In the game it plays the clip through active walkie-talkies near the
    /// source.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}

// ---- Items ----

public partial class Item : ScriptableObject
{
    public string itemName, grabAnim, useAnim, pocketAnim, throwAnim;
    public string[] toolTips = new string[0];
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public int minValue, maxValue, highestSalePercentage;
    public float weight = 1f, verticalOffset;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, isConductiveMetal, itemSpawnsOnGround = true;
    public bool syncGrabFunction, syncUseFunction, syncDiscardFunction, syncInteractLRFunction;
    public bool holdButtonUse, itemIsTrigger, saveItemVariable, isDefensiveWeapon, requiresBattery;
}

public partial class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public MeshRenderer mainObjectRenderer;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory;
    public float useCooldown;
    public virtual void Start() { }
}

public partial class PhysicsProp : GrabbableObject { }
public partial class LungProp : GrabbableObject { }

public partial class Shovel : GrabbableObject
{
    public AudioSource shovelAudio;
    public AudioClip reelUp, swing;
    public AudioClip[] hitSFX = new AudioClip[0];
    public int shovelHitForce = 1;
}

public partial class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio, noiseAudioFar;
    public AudioClip[] noiseSFX = new AudioClip[0], noiseSFXFar = new AudioClip[0];
    public float noiseRange, minLoudness, maxLoudness, minPitch, maxPitch;
}

// ---- Map markers and props ----

public partial class SpawnSyncedObject : MonoBehaviour { public GameObject spawnPrefab; }
public partial class RandomMapObject : MonoBehaviour { }

public partial class RandomScrapSpawn : MonoBehaviour
{
    public Transform spawnWithParent;
    public bool spawnedItemsCopyPosition;
    public float itemSpawnRange;
}

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public partial class EnemyVent : NetworkBehaviour { public Transform floorNode; }
public partial class BreakerBox : NetworkBehaviour { }

public partial class EntranceTeleport : NetworkBehaviour
{
    public Transform entrancePoint;
    public bool isEntranceToBuilding;
    public int entranceId;
    // True when the matching door (same id, other side) exists.
    public bool FindExitPoint()
    {
        // Here the method only reports whether a partner teleport exists. The game's version also
        // stores the partner's entrancePoint as this teleport's exit point.
        foreach (var t in FindObjectsOfType<EntranceTeleport>())
            if (t != this && t.entranceId == entranceId && t.isEntranceToBuilding != isEntranceToBuilding) return true;
        return false;
    }
}

public partial class InteractEvent : UnityEvent<PlayerControllerB> { }
public partial class InteractEventFloat : UnityEvent<float> { }

public partial class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true;
    public float timeToHold = 0.5f, cooldownTime = 1f;
    public string hoverTip, disabledHoverTip, holdTip;
    public Sprite hoverIcon, disabledHoverIcon;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onStopInteract = new(), onCancelAnimation = new(), onInteractEarlyOtherClients = new();
    public InteractEventFloat holdingInteractEvent = new();
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public Camera gameplayCamera;
        public AudioSource itemAudio;

        /// <summary>
        /// Only damageNumber is used here: health drops, is clamped at 0, and the player is marked
        /// dead. In the game, the other arguments drive the hurt sound, the network call, the death
        /// animation and the push on the body, and death goes through KillPlayer.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) { health = 0; isPlayerDead = true; }
        }
    }
}
