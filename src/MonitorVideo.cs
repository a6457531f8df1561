/*
 * Shows an embedded preview video on the ship's map monitor while the lake moon is the routed
 * level. Harmony patches on two StartOfRound monitor methods work as pairs. The prefix puts the
 * video player back to its clip source when another moon is current, and the postfix points it at
 * the extracted mp4 file when the lake is current. File extracts the video on first use and caches
 * the path or the failure for the rest of the session.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace LakeNoodle;

// plays the embedded moon preview on the ship's map monitor while Lake Noodle is routed
internal static class MonitorVideo
{
    static string path;
    /// <summary>
    /// Set after the first error handler is attached, so the handler is added only once.
    /// </summary>
    static bool hooked;
    /// <summary>
    /// Latches the first failure, so a missing or unwritable video is not retried on every monitor
    /// update.
    /// </summary>
    static bool failed;

    internal static void Init()
    {
        new Harmony("alravio.lakenoodle.monitor").PatchAll(typeof(MonitorVideo));
    }

    // VideoPlayer needs a URL, so the embedded mp4 is extracted once to the temp cache
    static string File()
    {
        if (path != null || failed) return path;
        try
        {
            using (Stream res = typeof(MonitorVideo).Assembly.GetManifestResourceStream("LakeNoodle_preview.mp4"))
            {
                if (res == null)
                {
                    failed = true;
                    Plugin.Log.LogWarning("[LakeNoodle] monitor video: embedded mp4 missing.");
                    return null;
                }
                string target = Path.Combine(Application.temporaryCachePath, "LakeNoodle_preview_" + MyPluginInfo.PLUGIN_VERSION + ".mp4");
                // The file is rewritten only when it is missing or its size differs from the
                // embedded stream, so the cached copy is reused.
                if (!System.IO.File.Exists(target) || new FileInfo(target).Length != res.Length)
                {
                    using (FileStream fs = System.IO.File.Create(target))
                        res.CopyTo(fs);
                }
                path = target;
                Plugin.Log.LogInfo($"[LakeNoodle] monitor video: extracted {res.Length / 1024L} KB to {target}");
            }
        }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogError("[LakeNoodle] monitor video extract: " + e);
        }
        return path;
    }

    static void Restore(StartOfRound sor)
    {
        var reel = sor != null ? sor.screenLevelVideoReel : null;
        if (reel == null) return;
        // Only a player that was switched to a URL is reset, so the game can assign its own clip
        // for other moons.
        if (!LakeLevel.IsCurrent && reel.source != VideoSource.VideoClip)
        {
            reel.Stop();
            reel.url = "";
            reel.source = VideoSource.VideoClip;
        }
    }

    static void Apply(StartOfRound sor, bool play)
    {
        var reel = sor != null ? sor.screenLevelVideoReel : null;
        // Challenge files are skipped, and so the monitor stays as the game set it there.
        if (reel == null || !LakeLevel.IsCurrent || sor.isChallengeFile) return;
        string file = File();
        if (file == null) return;
        if (!hooked)
        {
            hooked = true;
            reel.errorReceived += (v, msg) => Plugin.Log.LogError("[LakeNoodle] monitor video error: " + msg);
        }
        // Turns the local path into a file URI, the form the URL source expects.
        string url = new Uri(file).AbsoluteUri;
        bool changed = reel.source != VideoSource.Url || reel.url != url;
        reel.source = VideoSource.Url;
        reel.url = url;
        reel.isLooping = true;
        reel.enabled = true;
        reel.gameObject.SetActive(true);
        // A new URL or a forced call restarts playback; otherwise it restarts only if the player
        // has stopped.
        if (changed || play || !reel.isPlaying)
        {
            reel.Prepare();
            reel.Play();
            Plugin.Log.LogInfo("[LakeNoodle] monitor video: playing " + url);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel")]
    [HarmonyPrefix]
    static void PreInfo(StartOfRound __instance)
    {
        try { Restore(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] monitor video restore: " + e.Message); }
    }

    [HarmonyPatch(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel")]
    [HarmonyPostfix]
    static void PostInfo(StartOfRound __instance)
    {
        // Forced play, so every refresh of the level info restarts the preview.
        try { Apply(__instance, true); }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] monitor video: " + e.Message); }
    }

    [HarmonyPatch(typeof(StartOfRound), "SwitchMapMonitorPurpose")]
    [HarmonyPrefix]
    static void PreSwitch(StartOfRound __instance)
    {
        try { Restore(__instance); }
        catch { }
    }

    [HarmonyPatch(typeof(StartOfRound), "SwitchMapMonitorPurpose")]
    [HarmonyPostfix]
    static void PostSwitch(StartOfRound __instance, bool displayInfo)
    {
        // Only when the monitor switches to the info display; play is false, so a preview that is
        // already running keeps going.
        try { if (displayInfo) Apply(__instance, false); }
        catch (Exception e) { Plugin.Log.LogWarning("[LakeNoodle] monitor video: " + e.Message); }
    }
}
