/*
 * efflookz remembers, per target root transform, the effect AddEffectToTarget returned for each
 * effect type and effectID pair. Its Prefix hands back a stored effect that still exists and is
 * active, and skips the game's method. Its Postfix records new results. The hitthecacheee flag
 * carries a cache hit from Prefix to Postfix within one call. boomreeew keeps, per rigidbody, the
 * root, unit, DataHandler and Damagable lookups for a limb, and refreshes them when they are older
 * than one second. Its Prefix replaces Explode with the same pushes and damage using those lookups.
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
    // remembers the effect AddEffectToTarget gave each unit
    // and hands it back while its still alive
    [HarmonyPatch(typeof(UnitEffectBase), nameof(UnitEffectBase.AddEffectToTarget))]
    public static class efflookz
    {
        sealed class slotzzz
        {
            public Type typeee;
            public int arrowidd;
            public UnitEffectBase effectzzz;
        }
        sealed class slotlistzzz
        {
            public readonly List<slotzzz> slotsss = new List<slotzzz>();
        }

        static readonly ConditionalWeakTable<Transform, slotlistzzz> rememberedddd
            = new ConditionalWeakTable<Transform, slotlistzzz>();

        /// <summary>
        /// Set in Prefix and read and cleared in Postfix of the same call. It is static, so every
        /// call shares it.
        /// </summary>
        static bool hitthecacheee;

        static bool Prefix(GameObject target, UnitEffectBase EffectPrefab, ref UnitEffectBase __result)
        {
            hitthecacheee = false;
            // Reads the per-frame config cache, while Postfix reads modconfiggg directly.
            if (!configcacheframeyyy.effectmemoryyy) return true;
            if (target == null || EffectPrefab == null) return true;

            // Keyed by the root, so effects added to any child of the same unit share one list.
            Transform rooootttt = target.transform.root;
            if (!rememberedddd.TryGetValue(rooootttt, out slotlistzzz listttt)) return true;

            Type typeofeffectt = EffectPrefab.GetType();
            int loooooook = EffectPrefab.effectID;

            for (int i = 0; i < listttt.slotsss.Count; i++)
            {
                slotzzz slooot = listttt.slotsss[i];
                // A slot matches only when both the type and effectID agree. The same type with a
                // different ID gets a separate slot.
                if (slooot.typeee != typeofeffectt || slooot.arrowidd != loooooook) continue;

                UnitEffectBase gottaanyayay = slooot.effectzzz;
                // still there and not turned off -> hand it back
                if (gottaanyayay != null && gottaanyayay.gameObject.activeInHierarchy)
                {
                    __result = gottaanyayay;
                    hitthecacheee = true;
                    return false;
                }
                // the old one got destroyed or disabled -> forget it and let the original build a new one
                listttt.slotsss.RemoveAt(i);
                // Postfix keeps one slot per type and ID pair, so after the stale one is removed
                // there is nothing further to search.
                break;
            }
            return true;
        }

        static void Postfix(GameObject target, UnitEffectBase EffectPrefab, UnitEffectBase __result)
        {
            // On a cache hit, __result is already the stored effect, so there is nothing to
            // record.
            if (hitthecacheee) { hitthecacheee = false; return; }
            if (!modconfiggg.effectmemoryyy.Value) return;
            if (__result == null || target == null || EffectPrefab == null) return;

            slotlistzzz listttt = rememberedddd.GetOrCreateValue(target.transform.root);

            Type typeeee = EffectPrefab.GetType();
            int grreeat = EffectPrefab.effectID;

            for (int i = 0; i < listttt.slotsss.Count; i++)
            {
                slotzzz slooot = listttt.slotsss[i];
                // An existing pair has its effect overwritten instead of gaining a second slot.
                if (slooot.typeee == typeeee && slooot.arrowidd == grreeat) { slooot.effectzzz = __result; return; }
            }
            slotzzz newggg = new slotzzz();
            newggg.typeee = typeeee;
            newggg.arrowidd = grreeat;
            newggg.effectzzz = __result;
            listttt.slotsss.Add(newggg);
        }
    }

    // -----------------------------------------------------------
    // explosions look up the unit behind every limb they hit.
    // that lookup gets remembered for a second per rigidbody
    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Explode))]
    public static class boomreeew
    {
        sealed class limbmemoryzzz
        {
            public Transform rootzzz;
            public DataHandler dataaa;
            public Landfall.TABS.Unit unitzzz;
            public Damagable damagableee;
            public DataHandler damagabledataaa;
            /// <summary>
            /// Starts far in the past, so a new entry's timestamp always counts as expired.
            /// </summary>
            public float stampp = -999f;
        }

        static readonly ConditionalWeakTable<Rigidbody, limbmemoryzzz> limbmemoryyy
            = new ConditionalWeakTable<Rigidbody, limbmemoryzzz>();

        /// <summary>
        /// In seconds, compared against Time.time differences.
        /// </summary>
        const float rememforz = 1f;
        const int buffman = 2048;
        static readonly Collider[] bufferrr = new Collider[2048];

        static readonly HashSet<Rigidbody> oncepereigzzz = new HashSet<Rigidbody>();
        static readonly HashSet<Damagable> alreadylistedddd = new HashSet<Damagable>();

        static readonly Action<Explosion, List<Damagable>> checkachievementzzz
            = AccessTools.MethodDelegate<Action<Explosion, List<Damagable>>>(
                  AccessTools.Method(typeof(Explosion), "CheckAchivements"));

        static int depthhh;

        static limbmemoryzzz rememberlimbbb(Rigidbody rigzzz)
        {
            limbmemoryzzz memmmm = limbmemoryyy.GetOrCreateValue(rigzzz);
            // Refreshes when the entry is new, when the root has been destroyed, or when the stamp
            // is over a second old. Example: stamped at 10.0, the entry is reused at 10.8 and
            // refreshed at 11.2.
            if (memmmm.rootzzz == null || Time.time - memmmm.stampp > rememforz)
            {
                Transform rooottt = rigzzz.transform.root;
                memmmm.rootzzz = rooottt;
                // The DataHandler is searched below the root, while the Damagable is searched
                // upward from the limb itself.
                memmmm.dataaa = rooottt.GetComponentInChildren<DataHandler>();
                memmmm.unitzzz = rooottt.GetComponent<Landfall.TABS.Unit>();
                memmmm.damagableee = rigzzz.GetComponentInParent<Damagable>();
                // Takes the DataHandler from the Damagable's own object, or null when no Damagable
                // was found.
                memmmm.damagabledataaa = memmmm.damagableee != null ? memmmm.damagableee.GetComponent<DataHandler>() : null;
                memmmm.stampp = Time.time;
            }
            return memmmm;
        }

        // same checks pushes and damage as the game's Explode but the limb lookups come from memory
        static bool Prefix(Explosion __instance)
        {
            // an explosion set off inside another one goes to the game's method, the buffer and
            // the sets are still in use by the outer one
            if (!configcacheframeyyy.boomcachehhh || depthhh > 0) return true;
            depthhh++;
            try
            {
                Vector3 centerrr = __instance.transform.position;
                int howmanyyy = Physics.OverlapSphereNonAlloc(centerrr, __instance.radius, bufferrr, __instance.layerMask);
                // a full buffer may have left colliders out, so a blast that big goes to the game's
                // method
                if (howmanyyy >= buffman) { Array.Clear(bufferrr, 0, howmanyyy); return true; }
                List<Damagable> damagedddd = new List<Damagable>();
                for (int i = 0; i < howmanyyy; i++)
                {
                    Rigidbody rigzzz = bufferrr[i].attachedRigidbody;
                    // cleared right away so the buffer does not keep colliders alive
                    bufferrr[i] = null;
                    if (rigzzz == null || !oncepereigzzz.Add(rigzzz)) continue;

                    limbmemoryzzz memmmm = rememberlimbbb(rigzzz);
                    if (memmmm.unitzzz != null && memmmm.unitzzz.IsInPool) continue;
                    if (__instance.ignoreTeam && memmmm.dataaa != null && memmmm.dataaa.team == __instance.team) continue;
                    rigzzz.AddForce((rigzzz.transform.position - centerrr).normalized * __instance.force, ForceMode.Impulse);

                    // every limb of a unit shares one Damagable, it only gets hurt once
                    Damagable damagableee = memmmm.damagableee;
                    if (damagableee == null || alreadylistedddd.Contains(damagableee)) continue;
                    if (memmmm.damagabledataaa != null && memmmm.damagabledataaa.Dead) continue;
                    alreadylistedddd.Add(damagableee);
                    damagedddd.Add(damagableee);
                    damagableee.TakeDamage(__instance.damage);
                }
                checkachievementzzz(__instance, damagedddd);
            }
            finally
            {
                oncepereigzzz.Clear();
                alreadylistedddd.Clear();
                depthhh--;
            }
            return false;
        }
    }
}
