/*
 * Stand-in for the engine's modules the plug-in touches: meshes, materials, shaders, textures,
 * renderers, lights, cameras, colliders and physics queries (oriented boxes), audio clips and
 * sources, the video player, navigation (bake bounds, sampling, agents), HDRP's volumes, fog and
 * light data, and TextMeshPro. They hold state and answer queries; nothing draws or sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the engine module classes as plain in-memory objects: setters store values, and
    /// queries such as raycasts, box overlaps, nav-mesh sampling and shader lookup are answered
    /// from those stored values and the scene's components.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Sprite : Object { }
    public class Animator : Behaviour { }
    public class Terrain : Behaviour { }
    public class Rigidbody : Component { public bool isKinematic { get; set; } public bool useGravity { get; set; } = true; }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    // ---------------------------------------------------------------- meshes and rendering
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        readonly List<int[]> subs = new() { new int[0] };
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Vector3[] vertices { get => verts.ToArray(); set => verts = value.ToArray(); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = value.ToArray(); }
        public Vector2[] uv { get => uvs.ToArray(); set => uvs = value.ToArray(); }
        public int vertexCount => verts.Length;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(new int[0]); while (subs.Count > value) subs.RemoveAt(subs.Count - 1); } }
        public int[] triangles => subs.SelectMany(s => s).ToArray();
        public int[] GetTriangles(int submesh) => subs[submesh].ToArray();
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept in this stub, and other channels are dropped without notice,
        /// whereas Unity stores UVs for every channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUvs) { if (channel == 0) uv = inUvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535) throw new ArgumentException("Mesh has more than 65535 vertices with 16-bit indices.");
            subs[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            norms = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// This stub leaves the tangents untouched, whereas Unity computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// This stub does nothing here, whereas Unity uploads the mesh to the GPU and, when the
        /// flag is true, frees the CPU copy so the mesh is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    /// <summary>
    /// Here mesh is the same object as sharedMesh, whereas Unity's getter makes a per-filter copy
    /// of the shared mesh the first time it is read.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>World-space box around the mesh of the MeshFilter beside it.</summary>
        public Bounds bounds => Physics.WorldBox(transform, GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        internal readonly Dictionary<string, float> defaults = new();
        internal int queue = 2000;
        public bool isSupported { get; internal set; } = true;
        static readonly string[] LitProps = { "_SurfaceType", "_MaterialID", "_AlphaCutoffEnable", "_DoubleSidedEnable", "_MaskMap", "_EmissiveColorMap",
            "_DetailMap", "_SubsurfaceMaskMap", "_ThicknessMap", "_CoatMaskMap", "_BentNormalMap", "_HeightMap", "_AnisotropyMap", "_SpecularColorMap",
            "_TangentMap", "_BaseColor", "_BaseColorMap", "_NormalMap", "_Smoothness", "_Metallic", "_EmissiveColor" };
        /// <summary>The shaders the host's render pipeline has: HDRP/Lit with its Lit properties, and the error shader.</summary>
        public static Shader Find(string name)
        {
            lock (known)
            {
                if (known.TryGetValue(name, out var s) && s) return s;
                if (name != "HDRP/Lit" && name != "Hidden/InternalErrorShader") return null;
                s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                if (name == "HDRP/Lit")
                {
                    foreach (var p in LitProps) s.defaults[p] = 0f;
                    s.defaults["_MaterialID"] = 1f; s.defaults["_Smoothness"] = 0.5f;
                }
                return known[name] = s;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public Material(Shader shader)
        {
            this.shader = shader;
            renderQueue = shader != null ? shader.queue : 2000;
            if (shader != null) foreach (var kv in shader.defaults) props[kv.Key] = kv.Value;
        }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; shaderKeywords = source.shaderKeywords.ToArray(); name = source.name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }
        public bool HasProperty(string name) => shader != null && shader.defaults.ContainsKey(name);
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) { if (HasProperty(name)) props[name] = value; }
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) { if (HasProperty(name)) props[name] = value; }
        public void SetTexture(string name, Texture value) { if (HasProperty(name)) props[name] = value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }
    public class Texture2D : Texture
    {
        Color32[] pixels;
        /// <summary>
        /// The format, mipChain and linear arguments are ignored in this stub, whereas Unity uses
        /// them to choose the pixel layout and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size."); pixels = colors.ToArray(); }
        /// <summary>
        /// This stub uploads nothing and keeps the pixels readable, whereas Unity sends them to the
        /// GPU and can mark the texture non-readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite", hideFlags = HideFlags.DontUnloadUnusedAsset };
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return white;
            }
        }
    }
    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's header; the pixels stay blank, as nothing draws.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only data carrying the PNG signature is accepted in this stub, so JPEG data gives
            // false, whereas Unity decodes both PNG and JPEG and fills the pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.Resize(Be(16), Be(20));
            return true;
        }
    }

    // ---------------------------------------------------------------- colliders and physics
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBox => default;
        public Bounds bounds => Physics.WorldBox(transform, LocalBox);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : default;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    /// <summary>Queries against enabled box colliders (mesh colliders by their mesh bounds), each taken as an oriented box.</summary>
    public static class Physics
    {
        /// <summary>
        /// This stub does nothing because every query reads the transforms directly, whereas Unity
        /// pushes pending transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 mn = Vector3.one * float.MaxValue, mx = Vector3.one * float.MinValue;
            var e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
            }
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.LocalBox.size != Vector3.zero);

        static bool RayBox(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            var t = c.transform; var b = c.LocalBox;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o;
            Vector3 mn = b.center - b.extents, mx = b.center + b.extents;
            float tmin = float.MinValue, tmax = float.MaxValue; int axis = 0; float sign = 1f;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float lo = a == 0 ? mn.x : a == 1 ? mn.y : mn.z, hi = a == 0 ? mx.x : a == 1 ? mx.y : mx.z;
                if (Math.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) return false; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da; float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = a; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;                      // a ray starting inside a box does not hit it
            var localPoint = o + d * tmin;
            var point = t.TransformPoint(localPoint);
            float dist = Vector3.Distance(origin, point);
            if (dist > max) return false;
            var n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            hit = new RaycastHit { collider = c, point = point, distance = dist, normal = (t.rotation * n).normalized };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized; var list = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) if (RayBox(c, origin, dir, maxDistance, out var h)) list.Add(h);
            return list.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        static Vector3 Closest(Collider c, Vector3 p)
        {
            var t = c.transform; var b = c.LocalBox; var l = t.InverseTransformPoint(p);
            Vector3 mn = b.center - b.extents, mx = b.center + b.extents;
            return t.TransformPoint(new Vector3(Mathf.Clamp(l.x, mn.x, mx.x), Mathf.Clamp(l.y, mn.y, mx.y), Mathf.Clamp(l.z, mn.z, mx.z)));
        }
        /// <summary>
        /// This stub tests 17 evenly spaced points on the segment, so a thin box lying between two
        /// samples can be missed; Unity sweeps the whole capsule exactly.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                for (int i = 0; i <= 16; i++)
                {
                    var p = start + (end - start) * (i / 16f);
                    if (Vector3.Distance(Closest(c, p), p) <= radius) return true;
                }
            return false;
        }

        // separating-axis test between two oriented boxes
        static (Vector3 c, Vector3[] ax, float[] h) Obb(Collider col)
        {
            var t = col.transform; var b = col.LocalBox; var s = t.lossyScale; var r = t.rotation;
            return (t.TransformPoint(b.center), new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward },
                new[] { Math.Abs(b.extents.x * s.x), Math.Abs(b.extents.y * s.y), Math.Abs(b.extents.z * s.z) });
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var A = (c: center, ax: new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward }, h: new[] { halfExtents.x, halfExtents.y, halfExtents.z });
            bool Overlap((Vector3 c, Vector3[] ax, float[] h) B)
            {
                var axes = A.ax.Concat(B.ax).ToList();
                foreach (var a in A.ax) foreach (var b in B.ax) { var x = Vector3.Cross(a, b); if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized); }
                foreach (var L in axes)
                {
                    float ra = 0, rb = 0;
                    for (int i = 0; i < 3; i++) { ra += A.h[i] * Math.Abs(Vector3.Dot(A.ax[i], L)); rb += B.h[i] * Math.Abs(Vector3.Dot(B.ax[i], L)); }
                    if (Math.Abs(Vector3.Dot(B.c - A.c, L)) > ra + rb) return false;
                }
                return true;
            }
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Overlap(Obb(c))).ToArray();
        }
    }

    // ---------------------------------------------------------------- audio
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Host-side: every clip any source was asked to play, in order.</summary>
        public static readonly List<(AudioSource source, AudioClip clip)> Played = new();
        float endsAt;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>Host-side: the clip this source was last asked to play.</summary>
        public AudioClip lastPlayed { get; private set; }
        public bool isPlaying => clip != null && (loop ? endsAt == float.MaxValue : Time.time < endsAt);
        public void Play()
        {
            if (clip == null) return;
            // A loop never ends on its own, and a one-shot play ends after the clip length divided
            // by the absolute pitch, with a floor of 0.01 on the pitch.
            endsAt = loop ? float.MaxValue : Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            Record(clip);
        }
        public void Stop() => endsAt = 0f;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// In this stub the volumeScale is ignored and isPlaying does not change; the only effect
        /// is that the clip is recorded.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) Record(clip); }
        void Record(AudioClip c) { lastPlayed = c; lock (Played) Played.Add((this, c)); }
    }

    public class RectTransform : Transform { public Vector2 sizeDelta { get; set; } }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event ErrorEventHandler errorReceived;
        public VideoSource source { get; set; }
        public string url { get; set; } = "";
        public bool isLooping { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        /// <summary>A URL source must name a file that exists; otherwise the player reports an error, as the engine's does.</summary>
        public void Prepare()
        {
            isPrepared = false;
            if (source == VideoSource.Url && !System.IO.File.Exists(Path())) { errorReceived?.Invoke(this, "Cannot read file " + url); return; }
            isPrepared = true;
        }
        public void Play() { if (!isPrepared) Prepare(); isPlaying = isPrepared; }
        public void Stop() { isPlaying = false; isPrepared = false; }
        string Path() { try { return new Uri(url).LocalPath; } catch { return url; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class VolumeComponent : ScriptableObject { }
    public class VolumeParameter<T>
    {
        public bool overrideState { get; set; }
        public T value { get; set; }
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v) : base(v) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    public class MinFloatParameter : FloatParameter { public readonly float min; public MinFloatParameter(float v, float min) : base(v) { this.min = min; } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        /// <summary>
        /// The overrides flag is ignored in this stub, whereas Unity marks every parameter of the
        /// new component as overridden when the flag is true.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.OfType<T>().Any()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>(); components.Add(c); return c;
        }
    }
    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        public bool isGlobal = true;
        public float blendDistance, priority, weight = 1f;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional }

    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new(false);
        public MinFloatParameter meanFreePath = new(400f, 1f);
        public ColorParameter albedo = new(new Color(1f, 1f, 1f));
        public FloatParameter maximumHeight = new(50f);
        public FloatParameter baseHeight = new(0f);
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; } = LightUnit.Lumen;
        public bool shadows { get; private set; }
        Light L => GetComponent<Light>();
        /// <summary>
        /// The value is copied to Light.intensity without any conversion for the unit, whereas HDRP
        /// converts between light units.
        /// </summary>
        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; if (L) L.intensity = intensity; }
        /// <summary>
        /// The colorTemperature argument is ignored in this stub.
        /// </summary>
        public void SetColor(Color color, float colorTemperature = -1) { if (L) L.color = color; }
        public void SetRange(float range) { if (L) L.range = range; }
        public void EnableShadows(bool enabled) => shadows = enabled;
    }
    public static class GameObjectExtension
    {
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            var l = gameObject.AddComponent<Light>();
            l.type = lightTypeAndShape == HDLightTypeAndShape.Point ? LightType.Point : lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional : LightType.Spot;
            return gameObject.AddComponent<HDAdditionalLightData>();
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshBuildMarkup { }
    public struct NavMeshBuildSource { public Collider source; }
    public struct NavMeshBuildSettings { public int agentTypeID { get; set; } }
    public struct NavMeshHit { public Vector3 position { get; set; } public bool hit { get; set; } public float distance { get; set; } }
    public class NavMeshPath { public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid; }

    public class NavMeshData : Object
    {
        internal readonly int agentTypeID; internal Bounds area; internal bool built;
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
    }
    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.added.Contains(data);
        public void Remove() { if (data != null) NavMesh.added.Remove(data); }
    }

    /// <summary>The walkable area is the box each added, built data was baked over; a point inside it is on the mesh.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> added = new();
        /// <summary>Host-side: the agent types the game defines.</summary>
        public static int AgentTypes = 1;
        public static int GetSettingsCount() => AgentTypes;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = index };
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) { added.Add(navMeshData); return new NavMeshDataInstance { data = navMeshData }; }
        public static void RemoveAllNavMeshData() => added.Clear();
        /// <summary>Host-side: adds built data over a box, as a scene's own baked navmesh.</summary>
        public static NavMeshDataInstance AddBaked(Bounds area) { var d = new NavMeshData(0) { area = area, built = true }; return AddNavMeshData(d); }
        internal static bool On(Vector3 p) => added.Any(d => d.built && d.area.Contains(p));
        /// <summary>
        /// maxDistance and areaMask are ignored in this stub, and a point succeeds only if it lies
        /// inside a baked box, where it is returned unchanged. Unity instead snaps to the nearest
        /// nav-mesh point within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!On(sourcePosition)) return false;
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
        /// <summary>
        /// No corners are produced and PathPartial never occurs here: the result is complete
        /// exactly when both ends lie inside some baked box.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = On(sourcePosition) && On(targetPosition) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return path.status == NavMeshPathStatus.PathComplete;
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// The geometry, defaultArea and markups arguments are ignored in this stub, and only
        /// enabled colliders are gathered, not render meshes.
        /// </summary>
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            foreach (var c in root.GetComponentsInChildren<Collider>(false))
                if (c.enabled && (includedLayerMask & (1 << c.gameObject.layer)) != 0) results.Add(new NavMeshBuildSource { source = c });
        }
        /// <summary>Records the build bounds; the operation completes on the next frame.</summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            int frame = Time.frameCount;
            return new AsyncOperation
            {
                check = () =>
                {
                    if (Time.frameCount <= frame) return false;
                    // A NavMeshData that is already built keeps its first area, so later updates
                    // with new bounds change nothing, whereas Unity rebuilds the data.
                    if (!data.built) { data.area = localBounds; data.built = true; }
                    return true;
                }
            };
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 target; bool hasTarget;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool pathPending => false;
        public bool isOnNavMesh => enabled && NavMesh.On(transform.position);
        public Vector3 destination { get => hasTarget ? target : transform.position; set => SetDestination(value); }
        public float remainingDistance => hasTarget ? Vector3.Distance(transform.position, target) : 0f;
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            this.target = target; hasTarget = true; return true;
        }
        /// <summary>
        /// The agent moves in a straight line toward the target with no pathfinding and no
        /// acceleration. It drops the target as soon as the next step would leave every baked box,
        /// and it keeps the target while it is within a positive stoppingDistance.
        /// </summary>
        void Update()
        {
            if (!hasTarget) return;
            var d = target - transform.position;
            float left = d.magnitude;
            if (left <= Math.Max(stoppingDistance, 1e-3f)) { hasTarget = left > 1e-3f && stoppingDistance > 0f; return; }
            float step = Math.Min(speed * Time.deltaTime, left - stoppingDistance);
            var next = transform.position + d / left * step;
            if (!NavMesh.On(next)) { hasTarget = false; return; }
            transform.position = next;
            var flat = new Vector3(d.x, 0, d.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Center = 514 }
    public class TMP_FontAsset : Object
    {
        /// <summary>Host-side: the characters the font holds.</summary>
        public string characters = "";
        /// <summary>
        /// The searchFallbacks and tryAddCharacter arguments are ignored in this stub; only the
        /// characters string is checked.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.IndexOf(character) >= 0;
    }
    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        /// <summary>
        /// The default font is created lazily and holds the printable ASCII range, codes 32 through
        /// 126.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font ? font : font = new TMP_FontAsset { name = "LiberationSans SDF", characters = new string(Enumerable.Range(32, 95).Select(i => (char)i).ToArray()) };
    }
    public class TextMeshPro : MonoBehaviour
    {
        RectTransform rect;
        public string text { get; set; } = "";
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public Color32 outlineColor { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableVertexGradient { get; set; }
        public bool overrideColorTags { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public float fontSizeMin { get; set; } = 18f;
        public float outlineWidth { get; set; }
        /// <summary>
        /// This stub returns a fresh RectTransform that is not attached to the game object, whereas
        /// Unity returns the object's own transform.
        /// </summary>
        public RectTransform rectTransform => rect ??= new RectTransform();
    }
}
