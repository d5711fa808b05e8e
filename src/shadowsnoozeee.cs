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
    public static class shadowsnoozeee
    {
        sealed class shadowtrackerrr
        {
            public Vector3 lastposs;
            public bool hasposs;
            /// <summary>
            /// -1 means unknown, so the first raycast result always applies SetActive once.
            /// </summary>
            public int shadowstateee = -1; // so its not disabled and enabled over anddd over
        }

        /// <summary>
        /// Entries are never removed one by one, only by the full clears below.
        /// </summary>
        static readonly Dictionary<int, shadowtrackerrr> whosshadowwherezzz = new Dictionary<int, shadowtrackerrr>();
        /// <summary>
        /// Starts as true, so the first frame with shadows off also counts as a flip and hides
        /// every shadow.
        /// </summary>
        static bool lastshowwwww = true;
        static int lastshadowcleanframee;

        const float closerangeeee = 30f;
        const int farskipzzz = 2;
        /// <summary>
        /// This is compared against a squared distance, so a unit must move more than 0.01 units to
        /// count as moved.
        /// </summary>
        const float tinymoveee = 0.0001f;

        static bool Prefix(
            Landfall.BlobShadowService __instance,
            Dictionary<Transform, GameObject> ___shadowCasters,
            bool ___showShadows,
            float ___castDistance,
            float ___offset,
            LayerMask ___allowedLayers,
            bool ___forceAlignUp)
        {
            if (!configcacheframeyyy.shadowsnoozeeee || ___shadowCasters == null)
                return true;

            // the shadow setting got flipped. start over
            if (___showShadows != lastshowwwww)
            {
                lastshowwwww = ___showShadows;
                // Clearing resets every tracker, so positions and active states are applied fresh
                // on the next pass.
                whosshadowwherezzz.Clear();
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
            if (skipmathhh.framenowww - lastshadowcleanframee > 600)
            {
                lastshadowcleanframee = skipmathhh.framenowww;
                // Example with 100 casters: the dictionary is cleared only above 264 entries.
                // After a clear, every shadow raycasts again on its next pass.
                if (whosshadowwherezzz.Count > ___shadowCasters.Count * 2 + 64)
                    whosshadowwherezzz.Clear();
            }

            int layerMaskkkk = ___allowedLayers;

            Vector3 ourcameraa;
            // Distance skipping is used only when a camera position is found and
            // skipmathhh.tinybattleee is false.
            bool gotacameraaa = cameraaaaaa.tryposss(out ourcameraa) && !skipmathhh.tinybattleee;
            // farskipzzz is the base value passed to skipmathhh.scaleitupppzzz to get the skip
            // limit.
            int farlimitzzz = skipmathhh.scaleitupppzzz(farskipzzz);

            foreach (KeyValuePair<Transform, GameObject> pairrr in ___shadowCasters)
            {
                Transform unittt = pairrr.Key;
                GameObject shadoww = pairrr.Value;
                if (unittt == null || shadoww == null) continue;

                int idfdd = unittt.GetInstanceID();
                if (!whosshadowwherezzz.TryGetValue(idfdd, out shadowtrackerrr tomyyy))
                {
                    tomyyy = new shadowtrackerrr();
                    whosshadowwherezzz[idfdd] = tomyyy;
                }

                Vector3 nowwww = unittt.position;

                // unit took a nap
                if (tomyyy.hasposs)
                {
                    // A unit seen for the first time (hasposs false) is always processed.
                    if ((nowwww - tomyyy.lastposs).sqrMagnitude < tinymoveee)
                        continue;

                    // far away ones get skipped some frames
                    if (gotacameraaa)
                    {
                        float distanceee = (ourcameraa - nowwww).sqrMagnitude;
                        // 900 is 30 squared, matching closerangeeee, so units within 30 units of
                        // the camera are never skipped here.
                        if (distanceee > 900f && skipmathhh.shouldiskipp(unittt, farlimitzzz))
                            continue;
                    }
                }

                // Updated only when a unit is processed. A far unit that was skipped keeps its old
                // position, so its movement still counts on a later frame.
                tomyyy.lastposs = nowwww;
                tomyyy.hasposs = true;

                RaycastHit hittttt;
                if (Physics.Raycast(nowwww, Vector3.down, out hittttt, ___castDistance, layerMaskkkk))
                {
                    // prevent constnatly re knabling shadows
                    if (tomyyy.shadowstateee != 1)
                    {
                        shadoww.SetActive(true);
                        tomyyy.shadowstateee = 1;
                    }

                    Transform shadowwTransform = shadoww.transform;
                    // The shadow sits straight under the unit, at the height of the hit point plus
                    // the offset.
                    shadowwTransform.position = new Vector3(nowwww.x, hittttt.point.y + ___offset, nowwww.z);
                    // With forceAlignUp the shadow stays flat. Otherwise its up direction points
                    // against the normal of the surface that was hit.
                    shadowwTransform.up = ___forceAlignUp ? Vector3.up : -hittttt.normal;
                }
                else
                {
                    // prevent constnatly re knabling shadows
                    if (tomyyy.shadowstateee != 0)
                    {
                        shadoww.SetActive(false);
                        tomyyy.shadowstateee = 0;
                    }
                }
            }
            return false;
        }
    }
}
