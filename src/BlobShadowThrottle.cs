/*
 * Replaces BlobShadowService.Update while the setting is on. For each unit and shadow pair it
 * tracks the last position and the last active state, keyed by the unit's instance ID. A unit that
 * has not moved is skipped, and a distant moving unit may be skipped on some frames. Otherwise it
 * raycasts down to place the shadow and calls SetActive only when the visible state actually
 * changes. Returning false stops the game's Update. Returning true, when the setting is off or
 * there are no casters, lets it run.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    // blobshadowservice ticks every shadow it keeps every frame.
    // each one also got turned off and on again every frame even
    // when nothing had changed. i replaced only that tick and it now only
    // checks a shadow when its unit moved. with the setting off the game runs the real thing.
    [HarmonyPatch(typeof(Landfall.BlobShadowService), "Update")]
    public static class BlobShadowThrottle
    {
        sealed class ShadowTracker
        {
            public Vector3 lastPosition;
            public bool hasPosition;
            /// <summary>
            /// -1 means unknown, so the first raycast result always applies SetActive once.
            /// </summary>
            public int shadowState = -1; // so its not disabled and enabled over anddd over
        }

        /// <summary>
        /// Entries are never removed one by one, only by the full clears below.
        /// </summary>
        static readonly Dictionary<int, ShadowTracker> trackers = new Dictionary<int, ShadowTracker>();
        /// <summary>
        /// Starts as true, so the first frame with shadows off also counts as a flip and hides
        /// every shadow.
        /// </summary>
        static bool lastShowShadows = true;
        static int lastCleanFrame;

        const float CloseRange = 30f;
        const int FarSkip = 2;
        /// <summary>
        /// This is compared against a squared distance, so a unit must move more than 0.01 units to
        /// count as moved.
        /// </summary>
        const float TinyMove = 0.0001f;

        static bool Prefix(
            Landfall.BlobShadowService __instance,
            Dictionary<Transform, GameObject> ___shadowCasters,
            bool ___showShadows,
            float ___castDistance,
            float ___offset,
            LayerMask ___allowedLayers,
            bool ___forceAlignUp)
        {
            if (!ConfigCache.blobShadowThrottle || ___shadowCasters == null)
                return true;

            // the shadow setting got flipped. start over
            if (___showShadows != lastShowShadows)
            {
                lastShowShadows = ___showShadows;
                // Clearing resets every tracker, so positions and active states are applied fresh
                // on the next pass.
                trackers.Clear();
                if (!___showShadows)
                {
                    // Shadows are hidden once, at the flip. After that, each frame returns early
                    // and never touches them.
                    foreach (var pair in ___shadowCasters)
                        if (pair.Value != null) pair.Value.SetActive(false);
                }
            }

            if (!___showShadows)
                return false;

            // every 600 frames start over if the dictionary grew too big
            if (SkipMath.currentFrame - lastCleanFrame > 600)
            {
                lastCleanFrame = SkipMath.currentFrame;
                // Example with 100 casters: the dictionary is cleared only above 264 entries.
                // After a clear, every shadow raycasts again on its next pass.
                if (trackers.Count > ___shadowCasters.Count * 2 + 64)
                    trackers.Clear();
            }

            int layerMask = ___allowedLayers;

            Vector3 cameraPosition;
            // Distance skipping is used only when a camera position is found and
            // SkipMath.tinyBattle is false.
            bool useDistance = CameraCache.TryGetPosition(out cameraPosition) && !SkipMath.tinyBattle;
            // FarSkip is the base value passed to SkipMath.Scale to get the skip
            // limit.
            int farSkip = SkipMath.Scale(FarSkip);

            foreach (KeyValuePair<Transform, GameObject> pair in ___shadowCasters)
            {
                Transform unit = pair.Key;
                GameObject shadow = pair.Value;
                if (unit == null || shadow == null) continue;

                int id = unit.GetInstanceID();
                if (!trackers.TryGetValue(id, out ShadowTracker tracker))
                {
                    tracker = new ShadowTracker();
                    trackers[id] = tracker;
                }

                Vector3 position = unit.position;

                // unit took a nap
                if (tracker.hasPosition)
                {
                    // A unit seen for the first time (hasPosition false) is always processed.
                    if ((position - tracker.lastPosition).sqrMagnitude < TinyMove)
                        continue;

                    // far away ones get skipped some frames
                    if (useDistance)
                    {
                        float distanceSqr = (cameraPosition - position).sqrMagnitude;
                        // units within CloseRange (30) of the camera are never skipped here.
                        if (distanceSqr > CloseRange * CloseRange && SkipMath.ShouldSkip(unit, farSkip))
                            continue;
                    }
                }

                // Updated only when a unit is processed. A far unit that was skipped keeps its old
                // position, so its movement still counts on a later frame.
                tracker.lastPosition = position;
                tracker.hasPosition = true;

                RaycastHit hit;
                if (Physics.Raycast(position, Vector3.down, out hit, ___castDistance, layerMask))
                {
                    // prevent constnatly re knabling shadows
                    if (tracker.shadowState != 1)
                    {
                        shadow.SetActive(true);
                        tracker.shadowState = 1;
                    }

                    Transform shadowTransform = shadow.transform;
                    // The shadow sits straight under the unit, at the height of the hit point plus
                    // the offset.
                    shadowTransform.position = new Vector3(position.x, hit.point.y + ___offset, position.z);
                    // With forceAlignUp the shadow stays flat. Otherwise its up direction points
                    // against the normal of the surface that was hit.
                    shadowTransform.up = ___forceAlignUp ? Vector3.up : -hit.normal;
                }
                else
                {
                    // prevent constnatly re knabling shadows
                    if (tracker.shadowState != 0)
                    {
                        shadow.SetActive(false);
                        tracker.shadowState = 0;
                    }
                }
            }
            return false;
        }
    }
}
