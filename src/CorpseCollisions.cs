/*
 * Keeps one shared list of corpse colliders. When a corpse joins, each of its colliders is told to
 * ignore every collider already listed, and then its own colliders are appended. When it leaves,
 * the pairs are switched back on and its colliders are dropped from the list. CorpseSolver joins
 * corpses, and the revive path in DeathAndRevive makes them leave.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    // the dead corpse with its collider still in the world bumps the other corpses in the pile apart.
    // my way to fiixxx it? ignoring collision.
    // while a unit is dead its own colliders get ignored for every
    // unit that was already dead with a collider. when that unit
    // comes back every pair the patch turned off gets switched back on

    internal static class CorpseCollisions
    {
        /// <summary>
        /// Counts colliders, not units.
        /// </summary>
        static readonly List<Collider> corpseColliders = new List<Collider>();
        static readonly ConditionalWeakTable<DataHandler, object> joined = new ConditionalWeakTable<DataHandler, object>();
        /// <summary>
        /// The cap is checked before adding, so the list can run past 120 by one unit's colliders.
        /// Destroyed colliders are dropped first; once it is reached, new corpses keep colliding
        /// normally.
        /// </summary>
        const int MaxTracked = 120;

        public static void Join(HealthHandler healthHandler, DataHandler data)
        {
            corpseColliders.RemoveAll(x => x == null);
            if (corpseColliders.Count >= MaxTracked) return;
            // The weak table doubles as a membership set, so a unit never adds its pairs twice. A
            // destroyed DataHandler drops out of it on its own.
            if (joined.TryGetValue(data, out _)) return;
            joined.Add(data, new object());

            Collider[] colliders = healthHandler.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider me = colliders[i];
                if (me == null) continue;
                for (int j = 0; j < corpseColliders.Count; j++)
                {
                    Collider other = corpseColliders[j];
                    if (other == null) continue;
                    // dont collide against the other corpse.
                    Physics.IgnoreCollision(me, other, true);
                }
            }
            // The colliders are added after the loop, so a corpse's own colliders never get told
            // to ignore each other.
            corpseColliders.AddRange(colliders);
        }

        public static void Leave(DataHandler data)
        {
            if (!joined.TryGetValue(data, out _)) return;
            joined.Remove(data);
            Collider[] colliders = data.GetComponentsInChildren<Collider>();
            // put the pairs back when you revive them.
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider me = colliders[i];
                if (me == null) continue;
                for (int j = 0; j < corpseColliders.Count; j++)
                {
                    Collider other = corpseColliders[j];
                    // Skips the collider itself. Every other listed pair, including pairs within
                    // the same body, is set back to colliding.
                    if (other == null || other == me) continue;
                    Physics.IgnoreCollision(me, other, false);
                }
            }
            // One pass removes this unit's colliders along with any destroyed (Unity-null)
            // entries.
            corpseColliders.RemoveAll(x => x == null || System.Array.IndexOf(colliders, x) >= 0);
        }
    }
}
