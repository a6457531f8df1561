/*
 * Two scene behaviours. MooseStatue turns a statue toward a nearby player only while no one looks
 * at it. LakeAtmosphere drives a global fog volume and positional lake sounds. Both read the game
 * singletons again on every scan or frame and handle their absence. LakeAtmosphere.Setup creates
 * the fog component and stores the speakers and lake centre; until it runs, Update does nothing.
 * Src is the shared factory for every sound it plays.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LakeNoodle
{
    // the statue turns its head toward the nearest outside player within 80 m
    // (otherwise toward the ship). Turning is suppressed while any outside
    // player within 120 m is looking at it, so it never gets caught moving.
    internal class MooseStatue : MonoBehaviour
    {
        /// <summary>
        /// Countdown to the next scan; it starts at 0, so the first frame scans.
        /// </summary>
        private float check;
        private bool seen = true;
        private Vector3 target;

        private void Update()
        {
            // Players are scanned every 0.2 s, but turning happens every frame using the last
            // scan's result.
            check -= Time.deltaTime;
            if (check <= 0f)
            {
                check = 0.2f;
                seen = false;
                // A sentinel distance; only players closer than 80 m replace the target.
                float best = 9999f;
                // The look test aims at a point 2 m above the statue's pivot.
                Vector3 headPos = transform.position + Vector3.up * 2f;
                // Falls back to the elevator, else to a point straight ahead, which leaves the
                // rotation unchanged.
                target = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : transform.position + transform.forward;
                StartOfRound round = StartOfRound.Instance;
                // Without StartOfRound the scan ends here with seen cleared, so later frames turn
                // toward the fallback target.
                if (round == null) return;
                foreach (var p in round.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory) continue;
                    float d = Vector3.Distance(p.transform.position, transform.position);
                    // Keeps the nearest player; with players at 50 m and 70 m, the target is the
                    // one at 50 m.
                    if (d < 80f && d < best) { best = d; target = p.transform.position; }
                    Transform eye = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                    // The look range of 120 m is wider than the 80 m target range, so a player at
                    // 100 m can freeze the statue without being its target.
                    if (d < 120f)
                    {
                        Vector3 dir = (headPos - eye.position).normalized;
                        // A dot product above 0.45 means the head is within about 63° of the view
                        // direction.
                        if (Vector3.Dot(eye.forward, dir) > 0.45f) seen = true;
                    }
                }
            }
            if (seen) return;
            // Projecting onto the horizontal plane limits the turn to yaw.
            Vector3 diff = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
            // Skips targets less than 0.1 m away horizontally, where LookRotation would have no
            // direction.
            if (diff.sqrMagnitude < 0.01f) return;
            // At most 25° per second, so a 180° turn needs 7.2 s while unwatched.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(diff), 25f * Time.deltaTime);
        }
    }

    // ------------------------------------------------------------ atmosphere
    // Fog thickens as the day goes on, driven by the time of day. Optional lake
    // ambience, loon calls and loudspeaker announcements.
    internal class LakeAtmosphere : MonoBehaviour
    {
        private bool sound;
        private Vector3[] speakers;
        private Vector3 lake;
        /// <summary>
        /// The first loon call comes after 12 s and the first PA after 40 s. Both timers run only
        /// while sound is on and the local player is outside.
        /// </summary>
        private float loonT = 12f, paT = 40f;
        private Volume vol;
        private Fog fog;
        private AudioSource amb;

        // soundOn = false: no lake ambience loop and no loon/PA calls.
        // The fog volume still runs.
        internal void Setup(bool soundOn, Vector3[] spk, Vector3 lakeCentre)
        {
            sound = soundOn; speakers = spk; lake = lakeCentre;
            // On failure, the error is logged and fog stays null, which Update checks; the sound
            // setup below still runs.
            try
            {
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                fog = profile.Add<Fog>(true);
                fog.enabled.Override(true);
                // The 420 m start matches the value Update sets early in the day, so the fog does
                // not jump.
                fog.meanFreePath.Override(420f);
                fog.albedo.Override(new Color(0.85f, 0.82f, 0.78f));
                fog.maximumHeight.Override(30f);
                fog.baseHeight.Override(CampBuilder.WaterY);
                vol = gameObject.AddComponent<Volume>();
                vol.isGlobal = true;
                // a single global volume at full weight
                vol.priority = 5f; vol.weight = 1f;
                vol.sharedProfile = profile;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[LakeNoodle] fog volume: " + e.Message); }

            if (sound)
            {
                // The ambience source sits at the lake centre and can be heard up to 90 m away.
                amb = Src(lake, 90f, 0.35f);
                amb.clip = LNAudio.Get("lake_ambience");
                amb.loop = true;
                amb.Play();
            }
        }

        /// <summary>
        /// Creates a child object with a 3D source; the caller must destroy it. Volume is scaled by
        /// Plugin.Volume, so 0.8 with 0.5 gives 0.4.
        /// </summary>
        private AudioSource Src(Vector3 at, float max, float vol0)
        {
            var o = new GameObject("snd");
            o.transform.SetParent(transform, false);
            o.transform.position = at;
            var s = o.AddComponent<AudioSource>();
            // With linear rolloff, volume is full up to 8 m and falls to zero at max.
            s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 8f; s.maxDistance = max;
            s.volume = vol0 * Plugin.Volume;
            // no doppler: these sources are stationary
            s.dopplerLevel = 0f;
            s.playOnAwake = false;
            // same mixer as the player's item sounds
            try
            {
                // Any exception is swallowed; without a local player the source keeps its default
                // output.
                var player = GameNetworkManager.Instance?.localPlayerController;
                if (player != null && player.itemAudio != null)
                    s.outputAudioMixerGroup = player.itemAudio.outputAudioMixerGroup;
            }
            catch { }
            return s;
        }

        private void Update()
        {
            // ---------- fog: thickens through the day
            float day = TimeOfDay.Instance != null ? Mathf.Clamp01(TimeOfDay.Instance.normalizedTimeOfDay) : 0f;
            if (fog != null)
            {
                // smooth step from 420 m down to 45 m of mean free path
                float thick = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.85f, day));
                fog.meanFreePath.value = Mathf.Lerp(420f, 45f, thick);
                // The albedo moves from warm beige toward a cool grey as thickness rises.
                fog.albedo.value = Color.Lerp(new Color(0.9f, 0.85f, 0.78f), new Color(0.55f, 0.58f, 0.66f), thick);
            }
            // Fog keeps updating even with sound off.
            if (!sound) return;
            // no outdoor calls while the local player is inside the factory
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Returning before the timers tick freezes them indoors, so calls continue from where
            // they stopped.
            if (player != null && player.isInsideFactory) return;
            loonT -= Time.deltaTime; paT -= Time.deltaTime;

            if (loonT <= 0f)
            {
                // The interval drops from 40 s at dawn to 18 s at day's end, plus 0 to 25 s; at
                // day 0.5 it is 29 s plus the random part.
                loonT = Mathf.Lerp(40f, 18f, day) + Random.Range(0f, 25f);
                // Within ±40 m on x and ±30 m on z of the lake centre, 1 m up.
                Vector3 pos = lake + new Vector3(Random.Range(-40f, 40f), 1f, Random.Range(-30f, 30f));
                // The integer Random.Range excludes its upper bound, so this picks index 0, 1 or
                // 2.
                AudioClip c = LNAudio.Get(new string[] { "loon_wail0", "loon_wail1", "loon_tremolo" }[Random.Range(0, 3)]);
                if (c != null)
                {
                    AudioSource s = Src(pos, 260f, 0.8f);
                    s.pitch = Random.Range(0.92f, 1.06f);
                    s.PlayOneShot(c);
                    Destroy(s.gameObject, c.length + 1.0f); // never leave a pool of silent AudioSources behind
                }
            }
            if (paT <= 0f && speakers != null && speakers.Length > 0)
            {
                // The next announcement comes after 70 to 150 s.
                paT = Random.Range(70f, 150f);
                AudioClip c = LNAudio.Get("pa_announce" + Random.Range(0, 3));
                if (c != null)
                    foreach (Vector3 sp in speakers)
                    {
                        AudioSource s = Src(sp, 75f, 0.7f);
                        s.PlayOneShot(c);
                        Destroy(s.gameObject, c.length + 1.0f);
                    }
            }
        }
    }
}
