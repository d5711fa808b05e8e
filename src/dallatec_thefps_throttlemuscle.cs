/*
 * Moves the FixedUpdate calls of AnimationForce and AnimationTorque into one loop. The Start
 * postfixes register each component in its unit's group. With batching on, the component is then
 * disabled so Unity stops calling it, and the single persistent MuscleBatchRunner calls RunBatch every
 * physics step, which invokes each component's FixedUpdate through precompiled delegates. Each
 * group also carries the dead flag kept by DeathAndRevive, so RunBatch can skip dead units.
 * ApplySetting enables or disables the registered components when the setting changes, so each
 * one is run either by Unity or by the batch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    internal sealed class MuscleBatchRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by EnsureRunner. A destroyed runner compares equal to null there and gets recreated.
        /// </summary>
        public static MuscleBatchRunner instance;
        void FixedUpdate() { MuscleBatch.RunBatch(); }
    }

    internal sealed class MuscleGroup
    {
        public DataHandler data;
        public readonly List<AnimationForce> forces = new List<AnimationForce>(16);
        public readonly List<AnimationTorque> torques = new List<AnimationTorque>(16);
        /// <summary>
        /// Seeded from data.Dead when the group is created, then updated by the death patch.
        /// </summary>
        public bool isDead;
    }

    internal static class MuscleBatch
    {
        /// <summary>
        /// Maps each DataHandler to its group. allGroups holds the same groups so
        /// RunBatch can loop over them.
        /// </summary>
        static readonly ConditionalWeakTable<DataHandler, MuscleGroup> groupsByData
            = new ConditionalWeakTable<DataHandler, MuscleGroup>();

        // every muscle group ever added so the batch knows who to tick.
        // groups whose unit is gone get dropped in RunBatch
        static readonly List<MuscleGroup> allGroups = new List<MuscleGroup>();
        public static int GroupCount() { return allGroups.Count; }

        static int errorsLogged;

        // one delegate each, compiled once.
        static readonly Action<AnimationForce> callForceFixedUpdate
            = AccessTools.MethodDelegate<Action<AnimationForce>>(
                AccessTools.Method(typeof(AnimationForce), "FixedUpdate"));
        /// <summary>
        /// MethodDelegate builds open-instance delegates, so one delegate serves every component
        /// and each call skips reflection.
        /// </summary>
        static readonly Action<AnimationTorque> callTorqueFixedUpdate
            = AccessTools.MethodDelegate<Action<AnimationTorque>>(
                AccessTools.Method(typeof(AnimationTorque), "FixedUpdate"));

        // starts the one runner the first time someones muscle shows up
        public static void EnsureRunner()
        {
            if (MuscleBatchRunner.instance != null) return;
            GameObject runnerObject = new GameObject("animberunnin");
            // Kept across scene loads, so it is created only once.
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            MuscleBatchRunner.instance = runnerObject.AddComponent<MuscleBatchRunner>();
        }

        // for the dead check on tha revive side
        public static bool TryGetGroup(DataHandler data, out MuscleGroup group)
        {
            if (data == null) { group = null; return false; }
            return groupsByData.TryGetValue(data, out group);
        }

        static MuscleGroup GetOrAddGroup(DataHandler data)
        {
            if (groupsByData.TryGetValue(data, out MuscleGroup existing)) return existing;
            MuscleGroup created = new MuscleGroup();
            created.data = data;
            // A unit that is already dead when its parts start counts as dead from the beginning.
            created.isDead = data.Dead;
            groupsByData.Add(data, created);
            allGroups.Add(created);
            return created;
        }

        // called from TakeOverForce once the force has started
        // returns true when the batch owns it from now on so the original one gets switched off
        public static bool TakeForce(AnimationForce component)
        {
            DataHandler data = component.GetComponentInParent<DataHandler>();
            if (data == null) return false;
            MuscleGroup group = GetOrAddGroup(data);
            // The group is created even with batching off, which lets the death patch track the
            // unit's state. Returning false leaves the component enabled and running itself.
            if (!ConfigCache.forceBatch) return false;
            EnsureRunner();
            // Only components started while batching is on are listed here. The same holds for
            // TakeTorque.
            group.forces.Add(component);
            return true;
        }

        public static bool TakeTorque(AnimationTorque component)
        {
            DataHandler data = component.GetComponentInParent<DataHandler>();
            if (data == null) return false;
            MuscleGroup group = GetOrAddGroup(data);
            if (!ConfigCache.forceBatch) return false;
            EnsureRunner();
            group.torques.Add(component);
            return true;
        }

        // the setting got flipped. hand the parts over and back so nothing runs twice and none gets left out
        public static void ApplySetting()
        {
            // On: listed components are disabled and the batch calls them. Off: they are
            // re-enabled and RunBatch returns early. Components that started while batching was
            // off are not in any list, so they keep running themselves either way.
            bool batching = ConfigCache.forceBatch;
            for (int i = 0; i < allGroups.Count; i++)
            {
                MuscleGroup group = allGroups[i];
                for (int k = 0; k < group.forces.Count; k++)
                    if (group.forces[k] != null) group.forces[k].enabled = !batching;
                for (int k = 0; k < group.torques.Count; k++)
                    if (group.torques[k] != null) group.torques[k].enabled = !batching;
            }
        }

        // only shouts a few times so it doesnt look spammy
        static void LogError(Exception error)
        {
            // The cap of five warnings is shared by forces and torques for the whole session.
            if (errorsLogged >= 5 || SafePatcher.log == null) return;
            errorsLogged++;
            SafePatcher.log.LogWarning("more fps saw a muscle that made an error so it got skipped: "
                + error.GetType().Name + ": " + error.Message);
        }

        // ticks every muscle in one loop. called from MuscleBatchRunner on every physics step
        public static void RunBatch()
        {
            if (!ConfigCache.forceBatch) return;
            bool skipDeadForces = ConfigCache.skipDeadMuscleForce;
            bool skipDeadTorques = ConfigCache.skipDeadMuscleTorques;

            // Walks backwards with swap-remove. The last entry moved into slot i has already been
            // visited this pass, so no group is skipped and none runs twice.
            for (int i = allGroups.Count - 1; i >= 0; i--)
            {
                MuscleGroup group = allGroups[i];
                DataHandler data = group.data;

                // the unit is gone. clean out our old group
                if (data == null)
                {
                    int last = allGroups.Count - 1;
                    allGroups[i] = allGroups[last];
                    allGroups.RemoveAt(last);
                    continue;
                }

                // skip the whole units forces and torques when the unit is turned off
                if (!data.gameObject.activeInHierarchy) continue;

                // the forcess
                List<AnimationForce> forcelist = group.forces;
                // Forces are skipped only when the unit is dead and the dead-force setting is on.
                // Torques follow the same rule with their own setting.
                if (!(group.isDead && skipDeadForces))
                {
                    for (int k = 0; k < forcelist.Count; k++)
                    {
                        AnimationForce force = forcelist[k];
                        if (force == null) continue;
                        // Each call has its own try, so one throwing component does not stop the
                        // rest of the batch.
                        try { callForceFixedUpdate(force); }
                        catch (Exception error) { LogError(error); }
                    }
                }

                // the torquess
                List<AnimationTorque> torquelist = group.torques;
                if (!(group.isDead && skipDeadTorques))
                {
                    for (int k = 0; k < torquelist.Count; k++)
                    {
                        AnimationTorque torque = torquelist[k];
                        if (torque == null) continue;
                        try { callTorqueFixedUpdate(torque); }
                        catch (Exception error) { LogError(error); }
                    }
                }
            }
        }
    }

    // ------------------------------- PATCHES ---------------------------------

    // runs after the original start so the batch can take the part over and switch it off
    [HarmonyPatch(typeof(AnimationForce), "Start")]
    internal static class TakeOverForce
    {
        static void Postfix(AnimationForce __instance)
        {
            // This runs after Start, so the component's setup is done before the batch first calls
            // it. Disabling it stops Unity's own FixedUpdate call, so it runs once per physics
            // step.
            if (MuscleBatch.TakeForce(__instance)) __instance.enabled = false;
        }
    }

    [HarmonyPatch(typeof(AnimationTorque), "Start")]
    internal static class TakeOverTorque
    {
        static void Postfix(AnimationTorque __instance)
        {
            if (MuscleBatch.TakeTorque(__instance)) __instance.enabled = false;
        }
    }
}
