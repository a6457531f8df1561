/*
 * Builds palette-keyed materials by copying the best-scoring loaded HDRP/Lit material, so each
 * result keeps that material's shader setup. Get caches per key. Its first miss calls Resolve,
 * which picks the template once and creates the shared grime and flat-normal textures. Palette
 * must be filled before Get is called, because a key missing at that moment is cached in magenta.
 * Textures named by the palette load through Tex and are cached too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LakeNoodle
{
    // Materials are cloned from an opaque HDRP/Lit material the game has already
    // loaded, keeping only a small set of allowed keywords, and tinted from the
    // palette.
    internal static class LNMat
    {
        /// <summary>
        /// c holds RGB in 0..1 and needs at least three entries; tex names a PNG under tex/; emit
        /// scales the base colour into emission.
        /// </summary>
        [Serializable] public class Pal { public string key; public float[] c; public float smooth; public float metal; public string tex; public float emit; }
        internal static readonly Dictionary<string, Pal> Palette = new Dictionary<string, Pal>();

        private static Material template;
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();

        private static Texture2D Tex(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            Texture2D t;
            // A cache hit must still be a live object, so destroyed textures are loaded again.
            if (texCache.TryGetValue(n, out t) && t != null) return t;
            try
            {
                // A 2×2 placeholder that LoadImage resizes to the PNG. It has mipmaps and is not
                // linear, so it is sampled as sRGB.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "LakeNoodle_" + n };
                ImageConversion.LoadImage(t, Res.Get("tex/" + n + ".png"), false);
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                texCache[n] = t;
                return t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Lake Noodle texture " + n + ": " + e.Message); return null; }
        }

        // Scores a loaded material as a template: -1 unless it is an opaque,
        // single-sided, non-cutout HDRP/Lit material with only allowed keywords;
        // those without a normal map score higher.
        private static int Score(Material m)
        {
            try
            {
                if (m == null || m.shader == null || m.shader.name != "HDRP/Lit" || !m.shader.isSupported) return -1;
                // Render queues 1900 to 2460 cover the opaque geometry range.
                if (m.renderQueue < 1900 || m.renderQueue > 2460) return -1; // opaque geometry only
                if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) return -1; // transparent
                if (m.HasProperty("_MaterialID") && !Mathf.Approximately(m.GetFloat("_MaterialID"), 1f)) return -1; // Lit
                if (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") > 0.5f) return -1;
                if (m.HasProperty("_DoubleSidedEnable") && m.GetFloat("_DoubleSidedEnable") > 0.5f) return -1;
                string[] kw = m.shaderKeywords ?? new string[0];
                if (kw.Any(x => !Allowed.Contains(x))) return -1;
                // Returns 100, or 90 when _NORMALMAP is set.
                return 100 - (kw.Contains("_NORMALMAP") ? 10 : 0); // prefer non-normal-mapped
            }
            catch { return -1; }
        }

        private static void Resolve()
        {
            if (template != null) return;
            Material best = null; int bestScore = -1;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                int s = Score(m);
                // Tie-break on the material NAME: FindObjectsOfTypeAll order is an
                // internal table order that can change between game builds.
                if (s > bestScore || (s == bestScore && s >= 0 && best != null && string.CompareOrdinal(m.name, best.name) < 0)) { best = m; bestScore = s; }
            }
            if (best == null)
            {
                Shader sh = Shader.Find("HDRP/Lit");
                // Falls back to the internal error shader when HDRP/Lit cannot be found.
                best = new Material(sh != null ? sh : Shader.Find("Hidden/InternalErrorShader"));
                Plugin.Log.LogWarning("Lake Noodle: no loaded HDRP/Lit template, using a fresh one.");
            }
            template = best;

            grime = MakeGrime(256);
            var flat = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "LakeNoodle_FlatNormal" };
            // (128,128,255) encodes the tangent-space normal (0,0,1). The texture is linear so it
            // is not gamma-converted, and Apply drops the CPU copy.
            flat.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 255, 255), 16).ToArray()); flat.Apply(false, true); flatNormal = flat;
            Plugin.Log.LogInfo("Lake Noodle materials: template '" + template.name + "' [" + string.Join(" ", template.shaderKeywords ?? new string[0]) + "].");
        }

        internal static Material Get(string key)
        {
            // A cached material counts only while it still exists; otherwise it is rebuilt.
            Material cached; if (cache.TryGetValue(key, out cached) && cached != null) return cached;
            Resolve();
            // unknown keys show up magenta
            Pal p; if (!Palette.TryGetValue(key, out p))
                p = new Pal { key = key, c = new float[] { 1f, 0f, 1f }, smooth = 0.2f };

            // The copy inherits all of the template's properties and keywords.
            var m = new Material(template) { name = "LakeNoodle_" + key };
            // clear every map slot inherited from the template
            foreach (string extra in new string[] { "_MaskMap", "_EmissiveColorMap", "_DetailMap", "_SubsurfaceMaskMap", "_ThicknessMap", "_CoatMaskMap", "_BentNormalMap", "_HeightMap", "_AnisotropyMap", "_SpecularColorMap", "_TangentMap" })
                if (m.HasProperty(extra)) m.SetTexture(extra, null);

            Color baseColor = new Color(p.c[0], p.c[1], p.c[2], 1f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseColor);
            if (m.HasProperty("_Color")) m.SetColor("_Color", baseColor);
            if (m.HasProperty("_BaseColorMap"))
                // High quality: the palette's own texture, else the grime map
                // (white for emissive cells and water); otherwise plain white.
                m.SetTexture("_BaseColorMap", Plugin.HighQualityMaterials ? (Tex(p.tex) ?? ((p.emit > 0f || key == "water") ? Texture2D.whiteTexture : grime)) : Texture2D.whiteTexture);
            // The flat map replaces any inherited normal map, so surfaces show no borrowed bumps.
            if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", flatNormal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", p.smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", p.metal);
            // lamp always gets warm emission at 6×, whatever its palette; other keys get baseColor
            // × emit, or black.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", key == "lamp" ? new Color(1f, 0.80f, 0.45f) * 6f : (p.emit > 0f ? baseColor * p.emit : Color.black));

            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[key] = m;
            return m;
        }

        private static Texture2D flatNormal;
        private static Texture2D grime;
        /// <summary>
        /// Score rejects any template with a keyword outside this list.
        /// </summary>
        private static readonly string[] Allowed = new string[] { "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP_TANGENT_SPACE", "_NORMALMAP", "_DISABLE_DECALS", "_ENABLE_GEOMETRIC_SPECULAR_AA" };
        // A small tileable grey detail texture, built once: three octaves of
        // smoothed value noise mixed into a light grey.
        private static Texture2D MakeGrime(int n)
        {
            var px = new Color32[n * n];
            // A fixed seed makes the texture the same on every run.
            var rnd = new System.Random(24);
            // Fills a per × per grid with random values and interpolates them over n × n pixels;
            // with n = 256 and per = 4, each cell is 64 px wide.
            float[] Oct(int per)
            {
                float[] g = new float[per * per]; for (int i = 0; i < g.Length; i++) g[i] = (float)rnd.NextDouble();
                var o = new float[n * n];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float gx = x * per / (float)n, gy = y * per / (float)n;
                    int x0 = (int)gx, y0 = (int)gy; float tx = gx - x0, ty = gy - y0;
                    // Smoothstep weights remove the creases that linear interpolation would leave
                    // at cell edges.
                    tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
                    // Indices wrap modulo per, so the right and bottom edges match the left and
                    // top and the texture tiles.
                    float a = g[(y0 % per) * per + x0 % per], b = g[(y0 % per) * per + (x0 + 1) % per], c = g[((y0 + 1) % per) * per + x0 % per], d = g[((y0 + 1) % per) * per + (x0 + 1) % per];
                    o[y * n + x] = Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
                }
                return o;
            }
            // The octaves are 4, 16 and 64 cells across. They draw from the same rnd, so their
            // order sets the result.
            var n1 = Oct(4); var n2 = Oct(16); var n3 = Oct(64);
            for (int i = 0; i < px.Length; i++)
            {
                // v lies in 0..1, so brightness 0.8 + 0.3v spans 0.8 to 1.1 and is clamped; v =
                // 0.5 gives 0.95, which is 242.
                float v = 0.5f * n1[i] + 0.3f * n2[i] + 0.2f * n3[i];
                byte b = (byte)(255 * Mathf.Clamp01(0.8f + 0.3f * v));
                px[i] = new Color32(b, b, b, 255);
            }
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "LakeNoodle_Grime" };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear;
            // Builds the mipmaps, then frees the CPU copy of the pixels.
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }
    }
}
