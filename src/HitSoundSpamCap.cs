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
    public static class HitSoundSpamCap
    {
        private static readonly Dictionary<SoundKey, int> counts =
            new Dictionary<SoundKey, int>();

        private static int lastFrame = -1;

        private struct SoundKey : IEquatable<SoundKey>
        {
            public string category;
            public string effect;

            public bool Equals(SoundKey other)
            {
                return string.Equals(category, other.category) &&
                       string.Equals(effect, other.effect);
            }

            public override bool Equals(object obj)
            {
                return obj is SoundKey other && Equals(other);
            }

            /// <summary>
            /// Null strings hash as 0; unchecked lets h1 * 31 wrap around on overflow instead of
            /// throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h1 = category != null ? category.GetHashCode() : 0;
                    int h2 = effect != null ? effect.GetHashCode() : 0;
                    return (h1 * 31) + h2;
                }
            }
        }

        private static bool Prefix(AudioPathData audioPathData, ref AudioPlayer __result)
        {
            if (!ModConfig.hitSoundSpamCap.Value)
            {
                return true;
            }

            if (audioPathData == null)
            {
                return true;
            }

            if (Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                counts.Clear();
            }

            SoundKey key = new SoundKey
            {
                category = audioPathData.Category,
                effect = audioPathData.Effect
            };

            counts.TryGetValue(key, out int count);

            // A cap of 0 blocks every call that reaches this point.
            if (count >= ModConfig.hitSoundSpamCapAmount.Value)
            {
                __result = null;
                return false;
            }

            counts[key] = count + 1;

            return true;
        }
    }
}
