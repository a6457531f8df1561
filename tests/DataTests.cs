// Loading the plug-in and the data rules under it: the audio curve, the primitive path's pivots and colliders, the mesh
// path's submesh rebasing, the material fallbacks and the primitives' outward winding.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LakeNoodle.Tests;

public class DataTests : HostTest
{
    public DataTests(HostFixture f) : base(f) { }

    [Fact]
    public void LoadBindsTheConfigLoadsTheDataAndRegistersEveryFeature()
    {
        // Collects the log lines tagged as this plug-in's. All the load checks below read only
        // these.
        var all = BepInEx.Logging.Logger.Lines.Where(l => l.Contains(": LakeNoodle]")).ToList();
        Assert.Equal(2f, Plugin.Volume);                        // 3.5 in the cfg is pinned to 0..2
        Assert.True(Plugin.HighQualityMaterials);
        Assert.Contains(all, l => l.Contains("v2 models: 1 models"));
        Assert.Contains(all, l => l.Contains("audio: 30 clips"));
        // No plug-in line may start with "[Error".
        Assert.DoesNotContain(all, l => l.StartsWith("[Error"));
        Assert.EndsWith("Lake Noodle 1.0.11 loaded.", all.Last(l => l.Contains("loaded.")));
        // Exactly six registered items carry the LakeNoodle_ prefix. The goose type must be among
        // the registered enemies, and the level must be in an extended mod's contents.
        Assert.Equal(6, LethalLib.Modules.Items.Registered.Count(i => i.name.StartsWith("LakeNoodle_")));
        Assert.Contains(LethalLib.Modules.Enemies.Registered, e => e.enemy == GooseAI.Type);
        Assert.Contains(LethalLevelLoader.PatchedContent.ExtendedMods, m => m.contents.Contains(LakeLevel.Ext));
        Assert.Contains("HighQualityMaterials = true", System.IO.File.ReadAllText(System.IO.Path.Combine(HostFixture.ConfigDir, MyPluginInfo.PLUGIN_GUID + ".cfg")));   // written back
    }

    [Fact]
    public void AudioBytesFollowTheCompandingCurveAndUnknownNamesAreDropped()
    {
        var clip = LNAudio.Get("goose_peck");
        // The buffer is sized to the clip's sample count, so GetData fills it whole.
        var data = new float[clip.samples];
        clip.GetData(data, 0);
        // byte 128: x = 1/255, sign(x)(256^x - 1)/255 ≈ 8.6e-5, far below the linear 1/255
        Assert.InRange(data[0], 8.5e-5f, 8.8e-5f);
        // An unknown name gives null. Many drops it, so three names with one unknown give two
        // clips.
        Assert.Null(LNAudio.Get("no_such_clip"));
        Assert.Equal(2, LNAudio.Many("goose_peck", "no_such_clip", "goose_flap").Length);
    }

    [Fact]
    public void PrimitivePathPivotsGroupsAndSizesCollidersPerPrimitive()
    {
        GameHost.StartGame();
        // Builds the goose model at scale 0 is not implied; the third argument is passed as 0. The
        // result is indexed by group name.
        var goose = LNModels.Build("CanadaGoose", new GameObject("g").transform, 0);
        var neck = goose["neck"];
        // The neck group is placed at its pivot.
        Assert.Equal(LNModels.Pivots["neck"], neck.localPosition);
        var neckPart = LNModels.Get("CanadaGoose").parts.Single(p => p.g == "neck");
        var b = neck.GetComponent<MeshFilter>().sharedMesh.bounds;
        // Its mesh centre equals the part's position minus the pivot, so the geometry is stored
        // relative to the pivot. For example, a part at (0, 1, 0.5) with pivot (0, 0.8, 0.4) gives
        // (0, 0.2, 0.1).
        Assert.True(b.center == new Vector3(neckPart.p[0], neckPart.p[1], neckPart.p[2]) - LNModels.Pivots["neck"]);

        var parent = new GameObject("strainer").transform;
        // Built at scale 2 with the last argument true; the test expects box colliders from this
        // call.
        LNModels.Build("NoodleStrainer", parent, 0, 2f, true);
        var cols = parent.GetComponentsInChildren<BoxCollider>(true);
        foreach (var p in LNModels.Get("NoodleStrainer").parts)
        {
            // Negative sizes are taken as positive, so a mirrored part still gets a positive
            // collider size.
            var s = new Vector3(Mathf.Abs(p.s[0]), Mathf.Abs(p.s[1]), Mathf.Abs(p.s[2]));
            // The expected size per primitive type. With s = (0.1, 0.2, 0.3): a box gives (0.2,
            // 0.4, 0.6), a cylinder or cone (0.4, 0.8, 1.2), a sphere 0.8 of that, and a
            // hemisphere (0.4, 0.4, 1.2).
            Vector3 size = p.t == "box" ? s * 2f : p.t == "hemi" ? new Vector3(s.x * 2, s.y, s.z * 2) * 2f : s * 4f * (p.t == "sph" ? .8f : 1f);
            Assert.Contains(cols, c => c.size == size);
            // A hemisphere's collider is raised by p.s[1], which is half its height times the
            // scale of 2.
            if (p.t == "hemi") Assert.Contains(cols, c => c.center == new Vector3(0, p.s[1] * .5f * 2f, 0));
        }
    }

