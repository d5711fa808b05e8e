// Starts the plugin once for the whole run, as the example starts it, after saving two settings in
// its config file so that the start can be seen to read them. Tests run one at a time: the plugin's
// state is static and Harmony's patches are process-wide.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using myfpsmodd;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    public const int SavedSoundCap = 5;
    public const KeyCode SavedStatsKey = KeyCode.F6;
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "lanretro.morefps.cfg");
    static bool started;
    readonly List<Action> undo = new List<Action>();
    readonly List<GameObject> made = new List<GameObject>();

    protected GameTest()
    {
        if (started) return;
        started = true;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Performance]\nHit sound spam cap amount = " + SavedSoundCap + "\n[Debug]\nStats key = " + SavedStatsKey + "\n");
        Battle.Start();
        Host.Frame();
    }

    // a vector to the last bit, for comparing two runs
    protected static string r(Vector3 v) => v.x.ToString("R") + "," + v.y.ToString("R") + "," + v.z.ToString("R");

    // sets a setting until the test ends
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        undo.Add(() => entry.Value = old);
    }

    // every throttle on whatever the unit count, with the multiplier of a small battle
    protected void Throttled()
    {
        Set(ModConfig.throttleMinUnits, 0);
        Host.Frame();
    }

    // a game object that goes when the test ends
    protected GameObject Make(string name, Vector3 position, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        foreach (Type t in components) go.AddComponent(t);
        made.Add(go);
        return go;
    }

    protected T Keep<T>(T part) where T : Component
    {
        made.Add(part.transform.root.gameObject);
        return part;
    }

    protected Landfall.TABS.Unit Unit(Vector3 position, int team = 0) => Keep(Battle.MakeUnit(position, team));

    // removes what the test made so far; the destroys happen and the unit count refreshes
    protected void Clear()
    {
        foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        made.Clear();
        Host.Frames(31);
    }

    public void Dispose()
    {
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        Clear();
        Assert.Empty(Host.Exceptions);
    }
}
