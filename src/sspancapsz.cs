/*
 * Limits how many times each sound can start in one frame. A prefix on PlaySoundEffectNonAlloc
 * counts calls per category-and-effect pair and clears the counts on the first call of each new
 * frame. Once a pair reaches the configured cap, it skips the game's method and hands back a null
 * player. With a cap of 3, the fourth call for the same pair in one frame returns null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TFBGames;
using UnityEngine;

namespace myfpsmodd
{
    [HarmonyPatch(typeof(SoundPlayer), nameof(SoundPlayer.PlaySoundEffectNonAlloc))]
    public static class sspancapsz
    {
        private static readonly Dictionary<soundkeyyy, int> countsss =
            new Dictionary<soundkeyyy, int>();

        private static int lastframeee = -1;

        private struct soundkeyyy : IEquatable<soundkeyyy>
        {
            public string cattt;
            public string efffff;

            public bool Equals(soundkeyyy other)
            {
                return string.Equals(cattt, other.cattt) &&
                       string.Equals(efffff, other.efffff);
            }

            public override bool Equals(object obj)
            {
                return obj is soundkeyyy other && Equals(other);
            }

            /// <summary>
            /// Null strings hash as 0; unchecked lets h1 * 31 wrap around on overflow instead of
            /// throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h1 = cattt != null ? cattt.GetHashCode() : 0;
                    int h2 = efffff != null ? efffff.GetHashCode() : 0;
                    return (h1 * 31) + h2;
                }
            }
        }

        private static bool Prefix(AudioPathData audioPathData, ref AudioPlayer __result)
        {
            if (!modconfiggg.soundcapzzz.Value)
            {
                return true;
            }

            if (audioPathData == null)
            {
                return true;
            }

            if (Time.frameCount != lastframeee)
            {
                lastframeee = Time.frameCount;
                countsss.Clear();
            }      //resetinggg

            soundkeyyy kkkeyyyy;
            kkkeyyyy = new soundkeyyy
            {
                cattt = audioPathData.Category,
                efffff = audioPathData.Effect
            };     //neweyyy

            countsss.TryGetValue(kkkeyyyy, out int thiscountcountcount);

            // A cap of 0 blocks every call that reaches this point.
            if (thiscountcountcount >= modconfiggg.soundcapamountzzz.Value)
            {
                __result = null;
                return false;
            }

            countsss[kkkeyyyy] = thiscountcountcount + 1;

            return true;
        }
    }
}