    [Fact]
    public void MeshPathRebasesEachSubmeshOntoTheGroupSpan()
    {
        GameHost.StartGame();
        var parent = new GameObject("rock").transform;
        // Builds the boulder at scale 1 through the mesh path, with the last argument true.
        var groups = LNModels.Build("Boulder", parent, 0, 1f, true);
        var mesh = groups["body"].GetComponent<MeshFilter>().sharedMesh;
        // It has 24 vertices in two submeshes. The first sub indexes below 12 and the second from
        // 12, so each sub's indices are shifted onto its own span.
        Assert.Equal(24, mesh.vertexCount);
        Assert.Equal(2, mesh.subMeshCount);
        Assert.True(mesh.GetTriangles(0).Max() < 12);
        Assert.True(mesh.GetTriangles(1).Min() >= 12);          // the second sub's 0-based indices moved by its vstart
        // The render keys follow submesh order. The whole mesh gets a single box collider.
        Assert.Equal(new[] { "stone", "rock" }, groups["body"].GetComponent<LNRenderKeys>().keys);
        Assert.Single(parent.GetComponentsInChildren<BoxCollider>(true));
    }

    [Fact]
    public void MaterialsFallBackToMagentaAndEmitForLampAndEmissiveKeys()
    {
        var unknown = LNMat.Get("no-such-key");
        // An unknown key gives a magenta base colour.
        Assert.Equal(new Color(1f, 0f, 1f), unknown.GetColor("_BaseColor"));
        // The lamp's emission is a fixed warm colour times 6.
        Assert.Equal(new Color(1f, 0.8f, 0.45f) * 6f, LNMat.Get("lamp").GetColor("_EmissiveColor"));
        // Picks the first other palette entry that emits. Its emission must be its own colour
        // times its emit value, while a non-emitting key such as grass gets black.
        var flame = LNMat.Palette.Values.First(p => p.emit > 0f && p.key != "lamp");
        Assert.Equal(new Color(flame.c[0], flame.c[1], flame.c[2]) * flame.emit, LNMat.Get(flame.key).GetColor("_EmissiveColor"));
        Assert.Equal(Color.black, LNMat.Get("grass").GetColor("_EmissiveColor"));
    }

    [Theory]
    [InlineData("box")] [InlineData("cyl")] [InlineData("cone")] [InlineData("sph")] [InlineData("hemi")]
    public void PrimitivesWindEveryTriangleOutward(string type)
    {
        // The mirror in the next call negates x on both positions and directions. That flips
        // handedness, so Prim.Add must still produce outward faces under it.
        var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var idx = new List<int>();
        // a mirrored transform must still give outward faces
        Prim.Add(type, v, n, u, idx, p => new Vector3(-p.x, p.y, p.z), d => new Vector3(-d.x, d.y, d.z));
        Assert.NotEmpty(idx);
        // Each face normal from the cross product must lie on the same side as the sum of its
        // three vertex normals. The >= 0 lets degenerate triangles pass.
        for (int i = 0; i < idx.Count; i += 3)
        {
            var f = Vector3.Cross(v[idx[i + 1]] - v[idx[i]], v[idx[i + 2]] - v[idx[i]]);
            Assert.True(Vector3.Dot(f, n[idx[i]] + n[idx[i + 1]] + n[idx[i + 2]]) >= 0f, type + " triangle " + i / 3);
        }
    }
}
