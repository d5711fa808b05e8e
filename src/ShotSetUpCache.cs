/*
 * Replaces RangeWeapon.SetProjectileStats for unseeded shots whose spawned object has at least two
 * active transforms. It gathers every active Compensation, ProjectileHit and CollisionWeapon under
 * the spawned root once, into reusable static lists. Each transform then takes the first listed
 * component at or below it, instead of searching the hierarchy again. Per transform it applies
 * launch impulse and level mass, aim compensation and spread, forward compensation, level damage,
 * team flags and charge. Afterwards it gives the spawned object a Level carrying the weapon's
 * values, and it always skips the game's method. The lists are cleared before returning, so no
 * objects are held between shots.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    [HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetProjectileStats))]
    public static class ShotSetUpCache
    {
        private static readonly List<Transform> transforms = new List<Transform>();
        private static readonly List<Compensation> compensations = new List<Compensation>();
        private static readonly List<ProjectileHit> projectileHits = new List<ProjectileHit>();
        private static readonly List<CollisionWeapon> collisionWeapons = new List<CollisionWeapon>();

        /// <summary>
        /// Linear scan in list order: the first non-null entry that is transform or one of its
        /// descendants wins, otherwise null. Because every transform runs this scan, a component
        /// under several listed transforms is returned, and changed, once per such transform.
        /// </summary>
        private static T FirstUnder<T>(List<T> list, Transform transform) where T : Component
        {
            for (int i = 0; i < list.Count; i++)
            {
                T item = list[i];
                if (item == null)
                {
                    continue;
                }

                Transform itemTransform = item.transform;

                if (itemTransform == transform || itemTransform.IsChildOf(transform))
                {
                    return item;
                }
            }

            return null;
        }

        private static void ClearLists()
        {
            transforms.Clear();
            compensations.Clear();
            projectileHits.Clear();
            collisionWeapons.Clear();
        }

        /// <summary>
        /// ___myLevel is the weapon's private myLevel field, passed by reference through Harmony.
        /// </summary>
        private static bool Prefix(
            RangeWeapon __instance,
            GameObject spawnedObject,
            Vector3 spawnDir,
            Vector3 directionToTarget,
            Rigidbody targetRig,
            Vector3 shootPositionForward,
            Vector3 targetRigPosition,
            Vector3 targetRigVelocity,
            byte? randomSeed,
            ref Level ___myLevel)
        {
            if (!ModConfig.shotSetUpCache.Value)
            {
                return true;
            }

            // Seeded shots and null objects go through the game's method.
            if (randomSeed.HasValue || spawnedObject == null)
            {
                return true;
            }

            Transform root = spawnedObject.transform;

            root.GetComponentsInChildren(false, transforms);

            // With only the root transform, the game's method runs; the list is cleared first so
            // the next shot starts empty.
            if (transforms.Count < 2)
            {
                transforms.Clear();
                return true;
            }

            root.GetComponentsInChildren(false, compensations);
            root.GetComponentsInChildren(false, projectileHits);
            root.GetComponentsInChildren(false, collisionWeapons);

            // Fetched once for the whole spawned object, so every loop pass that meets the
            // conditions below changes the same MoveTransform and AddForce again.
            MoveTransform move = spawnedObject.GetComponentInChildren<MoveTransform>();
            AddForce addForce = spawnedObject.GetComponent<AddForce>();

            DataHandler data = __instance.connectedData;

            Transform weaponTransform = __instance.transform;
            float levelMultiplier = __instance.levelMultiplier;

            for (int i = 0; i < transforms.Count; i++)
            {
                Transform part = transforms[i];

                if (__instance.force != 0)
                {
                    Rigidbody rig = part.GetComponent<Rigidbody>();
                    if (rig != null)
                    {
                        rig.AddForce(spawnDir * __instance.force, ForceMode.Impulse);
                        if (___myLevel != null)
                        {
                            // Mass grows with level to the power 1.5: level 4 multiplies it by 8.
                            rig.mass *= Mathf.Pow(___myLevel.level, 1.5f);
                        }
                    }
                }

                Compensation compensation = FirstUnder(compensations, part);

                if (compensation != null && targetRig != null)
                {
                    Vector3 compensated = compensation.GetCompensation(
                        targetRigPosition,
                        targetRigVelocity,
                        __instance.shootHelpAngleCurve.Evaluate(
                            Vector3.Angle(directionToTarget, shootPositionForward)));

                    // Aims along the compensated direction plus a random offset of up to 0.01 ×
                    // spread; spread 10 shifts it by at most 0.1.
                    compensation.transform.rotation = Quaternion.LookRotation(
                        compensated +
                        (0.01f * __instance.spread * UnityEngine.Random.insideUnitSphere));

                    // Applies only inside this targeted branch: a target closer than 5 units also
                    // resets internalCounter and adds a random rotation of up to
                    // extraSpreadInMelee degrees per axis.
                    if (__instance.extraSpreadInMelee != 0 &&
                        data != null &&
                        data.distanceToTarget < 5)
                    {
                        __instance.internalCounter = -__instance.extraCDInMelee;
                        compensation.transform.Rotate(
                            __instance.extraSpreadInMelee * UnityEngine.Random.insideUnitSphere);
                    }
                }

                if (move != null)
                {
                    move.projectileSpeedSpread = __instance.projectileSpeedSpread;
                    if (compensation != null &&
                        compensation.forwardCompensation > 0 &&
                        targetRig != null)
                    {
                        float distance = Vector3.Distance(targetRigPosition, weaponTransform.position);
                        // The extra forward push is min(distance, clampDistance) raised to
                        // rangePow, times forwardCompensation. Distance 30, clampDistance 20,
                        // rangePow 1 and forwardCompensation 0.5 add 10.
                        move.selfImpulse.z +=
                            Mathf.Pow(
                                Mathf.Clamp(distance, 0f, compensation.clampDistance),
                                compensation.rangePow) *
                            compensation.forwardCompensation;
                    }
                }

                if (addForce != null &&
                    compensation != null &&
                    compensation.forwardCompensation > 0 &&
                    targetRig != null)
                {
                    float distance = Vector3.Distance(targetRigPosition, weaponTransform.position);
                    addForce.force.z +=
                        Mathf.Pow(
                            Mathf.Clamp(distance, 0f, compensation.clampDistance),
                            compensation.rangePow) *
                        compensation.forwardCompensation;
                }

                ProjectileHit proj = FirstUnder(projectileHits, part);

                if (proj != null)
                {
                    // levelMultiplier scales ProjectileHit and CollisionWeapon damage; a
                    // player-controlled unit also makes its shots hit teammates.
                    proj.damage *= levelMultiplier;
                    if (data != null && data.input.hasControl)
                    {
                        proj.alwaysHitTeamMates = true;
                    }

                    if (___myLevel != null)
                    {
                        proj.ignoreTeamMates = ___myLevel.ignoreTeam;
                    }
                }

                CollisionWeapon cw = FirstUnder(collisionWeapons, part);

                if (cw != null)
                {
                    cw.damage *= levelMultiplier;
                }

                // Charge scales the speed impulse, damage and force, and zeroes worldImpulse.y.
                // Because move is shared, three passes with charge 2 multiply selfImpulse by 8.
                if (__instance.charge != 0)
                {
                    if (move != null)
                    {
                        move.selfImpulse *= __instance.charge;
                        move.worldImpulse.y = 0;
                    }

                    if (proj != null)
                    {
                        proj.damage *= __instance.charge;
                        proj.force *= __instance.charge;
                    }
                }
            }

            ClearLists();

            // levelMultiplier is always set; level and ignoreTeam are copied only when the weapon
            // has its own Level.
            Level spawnedLevel = spawnedObject.GetComponent<Level>();
            if (spawnedLevel == null)
            {
                spawnedLevel = spawnedObject.AddComponent<Level>();
            }
            spawnedLevel.levelMultiplier = levelMultiplier;
            if (___myLevel == null)
            {
                return false;
            }

            spawnedLevel.ignoreTeam = ___myLevel.ignoreTeam;
            spawnedLevel.level = ___myLevel.level;

            return false;
        }
    }
}
