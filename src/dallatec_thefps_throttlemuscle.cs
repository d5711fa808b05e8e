/*
 * Moves the FixedUpdate calls of AnimationForce and AnimationTorque into one loop. The Start
 * postfixes register each component in its unit's group. With batching on, the component is then
 * disabled so Unity stops calling it, and the single persistent animberunnin calls runbatch every
 * physics step, which invokes each component's FixedUpdate through precompiled delegates. Each
 * group also carries the dead flag kept by whendudesdieee, so runbatch can skip dead units.
 * batchgotflippedd enables or disables the registered components when the setting changes, so each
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
    internal sealed class animberunnin : MonoBehaviour
    {
        /// <summary>
        /// Set by betterrun. A destroyed runner compares equal to null there and gets recreated.
        /// </summary>
        public static animberunnin onlyoneee;
        void FixedUpdate() { animationbatchh.runbatch(); }
    }

    internal sealed class onepersonsmusclesss
    {
        public DataHandler dataaa;
        public readonly List<AnimationForce> forcebitsss = new List<AnimationForce>(16);
        public readonly List<AnimationTorque> torquebitsss = new List<AnimationTorque>(16);
        /// <summary>
        /// Seeded from dataaa.Dead when the group is created, then updated by the death patch.
        /// </summary>
        public bool isdeaddd;
    }

    internal static class animationbatchh
    {
        /// <summary>
        /// Maps each DataHandler to its group. allthemusclegroupss holds the same groups so
        /// runbatch can loop over them.
        /// </summary>
        static readonly ConditionalWeakTable<DataHandler, onepersonsmusclesss> whosmusclesmapp
            = new ConditionalWeakTable<DataHandler, onepersonsmusclesss>();

        // every muscle group ever added so the batch knows who to tick.
        // groups whose unit is gone get dropped in runbatch
        static readonly List<onepersonsmusclesss> allthemusclegroupss = new List<onepersonsmusclesss>();
        public static int howmanymusclegroupsss() { return allthemusclegroupss.Count; }

        static int howmanyerrorsloggeddd;

        // one delegate each, compiled once.
        static readonly Action<AnimationForce> callforceup
            = AccessTools.MethodDelegate<Action<AnimationForce>>(
                AccessTools.Method(typeof(AnimationForce), "FixedUpdate"));
        /// <summary>
        /// MethodDelegate builds open-instance delegates, so one delegate serves every component
        /// and each call skips reflection.
        /// </summary>
        static readonly Action<AnimationTorque> calltorquedog
            = AccessTools.MethodDelegate<Action<AnimationTorque>>(
                AccessTools.Method(typeof(AnimationTorque), "FixedUpdate"));

        // starts the one runner the first time someones muscle shows up
        public static void betterrun()
        {
            if (animberunnin.onlyoneee != null) return;
            GameObject carrrr = new GameObject("animberunnin");
            // Kept across scene loads, so it is created only once.
            UnityEngine.Object.DontDestroyOnLoad(carrrr);
            animberunnin.onlyoneee = carrrr.AddComponent<animberunnin>();
        }

        // for the dead check on tha revive side
        public static bool trygetmusclesss(DataHandler dataaa, out onepersonsmusclesss thegangzzz)
        {
            if (dataaa == null) { thegangzzz = null; return false; }
            return whosmusclesmapp.TryGetValue(dataaa, out thegangzzz);
        }

        static onepersonsmusclesss gimmemusclegroupp(DataHandler dataaa)
        {
            if (whosmusclesmapp.TryGetValue(dataaa, out onepersonsmusclesss gotone)) return gotone;
            onepersonsmusclesss newone = new onepersonsmusclesss();
            newone.dataaa = dataaa;
            // A unit that is already dead when its parts start counts as dead from the beginning.
            newone.isdeaddd = dataaa.Dead;
            whosmusclesmapp.Add(dataaa, newone);
            allthemusclegroupss.Add(newone);
            return newone;
        }

        // called from forcething once the force has started
        // returns true when the batch owns it from now on so the original one gets switched off
        public static bool forcer(AnimationForce whoisit)
        {
            DataHandler dataaa = whoisit.GetComponentInParent<DataHandler>();
            if (dataaa == null) return false;
            onepersonsmusclesss group = gimmemusclegroupp(dataaa);
            // The group is created even with batching off, which lets the death patch track the
            // unit's state. Returning false leaves the component enabled and running itself.
            if (!configcacheframeyyy.musclebatchhh) return false;
            betterrun();
            // Only components started while batching is on are listed here. The same holds for
            // torquer.
            group.forcebitsss.Add(whoisit);
            return true;
        }

        public static bool torquer(AnimationTorque whoisit)
        {
            DataHandler dataaa = whoisit.GetComponentInParent<DataHandler>();
            if (dataaa == null) return false;
            onepersonsmusclesss group = gimmemusclegroupp(dataaa);
            if (!configcacheframeyyy.musclebatchhh) return false;
            betterrun();
            group.torquebitsss.Add(whoisit);
            return true;
        }

        // the setting got flipped. hand the parts over and back so nothing runs twice and none gets left out
        public static void batchgotflippedd()
        {
            // On: listed components are disabled and the batch calls them. Off: they are
            // re-enabled and runbatch returns early. Components that started while batching was
            // off are not in any list, so they keep running themselves either way.
            bool batchyy = configcacheframeyyy.musclebatchhh;
            for (int i = 0; i < allthemusclegroupss.Count; i++)
            {
                onepersonsmusclesss group = allthemusclegroupss[i];
                for (int k = 0; k < group.forcebitsss.Count; k++)
                    if (group.forcebitsss[k] != null) group.forcebitsss[k].enabled = !batchyy;
                for (int k = 0; k < group.torquebitsss.Count; k++)
                    if (group.torquebitsss[k] != null) group.torquebitsss[k].enabled = !batchyy;
            }
        }

        // only shouts a few times so it doesnt look spammy
        static void ohnoerrorrr(Exception oopsiee)
        {
            // The cap of five warnings is shared by forces and torques for the whole session.
            if (howmanyerrorsloggeddd >= 5 || safepatcherzzz.logzzz == null) return;
            howmanyerrorsloggeddd++;
            safepatcherzzz.logzzz.LogWarning("more fps saw a muscle that made an error so it got skipped: "
                + oopsiee.GetType().Name + ": " + oopsiee.Message);
        }

        // ticks every muscle in one loop. called from animberunnin on every physics step
        public static void runbatch()
        {
            if (!configcacheframeyyy.musclebatchhh) return;
            bool skipdeadforceee = configcacheframeyyy.deadforcesnooozee;
            bool skipdeadtorqueee = configcacheframeyyy.deadtorquesnoozeee;

            // Walks backwards with swap-remove. The last entry moved into slot i has already been
            // visited this pass, so no group is skipped and none runs twice.
            for (int i = allthemusclegroupss.Count - 1; i >= 0; i--)
            {
                onepersonsmusclesss groupp = allthemusclegroupss[i];
                DataHandler dataaaa = groupp.dataaa;

                // the unit is gone. clean out our old group
                if (dataaaa == null)
                {
                    int lastttt = allthemusclegroupss.Count - 1;
                    allthemusclegroupss[i] = allthemusclegroupss[lastttt];
                    allthemusclegroupss.RemoveAt(lastttt);
                    continue;
                }

                // skip the whole units forces and torques when the unit is turned off
                if (!dataaaa.gameObject.activeInHierarchy) continue;

                // the forcess
                List<AnimationForce> forcelist = groupp.forcebitsss;
                // Forces are skipped only when the unit is dead and the dead-force setting is on.
                // Torques follow the same rule with their own setting.
                if (!(groupp.isdeaddd && skipdeadforceee))
                {
                    for (int k = 0; k < forcelist.Count; k++)
                    {
                        AnimationForce force = forcelist[k];
                        if (force == null) continue;
                        // Each call has its own try, so one throwing component does not stop the
                        // rest of the batch.
                        try { callforceup(force); }
                        catch (Exception oopsiee) { ohnoerrorrr(oopsiee); }
                    }
                }

                // the torquess
                List<AnimationTorque> torquelist = groupp.torquebitsss;
                if (!(groupp.isdeaddd && skipdeadtorqueee))
                {
                    for (int k = 0; k < torquelist.Count; k++)
                    {
                        AnimationTorque torque = torquelist[k];
                        if (torque == null) continue;
                        try { calltorquedog(torque); }
                        catch (Exception oopsiee) { ohnoerrorrr(oopsiee); }
                    }
                }
            }
        }
    }

    // ------------------------------- PATCHES ---------------------------------

    // runs after the original start so the batch can take the part over and switch it off
    [HarmonyPatch(typeof(AnimationForce), "Start")]
    internal static class forcething
    {
        static void Postfix(AnimationForce __instance)
        {
            // This runs after Start, so the component's setup is done before the batch first calls
            // it. Disabling it stops Unity's own FixedUpdate call, so it runs once per physics
            // step.
            if (animationbatchh.forcer(__instance)) __instance.enabled = false;
        }
    }

    [HarmonyPatch(typeof(AnimationTorque), "Start")]
    internal static class torquestuff
    {
        static void Postfix(AnimationTorque __instance)
        {
            if (animationbatchh.torquer(__instance)) __instance.enabled = false;
        }
    }
}
