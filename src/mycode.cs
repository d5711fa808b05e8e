/*
 * Batches projectile trail raycasts, throttles stuck projectiles and cuts work on dead units
 * inside a Unity game, using Harmony patches. Trails register through Join. Each RunBatch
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
    internal static class TrailBatch
    {
        /// <summary>
        /// Smallest capacity the native arrays are shrunk back to.
        /// </summary>
        private const int MinCapacity = 256;
        /// <summary>
        /// Passed through SkipMath.Scale to get how many frames a far trail waits
        /// between rays.
        /// </summary>
        private const int FarSkip = 2;

        /// <summary>
        /// Per-trail bookkeeping; index is its place in live (-1 when not registered) and slot
        /// is its command and hit index in the last scheduled batch (-1 when it had no ray).
        /// </summary>
        public sealed class TrailState
        {
            public RaycastTrail trail;
            public Transform transform;
            public ProjectileHit hit;
            /// <summary>
            /// lastPosition is where the next ray starts; delta is the last ray direction, reused
            /// as the spherecast direction.
            /// </summary>
            public Vector3 lastPosition;
            public Vector3 delta;
            /// <summary>
            /// Counts far frames skipped in a row.
            /// </summary>
            public int skippedFrames;
            public int index = -1;
            public int slot = -1;
        }
        /// <summary>
        /// Keyed weakly so a destroyed trail does not keep its state alive; the same state object
        /// is reused if the trail joins again.
        /// </summary>
        private static readonly ConditionalWeakTable<RaycastTrail, TrailState> states = new ConditionalWeakTable<RaycastTrail, TrailState>();
        /// <summary>
        /// Dense list of registered trails, kept gap-free by swap-removal in Drop.
        /// </summary>
        private static readonly List<TrailState> live = new List<TrailState>();
        /// <summary>
        /// Scratch copy of live walked by RunBatch, so removals during the walk do not shift
        /// what is being iterated.
        /// </summary>
        private static TrailState[] snapshot = new TrailState[256];

        /// <summary>
        /// commands and hits always share capacity as their length; capacity 0 means neither is
        /// allocated.
        /// </summary>
        private static NativeArray<RaycastCommand> commands;
        private static NativeArray<RaycastHit> hits;
        private static int capacity;
        /// <summary>
        /// Number of command slots filled in the last scheduled batch (the capacity after a
        /// reallocation), used to pad slots that go unused this time.
        /// </summary>
        private static int lastCount;
        private static JobHandle handle;
        private static bool scheduled;
        /// <summary>
        /// Caps hit-error warnings at HitFailLogCap for the whole session.
        /// </summary>
        private static int hitFailCount;
        private const int HitFailLogCap = 5;

        public static int LiveCount()
        {
            return live.Count;
        }

        /// <summary>
        /// Creates the runner GameObject only once and keeps it across scene loads.
        /// </summary>
        private static void EnsureRunner()
        {
            if (TrailRunner.instance != null)
            {
                return;
            }
            GameObject runnerObject = new GameObject("trailrunnn");
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            TrailRunner.instance = runnerObject.AddComponent<TrailRunner>();
        }

        public static void Join(RaycastTrail trail)
        {
            // A trail that joins again gets its positions reset but keeps its index, so the index
            // check stops it being added to live twice.
            TrailState state = states.GetOrCreateValue(trail);
            state.trail = trail;
            state.transform = trail.transform;
            state.hit = trail.GetComponent<ProjectileHit>();
            state.lastPosition = state.transform.position;
            state.delta = Vector3.zero;
            state.slot = -1;
            state.skippedFrames = 0;
            if (state.index < 0)
            {
                state.index = live.Count;
                live.Add(state);
            }
            EnsureRunner();
        }

        public static void Leave(RaycastTrail trail)
        {
            TrailState state;
            if (!states.TryGetValue(trail, out state))
            {
                return;
            }
            Drop(state);
        }

        public static void Rebaseline(RaycastTrail trail)
        {
            // Moving lastPosition to the current position makes the next ray start here instead of
            // spanning the jump from the old spot.
            TrailState state;
            if (!states.TryGetValue(trail, out state) || state.index < 0)
            {
                return;
            }
            state.lastPosition = state.transform.position;
        }

        /// <summary>
        /// Swap-remove: with live [A, B, C], dropping A puts C at index 0 and trims the end,
        /// giving [C, B]. When the dropped state is itself last, it gets its own index back and is
        /// then set to -1.
        /// </summary>
        private static void Drop(TrailState state)
        {
            if (state.index < 0)
            {
                return;
            }
            int index = state.index;
            TrailState last = live[live.Count - 1];
            live[index] = last;
            last.index = index;
            live.RemoveAt(live.Count - 1);
            state.index = -1;
            state.slot = -1;
        }

        /// <summary>
        /// Allocates both arrays at newCapacity, copies the first hitsToCopy hits and commandsToCopy
        /// commands, and disposes the old pair. Callers must have completed the job first, because
        /// the job writes into hits.
        /// </summary>
        private static void Reallocate(int newCapacity, int hitsToCopy, int commandsToCopy)
        {
            NativeArray<RaycastCommand> newCommands = new NativeArray<RaycastCommand>(newCapacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            NativeArray<RaycastHit> newHits = new NativeArray<RaycastHit>(newCapacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            if (capacity > 0)
            {
                for (int i = 0; i < hitsToCopy; i++)
                {
                    newHits[i] = hits[i];
                }
                for (int i = 0; i < commandsToCopy; i++)
                {
                    newCommands[i] = commands[i];
                }
                commands.Dispose();
                hits.Dispose();
            }
            commands = newCommands;
            hits = newHits;
            capacity = newCapacity;
        }

        // run one batch and send hits
        public static void RunBatch()
        {
            // The last job must finish before its hits are read below and before commands is
            // rewritten.
            if (scheduled)
            {
                handle.Complete();
                scheduled = false;
            }
            int count = live.Count;
            if (count == 0)
            {
                return;
            }

            ConfigCache.RefreshIfNeeded();
            Camera cam = CameraCache.GetMainCamera();
            // Distance culling only runs when the aggressive setting is on and a camera is found;
            // cullDistanceSqr lets it compare squared lengths.
            bool cull = ConfigCache.aggressiveCulling && cam != null;
            Vector3 cameraPosition = cull ? cam.transform.position : Vector3.zero;
            float cullDistance = ModConfig.cullDistance.Value;
            float cullDistanceSqr = cullDistance * cullDistance;

            // Grows the snapshot to a power of two; for example, 300 trails give 512 entries.
            if (snapshot.Length < count)
            {
                snapshot = new TrailState[Mathf.NextPowerOfTwo(count)];
            }
            live.CopyTo(snapshot);

            // Growing happens before the loop and keeps every old hit, because slot from the
            // last batch still points into hits. Old commands are not copied, so lastCount
            // goes to the new capacity and every slot past this batch gets padded. For example,
            // 300 trails with capacity 256 reallocate to 512.
            if (count > capacity)
            {
                Reallocate(Mathf.NextPowerOfTwo(count), capacity, 0);
                lastCount = capacity;
            }

            int commandCount = 0;
            for (int i = 0; i < count; i++)
            {
                TrailState state = snapshot[i];
                // Clearing the slot keeps the scratch array from holding on to trail state.
                snapshot[i] = null;
                // Skips states dropped earlier in this same walk.
                if (state.index < 0)
                {
                    continue;
                }
                RaycastTrail trail = state.trail;
                if (trail == null)
                {
                    Drop(state);
                    continue;
                }
                // A disabled trail stays registered but casts nothing and gets no hit this frame.
                if (!trail.isActiveAndEnabled)
                {
                    state.slot = -1;
                    continue;
                }
                // ignoredFrames counts down here, one per call; lastPosition follows the trail so no
                // ray covers the skipped stretch.
                if (trail.ignoredFrames > 0)
                {
                    trail.ignoredFrames--;
                    state.lastPosition = state.transform.position;
                    state.slot = -1;
                    continue;
                }

                RaycastHit hit = default(RaycastHit);
                bool hasHit = false;
                // Reads the result of the ray this trail cast in the previous batch; a null
                // collider means it hit nothing.
                if (state.slot >= 0)
                {
                    hit = hits[state.slot];
                    hasHit = hit.collider != null;
                }
                state.slot = -1;

                ProjectileHit projectileHit = state.hit;
                if (projectileHit == null)
                {
                    projectileHit = trail.GetComponent<ProjectileHit>();
                    state.hit = projectileHit;
                }

                // vanilla does spherecast.
                try
                {
                    // When frameCount is a multiple of 3, the sphere sweep runs from lastPosition
                    // along the last delta over the distance moved, and every hit goes to
                    // ProjectileHit. The raycast below runs every frame.
                    if (trail.useSphereCastOnUnits && trail.ignoredFrames <= 0)
                    {
                        // spherecast only every third frame
                        if (Time.frameCount % 3 == 0)
                        {
                            RaycastHit[] sphereHits = Physics.SphereCastAll(state.lastPosition, trail.radius, state.delta, Vector3.Distance(state.transform.position, state.lastPosition), trail.mask);
                            if (projectileHit != null && sphereHits.Length != 0)
                            {
                                for (int j = 0; j < sphereHits.Length; j++)
                                {
                                    projectileHit.Hit(sphereHits[j], 1f);
                                }
                            }
                        }
                    }

                    // the one raycast hit we already got
                    if (hasHit && projectileHit != null)
                    {
                        projectileHit.Hit(hit, 1f);
                    }
                }
                catch (Exception error)
                {
                    // A throwing trail is skipped for three calls, and its ray start is moved to
                    // where it is now.
                    if (hitFailCount < HitFailLogCap && SafePatcher.log != null)
                    {
                        hitFailCount++;
                        SafePatcher.log.LogWarning("more fps saw a projectile that made an error so it got skip. here is data stuff (" + ((trail != null) ? trail.name : "but is destoryed") + "): " + error.GetType().Name + ": " + error.Message);
                    }
                    if (trail != null)
                    {
                        trail.ignoredFrames = 3;
                    }
                    if (state.transform != null)
                    {
                        state.lastPosition = state.transform.position;
                    }
                    state.slot = -1;
                    continue;
                }

                // Re-read after the Hit calls, which may have dropped this state or destroyed the
                // trail.
                if (state.index < 0)
                {
                    continue;
                }
                trail = state.trail;
                if (trail == null)
                {
                    continue;
                }

                Vector3 position = state.transform.position;
                // Only plain raycast trails are thinned by distance. While a trail is skipped,
                // lastPosition stays put, so the next ray covers the whole path travelled during the
                // skip.
                if (cull && !trail.useSphereCastOnUnits)
                {
                    if ((position - cameraPosition).sqrMagnitude > cullDistanceSqr)
                    {
                        state.skippedFrames++;
                        if (state.skippedFrames <= SkipMath.Scale(FarSkip))
                        {
                            continue;
                        }
                    }
                }
                state.skippedFrames = 0;
                state.delta = position - state.lastPosition;
                // maxHits is 1, so each trail gets at most the first hit along its segment from
                // lastPosition to now.
                commands[commandCount] = new RaycastCommand(state.lastPosition, state.delta, Vector3.Distance(position, state.lastPosition), trail.mask, 1);
                state.slot = commandCount;
                commandCount++;
                state.lastPosition = position;
            }

            if (commandCount == 0)
            {
                return;
            }

            // Shrinks when fewer than a quarter of the slots are used, copying only this frame's
            // commands since the old hits are already consumed; for example, capacity 1024 with
            // 100 rays becomes max(256, 128) = 256.
            if (capacity > MinCapacity && commandCount * 4 < capacity)
            {
                Reallocate(Mathf.Max(MinCapacity, Mathf.NextPowerOfTwo(commandCount)), 0, commandCount);
                lastCount = capacity;
            }

            // Slots used in the last batch but not this one (every slot past this batch after a
            // reallocation) get a zero-length command with an empty mask, so they report no hit.
            RaycastCommand padding = new RaycastCommand(Vector3.zero, Vector3.up, 0f, 0, 1);
            for (int i = commandCount; i < lastCount; i++)
            {
                commands[i] = padding;
            }
            lastCount = commandCount;

            // These hits are read at the start of the next RunBatch, after Complete.
            handle = RaycastCommand.ScheduleBatch(commands, hits, 32, default(JobHandle));
            scheduled = true;
        }

        // cleanup
        public static void Cleanup()
        {
            // The job must end before the arrays it writes into are disposed.
            if (scheduled)
            {
                handle.Complete();
                scheduled = false;
            }
            if (capacity > 0)
            {
                commands.Dispose();
                hits.Dispose();
                capacity = 0;
            }
            lastCount = 0;
            // Marking every state unregistered lets its trail join again later through
            // Join.
            for (int i = 0; i < live.Count; i++)
            {
                live[i].index = -1;
                live[i].slot = -1;
            }
            live.Clear();
        }
    }

    // throttle stuck projectiles far from the camera
    [HarmonyPatch(typeof(ProjectileStick), "Update")]
    internal static class StuckProjectileSlow
    {
        /// <summary>
        /// Stuck projectiles beyond 40 units from the camera run Update only once per scaled skip
        /// cycle.
        /// </summary>
        private const float MidRange = 40f;
        private const int MidSkip = 1;

        private sealed class StickCounter
        {
            public int skippedFrames;
            public Vector3 lastPosition;
            public Quaternion lastRotation;
            public bool hasPosition;
        }
        /// <summary>
        /// Per-projectile counters, keyed weakly by the ProjectileStick.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileStick, StickCounter> counters = new ConditionalWeakTable<ProjectileStick, StickCounter>();

        /// <summary>
        /// Squared speed under which a stuck projectile counts as settled, which is a speed of
        /// about 0.02.
        /// </summary>
        private const float SettledSpeedSqr = 0.0004f;

        /// <summary>
        /// Returning false skips the original Update for this frame; ___velocity is read from the
        /// instance's private velocity field.
        /// </summary>
        private static bool Prefix(ProjectileStick __instance, Vector3 ___velocity)
        {
            if (!ModConfig.stuckProjectileSleep.Value)
            {
                return true;
            }

            StickCounter counter = counters.GetOrCreateValue(__instance);

            if (!__instance.stuck)
            {
                // Forgetting the pose makes a newly stuck projectile compare only against poses
                // seen while it is stuck.
                counter.hasPosition = false;
                return true;
            }

            Transform target = __instance.target;
            if (target == null)
            {
                return true;
            }

            // settled if hard stuck or barely moving
            bool settled = __instance.hardStick || ___velocity.sqrMagnitude < SettledSpeedSqr;

            // if the unit has a real rigidbody then sleeping is the same as not moving
            Rigidbody rig = __instance.targetRig;
            if (rig != null)
            {
                if (settled && rig.IsSleeping())
                {
                    return false;
                }
            }
            else
            {
                Vector3 position = target.position;
                Quaternion rotation = target.rotation;
                // Without a rigidbody, stillness means the target's position and rotation exactly
                // equal the ones stored on the last call; the first call only stores them.
                bool still = counter.hasPosition && position == counter.lastPosition && rotation == counter.lastRotation;
                counter.lastPosition = position;
                counter.lastRotation = rotation;
                counter.hasPosition = true;
                // if the unit isnt moving then skip this
                if (settled && still)
                {
                    return false;
                }
            }

            // With no camera position, the original always runs.
            if (!CameraCache.TryGetPosition(out Vector3 cameraPosition))
            {
                return true;
            }
            // Within range the skip counter resets, so distance throttling only starts counting
            // once the projectile is far away.
            if ((__instance.transform.position - cameraPosition).sqrMagnitude <= MidRange * MidRange)
            {
                counter.skippedFrames = 0;
                return true;
            }

            // When far away, the original is skipped while the counter is at most the scaled
            // MidSkip, then runs once and the counter starts over.
            counter.skippedFrames++;
            if (counter.skippedFrames <= SkipMath.Scale(MidSkip))
            {
                return false;
            }

            counter.skippedFrames = 0;
            return true;
        }
    }

    // ignore dead units, keep the unit stuff in cache (dead units stoped recalcing) 
    internal sealed class DeadCache 
    {
        /// <summary>
        /// Three cached vectors: slot 0 is the hip, 1 the predicted and 2 the right weapon
        /// position; -9999 keeps unfilled slots outside the freshness window.
        /// </summary>
        public Vector3[] values = new Vector3[3];
        public int[] frames = new int[] { -9999, -9999, -9999 };
    }

    internal static class DeadUnits
    {
        /// <summary>
        /// Reflection handle to the private unit data field; if it is missing, dead-unit handling
        /// turns off.
        /// </summary>
        private static readonly FieldInfo unitDataField = AccessTools.Field(typeof(UnitAPI), "m_unitData");
        private static readonly ConditionalWeakTable<UnitAPI, DataHandler> dataByApi = new ConditionalWeakTable<UnitAPI, DataHandler>();
        private static readonly ConditionalWeakTable<UnitAPI, DeadCache> caches = new ConditionalWeakTable<UnitAPI, DeadCache>();
        private const int RefreshFrames = 20;

        /// <summary>
        /// Returns false when the feature is off or the data cannot be found, so every patch then
        /// runs the original. The DataHandler is looked up once and cached per UnitAPI.
        /// </summary>
        public static bool IsDead(UnitAPI api)
        {
            if (!ModConfig.deadUnitAiSkip.Value || unitDataField == null)
            {
                return false;
            }
            DataHandler data;
            if (!dataByApi.TryGetValue(api, out data) || data == null)
            {
                data = unitDataField.GetValue(api) as DataHandler;
                if (data == null)
                {
                    return false;
                }
                // Remove comes first because ConditionalWeakTable.Add throws if the key is already
                // present, for example as an entry holding null.
                dataByApi.Remove(api);
                dataByApi.Add(api, data);
            }
            return data.Dead;
        }

        /// <summary>
        /// A cached value serves only dead units, and only while it is at most 20 frames old; for
        /// example, a value stored at frame 85 is used through frame 105 and recomputed at 106.
        /// </summary>
        public static bool TryCached(UnitAPI api, int slot, ref Vector3 result)
        {
            if (!IsDead(api))
            {
                return false;
            }
            DeadCache cache;
            if (!caches.TryGetValue(api, out cache))
            {
                return false;
            }
            if (Time.frameCount - cache.frames[slot] > RefreshFrames)
            {
                return false;
            }
            result = cache.values[slot];
            return true;
        }

        /// <summary>
        /// Living units never fill the cache, so their calls always run the original.
        /// </summary>
        public static void Store(UnitAPI api, int slot, Vector3 value)
        {
            if (!IsDead(api))
            {
                return;
            }
            DeadCache cache = caches.GetOrCreateValue(api);
            cache.values[slot] = value;
            cache.frames[slot] = Time.frameCount;
        }
    }

    // dead units are out of the game but still kept uploading data every frame >:D
    [HarmonyPatch(typeof(UnitAPI), "GetHipPosition")]
    internal static class DeadHipPosition
    {
        /// <summary>
        /// A cache hit fills __result and skips the original; __state tells the Postfix not to
        /// store the value again.
        /// </summary>
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = DeadUnits.TryCached(__instance, 0, ref __result);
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
                DeadUnits.Store(__instance, 0, __result);
            }
        }
    }
    /// <summary>
    /// Same pattern as the hip patch, using cache slot 1.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "GetPredictedPosition")]
    internal static class DeadPredictedPosition
    {
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = DeadUnits.TryCached(__instance, 1, ref __result);
            return !__state;
        }

        private static void Postfix(UnitAPI __instance, Vector3 __result, bool __state)
        {
            if (!__state)
            {
                DeadUnits.Store(__instance, 1, __result);
            }
        }
    }
    /// <summary>
    /// Same pattern again, using cache slot 2.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "GetRightWeaponPosition")]
    internal static class DeadWeaponPosition
    {
        private static bool Prefix(UnitAPI __instance, ref Vector3 __result, out bool __state)
        {
            __state = DeadUnits.TryCached(__instance, 2, ref __result);
            return !__state;
        }

        private static void Postfix(UnitAPI __instance, Vector3 __result, bool __state)
        {
            if (!__state)
            {
                DeadUnits.Store(__instance, 2, __result);
            }
        }
    }

    // just skip these wwww
    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
    internal static class DeadLookDirection
    {
        /// <summary>
        /// Returning false skips the call for dead units.
        /// </summary>
        private static bool Prefix(UnitAPI __instance)
        {
            return !DeadUnits.IsDead(__instance);
        }
    }
    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
    internal static class DeadMovementSpeed
    {
        private static bool Prefix(UnitAPI __instance)
        {
            return !DeadUnits.IsDead(__instance);
        }
    }
    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    internal static class DeadAttackTarget
    {
        private static bool Prefix(UnitAPI __instance)
        {
            return !DeadUnits.IsDead(__instance);
        }
    }

    // on death remove cache, pool and memory components once
    [HarmonyPatch(typeof(DataHandler), "Dead", MethodType.Setter)]
    internal static class DeadComponentSweep
    {
        /// <summary>
        /// Marks a DataHandler as already swept, so components are removed only once.
        /// </summary>
        private sealed class SweepState
        {
            public bool swept;
        }
        private static readonly ConditionalWeakTable<DataHandler, SweepState> sweeps = new ConditionalWeakTable<DataHandler, SweepState>();

        /// <summary>
        /// Runs after the Dead setter, and only a true value starts the sweep. Components on the
        /// same GameObject whose type name contains Cache, Pool or Memory are destroyed, and errors
        /// are ignored so the setter still returns normally.
        /// </summary>
        private static void Postfix(DataHandler __instance, bool value)
        {
            if (!ModConfig.deadUnitAiSkip.Value)
            {
                return;
            }
            if (value)
            {
                try
                {
                    SweepState state = sweeps.GetOrCreateValue(__instance);
                    if (!state.swept)
                    {
                        state.swept = true;
                        MonoBehaviour[] behaviours = __instance.GetComponents<MonoBehaviour>();
                        for (int i = 0; i < behaviours.Length; i++)
                        {
                            MonoBehaviour behaviour = behaviours[i];
                            if (behaviour == null || behaviour == __instance)
                            {
                                continue;
                            }
                            string name = behaviour.GetType().Name;
                            if (name.Contains("Cache") || name.Contains("Pool") || name.Contains("Memory"))
                            {
                                try
                                {
                                    // Unity destroys the component at the end of the frame, not at
                                    // once.
                                    UnityEngine.Object.Destroy(behaviour);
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
    internal static class DeadUnitFreezeOnDamage
    {
        private sealed class DamageTrack
        {
            public int recentDamage;
            public int frames;
        }
        private static readonly ConditionalWeakTable<Unit, DamageTrack> damageTracks = new ConditionalWeakTable<Unit, DamageTrack>();

        /// <summary>
        /// Runs after TakeDamage; if the unit's DataHandler says it is dead, the unit's own
        /// Rigidbody loses all velocity and is locked on every axis. Units without a DataHandler or
        /// Rigidbody are left alone.
        /// </summary>
        private static void Postfix(Unit __instance)
        {
            if (!ModConfig.deadUnitAiSkip.Value || __instance == null)
            {
                return;
            }
            try
            {
                DataHandler data = __instance.GetComponent<DataHandler>();
                if (data != null && data.Dead)
                {
                    Rigidbody rig = __instance.GetComponent<Rigidbody>();
                    if (rig != null)
                    {
                        rig.velocity = Vector3.zero;
                        rig.angularVelocity = Vector3.zero;
                        rig.constraints = RigidbodyConstraints.FreezeAll;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
