/*
 * Builds battles of units through Battle.MakeUnit, advances them with Host frames, seconds and key
 * presses, and checks each throttle and corpse rule by exact counts. Counters on the game types
 * (leg casts, bar updates, system runs, physics steps) turn "once every few frames" into fixed
 * numbers over a fixed span. Throttled lowers the unit minimum to 0 so the throttles act on these
 * small battles; GameTest's Dispose then undoes settings, destroys what was made and requires no
 * logged exceptions. kill and revive switch a unit's death on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABC;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Systems;
using myfpsmodd;
using Unity.Entities;
using UnityEngine;
using Xunit;

// counts physics steps
public class StepCounter : MonoBehaviour
{
    /// <summary>
    /// Read before and after a span to know how many physics steps ran, which the muscle test needs
    /// because frames and steps differ.
    /// </summary>
    public int steps;
    void FixedUpdate() { steps++; }
}

// a component of the kind a dead unit sheds
public class AimMemory : MonoBehaviour
{
}

public class UnitTests : GameTest
{
    /// <summary>
    /// revive only clears Dead, yet the later asserts expect every corpse change to be undone at
    /// once, so the plugin reacts to that flag alone.
    /// </summary>
    static void kill(Unit u) { u.GetComponent<HealthHandler>().Die(null); }
    static void revive(Unit u) { u.GetComponent<DataHandler>().Dead = false; }
    static int[] casts(IEnumerable<IkLeg> legs) => legs.Select(l => l.casts).ToArray();

    [Fact]
    public void UnitCountGivesTheMultiplierAndUnderTheMinNothingIsThrottled()
    {
        var made = new List<Unit>();
        // Each tuple is a unit total, the expected multiplier and whether the battle is still
        // tiny; units pile up across rounds, so 10 grows to 60 by adding 50, and 160 is the first
        // total past tiny.
        foreach (var (count, multiplier, tiny) in new[] { (10, 1f, true), (60, 1.2f, true), (160, 1.5f, false), (260, 2.2f, false), (400, 3.5f, false) })
        {
            int before = BattleSize.UnitCount();
            while (made.Count < count) made.Add(Unit(new Vector3(made.Count % 20, 0f, 40f + made.Count / 20)));
            // The count is unchanged right after making units, so it is cached; the 30 frames that
            // follow let it refresh.
            Assert.Equal(before, BattleSize.UnitCount());
            Host.Frames(30);
            Assert.Equal(count, BattleSize.UnitCount());
            Assert.Equal(multiplier, SkipMath.multiplier);
            Assert.Equal(tiny, SkipMath.tinyBattle);
            IkLeg leg = made[0].GetComponentInChildren<IkLeg>();
            int start = leg.casts;
            Host.Frames(12);
            // A tiny battle leaves legs unthrottled, one cast in each of the 12 frames; past tiny
            // the same leg casts fewer.
            if (tiny) Assert.Equal(12, leg.casts - start);
            else Assert.True(leg.casts - start < 12);
        }
    }

    [Fact]
    public void FarLegsRaycastOneFrameInSkipPlusOneAndDeadLegsNever()
    {
        Throttled();
        IkLeg[] near = Unit(new Vector3(0f, 0f, 0f)).GetComponentsInChildren<IkLeg>();
        IkLeg[] far = Unit(new Vector3(0f, 0f, 100f)).GetComponentsInChildren<IkLeg>();
        Unit dead = Unit(new Vector3(3f, 0f, 0f));
        IkLeg[] deadlegs = dead.GetComponentsInChildren<IkLeg>();
        Host.Frame();
        kill(dead);
        // The snapshot is taken after the kill, so the dead legs must then stay exactly at d0.
        int[] n0 = casts(near), f0 = casts(far), d0 = casts(deadlegs);
        Host.Frames(40);
        Assert.Equal(n0.Select(c => c + 40), casts(near));
        // At z=100 a leg casts on 10 of 40 frames, once in every four, while legs at the origin
        // cast on all 40.
        Assert.Equal(f0.Select(c => c + 10), casts(far));
        Assert.Equal(d0, casts(deadlegs));

        revive(dead);
        Host.Frames(40);
        // Revived at x=3, the same legs count as near again and cast every frame.
        Assert.Equal(d0.Select(c => c + 40), casts(deadlegs));
    }

    [Fact]
    public void FarHealthBarsUpdateOneFrameInSkipPlusOne()
    {
        Throttled();
        TABCUnitUI[] bars = { Unit(new Vector3(0f, 0f, 0f)).GetComponentInChildren<TABCUnitUI>(), Unit(new Vector3(2f, 0f, 0f)).GetComponentInChildren<TABCUnitUI>(),
                              Unit(new Vector3(0f, 0f, 90f)).GetComponentInChildren<TABCUnitUI>(), Unit(new Vector3(2f, 0f, 90f)).GetComponentInChildren<TABCUnitUI>() };
        Host.Frame();
        int[] before = bars.Select(b => b.updates).ToArray();
        Host.Frames(40);
        // Bars at z=0 update on all 40 frames; at z=90 on 8 of them, once in every five.
        Assert.Equal(new[] { 40, 40, 8, 8 }, bars.Select((b, i) => b.updates - before[i]));
    }

    [Theory]
    [InlineData(typeof(CalculateNavPathSystem), 2)]
    [InlineData(typeof(CanSeeSystem), 2)]
    [InlineData(typeof(FindEnemyTargetSystem), 3)]
    [InlineData(typeof(FindFriendlyTargetSystem), 3)]
    [InlineData(typeof(FindNearestFriendTargetSystem), 3)]
    [InlineData(typeof(FindFriendlyHighestPriceTargetSystem), 3)]
    public void AiSystemsRunOneCallInDynskipPlusOne(Type system, int period)
    {
        // The system type comes in as a parameter, so the generic GetOrCreateManager is built by
        // reflection, and runs is read the same way.
        object s = typeof(World).GetMethod("GetOrCreateManager").MakeGenericMethod(system).Invoke(World.Active, null);
        Func<int> runs = () => (int)system.GetField("runs").GetValue(s);
        int before = runs();
        Host.Frames(30);
        Assert.Equal(30, runs() - before);

        Throttled();
        before = runs();
        Host.Frames(30);
        // Under the throttle 30 frames give 30/period calls: 15 for the nav path and sight
        // systems, 10 for the target finders.
        Assert.Equal(30 / period, runs() - before);
    }

    [Fact]
    public void StartedMusclesRunOncePerPhysicsStepInTheBatchAndGoBackWhenItIsTurnedOff()
    {
        Unit[] units = { Unit(new Vector3(0f, 0f, 5f)), Unit(new Vector3(4f, 0f, 5f)) };
        StepCounter counter = Make("steps", Vector3.zero, typeof(StepCounter)).GetComponent<StepCounter>();
        Host.Frame();
        void onceperstep()
        {
            float[] v0 = units.Select(u => u.GetComponent<Rigidbody>().velocity.y).ToArray();
            int s0 = counter.steps;
            Host.Frames(20);
            for (int i = 0; i < units.Length; i++)
                Assert.Equal((counter.steps - s0) * 0.02f * Time.fixedDeltaTime, units[i].GetComponent<Rigidbody>().velocity.y - v0[i], 5);
        }

        // With the batch on by default, both muscle components start disabled.
        Assert.All(units, u => Assert.False(u.GetComponent<AnimationForce>().enabled || u.GetComponent<AnimationTorque>().enabled));
        onceperstep();
        Set(ModConfig.forceBatch, false);
        Assert.All(units, u => Assert.True(u.GetComponent<AnimationForce>().enabled && u.GetComponent<AnimationTorque>().enabled));
        onceperstep();
        // Written directly rather than through Set, since the undo saved by the Set above already
        // restores true at Dispose.
        ModConfig.forceBatch.Value = true;
        Assert.All(units, u => Assert.False(u.GetComponent<AnimationForce>().enabled));
        onceperstep();
    }

    [Fact]
    public void DeadUnitsForcesStopAndTheirTorquesWhenSet()
    {
        Unit[] units = { Unit(new Vector3(0f, 0f, 5f)), Unit(new Vector3(4f, 0f, 5f)) };
        Host.Frame();
        foreach (Unit u in units) kill(u);
        Rigidbody[] rigs = units.Select(u => u.GetComponent<Rigidbody>()).ToArray();
        Vector3[] v0 = rigs.Select(r => r.velocity).ToArray(), w0 = rigs.Select(r => r.angularVelocity).ToArray();
        Host.Frames(10);
        // A dead unit's velocity does not change at all, while its angular y keeps growing, since
        // torques still run by default.
        Assert.Equal(v0, rigs.Select(r => r.velocity));
        Assert.All(rigs.Select((r, i) => r.angularVelocity.y > w0[i].y), Assert.True);

        Set(ModConfig.skipDeadMuscleTorques, true);
        w0 = rigs.Select(r => r.angularVelocity).ToArray();
        Host.Frames(10);
        // With the setting on, angular velocity freezes as well.
        Assert.Equal(w0, rigs.Select(r => r.angularVelocity));
    }

    [Fact]
    public void DyingUnitsGetTheCorpseSolverAndRevivedOnesTheirOldValues()
    {
        Unit[] units = { Unit(new Vector3(0f, 0f, 5f)), Unit(new Vector3(4f, 0f, 5f)) };
        Host.Frame();
        foreach (Unit u in units)
        {
            // The rigs are taken before the kill so the same bodies are checked after death and
            // after revival.
            Rigidbody[] rigs = u.GetComponent<RigidbodyHolder>().AllRigs;
            kill(u);
            Assert.All(rigs, r => Assert.True(r.solverIterations == 1 && r.solverVelocityIterations == 1 && r.sleepThreshold >= 0.5f));
            revive(u);
            // Revival restores exactly 6, 1 and 0.005, the values the bodies had before dying.
            Assert.All(rigs, r => Assert.True(r.solverIterations == 6 && r.solverVelocityIterations == 1 && r.sleepThreshold == 0.005f));
        }
    }

    [Fact]
    public void CorpsesIgnoreCorpsesUntilRevived()
    {
        Set(ModConfig.corpsesIgnoreCorpses, true);
        Unit a = Unit(new Vector3(0f, 0f, 5f)), b = Unit(new Vector3(1f, 0f, 5f));
        Host.Frame();
        Collider[] ca = a.GetComponentsInChildren<Collider>(), cb = b.GetComponentsInChildren<Collider>();
        kill(a);
        kill(b);
        // Every collider pair across the two corpses is ignored, yet colliders inside one corpse
        // are not set to ignore each other.
        Assert.All(ca, x => Assert.All(cb, y => Assert.True(Physics.GetIgnoreCollision(x, y))));
        Assert.False(Physics.GetIgnoreCollision(cb[0], cb[1]));
        revive(a);
        // Reviving just one unit restores collisions for all its pairs.
        Assert.All(ca, x => Assert.All(cb, y => Assert.False(Physics.GetIgnoreCollision(x, y))));

        // corpses that are destroyed after a battle make room for new ones past the cap
        foreach (Unit u in Enumerable.Range(0, 40).Select(i => Unit(new Vector3(i * 2f, 0f, 10f)))) kill(u);
        Clear();
        // Clear has run 31 frames, so the 40 destroys have taken effect before c and d die.
        Unit c = Unit(new Vector3(0f, 0f, 5f)), d = Unit(new Vector3(1f, 0f, 5f));
        Host.Frame();
        kill(c);
        kill(d);
        Assert.True(Physics.GetIgnoreCollision(c.GetComponent<Collider>(), d.GetComponent<Collider>()));
    }

    [Fact]
    public void DeadUnitsLeaveTheAiPoolAndComeBackButNotDuringMultiplayer()
    {
        Unit[] units = { Unit(new Vector3(0f, 0f, 5f)), Unit(new Vector3(4f, 0f, 5f)) };
        Host.Frame();
        // Pooling is the IsInPool component on the unit's ECS entity, not a Unity component.
        bool pooled(Unit u) => World.Active.EntityManager.HasComponent<IsInPool>(u.GetComponent<GameObjectEntity>().Entity);
        foreach (Unit u in units)
        {
            kill(u);
            Assert.True(pooled(u));
            revive(u);
            Assert.False(pooled(u));
        }

        BoltNetwork.IsRunning = true;
        try
        {
            // 30 frames pass with the static network flag set before the kill, and again after
            // clearing it in finally, so later tests start outside multiplayer.
            Host.Frames(30);
            kill(units[0]);
            Assert.False(pooled(units[0]));
        }
        finally
        {
            BoltNetwork.IsRunning = false;
            Host.Frames(30);
        }
    }

    [Fact]
    public void CalmCorpsesFreezeAfterTheDelayAndThawOnReviveOrWhenTurnedOff()
    {
        Set(ModConfig.corpseFreezeDelay, 1);
        Unit a = Unit(new Vector3(0f, 0f, 5f)), b = Unit(new Vector3(4f, 0f, 5f));
        Host.Frame();
        int frozen = CorpseFreeze.FrozenCount();
        kill(a);
        kill(b);
        // Half a second after death the corpse is still moving under physics; by 1.6 seconds both
        // have frozen, counted relative to what was frozen before.
        Host.Seconds(0.5f);
        Assert.False(a.GetComponent<Rigidbody>().isKinematic);
        Host.Seconds(1.1f);
        Assert.Equal(frozen + 2, CorpseFreeze.FrozenCount());
        Assert.All(a.GetComponent<RigidbodyHolder>().AllRigs.Concat(b.GetComponent<RigidbodyHolder>().AllRigs), r => Assert.True(r.isKinematic));

        revive(a);
        // Revival thaws every rig with no frame in between.
        Assert.All(a.GetComponent<RigidbodyHolder>().AllRigs, r => Assert.False(r.isKinematic));
        Set(ModConfig.corpseFreeze, false);
        Assert.All(b.GetComponent<RigidbodyHolder>().AllRigs, r => Assert.False(r.isKinematic));
        // Switching the feature off thaws the remaining corpse at once and empties the count.
        Assert.Equal(0, CorpseFreeze.FrozenCount());

        // switched off half a second after a death, nothing is frozen once the delay is over
        Set(ModConfig.corpseFreeze, true);
        Unit c = Unit(new Vector3(8f, 0f, 5f));
        Host.Frame();
        kill(c);
        Host.Seconds(0.5f);
        Set(ModConfig.corpseFreeze, false);
        Host.Seconds(1.1f);
        Assert.All(c.GetComponent<RigidbodyHolder>().AllRigs, r => Assert.False(r.isKinematic));

        // back on, the corpse freezes; its unit destroyed, it leaves the count
        Set(ModConfig.corpseFreeze, true);
        // The death time still counts after switching back on: 0.5 + 1.1 seconds have already
        // passed the 1-second delay, so 0.6 more seconds suffice.
        Host.Seconds(0.6f);
        Assert.Equal(1, CorpseFreeze.FrozenCount());
        Clear();
        Assert.Equal(0, CorpseFreeze.FrozenCount());
    }

    [Fact]
    public void ShadowsSitUnderTheirUnitsAndStillOrSometimesFarOnesAreSkipped()
    {
        Throttled();
        Unit near = Unit(new Vector3(2f, 0f, 0f)), far = Unit(new Vector3(2f, 0f, 120f));
        // shadowCasters is a private dictionary keyed by unit transform, reached through Harmony's
        // Traverse.
        var casters = Traverse.Create(Battle.Shadows).Field<Dictionary<Transform, GameObject>>("shadowCasters").Value;
        Transform nearshadow = casters[near.transform].transform, farshadow = casters[far.transform].transform;
        Host.Frame();
        // A shadow sits at its unit's position raised 0.02 on y.
        Assert.Equal(new Vector3(2f, 0.02f, 0f), nearshadow.position);
        Assert.Equal(new Vector3(2f, 0.02f, 120f), farshadow.position);

        nearshadow.position = Vector3.zero;
        Host.Frame();
        // Moved away while its unit stands still, the shadow stays put, so shadows of still units
        // are not refreshed.
        Assert.Equal(Vector3.zero, nearshadow.position);
        near.transform.position = new Vector3(3f, 0f, 0f);
        Host.Frame();
        Assert.Equal(new Vector3(3f, 0.02f, 0f), nearshadow.position);

        int followed = 0;
        for (int i = 0; i < 12; i++)
        {
            far.transform.position += new Vector3(1f, 0f, 0f);
            Host.Frame();
            if (farshadow.position.x == far.transform.position.x) followed++;
        }
        // The far unit moves every frame, but its shadow matches on only 4 of 12 frames, once in
        // every three.
        Assert.Equal(4, followed);

        Traverse shown = Traverse.Create(Battle.Shadows).Field("showShadows");
        shown.SetValue(false);
        try
        {
            Host.Frame();
            Assert.False(nearshadow.gameObject.activeSelf || farshadow.gameObject.activeSelf);
            nearshadow.gameObject.SetActive(true);
            Host.Frame();
            // Hiding is not reapplied every frame: a shadow switched back on by hand stays on.
            Assert.True(nearshadow.gameObject.activeSelf);
        }
        finally { shown.SetValue(true); }
    }

    [Fact]
    public void ManyUnitsSwapThePhysicsRateAndItComesBackUnderEightyPercentOrInMultiplayer()
    {
        Set(ModConfig.dynamicPhysicsRateUnits, 10);
        List<Unit> units = Enumerable.Range(0, 10).Select(i => Unit(new Vector3(i, 0f, 20f))).ToList();
        Host.Frames(61);
        // At the 10-unit threshold and after 61 frames for the count to refresh, the physics rate
        // drops to 30 Hz.
        Assert.Equal(1f / 30f, Time.fixedDeltaTime);
        UnityEngine.Object.Destroy(units[0].gameObject);
        UnityEngine.Object.Destroy(units[1].gameObject);
        Host.Frames(61);
        // Destroys land at the frame's end; 8 of 10 units is not under 80%, so 30 Hz stays, and
        // only 7 brings back 0.02.
        Assert.Equal(1f / 30f, Time.fixedDeltaTime);
        UnityEngine.Object.Destroy(units[2].gameObject);
        Host.Frames(61);
        Assert.Equal(0.02f, Time.fixedDeltaTime);

        units.Add(Unit(new Vector3(0f, 0f, 22f)));
        units.Add(Unit(new Vector3(1f, 0f, 22f)));
        units.Add(Unit(new Vector3(2f, 0f, 22f)));
        Host.Frames(61);
        // Back to 10 units the rate drops again, and with the network running it returns to 0.02
        // despite the count.
        Assert.Equal(1f / 30f, Time.fixedDeltaTime);
        BoltNetwork.IsRunning = true;
        try
        {
            Host.Frames(61);
            Assert.Equal(0.02f, Time.fixedDeltaTime);
        }
        finally { BoltNetwork.IsRunning = false; }
    }

    [Fact]
    public void StatsKeyTogglesTheBox()
    {
        // The key is the saved F6, so the start used the loaded value rather than the default.
        Host.PressKey(SavedStatsKey);
        Host.Frames(31);
        string box = string.Join("\n", Host.Drawn);
        foreach (string shown in new[] { "fps", "units", "throttl", "physics", " hz", "trails", "frozen arrows", "frozen corpses", "muscle groups" })
            Assert.Contains(shown, box);
        Host.PressKey(SavedStatsKey);
        Host.Frame();
        // A second press clears the box within one frame.
        Assert.Empty(Host.Drawn);
    }

    [Fact]
    public void FpsTestKeyLogsATwentySecondRun()
    {
        var lines = new List<string>();
        EventHandler<LogEventArgs> listen = (s, e) => lines.Add(e.Data.ToString());
        SafePatcher.log.LogEvent += listen;
        try
        {
            // F4 starts the run; Host frames last 16.67 ms, so both the average and 1% low read 60
            // fps.
            Host.PressKey(KeyCode.F4);
            Host.Frame();
            Assert.Contains(lines, l => l.StartsWith("mfps benchmark 20secs started. units="));
            Host.Seconds(19.9f);
            Assert.DoesNotContain(lines, l => l.StartsWith("mfps benchmark end"));
            Host.Seconds(0.2f);
            // The end line appears between 19.9 and 20.1 seconds and exactly once.
            string end = Assert.Single(lines, l => l.StartsWith("mfps benchmark end"));
            Assert.Contains("average=16.67ms (60.0 fps) 1%low=16.67ms (60.0 fps)", end);
            Assert.Contains("peakunits=", end);
        }
        finally { SafePatcher.log.LogEvent -= listen; }
    }

    [Fact]
    public void DeadUnitsServeCachedPositionsSkipSettersShedMemoryAndFreezeWhenHit()
    {
        Unit dead = Unit(new Vector3(0f, 0f, 5f)), alive = Unit(new Vector3(4f, 0f, 5f));
        dead.gameObject.AddComponent<AimMemory>();
        Host.Frame();
        UnitAPI api = dead.GetComponent<UnitAPI>();
        kill(dead);
        Func<Vector3>[] getters = { api.GetHipPosition, api.GetPredictedPosition, api.GetRightWeaponPosition };
        Vector3[] first = getters.Select(g => g()).ToArray();
        dead.transform.position += new Vector3(0f, 0f, 5f);
        Host.Frames(20);
        // After the move and 20 frames the dead unit's getters still give their first values,
        // which were read at the kill.
        Assert.Equal(first, getters.Select(g => g()));
        Host.Frame();
        // One more frame refreshes them, and each shows the 5-unit shift in z.
        Assert.All(getters.Select((g, i) => g() - first[i]), d => Assert.Equal(5f, d.z, 3));
        // The AimMemory component is removed from the dead unit.
        Assert.Null(dead.GetComponent<AimMemory>());

        api.SetLookDirection(Vector3.right);
        api.SetMovementSpeed(3f);
        api.SetAttackTarget(alive);
        // Setters on a dead unit leave zero and null behind, while the live unit's API still takes
        // a look direction.
        Assert.True(api.lookDirection == Vector3.zero && api.movementSpeed == 0f && api.attackTarget == null);
        UnitAPI liveapi = alive.GetComponent<UnitAPI>();
        liveapi.SetLookDirection(Vector3.right);
        Assert.Equal(Vector3.right, liveapi.lookDirection);

        Rigidbody body = dead.GetComponent<Rigidbody>();
        body.velocity = Vector3.one;
        dead.TakeDamage(1f);
        // A hit on a corpse freezes all constraints and zeroes its velocity; the live unit hit the
        // same way keeps None.
        Assert.Equal(RigidbodyConstraints.FreezeAll, body.constraints);
        Assert.Equal(Vector3.zero, body.velocity);
        alive.TakeDamage(1f);
        Assert.Equal(RigidbodyConstraints.None, alive.GetComponent<Rigidbody>().constraints);
    }
}
