/*
 * EffectLookCache remembers, per target root transform, the effect AddEffectToTarget returned for each
 * effect type and effectID pair. Its Prefix hands back a stored effect that still exists and is
 * active, and skips the game's method. Its Postfix records new results. The cacheHit flag
 * carries a cache hit from Prefix to Postfix within one call. ExplosionRewrite keeps, per rigidbody, the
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
    public static class EffectLookCache
    {
        sealed class EffectSlot
        {
            public Type type;
            public int effectId;
            public UnitEffectBase effect;
        }
        sealed class EffectSlots
        {
            public readonly List<EffectSlot> slots = new List<EffectSlot>();
        }

        static readonly ConditionalWeakTable<Transform, EffectSlots> byRoot
            = new ConditionalWeakTable<Transform, EffectSlots>();

        /// <summary>
        /// Set in Prefix and read and cleared in Postfix of the same call. It is static, so every
        /// call shares it.
        /// </summary>
        static bool cacheHit;

        static bool Prefix(GameObject target, UnitEffectBase EffectPrefab, ref UnitEffectBase __result)
        {
            cacheHit = false;
            // Reads the per-frame config cache, while Postfix reads ModConfig directly.
            if (!ConfigCache.effectLookCache) return true;
            if (target == null || EffectPrefab == null) return true;

            // Keyed by the root, so effects added to any child of the same unit share one list.
            Transform root = target.transform.root;
            if (!byRoot.TryGetValue(root, out EffectSlots list)) return true;

            Type type = EffectPrefab.GetType();
            int effectId = EffectPrefab.effectID;

            for (int i = 0; i < list.slots.Count; i++)
            {
                EffectSlot slot = list.slots[i];
                // A slot matches only when both the type and effectID agree. The same type with a
                // different ID gets a separate slot.
                if (slot.type != type || slot.effectId != effectId) continue;

                UnitEffectBase stored = slot.effect;
                // still there and not turned off -> hand it back
                if (stored != null && stored.gameObject.activeInHierarchy)
                {
                    __result = stored;
                    cacheHit = true;
                    return false;
                }
                // the old one got destroyed or disabled -> forget it and let the original build a new one
                list.slots.RemoveAt(i);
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
            if (cacheHit) { cacheHit = false; return; }
            if (!ModConfig.effectLookCache.Value) return;
            if (__result == null || target == null || EffectPrefab == null) return;

            EffectSlots list = byRoot.GetOrCreateValue(target.transform.root);

            Type type = EffectPrefab.GetType();
            int effectId = EffectPrefab.effectID;

            for (int i = 0; i < list.slots.Count; i++)
            {
                EffectSlot slot = list.slots[i];
                // An existing pair has its effect overwritten instead of gaining a second slot.
                if (slot.type == type && slot.effectId == effectId) { slot.effect = __result; return; }
            }
            EffectSlot created = new EffectSlot();
            created.type = type;
            created.effectId = effectId;
            created.effect = __result;
            list.slots.Add(created);
        }
    }

    // -----------------------------------------------------------
    // explosions look up the unit behind every limb they hit.
    // that lookup gets remembered for a second per rigidbody
    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Explode))]
    public static class ExplosionRewrite
    {
        sealed class LimbLookup
        {
            public Transform root;
            public DataHandler data;
            public Landfall.TABS.Unit unit;
            public Damagable damagable;
            public DataHandler damagableData;
            /// <summary>
            /// Starts far in the past, so a new entry's timestamp always counts as expired.
            /// </summary>
            public float stamp = -999f;
        }

        static readonly ConditionalWeakTable<Rigidbody, LimbLookup> limbs
            = new ConditionalWeakTable<Rigidbody, LimbLookup>();

        /// <summary>
        /// In seconds, compared against Time.time differences.
        /// </summary>
        const float Lifetime = 1f;
        const int BufferSize = 2048;
        static readonly Collider[] buffer = new Collider[BufferSize];

        static readonly HashSet<Rigidbody> pushedRigs = new HashSet<Rigidbody>();
        static readonly HashSet<Damagable> alreadyDamaged = new HashSet<Damagable>();

        static readonly Action<Explosion, List<Damagable>> checkAchievements
            = AccessTools.MethodDelegate<Action<Explosion, List<Damagable>>>(
                  AccessTools.Method(typeof(Explosion), "CheckAchivements"));

        static int depth;

        static LimbLookup Lookup(Rigidbody rig)
        {
            LimbLookup limb = limbs.GetOrCreateValue(rig);
            // Refreshes when the entry is new, when the root has been destroyed, or when the stamp
            // is over a second old. Example: stamped at 10.0, the entry is reused at 10.8 and
            // refreshed at 11.2.
            if (limb.root == null || Time.time - limb.stamp > Lifetime)
            {
                Transform root = rig.transform.root;
                limb.root = root;
                // The DataHandler is searched below the root, while the Damagable is searched
                // upward from the limb itself.
                limb.data = root.GetComponentInChildren<DataHandler>();
                limb.unit = root.GetComponent<Landfall.TABS.Unit>();
                limb.damagable = rig.GetComponentInParent<Damagable>();
                // Takes the DataHandler from the Damagable's own object, or null when no Damagable
                // was found.
                limb.damagableData = limb.damagable != null ? limb.damagable.GetComponent<DataHandler>() : null;
                limb.stamp = Time.time;
            }
            return limb;
        }

        // same checks pushes and damage as the game's Explode but the limb lookups come from memory
        static bool Prefix(Explosion __instance)
        {
            // an explosion set off inside another one goes to the game's method, the buffer and
            // the sets are still in use by the outer one
            if (!ConfigCache.explosionRewrite || depth > 0) return true;
            depth++;
            try
            {
                Vector3 center = __instance.transform.position;
                int count = Physics.OverlapSphereNonAlloc(center, __instance.radius, buffer, __instance.layerMask);
                // a full buffer may have left colliders out, so a blast that big goes to the game's
                // method
                if (count >= BufferSize) { Array.Clear(buffer, 0, count); return true; }
                List<Damagable> damaged = new List<Damagable>();
                for (int i = 0; i < count; i++)
                {
                    Rigidbody rig = buffer[i].attachedRigidbody;
                    // cleared right away so the buffer does not keep colliders alive
                    buffer[i] = null;
                    if (rig == null || !pushedRigs.Add(rig)) continue;

                    LimbLookup limb = Lookup(rig);
                    if (limb.unit != null && limb.unit.IsInPool) continue;
                    if (__instance.ignoreTeam && limb.data != null && limb.data.team == __instance.team) continue;
                    rig.AddForce((rig.transform.position - center).normalized * __instance.force, ForceMode.Impulse);

                    // every limb of a unit shares one Damagable, it only gets hurt once
                    Damagable damagable = limb.damagable;
                    if (damagable == null || alreadyDamaged.Contains(damagable)) continue;
                    if (limb.damagableData != null && limb.damagableData.Dead) continue;
                    alreadyDamaged.Add(damagable);
                    damaged.Add(damagable);
                    damagable.TakeDamage(__instance.damage);
                }
                checkAchievements(__instance, damaged);
            }
            finally
            {
                pushedRigs.Clear();
                alreadyDamaged.Clear();
                depth--;
            }
            return false;
        }
    }
}
