/*
 * Freezes corpses by making their rigidbodies kinematic once they have been dead long enough and
 * have settled. Died puts a per-unit record into the waiting list. Tick checks the elapsed
 * time and velocities, snapshots each body's isKinematic, freezes the bodies and moves the record
 * to the frozen list. Revive, or UnfreezeAll for all corpses at once, restores the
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
    /// There is one record per DataHandler, reused across deaths. wasKinematic is indexed like
    /// rigs.
    /// </summary>
    internal sealed class CorpseRecord
    {
        public DataHandler data;
        public Rigidbody[] rigs;
        public bool[] wasKinematic;
        public float diedAt;
        public bool isFrozen;
        public bool isWaiting;
    }

    internal static class CorpseFreeze
    {
        #region stats

        public static int FrozenCount() { return frozen.Count; }

        #endregion

        /// <summary>
        /// Lets a repeated death find and reuse the existing record instead of queuing a second
        /// one.
        /// </summary>
        static readonly ConditionalWeakTable<DataHandler, CorpseRecord> records
            = new ConditionalWeakTable<DataHandler, CorpseRecord>();

        // corpses still waiting to get paused
        static readonly List<CorpseRecord> waiting = new List<CorpseRecord>();
        // corpses that already got paused so dont need to loop
        static readonly List<CorpseRecord> frozen = new List<CorpseRecord>();

        // called from DeathAndRevive when someone dies for real
        public static void Died(DataHandler data)
        {
            if (!ConfigCache.corpseFreeze) return;
            if (data.allRigs == null || data.allRigs.AllRigs == null) return;

            if (!records.TryGetValue(data, out CorpseRecord record))
            {
                record = new CorpseRecord();
                record.data = data;
                records.Add(data, record);
            }

            record.rigs = data.allRigs.AllRigs;
            // A unit that dies again restarts its wait from this moment.
            record.diedAt = Time.time;

            // A corpse that is still frozen is not queued again.
            if (!record.isWaiting && !record.isFrozen)
            {
                record.isWaiting = true;
                waiting.Add(record);
            }
        }

        // called from DeathAndRevive when someone comes back to life
        public static void Revive(DataHandler data)
        {
            if (!records.TryGetValue(data, out CorpseRecord record)) return;
            if (record.isFrozen) Unfreeze(record);
            // If the record is still waiting, it is taken out of the queue so Tick never freezes
            // a revived unit.
            if (record.isWaiting) { waiting.Remove(record); record.isWaiting = false; }
        }

        // give the body back its normal physics
        static void Unfreeze(CorpseRecord record)
        {
            // wasKinematic is only set once a corpse has actually been frozen. Before that
            // there is nothing to restore.
            if (record.rigs != null && record.wasKinematic != null)
            {
                for (int i = 0; i < record.rigs.Length; i++)
                {
                    if (record.rigs[i] != null) record.rigs[i].isKinematic = record.wasKinematic[i];
                }
            }
            record.isFrozen = false;
            frozen.Remove(record);
        }

        public static void UnfreezeAll()
        {
            // Walks backwards because Unfreeze removes the entry from this same list.
            for (int i = frozen.Count - 1; i >= 0; i--) Unfreeze(frozen[i]);
        }

        // stop the corpse once it has been dead for a moment. check each waiting corpse every tick, freeze the ones who waited and are calm
        public static void Tick()
        {
            // A destroyed unit's frozen record is dropped too, so the count only holds live corpses.
            frozen.RemoveAll(record => record.data == null);
            if (waiting.Count == 0) return;
            float now = Time.time;
            float delay = ConfigCache.corpseFreezeDelay;
            // Walks backwards so that RemoveAt(i) never skips the next record.
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                CorpseRecord record = waiting[i];
                // Unity-null check: the unit was destroyed, so its record is simply dropped from
                // the queue.
                if (record.data == null)
                {
                    record.isWaiting = false; waiting.RemoveAt(i); continue;
                }
                // Example with a setting of 3 seconds and a death at 10.0: at 12.5 the corpse
                // keeps waiting, and at 13.0 it goes on to the calm check.
                // While the setting is off nothing is frozen; the record keeps waiting.
                if (!ConfigCache.corpseFreeze || now - record.diedAt < delay) continue;

                // only freeze it when every part is calm
                bool calm = true;
                for (int j = 0; j < record.rigs.Length; j++)
                {
                    Rigidbody rig = record.rigs[j];
                    // Kinematic parts are not moved by physics, so they cannot make a corpse
                    // restless.
                    if (rig == null || rig.isKinematic) continue;
                    // 0.25 is the squared speed, so the limit is 0.5 units per second. One faster
                    // part keeps the whole corpse waiting for a later tick.
                    if (rig.velocity.sqrMagnitude > 0.25f) { calm = false; break; }
                }
                if (!calm) continue;

                // REMEMBR how it was
                record.wasKinematic = new bool[record.rigs.Length];
                for (int j = 0; j < record.rigs.Length; j++)
                {
                    Rigidbody rig = record.rigs[j];
                    if (rig == null) continue;
                    record.wasKinematic[j] = rig.isKinematic;
                    rig.isKinematic = true;
                }

                record.isFrozen = true;
                record.isWaiting = false;
                waiting.RemoveAt(i);
                frozen.Add(record);
            }
        }
    }
}
