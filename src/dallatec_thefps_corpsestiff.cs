/*
 * Freezes corpses by making their rigidbodies kinematic once they have been dead long enough and
 * have settled. justdiedd puts a per-unit record into the waiting list. tickk checks the elapsed
 * time and velocities, snapshots each body's isKinematic, freezes the bodies and moves the record
 * to the frozen list. backfromdeadd, or unfreezeeveryoneee for all corpses at once, restores the
 * snapshot. The flags on each record make sure it sits in at most one of the two lists.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    /// <summary>
    /// There is one record per DataHandler, reused across deaths. wasitkinematicc is indexed like
    /// rigzzz.
    /// </summary>
    internal sealed class deadguyinfooo
    {
        public DataHandler dataaa;
        public Rigidbody[] rigzzz;
        public bool[] wasitkinematicc;
        public float whentheydiedd;
        public bool isfrozennn;
        public bool iswaitinggg;
    }

    internal static class corpsestiffennn
    {
        #region stats loool

        public static int howmanyfrozennn() { return corpsesalreadyfrozenn.Count; }

        #endregion

        /// <summary>
        /// Lets a repeated death find and reuse the existing record instead of queuing a second
        /// one.
        /// </summary>
        static readonly ConditionalWeakTable<DataHandler, deadguyinfooo> whosfrozenmapp
            = new ConditionalWeakTable<DataHandler, deadguyinfooo>();

        // corpses still waiting to get paused
        static readonly List<deadguyinfooo> corpsesstillwaitinn = new List<deadguyinfooo>();
        // corpses that already got paused so dont need to loop
        static readonly List<deadguyinfooo> corpsesalreadyfrozenn = new List<deadguyinfooo>();

        // called from whendudesdieee when someone dies for real
        public static void justdiedd(DataHandler dataaa)
        {
            if (!configcacheframeyyy.corpsestiffenzzz) return;
            if (dataaa.allRigs == null || dataaa.allRigs.AllRigs == null) return;

            if (!whosfrozenmapp.TryGetValue(dataaa, out deadguyinfooo entzzz))
            {
                entzzz = new deadguyinfooo();
                entzzz.dataaa = dataaa;
                whosfrozenmapp.Add(dataaa, entzzz);
            }

            entzzz.rigzzz = dataaa.allRigs.AllRigs;
            // A unit that dies again restarts its wait from this moment.
            entzzz.whentheydiedd = Time.time;

            // A corpse that is still frozen is not queued again.
            if (!entzzz.iswaitinggg && !entzzz.isfrozennn)
            {
                entzzz.iswaitinggg = true;
                corpsesstillwaitinn.Add(entzzz);
            }
        }

        // called from whendudesdieee when someone comes back to life
        public static void backfromdeadd(DataHandler dataaa)
        {
            if (!whosfrozenmapp.TryGetValue(dataaa, out deadguyinfooo entzzz)) return;
            if (entzzz.isfrozennn) unfreezeoneee(entzzz);
            // If the record is still waiting, it is taken out of the queue so tickk never freezes
            // a revived unit.
            if (entzzz.iswaitinggg) { corpsesstillwaitinn.Remove(entzzz); entzzz.iswaitinggg = false; }
        }

        // give the body back its normal physics
        static void unfreezeoneee(deadguyinfooo entzzz)
        {
            // wasitkinematicc is only set once a corpse has actually been frozen. Before that
            // there is nothing to restore.
            if (entzzz.rigzzz != null && entzzz.wasitkinematicc != null)
            {
                for (int i = 0; i < entzzz.rigzzz.Length; i++)
                {
                    if (entzzz.rigzzz[i] != null) entzzz.rigzzz[i].isKinematic = entzzz.wasitkinematicc[i];
                }
            }
            entzzz.isfrozennn = false;
            corpsesalreadyfrozenn.Remove(entzzz);
        }

        public static void unfreezeeveryoneee()
        {
            // Walks backwards because unfreezeoneee removes the entry from this same list.
            for (int i = corpsesalreadyfrozenn.Count - 1; i >= 0; i--) unfreezeoneee(corpsesalreadyfrozenn[i]);
        }

        // stop the corpse once it has been dead for a moment. check each waiting corpse every tick, freeze the ones who waited and are calm
        public static void tickk()
        {
            // A destroyed unit's frozen record is dropped too, so the count only holds live corpses.
            corpsesalreadyfrozenn.RemoveAll(entzzz => entzzz.dataaa == null);
            if (corpsesstillwaitinn.Count == 0) return;
            float nowww = Time.time;
            float theconfigggg = configcacheframeyyy.corpsestiffensecondszzz;
            // Walks backwards so that RemoveAt(i) never skips the next record.
            for (int i = corpsesstillwaitinn.Count - 1; i >= 0; i--)
            {
                deadguyinfooo entzzz = corpsesstillwaitinn[i];
                // Unity-null check: the unit was destroyed, so its record is simply dropped from
                // the queue.
                if (entzzz.dataaa == null)
                {
                    entzzz.iswaitinggg = false; corpsesstillwaitinn.RemoveAt(i); continue;
                }
                // Example with a setting of 3 seconds and a death at 10.0: at 12.5 the corpse
                // keeps waiting, and at 13.0 it goes on to the calm check.
                // While the setting is off nothing is frozen; the record keeps waiting.
                if (!configcacheframeyyy.corpsestiffenzzz || nowww - entzzz.whentheydiedd < theconfigggg) continue;

                // only freeze it when every part is calm
                bool calmmm = true;
                for (int j = 0; j < entzzz.rigzzz.Length; j++)
                {
                    Rigidbody theonee = entzzz.rigzzz[j];
                    // Kinematic parts are not moved by physics, so they cannot make a corpse
                    // restless.
                    if (theonee == null || theonee.isKinematic) continue;
                    // 0.25 is the squared speed, so the limit is 0.5 units per second. One faster
                    // part keeps the whole corpse waiting for a later tick.
                    if (theonee.velocity.sqrMagnitude > 0.25f) { calmmm = false; break; }
                }
                if (!calmmm) continue;

                // REMEMBR how it was
                entzzz.wasitkinematicc = new bool[entzzz.rigzzz.Length];
                for (int j = 0; j < entzzz.rigzzz.Length; j++)
                {
                    Rigidbody theonee = entzzz.rigzzz[j];
                    if (theonee == null) continue;
                    entzzz.wasitkinematicc[j] = theonee.isKinematic;
                    theonee.isKinematic = true;
                }

                entzzz.isfrozennn = true;
                entzzz.iswaitinggg = false;
                corpsesstillwaitinn.RemoveAt(i);
                corpsesalreadyfrozenn.Add(entzzz);
            }
        }
    }
}
