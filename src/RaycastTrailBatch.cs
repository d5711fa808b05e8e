/*
 * Moves RaycastTrail hit detection into batched raycast jobs. Trails register when spawned, leave
 * when released and re-baseline on reset, and one persistent runner object calls RunBatch every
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
    internal sealed class TrailRunner : MonoBehaviour
    {
        public static TrailRunner instance;

        private void Update()
        {
            RaycastTrailBatch.RunBatch();
        }

        /// <summary>
        /// Disposes the native arrays and detaches all trails; the static reference is cleared only
        /// if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            RaycastTrailBatch.Cleanup();
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    internal static class RaycastTrailBatch
    {
        private const int MinCapacity = 256;
        private const int FarSkip = 2;

        /// <summary>
        /// index is the state's place in live, or -1 when not live. slot is its index in the
        /// last scheduled batch, or -1 when no result is pending. lastPosition is where its next ray
        /// starts, delta is its last movement (used as the sphere-cast direction), and
        /// skippedFrames counts culled frames.
        /// </summary>
        public sealed class TrailState
        {
            public RaycastTrail trail;
            public Transform transform;
            public ProjectileHit hit;
            public Vector3 lastPosition;
            public Vector3 delta;
            public int index = -1;
            public int skippedFrames;
            public int slot = -1;
        }

        /// <summary>
        /// Keyed weakly by trail, so a trail that spawns again reuses its state, and the state goes
        /// when the trail is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<RaycastTrail, TrailState> states =
            new ConditionalWeakTable<RaycastTrail, TrailState>();

        private static readonly List<TrailState> live =
            new List<TrailState>();

        private static NativeArray<RaycastCommand> commands;
        private static NativeArray<RaycastHit> hits;

        private static int capacity;
        private static int lastCount;

        private static JobHandle handle;
        private static bool scheduled;

        /// <summary>
        /// Holds a copy of live during a run, because dropping a trail mid-loop reorders
        /// live.
        /// </summary>
        private static TrailState[] snapshot =
            new TrailState[256];

        public static int LiveCount()
        {
            return live.Count;
        }

        /// <summary>
        /// Creates the runner at most once; DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static void EnsureRunner()
        {
            if (TrailRunner.instance != null)
            {
                return;
            }

            GameObject runnerObject =
                new GameObject("trailrunnn");

            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            TrailRunner.instance =
                runnerObject.AddComponent<TrailRunner>();
        }

        /// <summary>
        /// Resets the state for a fresh flight; the index check keeps a trail that joins twice
        /// without leaving from being listed twice.
        /// </summary>
        public static void Join(RaycastTrail trail)
        {
            TrailState state =
                states.GetOrCreateValue(trail);

            state.trail = trail;
            state.transform = trail.transform;
            state.hit =
                trail.GetComponent<ProjectileHit>();

            state.lastPosition =
                state.transform.position;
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
            if (!states.TryGetValue(trail, out TrailState state))
            {
                return;
            }
            Drop(state);
        }

        public static void Rebaseline(RaycastTrail trail)
        {
            if (!states.TryGetValue(trail, out TrailState state) ||
                state.index < 0)
            {
                return;
            }

            state.lastPosition =
                state.transform.position;
        }

        /// <summary>
        /// Swap-remove in constant time: with live [A, B, C], dropping A gives [C, B] and C.index
        /// becomes 0. Dropping the last entry moves it onto itself and then removes it.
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
        /// Copies the first hitsToCopy results and the first commandsToCopy commands into new
        /// uninitialised arrays; the old arrays are disposed only when capacity shows they exist.
        /// </summary>
        private static void Reallocate(
            int newCapacity,
            int hitsToCopy,
            int commandsToCopy)
        {
            NativeArray<RaycastCommand> newCommands =
                new NativeArray<RaycastCommand>(
                    newCapacity,
                    Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory);

            NativeArray<RaycastHit> newHits =
                new NativeArray<RaycastHit>(
                    newCapacity,
                    Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory);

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
        
        private static int hitFailCount;
        private const int HitFailLogCap = 5;

        public static void RunBatch()
        {
            // The batch must finish before its results are read or its arrays replaced.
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

            Camera cam =
                CameraCache.GetMainCamera();

            bool cull =
                ConfigCache.aggressiveCulling &&
                cam != null;

            Vector3 cameraPosition =
                cull
                    ? cam.transform.position
                    : Vector3.zero;

            float cullDistance =
                ModConfig.cullDistance.Value;

            float cullDistanceSqr =
                cullDistance * cullDistance;

            // Entries are nulled as they are read, so this array holds no states between runs.
            if (snapshot.Length < count)
            {
                snapshot =
                    new TrailState[
                        Mathf.NextPowerOfTwo(count)
                    ];
            }

            live.CopyTo(snapshot);

            // Growth keeps every old result (hitsToCopy = capacity), because slots from the last
            // batch are read later in this loop. No command is copied, so every slot gets padded.
            if (count > capacity)
            {
                Reallocate(
                    Mathf.NextPowerOfTwo(count),
                    capacity,
                    0);

                lastCount = capacity;
            }

            int commandCount = 0;

            // A zero-length ray with layer mask 0 and one hit, written into slots the last batch
            // used but this one does not.
            RaycastCommand padding =
                new RaycastCommand(
                    Vector3.zero,
                    Vector3.up,
                    0f,
                    0,
                    1);

            for (int i = 0; i < count; i++)
            {
                TrailState state = snapshot[i];
                snapshot[i] = null;

                // Already dropped earlier in this run.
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

                // An inactive trail loses its pending result and keeps its old start point.
                if (!trail.isActiveAndEnabled)
                {
                    state.slot = -1;
                    continue;
                }

                // Skipped frames re-baseline the start point, so no later ray spans the gap.
                if (trail.ignoredFrames > 0)
                {
                    trail.ignoredFrames--;
                    state.lastPosition =
                        state.transform.position;
                    state.slot = -1;
                    continue;
                }

                bool hasHit = false;
                RaycastHit hit = new RaycastHit();

                // A collider in the slot's result means last frame's ray hit something.
                if (state.slot >= 0)
                {
                    hit =
                        hits[state.slot];

                    hasHit =
                        hit.collider != null;
                }

                state.slot = -1;

                ProjectileHit projectileHit =
                    state.hit;

                if (projectileHit == null)
                {
                    projectileHit =
                        trail.GetComponent<ProjectileHit>();

                    state.hit = projectileHit;
                }

                try
                {
                    if (
                        trail.useSphereCastOnUnits &&
                        trail.ignoredFrames <= 0)
                    {
                        // Sphere-casting trails cast on frames divisible by 3, along the last
                        // movement, and pass every hit to Hit. Their ray below runs every frame.
                        if (Time.frameCount % 3 == 0)
                        {
                            RaycastHit[] sphereHits =
                                Physics.SphereCastAll(
                                    state.lastPosition,
                                    trail.radius,
                                    state.delta,
                                    Vector3.Distance(
                                        state.transform.position,
                                        state.lastPosition),
                                    trail.mask);

                            if (projectileHit != null && sphereHits.Length > 0)
                            {
                                for (int j = 0; j < sphereHits.Length; j++)
                                {
                                    projectileHit.Hit(sphereHits[j], 1f);
                                }
                            }
                        }
                    }

                    if (hasHit && projectileHit != null)
                    {
                        projectileHit.Hit(hit, 1f);
                    }
                }
                catch (Exception error)
                {
                    // Only the first five failures in the session are logged. A failing trail is
                    // then skipped for three frames, with a fresh start point and no ray this
                    // frame.
                    if (hitFailCount < HitFailLogCap &&
                        SafePatcher.log != null)
                    {
                        hitFailCount++;
                        SafePatcher.log.LogWarning(
                            "more fps saw a projectile that made an error so it got skip. here is data stuff (" +
                            (trail != null ? trail.name : "but is destoryed") +
                            "): " +
                             error.GetType().Name +
                            ": " + error.Message);
                    }

                    if (trail != null)
                    {
                        trail.ignoredFrames = 3;
                    }

                    if (state.transform != null)
                    {
                        state.lastPosition =
                            state.transform.position;
                    }

                    state.slot = -1;
                    continue;
                }

                // Hit may release the trail, which drops its state, or destroy it; in either case
                // no ray is built.
                if (state.index < 0)
                {
                    continue;
                }

                if (trail == null)
                {
                    continue;
                }

                Vector3 position =
                    state.transform.position;

                // Distance is compared squared against the squared cull distance. A far trail
                // skips frames until skippedFrames passes the scaled value: if that value were 2,
                // skippedFrames goes 1 and 2 (skipped), then 3 casts and resets it, so one frame in
                // three casts. lastPosition stays put while skipping, so the cast covers all the
                // skipped movement.
                if (
                    cull &&
                    !trail.useSphereCastOnUnits)
                {
                    float distanceSqr =
                        
                        (position - cameraPosition)
                            .sqrMagnitude;

                    if (distanceSqr > cullDistanceSqr)
                    {
                        state.skippedFrames++;
                        if (
                            state.skippedFrames <=
                            SkipMath.Scale(
                                FarSkip))
                        {
                            continue;
                        }
                    }
                }

                state.skippedFrames = 0;

                state.delta =
                    position - state.lastPosition;

                // Casts from the last start point along the movement, for its full length, keeping
                // at most one hit.
                commands[commandCount] =
                    new RaycastCommand(
                        state.lastPosition,
                        state.delta,
                        Vector3.Distance(
                            position,
                            state.lastPosition),
                        trail.mask,
                        1);

                state.slot = commandCount;
                commandCount++;

                state.lastPosition = position;
            }

            // No batch is scheduled, so the next run has nothing to complete.
            if (commandCount == 0)
            {
                return;
            }

            // Shrinks when less than a quarter full, never below 256: capacity 1024 with 200
            // commands becomes 256. The commands just written are copied, and all old results have
            // already been read. The slots past them get padded.
            if (
                capacity > MinCapacity &&
                commandCount * 4 < capacity)
            {
                Reallocate(
                    Mathf.Max(
                        MinCapacity,
                        Mathf.NextPowerOfTwo(commandCount)),
                    0,
                    commandCount);

                lastCount = capacity;
            }

            // Only slots between this run's count and the last run's count (the capacity after a
            // reallocation) are padded.
            for (int i = commandCount;
                 i < lastCount;
                 i++)
            {
                commands[i] = padding;
            }

            lastCount = commandCount;

            // The batch covers the whole array, in jobs of at least 32 commands.
            handle =
                RaycastCommand.ScheduleBatch(
                    commands,
                    hits,
                    32,
                    default(JobHandle));

            scheduled = true;
        }

        /// <summary>
        /// Completes any running batch before disposing its arrays, and marks every state as not
        /// live so its trail can join again.
        /// </summary>
        public static void Cleanup()
        {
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

            for (int i = 0;
                 i < live.Count;
                 i++)
            {
                live[i].index = -1;
                live[i].slot = -1;
            }

            live.Clear();
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.InitializeOnSpawn))]
    internal static class TrailJoinOnSpawn
    {
        /// <summary>
        /// When batching is enabled, joining the batch replaces the game's spawn setup for the
        /// trail.
        /// </summary>
        private static bool Prefix(
            RaycastTrail __instance)
        {
            if (!ModConfig.raycastTrailBatch.Value)
            {
                return true;
            }

            RaycastTrailBatch.Join(
                __instance);
            return false;
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.Release))]
    internal static class TrailLeaveOnRelease
    {
        /// <summary>
        /// Runs whether or not batching is on; a trail that never joined has no state and is
        /// ignored.
        /// </summary>
        private static void Prefix(
            RaycastTrail __instance)
        {
            RaycastTrailBatch.Leave(
                __instance);
        }
    }

    [HarmonyPatch(
        typeof(RaycastTrail),
        nameof(RaycastTrail.Reset))]
    internal static class TrailRebaselineOnReset
    {
        /// <summary>
        /// Only live trails are re-baselined.
        /// </summary>
        private static void Postfix(
            RaycastTrail __instance)
        {
            RaycastTrailBatch.Rebaseline(
                __instance);
        }
    }
}
