/*
 * Moves RaycastTrail hit detection into batched raycast jobs. Trails register when spawned, leave
 * when released and re-baseline on reset, and one persistent runner object calls runbatch every
 * frame. Each run first completes last frame's batch and delivers its hits to ProjectileHit.Hit.
 * It then builds one ray per live trail, from the previous position to the current one, and
 * schedules the next batch. As a result, hits arrive one frame after the movement that caused
 * them. With aggressive culling, far trails cast only on some frames, and their ray then covers
 * all movement since their last cast.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace myfpsmodd
{
    /// <summary>
    /// Order 5000 makes this Update run after scripts at default order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(5000)]
    internal sealed class trailrunnn : MonoBehaviour
    {
        public static trailrunnn onlyoneee;

        private void Update()
        {
            istrailbatchingggghh.runbatch();
        }

        /// <summary>
        /// Disposes the native arrays and detaches all trails; the static reference is cleared only
        /// if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            istrailbatchingggghh.cleanupp();
            if (onlyoneee == this)
            {
                onlyoneee = null;
            }
        }
    }

    internal static class istrailbatchingggghh
    {
        private const int mincapzzz = 256;
        private const int farskipzzz = 2;

        /// <summary>
        /// idxxx is the state's place in livezzz, or -1 when not live. slottt is its index in the
        /// last scheduled batch, or -1 when no result is pending. lastposs is where its next ray
        /// starts, deltaposs is its last movement (used as the sphere-cast direction), and
        /// lazyframe counts culled frames.
        /// </summary>
        public sealed class trailstatee
        {
            public RaycastTrail trailzzz;
            public Transform trzzz;
            public ProjectileHit hitzzz;
            public Vector3 lastposs;
            public Vector3 deltaposs;
            public int idxxx = -1;
            public int lazyframe;
            public int slottt = -1;
        }

        /// <summary>
        /// Keyed weakly by trail, so a trail that spawns again reuses its state, and the state goes
        /// when the trail is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<RaycastTrail, trailstatee> statezzz =
            new ConditionalWeakTable<RaycastTrail, trailstatee>();

        private static readonly List<trailstatee> livezzz =
            new List<trailstatee>();

        private static NativeArray<RaycastCommand> cmdzzz;
        private static NativeArray<RaycastHit> hitsss;

        private static int capzzz;
        private static int lastcountzzz;

        private static JobHandle handlezzz;
        private static bool scheduledzzz;

        /// <summary>
        /// Holds a copy of livezzz during a run, because dropping a trail mid-loop reorders
        /// livezzz.
        /// </summary>
        private static trailstatee[] snapzzz =
            new trailstatee[256];

        public static int howmanylivezzz()
        {
            return livezzz.Count;
        }

        /// <summary>
        /// Creates the runner at most once; DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static void makerunnerr()
        {
            if (trailrunnn.onlyoneee != null)
            {
                return;
            }

            GameObject goz =
                new GameObject("trailrunnn");

            UnityEngine.Object.DontDestroyOnLoad(goz);
            trailrunnn.onlyoneee =
                goz.AddComponent<trailrunnn>();
        }

        /// <summary>
        /// Resets the state for a fresh flight; the idxxx check keeps a trail that joins twice
        /// without leaving from being listed twice.
        /// </summary>
        public static void jointrailll(RaycastTrail whoisit)
        {
            trailstatee otomamamalaygu =
                statezzz.GetOrCreateValue(whoisit);

            otomamamalaygu.trailzzz = whoisit;
            otomamamalaygu.trzzz = whoisit.transform;
            otomamamalaygu.hitzzz =
                whoisit.GetComponent<ProjectileHit>();

            otomamamalaygu.lastposs =
                otomamamalaygu.trzzz.position;
            otomamamalaygu.deltaposs = Vector3.zero;
            otomamamalaygu.slottt = -1;
            otomamamalaygu.lazyframe = 0;

            if (otomamamalaygu.idxxx < 0)
            {
                otomamamalaygu.idxxx = livezzz.Count;
                livezzz.Add(otomamamalaygu);
            }

            makerunnerr();
        }

        public static void leavetrailll(RaycastTrail whoisit)
        {
            if (!statezzz.TryGetValue(whoisit, out trailstatee otomamamalaygu))
            {
                return;
            }
            dropstateee(otomamamalaygu);
        }

        public static void resettrailll(RaycastTrail whoisit)
        {
            if (!statezzz.TryGetValue(whoisit, out trailstatee otomamamalaygu) ||
                otomamamalaygu.idxxx < 0)
            {
                return;
            }

            otomamamalaygu.lastposs =
                otomamamalaygu.trzzz.position;
        }

        /// <summary>
        /// Swap-remove in constant time: with live [A, B, C], dropping A gives [C, B] and C.idxxx
        /// becomes 0. Dropping the last entry moves it onto itself and then removes it.
        /// </summary>
        private static void dropstateee(trailstatee stzzz)
        {
            if (stzzz.idxxx < 0)
            {
                return;
            }

            int thiiiis = stzzz.idxxx;
            trailstatee lastt = livezzz[livezzz.Count - 1];

            livezzz[thiiiis] = lastt;
            lastt.idxxx = thiiiis;

            livezzz.RemoveAt(livezzz.Count - 1);

            stzzz.idxxx = -1;
            stzzz.slottt = -1;
        }

        /// <summary>
        /// Copies the first copyhitsss results and the first copycmdsss commands into new
        /// uninitialised arrays; the old arrays are disposed only when capzzz shows they exist.
        /// </summary>
        private static void reallocc(
            int newcapzzz,
            int copyhitsss,
            int copycmdsss)
        {
            NativeArray<RaycastCommand> cmd2 =
                new NativeArray<RaycastCommand>(
                    newcapzzz,
                    Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory);

            NativeArray<RaycastHit> hit2 =
                new NativeArray<RaycastHit>(
                    newcapzzz,
                    Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory);

            if (capzzz > 0)
            {
                for (int cpp = 0; cpp < copyhitsss; cpp++)
                {
                    hit2[cpp] = hitsss[cpp];
                }

                for (int cpp = 0; cpp < copycmdsss; cpp++)
                {
                    cmd2[cpp] = cmdzzz[cpp];
                }

                cmdzzz.Dispose();
                hitsss.Dispose();
            }

            cmdzzz = cmd2;
            hitsss = hit2;
            capzzz = newcapzzz;
        }
        
        private static int hitfailcountzzz;
        private const int hitfaillogcapzzz = 5;

        public static void runbatch()
        {
            // The batch must finish before its results are read or its arrays replaced.
            if (scheduledzzz)
            {
                handlezzz.Complete();
                scheduledzzz = false;
            }

            int cnt = livezzz.Count;
            if (cnt == 0)
            {
                return;
            }

            configcacheframeyyy.refreshcacheifneedediiii();

            Camera cam =
                cameraaaaaa.getmaincammm();

            bool aggzzz =
                configcacheframeyyy.aggressivecullzzz &&
                cam != null;

            Vector3 cpos =
                aggzzz
                    ? cam.transform.position
                    : Vector3.zero;

            float cdist =
                modconfiggg.culldistancezzz.Value;

            float cdist2 =
                cdist * cdist;

            // Entries are nulled as they are read, so this array holds no states between runs.
            if (snapzzz.Length < cnt)
            {
                snapzzz =
                    new trailstatee[
                        Mathf.NextPowerOfTwo(cnt)
                    ];
            }

            livezzz.CopyTo(snapzzz);

            // Growth keeps every old result (copyhitsss = capzzz), because slots from the last
            // batch are read later in this loop. No command is copied, so every slot gets padded.
            if (cnt > capzzz)
            {
                reallocc(
                    Mathf.NextPowerOfTwo(cnt),
                    capzzz,
                    0);

                lastcountzzz = capzzz;
            }

            int jjnttz = 0;

            // A zero-length ray with layer mask 0 and one hit, written into slots the last batch
            // used but this one does not.
            RaycastCommand padrr =
                new RaycastCommand(
                    Vector3.zero,
                    Vector3.up,
                    0f,
                    0,
                    1);

            for (int isss = 0; isss < cnt; isss++)
            {
                trailstatee staaa = snapzzz[isss];
                snapzzz[isss] = null;

                // Already dropped earlier in this run.
                if (staaa.idxxx < 0)
                {
                    continue;
                }

                RaycastTrail tzzzzz = staaa.trailzzz;

                if (tzzzzz == null)
                {
                    dropstateee(staaa);
                    continue;
                }

                // An inactive trail loses its pending result and keeps its old start point.
                if (!tzzzzz.isActiveAndEnabled)
                {
                    staaa.slottt = -1;
                    continue;
                }

                // Skipped frames re-baseline the start point, so no later ray spans the gap.
                if (tzzzzz.ignoredFrames > 0)
                {
                    tzzzzz.ignoredFrames--;
                    staaa.lastposs =
                        staaa.trzzz.position;
                    staaa.slottt = -1;
                    continue;
                }

                bool hashitt = false;
                RaycastHit hitnnn = new RaycastHit();

                // A collider in the slot's result means last frame's ray hit something.
                if (staaa.slottt >= 0)
                {
                    hitnnn =
                        hitsss[staaa.slottt];

                    hashitt =
                        hitnnn.collider != null;
                }

                staaa.slottt = -1;

                ProjectileHit hcomp =
                    staaa.hitzzz;

                if (hcomp == null)
                {
                    hcomp =
                        tzzzzz.GetComponent<ProjectileHit>();

                    staaa.hitzzz = hcomp;
                }

                try
                {
                    if (
                        tzzzzz.useSphereCastOnUnits &&
                        tzzzzz.ignoredFrames <= 0)
                    {
                        // Sphere-casting trails cast on frames divisible by 3, along the last
                        // movement, and pass every hit to Hit. Their ray below runs every frame.
                        if (Time.frameCount % 3 == 0)
                        {
                            RaycastHit[] arrrr =
                                Physics.SphereCastAll(
                                    staaa.lastposs,
                                    tzzzzz.radius,
                                    staaa.deltaposs,
                                    Vector3.Distance(
                                        staaa.trzzz.position,
                                        staaa.lastposs),
                                    tzzzzz.mask);

                            if (hcomp != null && arrrr.Length > 0)
                            {
                                for (int hci = 0; hci < arrrr.Length; hci++)
                                {
                                    hcomp.Hit(arrrr[hci], 1f);
                                }
                            }
                        }
                    }

                    if (hashitt && hcomp != null)
                    {
                        hcomp.Hit(hitnnn, 1f);
                    }
                }
                catch (Exception eeee)
                {
                    // Only the first five failures in the session are logged. A failing trail is
                    // then skipped for three frames, with a fresh start point and no ray this
                    // frame.
                    if (hitfailcountzzz < hitfaillogcapzzz &&
                        safepatcherzzz.logzzz != null)
                    {
                        hitfailcountzzz++;
                        safepatcherzzz.logzzz.LogWarning(
                            "more fps saw a projectile that made an error so it got skip. here is data stuff (" +
                            (tzzzzz != null ? tzzzzz.name : "but is destoryed") +
                            "): " +
                             eeee.GetType().Name +
                            ": " + eeee.Message);
                    }

                    if (tzzzzz != null)
                    {
                        tzzzzz.ignoredFrames = 3;
                    }

                    if (staaa.trzzz != null)
                    {
                        staaa.lastposs =
                            staaa.trzzz.position;
                    }

                    staaa.slottt = -1;
                    continue;
                }

                // Hit may release the trail, which drops its state, or destroy it; in either case
                // no ray is built.
                if (staaa.idxxx < 0)
                {
                    continue;
                }

                if (tzzzzz == null)
                {
                    continue;
                }

                Vector3 posss =
                    staaa.trzzz.position;

                // Distance is compared squared against the squared cull distance. A far trail
                // skips frames until lazyframe passes the scaled value: if that value were 2,
                // lazyframe goes 1 and 2 (skipped), then 3 casts and resets it, so one frame in
                // three casts. lastposs stays put while skipping, so the cast covers all the
                // skipped movement.
                if (
                    aggzzz &&
                    !tzzzzz.useSphereCastOnUnits)
                {
                    float dist2 =
                        
                        (posss - cpos)
                            .sqrMagnitude;

                    if (dist2 > cdist2)
                    {
                        staaa.lazyframe++;
                        if (
                            staaa.lazyframe <=
                            skipmathhh.scaleitupppzzz(
                                farskipzzz))
                        {
                            continue;
                        }
                    }
                }

                staaa.lazyframe = 0;

                staaa.deltaposs =
                    posss - staaa.lastposs;

                // Casts from the last start point along the movement, for its full length, keeping
                // at most one hit.
                cmdzzz[jjnttz] =
                    new RaycastCommand(
                        staaa.lastposs,
                        staaa.deltaposs,
                        Vector3.Distance(
                            posss,
                            staaa.lastposs),
                        tzzzzz.mask,
                        1);

                staaa.slottt = jjnttz;
                jjnttz++;

                staaa.lastposs = posss;
            }

            // No batch is scheduled, so the next run has nothing to complete.
            if (jjnttz == 0)
            {
                return;
            }

            // Shrinks when less than a quarter full, never below 256: capacity 1024 with 200
            // commands becomes 256. The commands just written are copied, and all old results have
            // already been read. The slots past them get padded.
            if (
                capzzz > mincapzzz &&
                jjnttz * 4 < capzzz)
            {
                reallocc(
                    Mathf.Max(
                        mincapzzz,
                        Mathf.NextPowerOfTwo(jjnttz)),
                    0,
                    jjnttz);

                lastcountzzz = capzzz;
            }

            // Only slots between this run's count and the last run's count (the capacity after a
            // reallocation) are padded.
            for (int ipad = jjnttz;
                 ipad < lastcountzzz;
                 ipad++)
            {
                cmdzzz[ipad] = padrr;
            }

            lastcountzzz = jjnttz;

            // The batch covers the whole array, in jobs of at least 32 commands.
            handlezzz =
                RaycastCommand.ScheduleBatch(
                    cmdzzz,
                    hitsss,
                    32,
                    default(JobHandle));

            scheduledzzz = true;
        }

        /// <summary>
        /// Completes any running batch before disposing its arrays, and marks every state as not
        /// live so its trail can join again.
        /// </summary>
        public static void cleanupp()
        {
            if (scheduledzzz)
            {
                handlezzz.Complete();
                scheduledzzz = false;
            }

            if (capzzz > 0)
            {
                cmdzzz.Dispose();
                hitsss.Dispose();
                capzzz = 0;
            }

            lastcountzzz = 0;

            for (int iiiiii = 0;
                 iiiiii < livezzz.Count;
                 iiiiii++)
            {
                livezzz[iiiiii].idxxx = -1;
                livezzz[iiiiii].slottt = -1;
            }

            livezzz.Clear();
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.InitializeOnSpawn))]
    internal static class trailinitzzz
    {
        /// <summary>
        /// When batching is enabled, joining the batch replaces the game's spawn setup for the
        /// trail.
        /// </summary>
        private static bool Prefix(
            RaycastTrail __instance)
        {
            if (!modconfiggg.istrailbatchinggggzzz.Value)
            {
                return true;
            }

            istrailbatchingggghh.jointrailll(
                __instance);
            return false;
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.Release))]
    internal static class trailleavezzz
    {
        /// <summary>
        /// Runs whether or not batching is on; a trail that never joined has no state and is
        /// ignored.
        /// </summary>
        private static void Prefix(
            RaycastTrail __instance)
        {
            istrailbatchingggghh.leavetrailll(
                __instance);
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.Reset))]
    internal static class trailresetzzz
    {
        /// <summary>
        /// Only live trails are re-baselined.
        /// </summary>
        private static void Postfix(
            RaycastTrail __instance)
        {
            istrailbatchingggghh.resettrailll(
                __instance);
        }
    }
}
