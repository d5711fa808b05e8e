/*
 * Speeds up the surface-effect lookup inside ProjectileHit.Hit. The transpiler rewrites its
 * GameObject.GetComponentInChildren<ProjectileSurfaceEffect>() calls into calls to surfacefindzzz,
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
    public static class hshieldlok
    {
        /// <summary>
        /// Cache lifetime in seconds of game time: an entry stamped at 10.0 is reused at 10.4 and
        /// refreshed at 10.6.
        /// </summary>
        private const float rememforz = 0.5f;
        private const int mapcapzzz = 2048;

        /// <summary>
        /// Takes one GameObject and returns one effect, like the instance call it replaces, so the
        /// rewritten call site needs no other change.
        /// </summary>
        public static ProjectileSurfaceEffect surfacefindzzz(GameObject gozzz)
        {
            if (gozzz == null)
            {
                return null;
            }

            if (!configcacheframeyyy.shieldcachezzz)
                return gozzz.GetComponentInChildren<ProjectileSurfaceEffect>();

            if (gozzz.GetComponent<Rigidbody>() == null)
                return mapfindzzz(gozzz);

            Transform trzzz = gozzz.transform;
            Transform rootzzz = trzzz.root;

            // Keyed by the hierarchy root, so every part sharing one root shares one array; the
            // weak table lets the entry go when the root Transform is collected.
            shieldlistzzz otomamamalaygubalygoochuxoxoypatapat =
                shieldmemoryyy.GetOrCreateValue(rootzzz);
            // The starting stamp of -999 forces a search on first use. The search includes
            // inactive children, so activation changes within the lifetime are still caught by the
            // activeInHierarchy check below.
            if (otomamamalaygubalygoochuxoxoypatapat.allzzz == null ||
                UnityEngine.Time.time - otomamamalaygubalygoochuxoxoypatapat.stampp > rememforz)
            {
                otomamamalaygubalygoochuxoxoypatapat.allzzz =
                    rootzzz.GetComponentsInChildren<ProjectileSurfaceEffect>(true);
                otomamamalaygubalygoochuxoxoypatapat.stampp = Time.time;
            }

            foreach (ProjectileSurfaceEffect se in
                otomamamalaygubalygoochuxoxoypatapat.allzzz)
            {
                if (se == null || !se.gameObject.activeInHierarchy)
                    continue;

                Transform sttt = se.transform;
                // Returns the first active effect, in the root's search order, that sits on the
                // hit object itself or under it; effects elsewhere under the same root are
                // skipped.
                if (sttt == trzzz || sttt.IsChildOf(trzzz))
                {
                    return se;
                }
            }

            return null;
        }

        private sealed class shieldlistzzz       //these bullshit classes are so you can docheck literally so littttle to the real map
        {
            public ProjectileSurfaceEffect[] allzzz;
            public float stampp = -999f;
        }

        private static readonly ConditionalWeakTable<Transform, shieldlistzzz> shieldmemoryyy =
            new ConditionalWeakTable<Transform, shieldlistzzz>();

        private static readonly Dictionary<int, mapentryzzz> mapmemoryyy =
            new Dictionary<int, mapentryzzz>(256);

        private sealed class mapentryzzz
        {
            public ProjectileSurfaceEffect effectzzz;
            public float stampp = -999f;
        }

        private static ProjectileSurfaceEffect mapfindzzz(GameObject gozzz)
        {
            int idzzz = gozzz.GetInstanceID();

            // A fresh entry whose effect compares null returns null at once, caching the miss; a
            // fresh entry whose effect has gone inactive falls through to a new search and reuses
            // its entry.
            if (mapmemoryyy.TryGetValue(idzzz, out mapentryzzz enzzz) &&
                Time.time - enzzz.stampp <= rememforz)
            {
                ProjectileSurfaceEffect pse =
                    enzzz.effectzzz;

                if (pse == null)
                {
                    return null;
                }

                if (pse.gameObject.activeInHierarchy)
                {
                    return pse;
                }
            }

            ProjectileSurfaceEffect raw =
                gozzz.GetComponentInChildren<ProjectileSurfaceEffect>();

            if (enzzz == null)
            {
                if (mapmemoryyy.Count >= mapcapzzz)
                {
                    mapmemoryyy.Clear();
                }
                enzzz = new mapentryzzz();
                mapmemoryyy[idzzz] = enzzz;
            }

            enzzz.effectzzz = raw;
            enzzz.stampp = Time.time;

            return raw;
        }

        private static readonly MethodInfo helperrr =
            AccessTools.Method(
                typeof(hshieldlok),
                nameof(surfacefindzzz));

        /// <summary>
        /// Each matching call becomes a static call: the GameObject the instance call would have
        /// used is already on the stack and becomes the helper's argument. Only the parameterless
        /// generic overload with ProjectileSurfaceEffect as its type argument is matched.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            int replacedzzz      = 0;
            foreach (CodeInstruction ciiii in instructions)
            {
                if (ciiii.operand is MethodInfo m &&
                    m.IsGenericMethod &&
                    (ciiii.opcode == OpCodes.Call || ciiii.opcode == OpCodes.Callvirt))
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
                        ciiii.opcode = OpCodes.Call;
                        ciiii.operand = helperrr;

                        replacedzzz++;
                    }
                }

                yield return ciiii;
            }

            // Runs only after every instruction has been yielded, so the count is final; zero
            // means Hit is left unchanged.
            if (replacedzzz == 0 && safepatcherzzz.logzzz != null)
            {
                safepatcherzzz.logzzz.LogWarning(
                    "no't more fps could no find the callll to replaceee in projectilehit.hit :(. it do nothin");
            }
        }
    }
}
