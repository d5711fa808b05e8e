/*
 * Runs after HealthHandler.Die, and only when Die returned true and the unit is dead. It saves
 * each rigidbody's solver iteration counts and sleep threshold once, in a weak table, then drops
 * both iteration counts to 1 and raises the sleep threshold. If collisions between corpses are
 * disabled, the corpse also joins stopcolondead. backtolifeee, called on revive, writes the saved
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
    public static class corpsenapzzz
    {
        sealed class oldrigstuff
        {
            public int solverrr;
            public int velocitysolverrr;
            public float sleeppp;
        }
        // Keyed weakly by rigidbody, so destroyed bodies release their saved values.
        static readonly ConditionalWeakTable<Rigidbody, oldrigstuff> whatitwasbeforeee
            = new ConditionalWeakTable<Rigidbody, oldrigstuff>();

        const int lowsolverzzz = 1;
        const float sleepythresholdzzz = 0.5f;

        static void Postfix(HealthHandler __instance, bool __result)
        {
            if (!modconfiggg.corpsechillzzz.Value) return;
            // A false result means Die did not actually kill the unit.
            if (!__result) return;
            DataHandler dataaaa = __instance.GetComponentInParent<DataHandler>();
            if (dataaaa == null || !dataaaa.Dead) return;
            RigidbodyHolder holderrr = __instance.GetComponent<RigidbodyHolder>();
            if (holderrr == null) return;
            Rigidbody[] rigsss = holderrr.AllRigs;
            if (rigsss == null) return;
            for (int i = 0; i < rigsss.Length; i++)
            {
                Rigidbody rig = rigsss[i];
                if (rig == null) continue;

                // dont remember it twice if they died twice without coming back baby niceeee
                if (!whatitwasbeforeee.TryGetValue(rig, out _))
                {
                    var oldddd = new oldrigstuff()
                    {
                        solverrr = rig.solverIterations,
                        velocitysolverrr = rig.solverVelocityIterations,
                        sleeppp = rig.sleepThreshold,
                    };
                    whatitwasbeforeee.Add(rig, oldddd);
                }

                rig.solverIterations = lowsolverzzz;
                rig.solverVelocityIterations = lowsolverzzz;
                // nap sooner so the body settles: less floor vibrating and less squeezing up the corpse stack
                rig.sleepThreshold = Mathf.Max(rig.sleepThreshold, sleepythresholdzzz);
            }

            if (configcacheframeyyy.corpsesbumpeachotherzzz) stopcolondead.jointheclubbb(__instance, dataaaa);

        }

        // called from whendudesdieee when they come back to life
        public static void backtolifeee(DataHandler datazzz)
        {
            // Here the rigidbodies come from datazzz.allRigs. Any rigidbody with no saved entry is
            // left as it is.
            if (datazzz.allRigs == null) return;
            Rigidbody[] rigsss = datazzz.allRigs.AllRigs;
            if (rigsss == null) return;
            for (int i = 0; i < rigsss.Length; i++)
            {
                Rigidbody rig = rigsss[i];
                if (rig == null) continue;
                if (whatitwasbeforeee.TryGetValue(rig, out var old))
                {
                    rig.solverIterations = old.solverrr;
                    rig.solverVelocityIterations = old.velocitysolverrr;
                    rig.sleepThreshold = old.sleeppp;
                    // Forgotten after restoring, so the next death records the current values
                    // again.
                    whatitwasbeforeee.Remove(rig);
                }
            }
        }
    }
}
