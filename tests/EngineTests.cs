// The engine-core rules the plug-in's jobs rest on.
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace LakeNoodle.Tests;

public class EngineTests : HostTest
{
    public EngineTests(HostFixture f) : base(f) { }

    public class Holder : MonoBehaviour
    {
        public Transform part; public int count;
        public Dictionary<string, Transform> map;
        [System.NonSerialized] public int awakes;
        void Awake() => awakes++;
    }

    [Fact]
    public void InstantiateCopiesSerialisedFieldsRemapsReferencesAndDropsDictionaries()
    {
        GameHost.StartGame();
        var src = new GameObject("src"); var child = new GameObject("child"); child.transform.SetParent(src.transform, false);
        var h = src.AddComponent<Holder>();
        h.part = child.transform; h.count = 3; h.map = new Dictionary<string, Transform> { ["c"] = child.transform };
        var clone = Object.Instantiate(src, null, false).GetComponent<Holder>();
        Assert.Equal(3, clone.count);
        Assert.Null(clone.map);                                   // not serialisable: arrives default, as GooseAI.Start expects
        Assert.NotSame(child.transform, clone.part);
        Assert.True(clone.part.IsChildOf(clone.transform));
        Assert.Equal(1, clone.awakes);
    }

    [Fact]
    public void DestroyedObjectsCompareNullAtTheEndOfTheFrame()
    {
        GameHost.StartGame();
        var go = new GameObject("doomed");
        Object.Destroy(go);
        Assert.True(go != null);
        Engine.Frame();
        Assert.True(go == null);
    }
}
