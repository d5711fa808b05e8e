/*
 * Adds Harmony patches that reduce per-frame work in large battles, mostly by letting game updates
 * run only on some frames, and also changes corpse physics and batches muscle updates. Awake binds
 * the config entries and then applies the patches; most patches read their toggle through .Value
 * on each call, so a changed value is seen on the next call. The distance-based throttles share
 * CameraCache for the camera position. Every skip count passes through SkipMath.Scale, which
 * raises it with the unit count from BattleSize when dynamic optimising is on. A unit's death and
 * revival are caught by the Die postfix and the Dead setter postfix, which apply and undo the
 * corpse settings in pairs.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;
using Unity.Entities;
using BepInEx.Configuration;
using Landfall.TABS.AI.Systems;
using Landfall.TABC;
using Unity.Jobs;
using System.Collections.Generic;
using System;
using System.Reflection;
using Landfall;

namespace myfpsmodd
{
    /// <summary>
    /// Entry point loaded by BepInEx; the attribute's id is reused as the Harmony id in Awake.
    /// </summary>
    [BepInPlugin("lanretro.morefps", "More FPS", "1.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bind must come before PatchAll: patched game methods can run as soon as they are
        /// patched, and their prefixes dereference ModConfig entries, which stay null until Bind
        /// assigns them.
        /// </summary>
        void Awake()
        {
            ModConfig.Bind(Config);
            // PatchAll applies each class in this assembly that carries a HarmonyPatch attribute.
            new Harmony("lanretro.morefps").PatchAll();
        }
    }

    /// <summary>
    /// Holds the config entries the patches read; the fields are null until Bind runs.
    /// </summary>
    static class ModConfig
    {
        public static ConfigEntry<bool> footIkThrottle;
        public static ConfigEntry<bool> healthbarSlow;
        public static ConfigEntry<bool> pathfindingSlow;
        public static ConfigEntry<bool> forceBatch;
        public static ConfigEntry<bool> visionCheckThrottle;
        public static ConfigEntry<bool> targetSearchSlow;
        public static ConfigEntry<bool> corpseSolver;
        public static ConfigEntry<bool> dynamicOptimize;
        public static ConfigEntry<bool> blobShadowThrottle;
        public static ConfigEntry<bool> skipDeadMuscleForce;
        public static ConfigEntry<bool> skipDeadMuscleTorques;

        /// <summary>
        /// Creates or loads each entry under the Performance section; every toggle defaults to on
        /// except the torque skip.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            footIkThrottle = config.Bind("Performance", "Foot IK Throttle", true, "far away units' feet update less often. Increases FPS in large battles.");
            healthbarSlow = config.Bind("Performance", "Healthbar Throttle", true, "far away healthbars update less often. Increases FPS in large battles.");
            pathfindingSlow = config.Bind("Performance", "Pathfinding Throttle", true, "units pathfind less often. Increases FPS in large battles but may make the AI worse.");
            forceBatch = config.Bind("Performance", "Force Batching", true, "forces limb and torque updates into one loop instead of individual calls. Increases FPS in large battles.");
            visionCheckThrottle = config.Bind("Performance", "Vision Check Throttle", true, "units check line of sight to target less often. Increases FPS in large battles.");
            targetSearchSlow = config.Bind("Performance", "Target Search Throttle", true, "units attempt to search for new targets less often. Increases FPS in large battles but may make target switching slightly slower.");
            corpseSolver = config.Bind("Performance", "Corpses Collision Stuff", true, "corpses can't collide with other dead bodies");
            dynamicOptimize = config.Bind("Performance", "Dynamic Optimize", true, "throttles harder depending on how big the battle is :)");
            blobShadowThrottle = config.Bind("Performance", "Blob Shadow Throttle", true, "the little shadows under units skip their ground check when the unit has not moved, and far away shadows update less often. Increases FPS in large battles.");
            // Both dead-skip flags are read only in MuscleBatch.RunBatch, which returns before
            // reading them when Force Batching is off, so they do nothing without batching.
            skipDeadMuscleForce = config.Bind("Performance", "Skip dead muscle force", true, "dead units stop running muscle force updates. Needs Force Batching. Increases FPS in long battles.");
            skipDeadMuscleTorques = config.Bind("Performance", "Skip dead muscle torques", false, "same as above but for torques. needs force batching.");
        }
    }

    /// <summary>
    /// Looks up Camera.main at most once per frame and hands the same reference to every caller in
    /// that frame.
    /// </summary>
    static class CameraCache
    {
        static int cachedCameraFrame = -1;
        static Camera cachedCamera;

        public static Camera GetMainCamera()
        {
            // The first caller in a new frame refreshes; a null camera is cached as well and is
            // looked up again next frame.
            if (Time.frameCount != cachedCameraFrame)
            {
                cachedCamera = Camera.main;
                cachedCameraFrame = Time.frameCount;
            }
            return cachedCamera;
        }
    }
    /// <summary>
    /// Turns the team system's unit count into a multiplier for skip counts.
    /// </summary>
    static class BattleSize
    {
        const int RefreshEvery = 30;
        /// <summary>
        /// Starting far below zero makes the first UnitCount call refresh, whatever the frame
        /// number is.
        /// </summary>
        static int lastCheckedFrame = -9999;
        static int cachedCount = 0;
        static TeamSystem cachedTeamSystem;

        /// <summary>
        /// Resolves TeamSystem from the active ECS world once and keeps it; while no world is
        /// active it returns null without caching, so a later call tries again.
        /// </summary>
        static TeamSystem GetTeamSystem()
        {
            if (cachedTeamSystem == null)
            {
                World w = World.Active;
                if (w == null)
                {
                    return null;
                }
                cachedTeamSystem = w.GetOrCreateManager<TeamSystem>();
            }
            return cachedTeamSystem;
        }

        /// <summary>
        /// Recounts at most once every 30 frames and returns the stored count in between; with no
        /// team system the count is 0.
        /// </summary>
        public static int UnitCount()
        {
            if (Time.frameCount - lastCheckedFrame < RefreshEvery)
            {
                return cachedCount;
            }
            lastCheckedFrame = Time.frameCount;
            TeamSystem teamSystem = GetTeamSystem();
            cachedCount = (teamSystem != null) ? teamSystem.GetAllUnits().Count : 0;
            return cachedCount;
        }

        /// <summary>
        /// Up to 100 units gives 1, 101 to 250 gives 1.5, 251 to 400 gives 2, and more than 400
        /// gives 3. With the toggle off the result is 1 and the unit list is not queried.
        /// </summary>
        public static float GetMultiplier()
        {
            if (!ModConfig.dynamicOptimize.Value)
            {
                return 1f;
            }
            int unitCount = UnitCount();

            if (unitCount <= 100)
            {
                return 1f;
            }
            if (unitCount <= 250)
            {
                return 1.5f;
            }
            if (unitCount <= 400)
            {
                return 2f;
            }
            return 3f;
        }
    }
    static class SkipMath
    {
        /// <summary>
        /// Example: 300 units give a multiplier of 2, so Scale(3) = RoundToInt(6) = 6; with 50
        /// units the multiplier is 1 and Scale(3) stays 3. A base of zero or less returns 0, which
        /// the throttles treat as no throttling.
        /// </summary>
        public static int Scale(int baseSkip)
        {
            if (baseSkip <= 0)
            {
                return 0;
            }
            int scaled = Mathf.RoundToInt(baseSkip * BattleSize.GetMultiplier());
            return Mathf.Max(baseSkip, scaled);
        }
    }
    /// <summary>
    /// Throttles a leg's ground raycast by its distance from the camera: within 15 units it runs on
    /// every call, between 15 and 35 it skips Scale(1) calls before each run, and beyond 35 it
    /// skips Scale(3).
    /// </summary>
    [HarmonyPatch(typeof(IkLeg), "DoRayCast")]
    public static class FootIkThrottle
    {
        const float CloseRange = 15f;
        const float MidRange = 35f;
        const int MidSkip = 1;
        const int FarSkip = 3;
        /// <summary>
        /// One counter per leg; the weak table adds a counter the first time a leg is throttled and
        /// does not keep the leg alive.
        /// </summary>
        static readonly ConditionalWeakTable<IkLeg, SkipCounter> counters = new ConditionalWeakTable<IkLeg, SkipCounter>();
        private sealed class SkipCounter
        {
            public int skippedFrames;
        }

        /// <summary>
        /// Returning false skips the original DoRayCast for that call. Example with 300 units and a
        /// far leg: skip is 6, so calls 1 to 6 return false and the 7th resets the counter and
        /// runs, one raycast in seven.
        /// </summary>
        static bool Prefix(IkLeg __instance)
        {
            if (!ModConfig.footIkThrottle.Value)
            {
                return true;
            }
            Camera cam = CameraCache.GetMainCamera();
            if (cam == null)
            {
                return true;
            }
            float distance = Vector3.Distance(cam.transform.position, __instance.transform.position);
            int skip = 0;
            if (distance > MidRange)
            {
                skip = SkipMath.Scale(FarSkip);
            }
            else if (distance > CloseRange)
            {
                skip = SkipMath.Scale(MidSkip);
            }
            // Close legs never touch the counter, so a leg that comes closer runs at once, while
            // its old count stays stored for when it moves away again.
            if (skip == 0)
            {
                return true;
            }
            SkipCounter counter = counters.GetOrCreateValue(__instance);
            counter.skippedFrames++;
            if (counter.skippedFrames <= skip)
            {
                return false;
            }
            counter.skippedFrames = 0;
            return true;
        }
    }
    /// <summary>
    /// Uses the same counter scheme as the foot throttle on health bar LateUpdate, with ranges 20
    /// and 50 and base skips 1 and 4.
    /// </summary>
    [HarmonyPatch(typeof(TABCUnitUI), "LateUpdate")]
    public static class HealthbarSlow
    {
        const float CloseRange = 20f;
        const float MidRange = 50f;
        const int MidSkip = 1;
        const int FarSkip = 4;
        static readonly ConditionalWeakTable<TABCUnitUI, SkipCounter> counters = new ConditionalWeakTable<TABCUnitUI, SkipCounter>();
        private sealed class SkipCounter
        {
            public int skippedFrames;
        }

        /// <summary>
        /// Example: a bar more than 50 units away in a battle of 120 units gets multiplier 1.5, so
        /// Scale(4) = RoundToInt(6) = 6 and the bar updates once every 7 frames.
        /// </summary>
        static bool Prefix(TABCUnitUI __instance)
        {
            if (!ModConfig.healthbarSlow.Value)
            {
                return true;
            }
            Camera cam = CameraCache.GetMainCamera();
            if (cam == null)
            {
                return true;
            }
            float distance = Vector3.Distance(cam.transform.position, __instance.transform.position);
            int skip = 0;
            if (distance > MidRange)
            {
                skip = SkipMath.Scale(FarSkip);
            }
            else if (distance > CloseRange)
            {
                skip = SkipMath.Scale(MidSkip);
            }
            if (skip == 0)
            {
                return true;
            }
            SkipCounter counter = counters.GetOrCreateValue(__instance);
            counter.skippedFrames++;
            if (counter.skippedFrames <= skip)
            {
                return false;
            }
            counter.skippedFrames = 0;
            return true;
        }
    }
    /// <summary>
    /// Throttles whole runs of the navigation path system; one static counter covers all calls, so
    /// the system as a whole is slowed rather than each unit.
    /// </summary>
    [HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
    public static class PathfindingSlow
    {
        const int SkipEvery = 1;
        static int callCount;

        /// <summary>
        /// At multiplier 1, Scale(1) is 1, so calls alternate between skip and run; at multiplier 3
        /// it skips 3 and then runs once.
        /// </summary>
        static bool Prefix()
        {
            if (!ModConfig.pathfindingSlow.Value)
            {
                return true;
            }
            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                return false;
            }
            callCount = 0;
            return true;
        }
    }
    /// <summary>
    /// Throttles the line-of-sight system; the JobHandle overload is named because the prefix has
    /// to supply the returned handle.
    /// </summary>
    [HarmonyPatch(typeof(CanSeeSystem), "OnUpdate", typeof(JobHandle))]
    public static class VisionCheckThrottle
    {
        const int SkipEvery = 1;
        static int callCount;

        /// <summary>
        /// On a skipped update the incoming dependencies are returned as the result, so the systems
        /// that follow still depend on the jobs that came in, and no vision job is scheduled.
        /// </summary>
        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!ModConfig.visionCheckThrottle.Value)
            {
                return true;
            }
            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                __result = inputDeps;
                return false;
            }
            callCount = 0;
            return true;
        }
    }
    /// <summary>
    /// Each target-search system keeps its own counter but shares one toggle; the base skip is 2,
    /// so at multiplier 1 each search runs once every three updates.
    /// </summary>
    [HarmonyPatch(typeof(FindEnemyTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class EnemyTargetSearchSlow
    {
        const int SkipEvery = 2;
        static int callCount;

        /// <summary>
        /// Returns inputDeps on skipped updates for the same reason as the vision throttle.
        /// </summary>
        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!ModConfig.targetSearchSlow.Value)
            {
                return true;
            }

            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                __result = inputDeps;
                return false;
            }

            callCount = 0;
            return true;
        }
    }
    /// <summary>
    /// Uses the same scheme as the enemy search, for friendly target search.
    /// </summary>
    [HarmonyPatch(typeof(FindFriendlyTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class FriendlyTargetSearchSlow
    {
        const int SkipEvery = 2;
        static int callCount;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!ModConfig.targetSearchSlow.Value)
            {
                return true;
            }

            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                __result = inputDeps;
                return false;
            }

            callCount = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindNearestFriendTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class NearestFriendTargetSearchSlow
    {
        const int SkipEvery = 2;
        static int callCount;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!ModConfig.targetSearchSlow.Value)
            {
                return true;
            }

            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                __result = inputDeps;
                return false;
            }

            callCount = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindFriendlyHighestPriceTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class HighestPriceTargetSearchSlow
    {
        const int SkipEvery = 2;
        static int callCount;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!ModConfig.targetSearchSlow.Value)
            {
                return true;
            }

            callCount++;
            if (callCount <= SkipMath.Scale(SkipEvery))
            {
                __result = inputDeps;
                return false;
            }

            callCount = 0;
            return true;
        }
    }
    /// <summary>
    /// Makes dead units' colliders ignore one another, using a shared list of corpse colliders and
    /// a weak set of the units already joined.
    /// </summary>
    static class CorpseCollisions
    {
        static readonly List<Collider> corpseColliders = new List<Collider>();
        static readonly ConditionalWeakTable<DataHandler, object> joined = new ConditionalWeakTable<DataHandler, object>();
        /// <summary>
        /// Counts colliders, not units: once the list holds 120, Join refuses new corpses, and
        /// those keep colliding with everything.
        /// </summary>
        const int MaxTracked = 120;
        /// <summary>
        /// Destroyed colliders are removed first so the limit counts live ones, then units already
        /// joined are skipped. Each collider of the new corpse ignores every listed collider, and
        /// only then are its own added, so its colliders are never paired with each other. Example:
        /// 40 listed colliders and a 12-collider corpse make 480 IgnoreCollision calls.
        /// </summary>
        public static void Join(HealthHandler healthHandler, DataHandler data)
        {
            corpseColliders.RemoveAll(x => x == null);
            if (corpseColliders.Count >= MaxTracked)
            {
                return;
            }
            if (joined.TryGetValue(data, out _))
            {
                return;
            }
            joined.Add(data, new object());
            Collider[] colliders = healthHandler.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider me = colliders[i];
                if (me == null)
                {
                    continue;
                }
                for (int j = 0; j < corpseColliders.Count; j++)
                {
                    Collider other = corpseColliders[j];
                    if (other == null)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(me, other, true);
                }
            }
            corpseColliders.AddRange(colliders);
        }
        /// <summary>
        /// Undoes Join for a revived unit, acting only on units in the joined set: their colliders
        /// collide again with every other listed collider, and then those colliders and any
        /// destroyed ones leave the list.
        /// </summary>
        public static void Leave(DataHandler data)
        {
            if (!joined.TryGetValue(data, out _))
            {
                return;
            }
            joined.Remove(data);
            Collider[] colliders = data.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider me = colliders[i];
                if (me == null)
                {
                    continue;
                }
                for (int j = 0; j < corpseColliders.Count; j++)
                {
                    Collider other = corpseColliders[j];
                    // The self check is needed because this unit's own colliders are still in the
                    // list at this point.
                    if (other == null || other == me)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(me, other, false);
                }
            }
            corpseColliders.RemoveAll(x => x == null || Array.IndexOf(colliders, x) >= 0);
        }
    }
    /// <summary>
    /// Runs after HealthHandler.Die; on a confirmed death it lowers the solver work on the body's
    /// rigidbodies and adds the body to the corpse collision group.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "Die", typeof(Landfall.TABS.Unit))]
    public static class CorpseSolver
    {
        const int LowSolverIterations = 1;
        const float MinSleepThreshold = 0.5f;

        sealed class SavedRigidbody
        {
            public int solverIterations;
            public int solverVelocityIterations;
            public float sleepThreshold;
        }

        /// <summary>
        /// Original settings for each rigidbody, kept until Revive restores them.
        /// </summary>
        static readonly ConditionalWeakTable<Rigidbody, SavedRigidbody> saved = new ConditionalWeakTable<Rigidbody, SavedRigidbody>();
        static void Postfix(HealthHandler __instance, bool __result)
        {
            if (!ModConfig.corpseSolver.Value)
            {
                return;
            }
            // Acts only when Die returned true and the DataHandler reports dead, so calls that did
            // not kill the unit change nothing.
            if (!__result)
            {
                return;
            }
            DataHandler data = __instance.GetComponentInParent<DataHandler>();
            if (data == null)
            {
                return;
            }
            if (!data.Dead)
            {
                return;
            }
            
            var holder = __instance.GetComponent<RigidbodyHolder>();
            if (holder == null)
            {
                return;
            }
            var rigs = holder.AllRigs;
            if (rigs == null)
            {
                return;
            }
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody rig = rigs[i];
                if (rig == null)
                {
                    continue;
                }
                // Settings are saved only once, so a second Die on a body that was already lowered
                // does not overwrite the originals with the lowered values.
                if (!saved.TryGetValue(rig, out _))
                {
                    SavedRigidbody original = new SavedRigidbody();
                    original.solverIterations = rig.solverIterations;
                    original.solverVelocityIterations = rig.solverVelocityIterations;
                    original.sleepThreshold = rig.sleepThreshold;
                    saved.Add(rig, original);
                }
                rig.solverIterations = LowSolverIterations;
                rig.solverVelocityIterations = LowSolverIterations;
                // Max only raises the threshold: a body at 0.1 goes to 0.5, and one already at 0.8
                // stays at 0.8.
                rig.sleepThreshold = Mathf.Max(rig.sleepThreshold, MinSleepThreshold);
            }
            CorpseCollisions.Join(__instance, data);
        }
        /// <summary>
        /// Restores each rigidbody that has a saved entry and drops that entry; the rest are left
        /// alone, so calling it for a unit that never died changes nothing.
        /// </summary>
        public static void Revive(DataHandler data)
        {
            if (data.allRigs == null)
            {
                return;
            }
            var rigs = data.allRigs.AllRigs;
            if (rigs == null)
            {
                return;
            }
            for (int i = 0; i < rigs.Length; i++)
            {
                var rig = rigs[i];
                if (rig == null)
                {
                    continue;
                }
                if (!saved.TryGetValue(rig, out var old))
                {
                    continue;
                }
                rig.solverIterations = old.solverIterations;
                rig.solverVelocityIterations = old.solverVelocityIterations;
                rig.sleepThreshold = old.sleepThreshold;
                saved.Remove(rig);
            }
            
        }
    }
    /// <summary>
    /// Postfix on the Dead property setter; only a false value, a revival, triggers the undo.
    /// </summary>
    [HarmonyPatch(typeof(DataHandler), "Dead", MethodType.Setter)]
    public static class ReviveWatch
    {
        static void Postfix(DataHandler __instance, bool value)
        {
            if (value)
            {
                return;
            }
            // The physics settings are restored first, and then the collision ignores are lifted.
            CorpseSolver.Revive(__instance);
            CorpseCollisions.Leave(__instance);
        }
    }
    /// <summary>
    /// Replaces BlobShadowService.Update with a version that skips the ground raycast for units
    /// that have not moved and throttles far ones, reading the service's private fields by
    /// reflection.
    /// </summary>
    [HarmonyPatch(typeof(BlobShadowService), "Update")]
    public static class BlobShadowThrottle
    {
        const float CloseRange = 30f;
        const int FarSkip = 2;
        const float TinyMove = 0.0001f;

        sealed class ShadowTracker
        {
            public Vector3 lastPosition;
            public bool hasPosition;
            public int version;
            public int skippedFrames;
        }

        static readonly ConditionalWeakTable<Transform, ShadowTracker> counters = new ConditionalWeakTable<Transform, ShadowTracker>();
        /// <summary>
        /// The fields are looked up once; a null here means the lookup failed, and the prefix then
        /// leaves the original Update to run.
        /// </summary>
        static readonly FieldInfo castersField = AccessTools.Field(typeof(BlobShadowService), "shadowCasters");
        static readonly FieldInfo showField = AccessTools.Field(typeof(BlobShadowService), "showShadows");
        static readonly FieldInfo distanceField = AccessTools.Field(typeof(BlobShadowService), "castDistance");
        static readonly FieldInfo offsetField = AccessTools.Field(typeof(BlobShadowService), "offset");
        static readonly FieldInfo layersField = AccessTools.Field(typeof(BlobShadowService), "allowedLayers");
        static readonly FieldInfo alignField = AccessTools.Field(typeof(BlobShadowService), "forceAlignUp");
        /// <summary>
        /// Shadow visibility seen on the previous call; a change bumps currentVersion, which makes
        /// every tracker stale.
        /// </summary>
        static bool lastShowShadows = true;
        static int currentVersion = 0;

        static bool Prefix(BlobShadowService __instance)
        {
            if (!ModConfig.blobShadowThrottle.Value)
            {
                return true;
            }

            // If any field is missing, or the casters are not a Transform-to-GameObject
            // dictionary, the original method runs unchanged.
            if (castersField == null || showField == null || distanceField == null ||
                offsetField == null || layersField == null || alignField == null)
            {
                return true;
            }

            if (!(castersField.GetValue(__instance) is Dictionary<Transform, GameObject> casters))
            {
                return true;
            }

            bool show = (bool)showField.GetValue(__instance);
            float castDistance = (float)distanceField.GetValue(__instance);
            float offset = (float)offsetField.GetValue(__instance);
            // The boxed value is unboxed as LayerMask and then converted to int.
            int layerMask = (int)(LayerMask)layersField.GetValue(__instance);
            bool alignUp = (bool)alignField.GetValue(__instance);

            // Turning shadows off hides them all; when they come back on, the version bump forces
            // a fresh raycast for every unit, even one that has not moved.
            if (show != lastShowShadows)
            {
                lastShowShadows = show;
                currentVersion++;
            }

            Camera camera = CameraCache.GetMainCamera();

            // With no camera, the distance throttle below is off and only the movement check
            // applies.
            Vector3 cameraPosition = (camera != null) ? camera.transform.position : Vector3.zero;

            foreach (KeyValuePair<Transform, GameObject> pair in casters)
            {
                Transform unit = pair.Key;
                GameObject shadow = pair.Value;

                if (unit == null || shadow == null)
                {
                    continue;
                }
                if (!show)
                {
                    shadow.SetActive(false);
                    continue;
                }

                ShadowTracker tracker = counters.GetOrCreateValue(unit);
                Vector3 position = unit.position;

                // A new tracker, or one from an older version, goes straight to the raycast.
                if (tracker.hasPosition && tracker.version == currentVersion)
                {
                    // The test is on squared distance, so 0.0001 means a move of less than 0.01
                    // units; that unit's shadow stays where it was.
                    if ((position - tracker.lastPosition).sqrMagnitude < TinyMove)
                    {
                        continue;
                    }

                    // Far units that did move still wait: with base 2 and multiplier 1, two moving
                    // frames are skipped and the third raycasts.
                    if (camera != null && Vector3.Distance(cameraPosition, position) > CloseRange)
                    {
                        tracker.skippedFrames++;
                        if (tracker.skippedFrames <= SkipMath.Scale(FarSkip))
                        {
                            continue;
                        }
                        tracker.skippedFrames = 0;
                    }
                }
                // The position is recorded only when a raycast runs, so later checks compare
                // against where the shadow was last placed and small moves add up until they pass
                // the threshold.
                tracker.lastPosition = position;
                tracker.hasPosition = true;
                tracker.version = currentVersion;

                if (Physics.Raycast(position, Vector3.down, out RaycastHit hit, castDistance, layerMask))
                {
                    shadow.SetActive(true);
                    shadow.transform.position = new Vector3(position.x, hit.point.y + offset, position.z);
                    // forceAlignUp keeps the shadow level; otherwise its up axis is set to the
                    // negated surface normal.
                    shadow.transform.up = alignUp ? Vector3.up : -hit.normal;
                    continue;
                }
                shadow.SetActive(false);
            }
            // Returning false means the original Update never runs while this throttle is on.
            return false;
        }
    }
    /// <summary>
    /// Runs the batch on each physics step; its one instance lives on the persistent object that
    /// EnsureRunner makes.
    /// </summary>
    sealed class MuscleBatchRunner : MonoBehaviour
    {
        public static MuscleBatchRunner instance;
        void FixedUpdate()
        {
            MuscleBatch.RunBatch();
        }
    }
    /// <summary>
    /// Runs the FixedUpdate of every registered AnimationForce and AnimationTorque from one loop,
    /// instead of Unity sending a message to each component.
    /// </summary>
    static class MuscleBatch
    {
        static readonly List<ForceEntry> forces = new List<ForceEntry>();
        static readonly List<TorqueEntry> torques = new List<TorqueEntry>();

        /// <summary>
        /// Open delegates that take the component as their argument, built once from the
        /// FixedUpdate methods.
        /// </summary>
        static readonly System.Action<AnimationForce> callForceFixedUpdate = AccessTools.MethodDelegate<System.Action<AnimationForce>>(AccessTools.Method(typeof(AnimationForce), "FixedUpdate"));

        static readonly System.Action<AnimationTorque> callTorqueFixedUpdate = AccessTools.MethodDelegate<System.Action<AnimationTorque>>(AccessTools.Method(typeof(AnimationTorque), "FixedUpdate"));

        // the part the batch is calling right now: the FixedUpdate prefixes let that call through
        public static UnityEngine.Object callingNow;

        /// <summary>
        /// Entries store the parent DataHandler found at registration, so the dead check does not
        /// search the hierarchy on every step.
        /// </summary>
        sealed class ForceEntry
        {
            public AnimationForce component;
            public DataHandler data;
        }
        sealed class TorqueEntry
        {
            public AnimationTorque component;
            public DataHandler data;
        }

        /// <summary>
        /// Creates the runner on the first registration; Unity's null check also makes a new one if
        /// the object was destroyed.
        /// </summary>
        public static void EnsureRunner()
        {
            if (MuscleBatchRunner.instance != null)
            {
                return;
            }
            GameObject runnerObject = new GameObject("animberunnin");
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            MuscleBatchRunner.instance = runnerObject.AddComponent<MuscleBatchRunner>();
        }
        /// <summary>
        /// entry.data is null when no DataHandler is above the component, and such entries are
        /// never skipped as dead.
        /// </summary>
        public static void TakeForce(AnimationForce component)
        {
            MuscleBatch.EnsureRunner();
            ForceEntry entry = new ForceEntry();
            entry.component = component;
            entry.data = component.GetComponentInParent<DataHandler>();
            forces.Add(entry);
        }
        public static void TakeTorque(AnimationTorque component)
        {
            EnsureRunner();
            TorqueEntry entry = new TorqueEntry();
            entry.component = component;
            entry.data = component.GetComponentInParent<DataHandler>();
            torques.Add(entry);
        }

        /// <summary>
        /// Both lists are walked backwards so that RemoveAt on destroyed components does not shift
        /// entries not yet visited. With batching off this returns at once, and the prefixes let
        /// each component's own FixedUpdate run instead.
        /// </summary>
        public static void RunBatch()
        {
            if (!ModConfig.forceBatch.Value)
            {
                return;
            }
            bool skipDeadForces = ModConfig.skipDeadMuscleForce.Value;
            bool skipDeadTorques = ModConfig.skipDeadMuscleTorques.Value;
            for (int i = forces.Count - 1; i >= 0; i--)
            {
                var entry = forces[i];
                if (entry.component == null)
                {
                    forces.RemoveAt(i);
                    continue;
                }
                if (skipDeadForces && entry.data != null && entry.data.Dead)
                {
                    continue;
                }
                // Set just before the call, so the FixedUpdate prefix lets this component through.
                callingNow = entry.component;
                callForceFixedUpdate(entry.component);
            }
            for (int i = torques.Count - 1; i >= 0; i--)
            {
                var entry = torques[i];
                if (entry.component == null)
                {
                    torques.RemoveAt(i);
                    continue;
                }
                if (skipDeadTorques && entry.data != null && entry.data.Dead)
                {
                    continue;
                }
                callingNow = entry.component;
                callTorqueFixedUpdate(entry.component);
            }
            // Cleared afterwards, so no component's own FixedUpdate message matches callingNow.
            callingNow = null;
        }
    }
    /// <summary>
    /// Registers each AnimationForce after its Start, whatever the toggle, so turning batching on
    /// later still finds it.
    /// </summary>
    [HarmonyPatch(typeof(AnimationForce), "Start")]
    static class TakeOverForce
    {
        static void Postfix(AnimationForce __instance)
        {
            MuscleBatch.TakeForce(__instance);
        }
    }
    /// <summary>
    /// While batching is on, Unity's own FixedUpdate message is blocked; the batch's call passes
    /// because the instance equals callingNow.
    /// </summary>
    [HarmonyPatch(typeof(AnimationForce), "FixedUpdate")]
    static class SkipForceFixedUpdate
    {
        static bool Prefix(AnimationForce __instance)
        {
            if (ModConfig.forceBatch.Value && __instance != MuscleBatch.callingNow)
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Registers torque components the same way as forces.
    /// </summary>
    [HarmonyPatch(typeof(AnimationTorque), "Start")]
    static class TakeOverTorque
    {
        static void Postfix(AnimationTorque __instance)
        {
            MuscleBatch.TakeTorque(__instance);
        }
    }
    /// <summary>
    /// Gates torque FixedUpdate the same way as forces.
    /// </summary>
    [HarmonyPatch(typeof(AnimationTorque), "FixedUpdate")]
    static class SkipTorqueFixedUpdate
    {
        static bool Prefix(AnimationTorque __instance)
        {
            if (ModConfig.forceBatch.Value && __instance != MuscleBatch.callingNow)
            {
                return false;
            }
            return true;
        }
    }
}
