/*
 * Speeds up the surface-effect lookup inside ProjectileHit.Hit. The transpiler rewrites its
 * GameObject.GetComponentInChildren<ProjectileSurfaceEffect>() calls into calls to FindSurfaceEffect,
 * which answers from short-lived caches. Objects with a Rigidbody use a per-root array holding
 * every effect under their hierarchy root. Objects without one use a per-instance-ID map entry.
 * Both caches refresh after half a second. When the cache setting is off, the helper does the
 * plain lookup, so the rewritten call behaves as before.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    [HarmonyPatch(
        typeof(ProjectileHit),
        nameof(ProjectileHit.Hit))]
    public static class ProjectileShieldCache
    {
        /// <summary>
        /// Cache lifetime in seconds of game time: an entry stamped at 10.0 is reused at 10.4 and
        /// refreshed at 10.6.
        /// </summary>
        private const float Lifetime = 0.5f;
        private const int MapCap = 2048;

        /// <summary>
        /// Takes one GameObject and returns one effect, like the instance call it replaces, so the
        /// rewritten call site needs no other change.
        /// </summary>
        public static ProjectileSurfaceEffect FindSurfaceEffect(GameObject go)
        {
            if (go == null)
            {
                return null;
            }

            if (!ConfigCache.projectileShieldCache)
                return go.GetComponentInChildren<ProjectileSurfaceEffect>();

            if (go.GetComponent<Rigidbody>() == null)
                return FindById(go);

            Transform transform = go.transform;
            Transform root = transform.root;

            // Keyed by the hierarchy root, so every part sharing one root shares one array; the
            // weak table lets the entry go when the root Transform is collected.
            ShieldList list =
                byRoot.GetOrCreateValue(root);
            // The starting stamp of -999 forces a search on first use. The search includes
            // inactive children, so activation changes within the lifetime are still caught by the
            // activeInHierarchy check below.
            if (list.effects == null ||
                UnityEngine.Time.time - list.stamp > Lifetime)
            {
                list.effects =
                    root.GetComponentsInChildren<ProjectileSurfaceEffect>(true);
                list.stamp = Time.time;
            }

            foreach (ProjectileSurfaceEffect se in
                list.effects)
            {
                if (se == null || !se.gameObject.activeInHierarchy)
                    continue;

                Transform effectTransform = se.transform;
                // Returns the first active effect, in the root's search order, that sits on the
                // hit object itself or under it; effects elsewhere under the same root are
                // skipped.
                if (effectTransform == transform || effectTransform.IsChildOf(transform))
                {
                    return se;
                }
            }

            return null;
        }

        private sealed class ShieldList       //these bullshit classes are so you can docheck literally so littttle to the real map
        {
            public ProjectileSurfaceEffect[] effects;
            public float stamp = -999f;
        }

        private static readonly ConditionalWeakTable<Transform, ShieldList> byRoot =
            new ConditionalWeakTable<Transform, ShieldList>();

        private static readonly Dictionary<int, MapEntry> byId =
            new Dictionary<int, MapEntry>(256);

        private sealed class MapEntry
        {
            public ProjectileSurfaceEffect effect;
            public float stamp = -999f;
        }

        private static ProjectileSurfaceEffect FindById(GameObject go)
        {
            int id = go.GetInstanceID();

            // A fresh entry whose effect compares null returns null at once, caching the miss; a
            // fresh entry whose effect has gone inactive falls through to a new search and reuses
            // its entry.
            if (byId.TryGetValue(id, out MapEntry entry) &&
                Time.time - entry.stamp <= Lifetime)
            {
                ProjectileSurfaceEffect cached =
                    entry.effect;

                if (cached == null)
                {
                    return null;
                }

                if (cached.gameObject.activeInHierarchy)
                {
                    return cached;
                }
            }

            ProjectileSurfaceEffect raw =
                go.GetComponentInChildren<ProjectileSurfaceEffect>();

            if (entry == null)
            {
                if (byId.Count >= MapCap)
                {
                    byId.Clear();
                }
                entry = new MapEntry();
                byId[id] = entry;
            }

            entry.effect = raw;
            entry.stamp = Time.time;

            return raw;
        }

        private static readonly MethodInfo helper =
            AccessTools.Method(
                typeof(ProjectileShieldCache),
                nameof(FindSurfaceEffect));

        /// <summary>
        /// Each matching call becomes a static call: the GameObject the instance call would have
        /// used is already on the stack and becomes the helper's argument. Only the parameterless
        /// generic overload with ProjectileSurfaceEffect as its type argument is matched.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            int replaced      = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.operand is MethodInfo m &&
                    m.IsGenericMethod &&
                    (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt))
                {
                    MethodInfo def =
                        m.GetGenericMethodDefinition();

                    bool ok =
                        def.DeclaringType == typeof(GameObject) &&
                        def.Name == "GetComponentInChildren" &&
                        m.GetParameters().Length == 0 &&
                        m.GetGenericArguments()[0] == typeof(ProjectileSurfaceEffect);

                    if (ok)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = helper;

                        replaced++;
                    }
                }

                yield return instruction;
            }

            // Runs only after every instruction has been yielded, so the count is final; zero
            // means Hit is left unchanged.
            if (replaced == 0 && SafePatcher.log != null)
            {
                SafePatcher.log.LogWarning(
                    "no't more fps could no find the callll to replaceee in projectilehit.hit :(. it do nothin");
            }
        }
    }
}
