/*
 * Runs after HealthHandler.Die, and only when Die returned true and the unit is dead. It saves
 * each rigidbody's solver iteration counts and sleep threshold once, in a weak table, then drops
 * both iteration counts to 1 and raises the sleep threshold. If collisions between corpses are
 * disabled, the corpse also joins CorpseCollisions. Revive, called on revive, writes the saved
 * values back and forgets them, so the next death saves fresh originals.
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
    // napping the body so the corpse stops flopping around
    //
    // when someone dies their rigidbodies get fewer solver steps and nap sooner.
    // coming back to life puts back what it was.

    [HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(Landfall.TABS.Unit) })]
    public static class CorpseSolver
    {
        sealed class SavedRigidbody
        {
            public int solverIterations;
            public int solverVelocityIterations;
            public float sleepThreshold;
        }
        // Keyed weakly by rigidbody, so destroyed bodies release their saved values.
        static readonly ConditionalWeakTable<Rigidbody, SavedRigidbody> saved
            = new ConditionalWeakTable<Rigidbody, SavedRigidbody>();

        const int LowSolverIterations = 1;
        const float MinSleepThreshold = 0.5f;

        static void Postfix(HealthHandler __instance, bool __result)
        {
            if (!ModConfig.corpseSolver.Value) return;
            // A false result means Die did not actually kill the unit.
            if (!__result) return;
            DataHandler data = __instance.GetComponentInParent<DataHandler>();
            if (data == null || !data.Dead) return;
            RigidbodyHolder holder = __instance.GetComponent<RigidbodyHolder>();
            if (holder == null) return;
            Rigidbody[] rigs = holder.AllRigs;
            if (rigs == null) return;
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody rig = rigs[i];
                if (rig == null) continue;

                // dont remember it twice if they died twice without coming back baby niceeee
                if (!saved.TryGetValue(rig, out _))
                {
                    var original = new SavedRigidbody()
                    {
                        solverIterations = rig.solverIterations,
                        solverVelocityIterations = rig.solverVelocityIterations,
                        sleepThreshold = rig.sleepThreshold,
                    };
                    saved.Add(rig, original);
                }

                rig.solverIterations = LowSolverIterations;
                rig.solverVelocityIterations = LowSolverIterations;
                // nap sooner so the body settles: less floor vibrating and less squeezing up the corpse stack
                rig.sleepThreshold = Mathf.Max(rig.sleepThreshold, MinSleepThreshold);
            }

            if (ConfigCache.corpsesIgnoreCorpses) CorpseCollisions.Join(__instance, data);

        }

        // called from DeathAndRevive when they come back to life
        public static void Revive(DataHandler data)
        {
            // Here the rigidbodies come from data.allRigs. Any rigidbody with no saved entry is
            // left as it is.
            if (data.allRigs == null) return;
            Rigidbody[] rigs = data.allRigs.AllRigs;
            if (rigs == null) return;
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody rig = rigs[i];
                if (rig == null) continue;
                if (saved.TryGetValue(rig, out var old))
                {
                    rig.solverIterations = old.solverIterations;
                    rig.solverVelocityIterations = old.solverVelocityIterations;
                    rig.sleepThreshold = old.sleepThreshold;
                    // Forgotten after restoring, so the next death records the current values
                    // again.
                    saved.Remove(rig);
                }
            }
        }
    }
}
