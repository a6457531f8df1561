/*
 * Decodes the embedded audio bank into mono AudioClips on the first Get or Many and keeps them by
 * name for the process lifetime. audio.json gives the sample rate and each clip's byte offset and
 * length in audio.bin. Each byte maps through a 256-entry expansion table to a float sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LakeNoodle
{
    // one byte per sample on disk (log-companded mono), indexed by audio.json
    internal static class LNAudio
    {
        [Serializable] public class Clip { public string name; public int offset; public int samples; }
        [Serializable] public class Bank { public int rate; public string codec; public Clip[] clips; }
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static void Load()
        {
            if (clips.Count > 0) return;
            var bank = JsonUtility.FromJson<Bank>(System.Text.Encoding.UTF8.GetString(Res.Get("audio.json")));
            byte[] bin = Res.Get("audio.bin");
            float[] curve = new float[256];
            // x spans -1 to 1, and each sample is sign(x)(256^|x| - 1)/255. Byte 255 gives 1, byte
            // 0 gives -1, and x = 0.5 gives 15/255 ≈ 0.059.
            for (int i = 0; i < 256; i++) { float x = i / 255f * 2f - 1f; curve[i] = Mathf.Sign(x) * (Mathf.Pow(256f, Mathf.Abs(x)) - 1f) / 255f; }
            foreach (var c in bank.clips)
            {
                float[] data = new float[c.samples];
                // offset + samples must lie within audio.bin.
                for (int i = 0; i < c.samples; i++) data[i] = curve[bin[c.offset + i]];
                AudioClip clip = AudioClip.Create("LakeNoodle_" + c.name, c.samples, 1, bank.rate, false);
                clip.SetData(data, 0);
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset; // outlives scenes like the rest of our assets
                // For duplicate names, the later clip replaces the earlier one.
                clips[c.name] = clip;
            }
            Plugin.Log.LogInfo("Lake Noodle audio: " + clips.Count + " clips.");
        }
        /// <summary>
        /// Unknown names return null.
        /// </summary>
        internal static AudioClip Get(string n) { Load(); AudioClip c; return clips.TryGetValue(n, out c) ? c : null; }
        /// <summary>
        /// Names with no clip are dropped, so the array can be shorter than the request.
        /// </summary>
        internal static AudioClip[] Many(params string[] n) { return n.Select(Get).Where(c => c != null).ToArray(); }
    }
}
