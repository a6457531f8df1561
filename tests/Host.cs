// The test host: loads the plug-in once per test run through the mod loader's stand-in (Awake patches with
// Harmony, which must not happen twice in one process), and resets the host's world between tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LakeNoodle.Tests;

public sealed class HostFixture
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "LakeNoodleTests-" + Environment.ProcessId);
    public HostFixture()
    {
        Directory.CreateDirectory(ConfigDir);
        // A volume outside 0..2 in the file, as a user might write it.
        File.WriteAllText(Path.Combine(ConfigDir, MyPluginInfo.PLUGIN_GUID + ".cfg"), "[General]\nVolume = 3.5\n\n[Testing]\nTestForceSpawn = false\n");
        Application.temporaryCachePath = Path.Combine(ConfigDir, "cache");
        GameHost.LoadPlugin(typeof(Plugin), ConfigDir);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>Base of every test class: the plug-in is loaded, the config is back at its defaults and the log is marked.</summary>
[Collection("host")]
public abstract class HostTest
{
    static readonly Dictionary<(string, string), object> defaults = new();
    readonly int mark;
    protected HostTest(HostFixture _)
    {
        foreach (var kv in defaults) Set(kv.Key.Item1, kv.Key.Item2, kv.Value);
        UnityEngine.Random.InitState(7);
        AudioSource.Played.Clear();
        mark = BepInEx.Logging.Logger.Lines.Count;
    }

    /// <summary>Log lines since the test began.</summary>
    protected static IEnumerable<string> LogSince(int from) => BepInEx.Logging.Logger.Lines.Skip(from).ToList();
    protected IEnumerable<string> Log => LogSince(mark);
    protected string LogLine(string part) => Log.FirstOrDefault(l => l.Contains(part));

    /// <summary>Sets a bound config entry for this test; the next test starts from the value it had before.</summary>
    protected static void Set<T>(string section, string key, T value)
    {
        Assert.True(GameHost.Plugin.Config.TryGetEntry<T>(section, key, out var e), section + "." + key);
        defaults.TryAdd((section, key), e.Value);
        e.Value = value;
    }
    static void Set(string section, string key, object value) =>
        typeof(HostTest).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).First(m => m.Name == "Set" && m.IsGenericMethod)
            .MakeGenericMethod(value.GetType()).Invoke(null, new[] { section, key, value });

    /// <summary>Starts the game and routes to the lake moon at the terminal.</summary>
    protected static StartOfRound RouteToLake()
    {
        var sor = GameHost.StartGame();
        GameHost.Type("lake"); GameHost.Type("confirm");
        Assert.True(LakeLevel.IsCurrent);
        return sor;
    }
}
