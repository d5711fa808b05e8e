// Starts the plugin as the mod loader does, then plays a battle in the stand-in game and prints
// what the plugin's stats box shows. The tests start the plugin and make units through this code.
using System;
using System.Collections.Generic;
using Landfall;
using Landfall.TABC;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

public static class Battle
{
    public const int UnitLayer = 8;
    public static BlobShadowService Shadows;
    static myfpsmodd.Plugin plugin;

    // the loader's part: the plugin goes on a new GameObject, which runs its Awake; the game's
    // part: a camera, the ground, the shadow service and the AI systems
    public static void Start()
    {
        if (plugin != null) return;
        plugin = new GameObject("BepInEx_Manager").AddComponent<myfpsmodd.Plugin>();
        GameObject cam = new GameObject("Main Camera");
        cam.transform.position = new Vector3(0f, 10f, -10f);
        cam.AddComponent<Camera>();
        GameObject ground = new GameObject("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Shadows = new GameObject("BlobShadowService").AddComponent<BlobShadowService>();
        World.Active.GetOrCreateManager<TeamSystem>();
        World.Active.GetOrCreateManager<CalculateNavPathSystem>();
        World.Active.GetOrCreateManager<CanSeeSystem>();
        World.Active.GetOrCreateManager<FindEnemyTargetSystem>();
        World.Active.GetOrCreateManager<FindFriendlyTargetSystem>();
        World.Active.GetOrCreateManager<FindNearestFriendTargetSystem>();
        World.Active.GetOrCreateManager<FindFriendlyHighestPriceTargetSystem>();
    }

    static GameObject part(string name, Transform parent, Vector3 position, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.layer = UnitLayer;
        go.transform.SetParent(parent);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        return go;
    }

    // a unit standing at position: a body and two legs with rigidbodies, muscles, a health bar,
    // the AI handle with its entity and a blob shadow
    public static Unit MakeUnit(Vector3 position, int team = 0)
    {
        GameObject root = part("Unit", null, position, new Vector3(0.6f, 1.2f, 0.4f));
        root.GetComponent<BoxCollider>().center = new Vector3(0f, 1.2f, 0f);
        for (int side = -1; side <= 1; side += 2)
            part("Leg", root.transform, position + new Vector3(0.2f * side, 0.4f, 0f), new Vector3(0.2f, 0.8f, 0.2f)).AddComponent<IkLeg>();
        root.AddComponent<AnimationForce>().force = new Vector3(0f, 0.02f, 0f);
        root.AddComponent<AnimationTorque>().torque = new Vector3(0f, 0.02f, 0f);
        GameObject bar = new GameObject("HealthBar");
        bar.transform.SetParent(root.transform);
        bar.transform.position = position + new Vector3(0f, 2.2f, 0f);
        bar.AddComponent<TABCUnitUI>();
        root.AddComponent<RigidbodyHolder>();
        root.AddComponent<DataHandler>().team = team;
        root.AddComponent<HealthHandler>();
        root.AddComponent<GameObjectEntity>();
        Unit unit = root.AddComponent<Unit>();
        root.AddComponent<UnitAPI>();
        Shadows.AddShadowCaster(root.transform);
        return unit;
    }

    // count units in rows of ten, from near the camera to far away
    public static List<Unit> MakeBattle(int count)
    {
        var units = new List<Unit>();
        for (int i = 0; i < count; i++)
            units.Add(MakeUnit(new Vector3((i % 10) * 2f - 9f, 0f, 2f + 250f * i / count), i % 2));
        return units;
    }

    static void printhud(string when)
    {
        Console.WriteLine("--- stats box " + when + " ---");
        foreach (string text in Host.Drawn) if (text.Length > 0) Console.WriteLine(text);
    }

    static void killthird(List<Unit> units)
    {
        for (int i = 0; i < units.Count; i += 3) units[i].GetComponent<HealthHandler>().Die(null);
    }

    static void Main(string[] args)
    {
        int count = args.Length > 0 ? int.Parse(args[0]) : 300;
        Start();
        List<Unit> units = MakeBattle(count);
        Host.PressKey(KeyCode.F3);
        Host.Seconds(2f);
        printhud("with " + count + " units");
        killthird(units);
        Host.Seconds(8f);
        printhud("8 seconds after a third of them died");
    }
}
