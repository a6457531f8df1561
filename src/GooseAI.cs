/*
 * Registers a configurable outdoor goose enemy and runs its behaviour. Register copies config
 * values into static fields, builds the network prefab at runtime (model parts, trigger hitbox,
 * scan node, two 3D audio sources, nav agent) and hands an EnemyType to LethalLib before applying
 * the GooseSpawns patches. At runtime the owner steps a three-state machine in DoAIInterval,
 * patrol to warn to charge, with cooldowns that lead back to patrol. Entering a charge rallies
 * nearby geese through JoinFlock. On the host, a freshly spawned goose may spawn gaggle
 * companions, and a static flag plus the companion field stop those companions from rolling their
 * own gaggle. Damage is applied on the pecked player's own client, and sounds go out to every
 * client through RPCs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LakeNoodle
{
    /// <summary>
    /// Canada Goose outdoor hazard. Patrols outdoors; hisses as a warning, then charges
    /// and honks. Pecks hurt. Killable.
    /// </summary>
    public class GooseAI : EnemyAI
    {
        /// <summary>
        /// These are read once in Register and shared by every goose instance, so config edits made
        /// after registration do not reach running geese.
        /// </summary>
        internal static int Rarity;
        internal static int Damage;
        internal static int Hp;
        internal static float Speed;
        internal static float ChargeSpeed;
        internal static float WarnRange;
        internal static float ChargeRange;
        internal static bool AllMoons;
        internal static bool TestForce;
        internal static bool AllDay;
        internal static int MaxGeese;
        internal static float GaggleChance;
        internal static int GaggleMin;
        internal static int GaggleMax;

        /// <summary>
        /// Set by MaybeGaggle on geese it spawns, so their own Start skips the gaggle roll.
        /// </summary>
        internal bool companion;          // part of a gaggle: no chain spawns
        internal int powerPool;
        /// <summary>
        /// True only while MaybeGaggle is spawning companions, so a companion whose Start runs
        /// during that loop cannot start a gaggle of its own.
        /// </summary>
        private static bool spawningCompanions;

        internal static EnemyType Type;
        internal static void Register(ConfigFile cfg)
        {
            Rarity = cfg.Bind("CanadaGoose", "Rarity", 60,
                "Outdoor spawn weight on 24 Lake Noodle (0 disables).").Value;
            AllMoons = cfg.Bind("CanadaGoose", "SpawnOnAllMoons", false,
                "Also add the goose to every other moon's outdoor list with the same Rarity.").Value;
            Damage = cfg.Bind("CanadaGoose", "Damage", 12, "Damage per peck.").Value;
            Speed = cfg.Bind("CanadaGoose", "Speed", 3.2f, "Patrol speed (m/s).").Value;
            ChargeSpeed = cfg.Bind("CanadaGoose", "ChargeSpeed", 7.5f, "Charge speed (m/s).").Value;
            Hp = cfg.Bind("CanadaGoose", "HP", 4, "Hits to kill (shovel = 1).").Value;
            WarnRange = cfg.Bind("CanadaGoose", "WarnRange", 14f,
                "Distance at which it starts hissing.").Value;
            ChargeRange = cfg.Bind("CanadaGoose", "ChargeRange", 9f,
                "If you are still this close after the hiss, it charges.").Value;
            AllDay = cfg.Bind("CanadaGoose", "AllDay", true,
                "24 Lake Noodle: Canada Geese can also spawn during the day (as daytime enemies, from landing until dusk), not only in the evening.").Value;
            MaxGeese = cfg.Bind("CanadaGoose", "MaxCount", 10,
                "Maximum Canada Geese alive/spawned per day (vanilla was 4).").Value;
            GaggleChance = cfg.Bind("CanadaGoose", "GaggleChance", 0.35f,
                "Chance that a naturally spawned Canada Goose arrives as a gaggle with companions.").Value;
            GaggleMin = cfg.Bind("CanadaGoose", "GaggleMin", 3,
                "Smallest gaggle size (including the original goose).").Value;
            GaggleMax = cfg.Bind("CanadaGoose", "GaggleMax", 5,
                "Largest gaggle size (including the original goose).").Value;
            TestForce = cfg.Bind("Testing", "TestForceSpawn", false,
                "TESTING: spawn a Canada Goose near the ship on every landing on 24 Lake Noodle.").Value;
            var prefab = NetworkPrefabs.CreateNetworkPrefab("LakeNoodle_CanadaGoose");

            // Adds an AudioSource to the prefab root that is fully 3D, does not play on awake, has
            // no doppler and fades linearly from 3 m to the given maximum. Both the sfx and voice
            // sources share the root object.
            AudioSource Src(float max)
            {
                var s = prefab.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                s.dopplerLevel = 0f;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.minDistance = 3f;
                s.maxDistance = max;
                return s;
            }

            var enemiesLayer = LayerMask.NameToLayer("Enemies");
            prefab.layer = enemiesLayer;
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "LakeNoodle_CanadaGoose";
            Type = type;
            type.enemyName = "Canada Goose";
            type.enemyPrefab = prefab;
            // Constant curves of 1 keep the spawn probability and falloff unchanged at any point
            // in the day.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            type.spawnInGroupsOf = 1;
            type.PowerLevel = 1f;
            // Clamped to at least 1: a MaxCount setting of 0 or below still gives a cap of 1.
            // MaybeGaggle reads this cap to size gaggles.
            type.MaxCount = Mathf.Max(1, MaxGeese);
            type.DiversityPowerLevel = 1;
            type.isOutsideEnemy = true;
            type.isDaytimeEnemy = false;
            type.canDie = true;
            type.canBeStunned = true;
            type.canBeDestroyed = true;
            type.destroyOnDeath = false;
            type.stunTimeMultiplier = 1f;
            type.doorSpeedMultiplier = 1f;
            type.canSeeThroughFog = false;
            type.loudnessMultiplier = 1f;
            type.timeToPlayAudio = 0.5f;
            type.normalizedTimeInDayToLeave = 1f;

            // Returns the named part transforms that Animate rotates. The eye below falls back to
            // the root when no "neck" part exists.
            var parts = LNModels.Build("CanadaGoose", prefab.transform, enemiesLayer, 1f, false);
            // Trigger box 0.9 × 1.3 × 1.6, centred 0.6 up and 0.1 forward. Its collision detector
            // forwards touches to the GooseAI once that component exists further down.
            var hitbox = new GameObject("Hitbox");
            hitbox.transform.SetParent(prefab.transform, false);
            hitbox.layer = enemiesLayer;
            var hb = hitbox.AddComponent<BoxCollider>();
            hb.isTrigger = true;
            hb.center = new Vector3(0, 0.6f, 0.1f);
            hb.size = new Vector3(0.9f, 1.3f, 1.6f);
            var hbDetect = hitbox.AddComponent<EnemyAICollisionDetect>();
            // Scan node 1 m above the root, scannable from 1 to 60 m with line of sight.
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(prefab.transform, false);
            scan.layer = LayerMask.NameToLayer("ScanNode");
            scan.transform.localPosition = new Vector3(0, 1f, 0);
            var scanCol = scan.AddComponent<BoxCollider>();
            scanCol.isTrigger = true;
            scanCol.size = Vector3.one;
            var scanProps = scan.AddComponent<ScanNodeProperties>();
            scanProps.headerText = "Canada Goose";
            scanProps.subText = "Do not make eye contact";
            scanProps.nodeType = 1;
            scanProps.minRange = 1;
            scanProps.maxRange = 60;
            scanProps.requiresLineOfSight = true;
            scanProps.creatureScanID = -1;

            var sfx = Src(35f);
            var voice = Src(60f);

            // Starts at patrol Speed, but DoAIInterval overwrites the speed on every interval to
            // suit the current state.
            var agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            agent.radius = 0.4f;
            agent.height = 1.3f;
            agent.speed = Speed;
            agent.angularSpeed = 400;
            agent.acceleration = 14;
            agent.stoppingDistance = 0.3f;

            // Added but disabled, because all motion is driven procedurally in Animate.
            var animator = prefab.AddComponent<Animator>();
            animator.enabled = false;

            // Kinematic, with no gravity: the NavMeshAgent moves the body, while the rigidbody
            // lets the trigger hitbox raise contact events.
            var rb = prefab.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            var ai = prefab.AddComponent<GooseAI>();
            ai.enemyType = type;
            ai.creatureSFX = sfx;
            ai.creatureVoice = voice;
            ai.creatureAnimator = animator;
            // Every state timer in DoAIInterval drops by this 0.2 s per interval, so the 2.4 s
            // patrol warning lasts 12 intervals.
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.2f;
            ai.syncMovementSpeed = 0.15f;
            ai.enemyHP = Hp;
            ai.isOutside = true;
            ai.parts = parts;
            ai.eye = parts.TryGetValue("neck", out var eyeT) ? eyeT : prefab.transform;
            // The order sets the state indices used everywhere: 0 patrol, 1 warn, 2 charge.
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "Patrol" },
                new EnemyBehaviourState { name = "Warn" },
                new EnemyBehaviourState { name = "Charge" },
            };
            hbDetect.mainScript = ai;

            var tn = ScriptableObject.CreateInstance<TerminalNode>();
            tn.name = "LakeNoodleGooseTN";
            tn.creatureName = "Canada Goose";
            tn.clearPreviousText = true;
            tn.maxCharactersToType = 35;
            tn.displayText =
                "CANADA GOOSE\n\nSigurd's danger level: 40% (higher if you have snacks)\n\n" +
                "Branta canadensis noodleheadii. A large, loud, deeply territorial waterfowl found around 24-Lake Noodle. " +
                "It hisses as a final warning. If you stay, it charges, honking loud enough to bring every other creature over to watch. " +
                "Pecks hurt. It is not afraid of you. Walk away calmly, eh.\n\n";
            var kw = ScriptableObject.CreateInstance<TerminalKeyword>();
            kw.name = "LakeNoodleGooseTK";
            kw.word = "canada goose";

            // Registered with weight 0 and LevelTypes.None, so this call by itself places the
            // goose on no level's spawn list.
            Enemies.RegisterEnemy(type, 0,
                LethalLib.Modules.Levels.LevelTypes.None, Enemies.SpawnType.Outside, tn, kw);
            new Harmony("alravio.lakenoodle.goose").PatchAll(typeof(GooseSpawns));
        }

        /// <summary>
        /// Maps part names to transforms. It is filled at prefab build time, or rebuilt in Start
        /// when an instance arrives without it.
        /// </summary>
        public Dictionary<string, Transform> parts;
        private float warnTimer;
        private float chargeTimer;
        private float honkTimer;
        private float peckCooldown;
        private float patrolTimer;
        private float cooldown;
        private float anim;
        private float roundCheck;
        private float spawnedAt;
        private PlayerControllerB prey;
        private Vector3 lastPos;
        /// <summary>
        /// Static and shared by all geese. It maps a player client id to the Time.time of that
        /// player's last peck.
        /// </summary>
        private static readonly Dictionary<ulong, float> lastPeckAt = new Dictionary<ulong, float>();

        public override void Start()
        {
            // Adds this goose to LNCleanup.Tracked; OnDestroy removes it again, so the list holds
            // only geese that still exist.
            LNCleanup.Normalize(gameObject);
            LNCleanup.Tracked.Add(this);
            spawnedAt = Time.time;
            try { LNModels.ApplyMaterials(gameObject); }
            catch (System.Exception e) { Plugin.Log.LogError($"goose materials: {e}"); }
            // A Dictionary field is not serialized by Unity, so instantiated copies arrive with it
            // null. It is rebuilt from the LNRenderKeys children with the prefix stripped, so
            // "CanadaGoose_neck" becomes "neck".
            if (parts == null)
            {
                parts = new Dictionary<string, Transform>();
                foreach (var k in GetComponentsInChildren<LNRenderKeys>(true))
                    parts[k.name.Replace("CanadaGoose_", "")] = k.transform;
            }
            base.Start();
            try
            {
                // Routes every audio source on the goose through the local player's item audio
                // mixer group. Any failure is ignored, because it only affects mixing.
                var lp = GameNetworkManager.Instance?.localPlayerController;
                if (lp != null && lp.itemAudio != null)
                    foreach (var s in GetComponentsInChildren<AudioSource>(true))
                        s.outputAudioMixerGroup = lp.itemAudio.outputAudioMixerGroup;
            }
            catch { }
            lastPos = transform.position;
            Plugin.Log.LogInfo($"[LakeNoodle] Canada Goose spawned at {transform.position} ({(IsServer ? "host" : "client")}{(companion ? ", gaggle companion" : "")}).");
            // Only the host rolls for a gaggle, and only for a goose that is neither a companion
            // nor spawned during a companion loop.
            if (IsServer && !companion && !spawningCompanions)
            {
                try { MaybeGaggle(); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[LakeNoodle] goose gaggle: {e.Message}"); }
            }
        }

        /// <summary>
        /// Host-only: when this goose arrives as the scout of a gaggle, spawn a few companions
        /// nearby. Capped by enemyType.MaxCount, so it never stacks unlimited geese per moon.
        /// </summary>
        private void MaybeGaggle()
        {
            // A roll passes when Random.value is at or below GaggleChance, so with 0.35 about a
            // third of geese try to bring companions.
            if (GaggleChance <= 0f || UnityEngine.Random.value > GaggleChance)
                return;

            // The integer Range excludes its upper bound: GaggleMin 3 and GaggleMax 5 give
            // Range(3, 6), a size of 3 to 5. A minimum below 2 is raised to 2, and a maximum below
            // the minimum collapses to the minimum.
            int size = UnityEngine.Random.Range(Mathf.Max(2, GaggleMin), Mathf.Max(GaggleMin, GaggleMax) + 1);
            int bodies = size - 1; // this goose counts as one of the bodies
            int alive = FindObjectsOfType<GooseAI>().Count(g => g != null && !g.isEnemyDead);
            // Room is the cap minus the larger of today's spawn count and the geese now alive.
            // With MaxCount 10, 8 spawned and 6 alive, room is 2, so a size-5 gaggle (4
            // companions) spawns only 2.
            int room = Mathf.Max(0, enemyType.MaxCount - Mathf.Max(enemyType.numberSpawned, alive));
            int toSpawn = Mathf.Min(bodies, room);
            if (toSpawn <= 0)
            {
                Plugin.Log.LogInfo("[LakeNoodle] goose gaggle skipped: MaxCount reached.");
                return;
            }

            int spawned = 0;
            spawningCompanions = true;
            try
            {
            // Allows up to four placement attempts per wanted companion, so 3 companions get at
            // most 12 tries. Failed attempts only consume tries.
            for (int tries = 0; tries < toSpawn * 4 && spawned < toSpawn; tries++)
            {
                // Random-ish nearby NavMesh point within ~3-7 m of the scout.
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(3f, 7f);
                var want = transform.position + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                // Snaps the random point to the NavMesh within 3 m, then rejects it if it lies
                // more than 2.5 m above or below the scout.
                if (!NavMesh.SamplePosition(want, out var hit, 3f, NavMesh.AllAreas))
                    continue;
                if (Mathf.Abs(hit.position.y - transform.position.y) > 2.5f)
                    continue;
                // reject points the scout cannot reach by a complete path
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                    continue;

                // Spawns with a random facing. The spawned goose is tagged as a gaggle companion.
                var spawnedRef = RoundManager.Instance.SpawnEnemyGameObject(
                    hit.position, UnityEngine.Random.Range(0f, 360f), -1, enemyType);
                GooseSpawns.Tag(spawnedRef, GooseSpawns.Kind.GaggleCompanion);
                // The day count is raised only when the reference resolves to a NetworkObject, so
                // an unresolved spawn is not counted as a companion.
                spawnedRef.TryGet(out var no);
                if (no != null)
                {
                    var goose = no.GetComponent<GooseAI>();
                    if (goose != null) goose.companion = true;
                    enemyType.numberSpawned++;                    // count against the day cap
                    spawned++;
                }
            }
            }
            finally
            {
                // Runs even if a spawn throws. If it did not, the flag would stay set and no later
                // goose could roll a gaggle.
                spawningCompanions = false;
            }
            Plugin.Log.LogInfo($"[LakeNoodle] goose gaggle spawned: {spawned + 1} geese at {transform.position} ({spawned} companions; geese spawned today {enemyType.numberSpawned}/{enemyType.MaxCount}).");
        }

        /// <summary>A nearby goose joins the fight against the given player.</summary>
        internal void JoinFlock(PlayerControllerB p)
        {
            // Ignores dead geese, non-owners, a null player and geese already charging. The short
            // random warning of 0.8 to 1.8 s staggers when the rallied geese charge.
            if (isEnemyDead || !IsOwner || p == null || currentBehaviourStateIndex == 2) return;
            prey = p;
            warnTimer = UnityEngine.Random.Range(0.8f, 1.8f);
            SwitchToBehaviourState(1);
            HissClientRpc();
        }

        /// <summary>
        /// Always passes true and ignores the enable argument, so the base class never hides this
        /// goose's mesh.
        /// </summary>
        public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
        {
            base.EnableEnemyMesh(true, overrideDoNotSet, tamperWithMeshes);
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Dead geese, and rounds where every player has died, take no further steps.
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
                return;

            switch (currentBehaviourStateIndex)
            {
                case 0: // PATROL
                    agent.speed = Speed;
                    // The cooldown counts down only while patrolling. It is set to 6 s after a
                    // warning that did not escalate and to 10 s after a charge, and it blocks new
                    // targets until it runs out.
                    cooldown -= AIIntervalTime;
                    var spotted = ClosestOutsidePlayer(out float dist);
                    if (spotted != null && dist < WarnRange && cooldown <= 0f)
                    {
                        prey = spotted;
                        warnTimer = 2.4f;
                        SwitchToBehaviourState(1);
                        HissClientRpc();
                        break;
                    }
                    patrolTimer -= AIIntervalTime;
                    // Picks a new random outside node when the 6 to 12 s timer runs out, or when
                    // the goose comes within 1 m of its current destination.
                    if (patrolTimer <= 0f || (agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 1f))
                    {
                        patrolTimer = UnityEngine.Random.Range(6f, 12f);
                        var nodes = RoundManager.Instance.outsideAINodes;
                        if (nodes != null && nodes.Length > 0)
                        {
                            var node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                            if (node != null)
                                SetDestinationToPosition(node.transform.position, true);
                        }
                    }
                    break;

                case 1: // WARN: stop and hiss
                    // While warning, the goose creeps at 0.4 m/s while facing toward its prey.
                    agent.speed = 0.4f;
                    warnTimer -= AIIntervalTime;
                    if (prey != null)
                        SetDestinationToPosition(prey.transform.position, false);
                    if (warnTimer <= 0f)
                    {
                        // charge only if the threat is still there
                        if (prey != null && Alive(prey) && !prey.isInsideFactory &&
                            Vector3.Distance(prey.transform.position, transform.position) < ChargeRange)
                        {
                            chargeTimer = 12f;
                            honkTimer = 0f;
                            SwitchToBehaviourState(2);
                            // Rallying happens only on the step from warning to charge, and not
                            // when a hit starts the charge.
                            RallyFlock(prey);
                        }
                        else
                        {
                            cooldown = 6f;
                            SwitchToBehaviourState(0);
                        }
                    }
                    break;

                case 2: // CHARGE
                    agent.speed = ChargeSpeed;
                    chargeTimer -= AIIntervalTime;
                    honkTimer -= AIIntervalTime;
                    // The charge ends when the prey is gone, dead, indoors or in the ship room,
                    // when 12 s have passed, or when the prey is more than 32 m away.
                    if (prey == null || !Alive(prey) || prey.isInsideFactory || prey.isInHangarShipRoom ||
                        chargeTimer <= 0f || Vector3.Distance(prey.transform.position, transform.position) > 32f)
                    {
                        cooldown = 10f;
                        prey = null;
                        SwitchToBehaviourState(0);
                        break;
                    }
                    SetDestinationToPosition(prey.transform.position, false);
                    if (honkTimer <= 0f)
                    {
                        // Honks every 1.2 to 2.2 s. Index 4 plays the big honk; 0 to 3 play the
                        // normal ones. Each honk is also a game noise with a 28 m radius at 0.9
                        // loudness.
                        honkTimer = UnityEngine.Random.Range(1.2f, 2.2f);
                        HonkClientRpc(UnityEngine.Random.Range(0, 5));
                        RoundManager.Instance.PlayAudibleNoise(transform.position, 28f, 0.9f, 0, false, 0);
                    }
                    break;
            }
        }

        private void RallyFlock(PlayerControllerB p)
        {
            // geese within 14m of this fight join in too
            foreach (var goose in FindObjectsOfType<GooseAI>())
            {
                if (goose == null || goose == this) continue;
                if (Vector3.Distance(goose.transform.position, transform.position) < 14f)
                    goose.JoinFlock(p);
            }
        }

        private static bool Alive(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead;

        /// <summary>
        /// When no player qualifies, this returns null with best left at 9999, which fails the
        /// WarnRange check in patrol.
        /// </summary>
        private PlayerControllerB ClosestOutsidePlayer(out float best)
        {
            best = 9999f;
            PlayerControllerB chosen = null;
            var all = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < all.Length; i++)
            {
                var p = all[i];
                if (!Alive(p) || p.isInsideFactory || p.isInHangarShipRoom) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; chosen = p; }
            }
            return chosen;
        }

        public override void Update()
        {
            // Once a second, the host despawns the goose if the round object is missing, or if the
            // ship phase has begun and the goose is more than 15 s old. The return skips
            // base.Update on that frame.
            roundCheck -= Time.deltaTime;
            if (roundCheck <= 0f)
            {
                roundCheck = 1f;
                var sor = StartOfRound.Instance;
                if (IsServer && NetworkObject != null && NetworkObject.IsSpawned &&
                    (sor == null || (sor.inShipPhase && Time.time - spawnedAt > 15f)))
                {
                    NetworkObject.Despawn();
                    return;
                }
            }
            base.Update();
            peckCooldown -= Time.deltaTime;
            Animate(Time.deltaTime);
        }

        private void Animate(float dt)
        {
            if (parts == null) return;
            if (isEnemyDead)
            {
                // A dead goose has its body's parent eased toward an 80° roll while keeping its
                // yaw, so it tips onto its side.
                if (parts.TryGetValue("body", out var body))
                    body.parent.localRotation = Quaternion.Slerp(body.parent.localRotation, Quaternion.Euler(0, transform.eulerAngles.y, 80), dt * 3f);
                return;
            }
            // Speed comes from the position change this frame, with dt floored to avoid dividing
            // by zero. At 3.2 m/s the gait phase advances 3.2 × 3.2 = 10.24 rad/s. The clamp keeps
            // a resting goose's phase moving at 0.5 × 3.2.
            float speed = (transform.position - lastPos).magnitude / Mathf.Max(dt, 0.0001f);
            lastPos = transform.position;
            anim += dt * Mathf.Clamp(speed, 0.5f, 8f) * 3.2f;
            int state = currentBehaviourStateIndex;
            if (parts.TryGetValue("neck", out var neck))
                neck.localRotation = Quaternion.Slerp(neck.localRotation,
                    state == 2 ? Quaternion.Euler(58 + Mathf.Sin(anim * 2f) * 6, 0, 0)
                    : state == 1 ? Quaternion.Euler(35 + Mathf.Sin(Time.time * 22f) * 2f, 0, 0)
                    : Quaternion.Euler(Mathf.Sin(anim * 0.5f) * 8, 0, 0), dt * 8f);
            // During a charge the wings flap ±55°. While warning they are held spread at 35°, and
            // they fold to 0° on patrol. Left and right are mirrored.
            float wing = state == 2 ? Mathf.Sin(Time.time * 18f) * 55f : (state == 1 ? 35f : 0f);
            if (parts.TryGetValue("wingL", out var wl)) wl.localRotation = Quaternion.Slerp(wl.localRotation, Quaternion.Euler(0, 0, -wing), dt * 12f);
            if (parts.TryGetValue("wingR", out var wr)) wr.localRotation = Quaternion.Slerp(wr.localRotation, Quaternion.Euler(0, 0, wing), dt * 12f);
            // The legs swing in opposite directions by up to 28° only when the goose moves faster
            // than 0.3 m/s.
            float gait = speed > 0.3f ? Mathf.Sin(anim) * 28f : 0f;
            if (parts.TryGetValue("legL", out var ll)) ll.localRotation = Quaternion.Euler(gait, 0, 0);
            if (parts.TryGetValue("legR", out var lr)) lr.localRotation = Quaternion.Euler(-gait, 0, 0);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Only a charging goose pecks. Each goose waits 1.1 s between its own pecks.
            if (isEnemyDead || peckCooldown > 0f || currentBehaviourStateIndex != 2)
                return;
            // per-player 0.9s gate against stacked pecks
            var localPlayer = GameNetworkManager.Instance.localPlayerController;
            // A separate 0.9 s gate keyed on the local player applies across all geese, so two
            // geese touching the same player together land one peck.
            if (localPlayer != null && lastPeckAt.TryGetValue(localPlayer.playerClientId, out float last) && Time.time - last < 0.9f)
                return;
            // Damage is applied only on the client whose own player was touched. Every other
            // client stops here.
            var player = MeetsStandardPlayerCollisionConditions(other);
            if (player == null || player != GameNetworkManager.Instance.localPlayerController)
                return;

            peckCooldown = 1.1f;
            if (localPlayer != null)
                lastPeckAt[localPlayer.playerClientId] = Time.time;
            // The knockback points from the goose to the player, scaled to 6.
            player.DamagePlayer(Damage, true, true, CauseOfDeath.Bludgeoning, 0,
                false, (player.transform.position - transform.position).normalized * 6f);
            // Any client may call this without owning the goose. The server rebroadcasts the peck
            // sounds to every client.
            PeckServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        public void PeckServerRpc()
        {
            PeckClientRpc();
        }

        [ClientRpc]
        public void PeckClientRpc()
        {
            Play("goose_peck", 1f);
            Play("goose_honk" + UnityEngine.Random.Range(0, 4), 1f, true);
        }

        [ClientRpc]
        public void HissClientRpc()
        {
            Play("goose_hiss" + UnityEngine.Random.Range(0, 2), 1f, true);
            Play("goose_flap", 0.6f);
        }

        [ClientRpc]
        public void HonkClientRpc(int i)
        {
            // An index of 4 selects goose_honk_big; 0 to 3 select goose_honk0 to goose_honk3.
            Play(i >= 4 ? "goose_honk_big" : "goose_honk" + i, 1f, true);
            if (UnityEngine.Random.value < 0.5f) Play("goose_flap_fast", 0.7f);
        }

        /// <summary>
        /// Plays a named clip on the voice or sfx source with a random pitch within 6% and the
        /// plugin's volume scale. The same clip is also sent to walkie-talkies at 80% volume. A
        /// missing clip or source plays nothing.
        /// </summary>
        private void Play(string clip, float vol, bool voice = false)
        {
            var c = LNAudio.Get(clip);
            var src = voice ? creatureVoice : creatureSFX;
            if (c == null || src == null) return;
            src.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            src.PlayOneShot(c, vol * Plugin.Volume);
            try { WalkieTalkie.TransmitOneShotAudio(src, c, vol * 0.8f); } catch { }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // Each client that runs this lowers its own copy of the HP and plays the big honk.
            // Only the owner decides death or retaliation.
            enemyHP -= force;
            Play("goose_honk_big", 1f, true);
            if (IsOwner)
            {
                if (enemyHP <= 0)
                    KillEnemyOnOwnerClient();
                else if (playerWhoHit != null)
                {
                    // A hit that does not kill makes the goose charge the hitter at once, skipping
                    // the warning and the rally.
                    prey = playerWhoHit;
                    chargeTimer = 12f;
                    honkTimer = 0f;
                    SwitchToBehaviourState(2);
                }
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // The death honk plays on every client where KillEnemy runs.
            Play("goose_honk3", 0.8f, true);
        }

        public override void OnDestroy()
        {
            // Removes this goose from the tracked list that Start added it to.
            LNCleanup.Tracked.Remove(this);
            base.OnDestroy();
        }
    }
}
