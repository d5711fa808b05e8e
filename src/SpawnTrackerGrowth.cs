/*
 * Replaces the cleanup collector's add methods for game objects and poolables with an append that
 * doubles the tracking array when it fills. Each patch writes through Harmony references to the
 * private array and count fields and skips the game's method. The count is raised first, and the
 * array doubles as soon as the count reaches its length. For example, with length 4 and count 3,
 * the count becomes 4, the array grows to 8 and the item goes to index 3.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS.RuntimeCleanup;
using GameObjectPooling;

namespace myfpsmodd
{
    [HarmonyPatch(typeof(Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector), "AddGameObject")]
    internal static class SpawnTrackerAddGameObject
    {
        private static bool Prefix(
            GameObject go,
            ref GameObject[] ___m_trackedObjects,
            ref int ___m_objectCount)
        {
            if (!ModConfig.spawnTrackerGrowth.Value)
            {
                return true;
            }

            ___m_objectCount = ___m_objectCount + 1;

            if (___m_objectCount >= ___m_trackedObjects.Length)
            {
                Array.Resize(
                    ref ___m_trackedObjects,
                    ___m_trackedObjects.Length * 2);
            }

            ___m_trackedObjects[___m_objectCount - 1] = go;

            return false;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector), "AddPoolable")]
    internal static class SpawnTrackerAddPoolable
    {
        /// <summary>
        /// Same steps as SpawnTrackerAddGameObject, applied to the pooled array and its count.
        /// </summary>
        private static bool Prefix(
            IPoolable poolable,
            ref IPoolable[] ___m_trackedPooledObjects,
            ref int ___m_pooledObjectCount)
        {
            if (!ModConfig.spawnTrackerGrowth.Value)
            {
                return true;
            }

            ___m_pooledObjectCount =
                ___m_pooledObjectCount + 1;

            if (___m_pooledObjectCount >=
                ___m_trackedPooledObjects.Length)
            {
                Array.Resize(
                    ref ___m_trackedPooledObjects,
                    ___m_trackedPooledObjects.Length * 2);
            }

            ___m_trackedPooledObjects[
                ___m_pooledObjectCount - 1] =
                    poolable;

            return false;
        }
    }
}
