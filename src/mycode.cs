/*
 * Batches projectile trail raycasts, throttles stuck projectiles and cuts work on dead units
 * inside a Unity game, using Harmony patches. Trails register through jointrailll. Each runbatch
 * call finishes the previous RaycastCommand job, hands those hits to each trail's ProjectileHit,
 * then builds and schedules the next batch, so every hit arrives one call after its ray was cast.
 * Per-object state lives in ConditionalWeakTable entries, so it goes away with the game object it
 * is keyed on. Dead units get cached position answers for up to 20 frames, skipped setter calls, a
 * one-time sweep of some components, and a frozen rigidbody once damaged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Scripting;
using myfpsmodd;

namespace myfpsmodd
{
    // ---------- raycast batch
    internal static class trailbatchhh
    {
        /// <summary>
        /// Smallest capacity the native arrays are shrunk back to.
        /// </summary>
        private const int mincapzzz = 256;
        /// <summary>
        /// Passed through skipmathhh.scaleitupppzzz to get how many frames a far trail waits
        /// between rays.
        /// </summary>
        private const int farskipzzz = 2;

        /// <summary>
        /// Per-trail bookkeeping; idxxx is its place in livezzz (-1 when not registered) and slottt
        /// is its command and hit index in the last scheduled batch (-1 when it had no ray).
        /// </summary>
        public sealed class trailstatee
        {
            public RaycastTrail trailzzz;
            public Transform trzzz;
            public ProjectileHit hitzzz;
            /// <summary>
            /// lastposs is where the next ray starts; deltaposs is the last ray direction, reused
            /// as the spherecast direction.
            /// </summary>
            public Vector3 lastposs;
            public Vector3 deltaposs;
            /// <summary>
            /// Counts far frames skipped in a row.
            /// </summary>
            public int lazyframe;
            public int idxxx = -1;
            public int slottt = -1;
        }
        /// <summary>
        /// Keyed weakly so a destroyed trail does not keep its state alive; the same state object
        /// is reused if the trail joins again.
        /// </summary>
        private static readonly ConditionalWeakTable<RaycastTrail, trailstatee> statezzz = new ConditionalWeakTable<RaycastTrail, trailstatee>();
        /// <summary>
        /// Dense list of registered trails, kept gap-free by swap-removal in dropstateee.
        /// </summary>
        private static readonly List<trailstatee> livezzz = new List<trailstatee>();
        /// <summary>
        /// Scratch copy of livezzz walked by runbatch, so removals during the walk do not shift
        /// what is being iterated.
        /// </summary>
        private static trailstatee[] snapzzz = new trailstatee[256];

        /// <summary>
        /// cmdzzz and hitsss always share capzzz as their length; capzzz 0 means neither is
        /// allocated.
        /// </summary>
        private static NativeArray<RaycastCommand> cmdzzz;
        private static NativeArray<RaycastHit> hitsss;
        private static int capzzz;
        /// <summary>
        /// Number of command slots filled in the last scheduled batch (the capacity after a
        /// reallocation), used to pad slots that go unused this time.
        /// </summary>
        private static int lastcountzzz;
        private static JobHandle handlezzz;
        private static bool scheduledzzz;
        /// <summary>
        /// Caps hit-error warnings at hitfaillogcapzzz for the whole session.
        /// </summary>
        private static int hitfailcountzzz;
        private const int hitfaillogcapzzz = 5;

        public static int howmanylivezzz()
        {
            return livezzz.Count;
        }

        /// <summary>
        /// Creates the runner GameObject only once and keeps it across scene loads.
        /// </summary>
        private static void makerunnerr()
        {
            if (trailrunnn.onlyoneee != null)
            {
                return;
            }
            GameObject runnerzzz = new GameObject("trailrunnn");
            UnityEngine.Object.DontDestroyOnLoad(runnerzzz);
            trailrunnn.onlyoneee = runnerzzz.AddComponent<trailrunnn>();
        }

        public static void jointrailll(RaycastTrail whoisit)
        {
            // A trail that joins again gets its positions reset but keeps its index, so the idxxx
            // check stops it being added to livezzz twice.
            trailstatee stzzz = statezzz.GetOrCreateValue(whoisit);
            stzzz.trailzzz = whoisit;
            stzzz.trzzz = whoisit.transform;
            stzzz.hitzzz = whoisit.GetComponent<ProjectileHit>();
            stzzz.lastposs = stzzz.trzzz.position;
            stzzz.deltaposs = Vector3.zero;
            stzzz.slottt = -1;
            stzzz.lazyframe = 0;
            if (stzzz.idxxx < 0)
            {
                stzzz.idxxx = livezzz.Count;
                livezzz.Add(stzzz);
            }
            makerunnerr();
        }

        public static void leavetrailll(RaycastTrail whoisit)
        {
            trailstatee stzzz;
            if (!statezzz.TryGetValue(whoisit, out stzzz))
            {
                return;
            }
            dropstateee(stzzz);
        }

        public static void resettrailll(RaycastTrail whoisit)
        {
            // Moving lastposs to the current position makes the next ray start here instead of
            // spanning the jump from the old spot.
            trailstatee stzzz;
            if (!statezzz.TryGetValue(whoisit, out stzzz) || stzzz.idxxx < 0)
            {
                return;
            }
            stzzz.lastposs = stzzz.trzzz.position;
        }

        /// <summary>
        /// Swap-remove: with livezzz [A, B, C], dropping A puts C at index 0 and trims the end,
        /// giving [C, B]. When the dropped state is itself last, it gets its own index back and is
        /// then set to -1.
        /// </summary>
        private static void dropstateee(trailstatee stzzz)
        {
            if (stzzz.idxxx < 0)
            {
                return;
            }
            int idxzzz = stzzz.idxxx;
            trailstatee lastzzz = livezzz[livezzz.Count - 1];
            livezzz[idxzzz] = lastzzz;
            lastzzz.idxxx = idxzzz;
            livezzz.RemoveAt(livezzz.Count - 1);
            stzzz.idxxx = -1;
            stzzz.slottt = -1;
        }

        /// <summary>
        /// Allocates both arrays at newcapzzz, copies the first copyhitsss hits and copycmdsss
        /// commands, and disposes the old pair. Callers must have completed the job first, because
        /// the job writes into hitsss.
        /// </summary>
        private static void reallocc(int newcapzzz, int copyhitsss, int copycmdsss)
        {
            NativeArray<RaycastCommand> newcmdzzz = new NativeArray<RaycastCommand>(newcapzzz, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            NativeArray<RaycastHit> newhitsss = new NativeArray<RaycastHit>(newcapzzz, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            if (capzzz > 0)
            {
                for (int iggg = 0; iggg < copyhitsss; iggg++)
                {
                    newhitsss[iggg] = hitsss[iggg];
                }
                for (int iggg = 0; iggg < copycmdsss; iggg++)
                {
                    newcmdzzz[iggg] = cmdzzz[iggg];
                }
                cmdzzz.Dispose();
                hitsss.Dispose();
            }
            cmdzzz = newcmdzzz;
            hitsss = newhitsss;
            capzzz = newcapzzz;
        }

        // run one batch and send hits
        public static void runbatch()
        {
            // The last job must finish before its hits are read below and before cmdzzz is
            // rewritten.
            if (scheduledzzz)
            {
                handlezzz.Complete();
                scheduledzzz = false;
            }
            int countzzz = livezzz.Count;
            if (countzzz == 0)
            {
                return;
            }

            configcacheframeyyy.refreshcacheifneedediiii();
            Camera cammmm = cameraaaaaa.getmaincammm();
            // Distance culling only runs when the aggressive setting is on and a camera is found;
            // culldistsqqq lets it compare squared lengths.
            bool aggrbbb = configcacheframeyyy.aggressivecullzzz && cammmm != null;
            Vector3 posccc = aggrbbb ? cammmm.transform.position : Vector3.zero;
            float culldistzzz = modconfiggg.culldistancezzz.Value;
            float culldistsqqq = culldistzzz * culldistzzz;

            // Grows the snapshot to a power of two; for example, 300 trails give 512 entries.
            if (snapzzz.Length < countzzz)
            {
                snapzzz = new trailstatee[Mathf.NextPowerOfTwo(countzzz)];
            }
            livezzz.CopyTo(snapzzz);

            // Growing happens before the loop and keeps every old hit, because slottt from the
            // last batch still points into hitsss. Old commands are not copied, so lastcountzzz
            // goes to the new capacity and every slot past this batch gets padded. For example,
            // 300 trails with capacity 256 reallocate to 512.
            if (countzzz > capzzz)
            {
                reallocc(Mathf.NextPowerOfTwo(countzzz), capzzz, 0);
                lastcountzzz = capzzz;
            }

            int goodcountttt = 0;
            for (int iiii = 0; iiii < countzzz; iiii++)
            {
                trailstatee stzzz = snapzzz[iiii];
                // Clearing the slot keeps the scratch array from holding on to trail state.
                snapzzz[iiii] = null;
                // Skips states dropped earlier in this same walk.
                if (stzzz.idxxx < 0)
                {
                    continue;
                }
                RaycastTrail trtrtr = stzzz.trailzzz;
                if (trtrtr == null)
                {
                    dropstateee(stzzz);
                    continue;
                }
                // A disabled trail stays registered but casts nothing and gets no hit this frame.
                if (!trtrtr.isActiveAndEnabled)
                {
                    stzzz.slottt = -1;
                    continue;
                }
                // ignoredFrames counts down here, one per call; lastposs follows the trail so no
                // ray covers the skipped stretch.
                if (trtrtr.ignoredFrames > 0)
                {
                    trtrtr.ignoredFrames--;
                    stzzz.lastposs = stzzz.trzzz.position;
                    stzzz.slottt = -1;
                    continue;
                }

                RaycastHit prevzzz = default(RaycastHit);
                bool hashittt = false;
                // Reads the result of the ray this trail cast in the previous batch; a null
                // collider means it hit nothing.
                if (stzzz.slottt >= 0)
                {
                    prevzzz = hitsss[stzzz.slottt];
                    hashittt = prevzzz.collider != null;
                }
                stzzz.slottt = -1;

                ProjectileHit hitrrr = stzzz.hitzzz;
                if (hitrrr == null)
                {
                    hitrrr = trtrtr.GetComponent<ProjectileHit>();
                    stzzz.hitzzz = hitrrr;
                }

                // vanilla does spherecast.
                try
                {
                    // When frameCount is a multiple of 3, the sphere sweep runs from lastposs
                    // along the last delta over the distance moved, and every hit goes to
                    // ProjectileHit. The raycast below runs every frame.
                    if (trtrtr.useSphereCastOnUnits && trtrtr.ignoredFrames <= 0)
                    {
                        // spherecast only every third frame
                        if (Time.frameCount % 3 == 0)
                        {
                            RaycastHit[] arrrr = Physics.SphereCastAll(stzzz.lastposs, trtrtr.radius, stzzz.deltaposs, Vector3.Distance(stzzz.trzzz.position, stzzz.lastposs), trtrtr.mask);
                            if (hitrrr != null && arrrr.Length != 0)
                            {
                                for (int ooo = 0; ooo < arrrr.Length; ooo++)
                                {
                                    hitrrr.Hit(arrrr[ooo], 1f);
                                }
                            }
                        }
                    }

                    // the one raycast hit we already got
                    if (hashittt && hitrrr != null)
                    {
                        hitrrr.Hit(prevzzz, 1f);
                    }
                }
                catch (Exception badddd)
                {
                    // A throwing trail is skipped for three calls, and its ray start is moved to
                    // where it is now.
                    if (hitfailcountzzz < hitfaillogcapzzz && safepatcherzzz.logzzz != null)
                    {
                        hitfailcountzzz++;
                        safepatcherzzz.logzzz.LogWarning("more fps saw a projectile that made an error so it got skip. here is data stuff (" + ((trtrtr != null) ? trtrtr.name : "but is destoryed") + "): " + badddd.GetType().Name + ": " + badddd.Message);
                    }
                    if (trtrtr != null)
                    {
                        trtrtr.ignoredFrames = 3;
                    }
                    if (stzzz.trzzz != null)
                    {
                        stzzz.lastposs = stzzz.trzzz.position;
                    }
                    stzzz.slottt = -1;
                    continue;
                }

                // Re-read after the Hit calls, which may have dropped this state or destroyed the
                // trail.
                if (stzzz.idxxx < 0)
                {
                    continue;
                }
                trtrtr = stzzz.trailzzz;
                if (trtrtr == null)
                {
                    continue;
                }

                Vector3 nowzzz = stzzz.trzzz.position;
                // Only plain raycast trails are thinned by distance. While a trail is skipped,
                // lastposs stays put, so the next ray covers the whole path travelled during the
                // skip.
                if (aggrbbb && !trtrtr.useSphereCastOnUnits)
                {
                    if ((nowzzz - posccc).sqrMagnitude > culldistsqqq)
                    {
                        stzzz.lazyframe++;
                        if (stzzz.lazyframe <= skipmathhh.scaleitupppzzz(farskipzzz))
                        {
                            continue;
                        }
                    }
                }
                stzzz.lazyframe = 0;
                stzzz.deltaposs = nowzzz - stzzz.lastposs;
                // maxHits is 1, so each trail gets at most the first hit along its segment from
                // lastposs to now.
                cmdzzz[goodcountttt] = new RaycastCommand(stzzz.lastposs, stzzz.deltaposs, Vector3.Distance(nowzzz, stzzz.lastposs), trtrtr.mask, 1);
                stzzz.slottt = goodcountttt;
                goodcountttt++;
                stzzz.lastposs = nowzzz;
            }

            if (goodcountttt == 0)
            {
                return;
            }

            // Shrinks when fewer than a quarter of the slots are used, copying only this frame's
            // commands since the old hits are already consumed; for example, capacity 1024 with
            // 100 rays becomes max(256, 128) = 256.
            if (capzzz > mincapzzz && goodcountttt * 4 < capzzz)
            {
                reallocc(Mathf.Max(mincapzzz, Mathf.NextPowerOfTwo(goodcountttt)), 0, goodcountttt);
                lastcountzzz = capzzz;
            }

            // Slots used in the last batch but not this one (every slot past this batch after a
            // reallocation) get a zero-length command with an empty mask, so they report no hit.
            RaycastCommand padddd;
            padddd = new RaycastCommand(Vector3.zero, Vector3.up, 0f, 0, 1);
            for (int iiii = goodcountttt; iiii < lastcountzzz; iiii++)
            {
                cmdzzz[iiii] = padddd;
            }
            lastcountzzz = goodcountttt;

            // These hits are read at the start of the next runbatch, after Complete.
            handlezzz = RaycastCommand.ScheduleBatch(cmdzzz, hitsss, 32, default(JobHandle));
            scheduledzzz = true;
        }

        // cleanup
        public static void cleanupp()
        {
            // The job must end before the arrays it writes into are disposed.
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
            // Marking every state unregistered lets its trail join again later through
            // jointrailll.
            for (int iiii = 0; iiii < livezzz.Count; iiii++)
            {
                livezzz[iiii].idxxx = -1;
                livezzz[iiii].slottt = -1;
            }
            livezzz.Clear();
        }
    }

    // throttle stuck projectiles far from the camera
    [HarmonyPatch(typeof(ProjectileStick), "Update")]
    internal static class stickchillll
    {
        /// <summary>
        /// Stuck projectiles beyond 40 units from the camera run Update only once per scaled skip
        /// cycle.
        /// </summary>
        private const float midrangeeee = 40f;
        private const int midskipzzz = 1;

        private sealed class stickcounterr
        {
            public int lazyframe;
            public Vector3 lastposs;
            public Quaternion lastrotzzz;
            public bool hasposs;
        }
        /// <summary>
        /// Per-projectile counters, keyed weakly by the ProjectileStick.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileStick, stickcounterr> whosloggingthisss = new ConditionalWeakTable<ProjectileStick, stickcounterr>();

        /// <summary>
        /// Squared speed under which a stuck projectile counts as settled, which is a speed of
        /// about 0.02.
        /// </summary>
        private const float settledddd = 0.0004f;

        /// <summary>
        /// Returning false skips the original Update for this frame; ___velocity is read from the
        /// instance's private velocity field.
        /// </summary>
        private static bool Prefix(ProjectileStick __instance, Vector3 ___velocity)
        {
            if (!modconfiggg.stickthrottlezzz.Value)
            {
                return true;
            }

            stickcounterr counterrr = whosloggingthisss.GetOrCreateValue(__instance);

            if (!__instance.stuck)
            {
                // Forgetting the pose makes a newly stuck projectile compare only against poses
                // seen while it is stuck.
                counterrr.hasposs = false;
                return true;
            }

            Transform targetttt = __instance.target;
            if (targetttt == null)
            {
                return true;
            }

            // settled if hard stuck or barely moving
            bool slowwwnow = __instance.hardStick || ___velocity.sqrMagnitude < settledddd;

            // if the unit has a real rigidbody then sleeping is the same as not moving
            Rigidbody rigggg = __instance.targetRig;
            if (rigggg != null)
            {
                if (slowwwnow && rigggg.IsSleeping())
                {
                    return false;
                }
            }
            else
            {
                Vector3 posssss = targetttt.position;
                Quaternion rotzzz = targetttt.rotation;
                // Without a rigidbody, stillness means the target's position and rotation exactly
                // equal the ones stored on the last call; the first call only stores them.
                bool simmmmm = counterrr.hasposs && posssss == counterrr.lastposs && rotzzz == counterrr.lastrotzzz;
                counterrr.lastposs = posssss;
                counterrr.lastrotzzz = rotzzz;
                counterrr.hasposs = true;
                // if the unit isnt moving then skip this
                if (slowwwnow && simmmmm)
                {
                    return false;
                }
            }

            // With no camera position, the original always runs.
            if (!cameraaaaaa.tryposss(out Vector3 campos0))
            {
                return true;
            }
            // Within range the skip counter resets, so distance throttling only starts counting
            // once the projectile is far away.
            if ((__instance.transform.position - campos0).sqrMagnitude <= midrangeeee * midrangeeee)
            {
                counterrr.lazyframe = 0;
                return true;
            }

            // When far away, the original is skipped while the counter is at most the scaled
            // midskipzzz, then runs once and the counter starts over.
            counterrr.lazyframe++;
            if (counterrr.lazyframe <= skipmathhh.scaleitupppzzz(midskipzzz))
            {
                return false;
            }

            counterrr.lazyframe = 0;
            return true;
        }
    }

    // ignore dead units, keep the unit stuff in cache (dead units stoped recalcing) 
    internal sealed class deadcachee 
    {
        /// <summary>
        /// Three cached vectors: slot 0 is the hip, 1 the predicted and 2 the right weapon
        /// position; -9999 keeps unfilled slots outside the freshness window.
        /// </summary>
        public Vector3[] valzzz = new Vector3[3];
        public int[] framezzz = new int[] { -9999, -9999, -9999 };
    }

    internal static class deadunitzzz
    {
        /// <summary>
        /// Reflection handle to the private unit data field; if it is missing, dead-unit handling
        /// turns off.
        /// </summary>
        private static readonly FieldInfo unitdatafieldd = AccessTools.Field(typeof(UnitAPI), "m_unitData");
        private static readonly ConditionalWeakTable<UnitAPI, DataHandler> whatdatazzz = new ConditionalWeakTable<UnitAPI, DataHandler>();
        private static readonly ConditionalWeakTable<UnitAPI, deadcachee> cachezzz = new ConditionalWeakTable<UnitAPI, deadcachee>();
        private const int refreshframezzz = 20;

        /// <summary>
        /// Returns false when the feature is off or the data cannot be found, so every patch then
        /// runs the original. The DataHandler is looked up once and cached per UnitAPI.
        /// </summary>
        public static bool isdeadddd(UnitAPI apizzz)
        {
            if (!modconfiggg.deadunitsyncskipzzz.Value || unitdatafieldd == null)
            {
                return false;
            }
            DataHandler data;
            if (!whatdatazzz.TryGetValue(apizzz, out data) || data == null)
            {
                data = unitdatafieldd.GetValue(apizzz) as DataHandler;
                if (data == null)
                {
                    return false;
                }
                // Remove comes first because ConditionalWeakTable.Add throws if the key is already
                // present, for example as an entry holding null.
                whatdatazzz.Remove(apizzz);
                whatdatazzz.Add(apizzz, data);
            }
            return data.Dead;
        }

        /// <summary>
        /// A cached value serves only dead units, and only while it is at most 20 frames old; for
        /// example, a value stored at frame 85 is used through frame 105 and recomputed at 106.
        /// </summary>
        public static bool trycachedd(UnitAPI apizzz, int slotzzz, ref Vector3 resultt)
        {
            if (!isdeadddd(apizzz))
            {
                return false;
            }
            deadcachee maybeee;
            if (!cachezzz.TryGetValue(apizzz, out maybeee))
            {
                return false;
            }
            if (Time.frameCount - maybeee.framezzz[slotzzz] > refreshframezzz)
            {
                return false;
            }
            resultt = maybeee.valzzz[slotzzz];
            return true;
        }

        /// <summary>
        /// Living units never fill the cache, so their calls always run the original.
        /// </summary>
        public static void putitt(UnitAPI apizzz, int slotzzz, Vector3 valuezzz)
        {
            if (!isdeadddd(apizzz))
            {
                return;
            }
            deadcachee infoooo = cachezzz.GetOrCreateValue(apizzz);
            infoooo.valzzz[slotzzz] = valuezzz;
            infoooo.framezzz[slotzzz] = Time.frameCount;
        }
    }

    // dead units are out of the game but still kept uploading data every frame >:D
    [HarmonyPatch(typeof(UnitAPI), "GetHipPosition")]
    internal static class deadhipzzz
    {
        /// <summary>
        /// A cache hit fills __result and skips the original; __state tells the Postfix not to
        /// store the value again.
        /// </summary>
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = deadunitzzz.trycachedd(__instance, 0, ref __result);
            return !__state;
        }

        /// <summary>
        /// Postfix runs even when the original was skipped, so __state guards against re-storing;
        /// after a real call, the fresh value is stored if the unit is dead.
        /// </summary>
        private static void Postfix(UnitAPI __instance, Vector3 __result, bool __state)
        {
            if (!__state)
            {
                deadunitzzz.putitt(__instance, 0, __result);
            }
        }
    }
    /// <summary>
    /// Same pattern as the hip patch, using cache slot 1.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "GetPredictedPosition")]
    internal static class deadpredzzz
    {
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = deadunitzzz.trycachedd(__instance, 1, ref __result);
            return !__state;
        }

        private static void Postfix(UnitAPI __instance, Vector3 __result, bool __state)
        {
            if (!__state)
            {
                deadunitzzz.putitt(__instance, 1, __result);
            }
        }
    }
    /// <summary>
    /// Same pattern again, using cache slot 2.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "GetRightWeaponPosition")]
    internal static class deadweaponzzz
    {
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = deadunitzzz.trycachedd(__instance, 2, ref __result);
            return !__state;
        }

        private static void Postfix(UnitAPI __instance, Vector3 __result, bool __state)
        {
            if (!__state)
            {
                deadunitzzz.putitt(__instance, 2, __result);
            }
        }
    }

    // just skip these wwww
    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
    internal static class deadlookzzz
    {
        /// <summary>
        /// Returning false skips the call for dead units.
        /// </summary>
        private static bool Prefix(UnitAPI __instance)
        {
            return !deadunitzzz.isdeadddd(__instance);
        }
    }
    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
    internal static class deadspeedzzz
    {
        private static bool Prefix(UnitAPI __instance)
        {
            return !deadunitzzz.isdeadddd(__instance);
        }
    }
    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    internal static class deadaimzzz
    {
        private static bool Prefix(UnitAPI __instance)
        {
            return !deadunitzzz.isdeadddd(__instance);
        }
    }

    // on death remove cache, pool and memory components once
    [HarmonyPatch(typeof(DataHandler), "Dead", MethodType.Setter)]
    internal static class deaddataclearrrrzzz
    {
        /// <summary>
        /// Marks a DataHandler as already swept, so components are removed only once.
        /// </summary>
        private sealed class deatkillzzz
        {
            public bool wasdeadzzz;
        }
        private static readonly ConditionalWeakTable<DataHandler, deatkillzzz> trackerzzzz = new ConditionalWeakTable<DataHandler, deatkillzzz>();

        /// <summary>
        /// Runs after the Dead setter, and only a true value starts the sweep. Components on the
        /// same GameObject whose type name contains Cache, Pool or Memory are destroyed, and errors
        /// are ignored so the setter still returns normally.
        /// </summary>
        private static void Postfix(DataHandler __instance, bool value)
        {
            if (!modconfiggg.deadunitsyncskipzzz.Value)
            {
                return;
            }
            if (value)
            {
                try
                {
                    deatkillzzz trrrrr = trackerzzzz.GetOrCreateValue(__instance);
                    if (!trrrrr.wasdeadzzz)
                    {
                        trrrrr.wasdeadzzz = true;
                        MonoBehaviour[] allllll = __instance.GetComponents<MonoBehaviour>();
                        for (int iiiii = 0; iiiii < allllll.Length; iiiii++)
                        {
                            MonoBehaviour mbbbbb = allllll[iiiii];
                            if (mbbbbb == null || mbbbbb == __instance)
                            {
                                continue;
                            }
                            string namezzz = mbbbbb.GetType().Name;
                            if (namezzz.Contains("Cache") || namezzz.Contains("Pool") || namezzz.Contains("Memory"))
                            {
                                try
                                {
                                    // Unity destroys the component at the end of the frame, not at
                                    // once.
                                    UnityEngine.Object.Destroy(mbbbbb);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }

    // freeze the body of a dead unit when it takes damage
    [HarmonyPatch(typeof(Unit), "TakeDamage")]
    internal static class unitmemoryreducezzz
    {
        private sealed class damagetrackzzz
        {
            public int recentdamagezzz;
            public int framezzz;
        }
        private static readonly ConditionalWeakTable<Unit, damagetrackzzz> damagecachezzz = new ConditionalWeakTable<Unit, damagetrackzzz>();

        /// <summary>
        /// Runs after TakeDamage; if the unit's DataHandler says it is dead, the unit's own
        /// Rigidbody loses all velocity and is locked on every axis. Units without a DataHandler or
        /// Rigidbody are left alone.
        /// </summary>
        private static void Postfix(Unit __instance)
        {
            if (!modconfiggg.deadunitsyncskipzzz.Value || __instance == null)
            {
                return;
            }
            try
            {
                DataHandler dataaa = __instance.GetComponent<DataHandler>();
                if (dataaa != null && dataaa.Dead)
                {
                    Rigidbody rigggg = __instance.GetComponent<Rigidbody>();
                    if (rigggg != null)
                    {
                        rigggg.velocity = Vector3.zero;
                        rigggg.angularVelocity = Vector3.zero;
                        rigggg.constraints = RigidbodyConstraints.FreezeAll;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
