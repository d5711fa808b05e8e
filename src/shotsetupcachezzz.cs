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
    public static class shotsetupcachezzz
    {
        private static readonly List<Transform> tflistzzz = new List<Transform>();
        private static readonly List<Compensation> complistzzz = new List<Compensation>();
        private static readonly List<ProjectileHit> hitlistzzz = new List<ProjectileHit>();
        private static readonly List<CollisionWeapon> collistzzz = new List<CollisionWeapon>();

        /// <summary>
        /// Linear scan in list order: the first non-null entry that is trzzz or one of its
        /// descendants wins, otherwise null. Because every transform runs this scan, a component
        /// under several listed transforms is returned, and changed, once per such transform.
        /// </summary>
        private static T firstunderrr<T>(List<T> listzzz, Transform trzzz) where T : Component
        {
            for (int ishhiiiii = 0; ishhiiiii < listzzz.Count; ishhiiiii++)
            {
                T xx = listzzz[ishhiiiii];
                if (xx == null)
                {
                    continue;
                }

                Transform bosss = xx.transform;

                if (bosss == trzzz || bosss.IsChildOf(trzzz))
                {
                    return xx;
                }
            }

            return null;
        }

        private static void clearlistsss()
        {
            tflistzzz.Clear();
            complistzzz.Clear();
            hitlistzzz.Clear();
            collistzzz.Clear();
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
            if (!modconfiggg.shotsetupzzz.Value)
            {
                return true;
            }

            // Seeded shots and null objects go through the game's method.
            if (randomSeed.HasValue || spawnedObject == null)
            {
                return true;
            }

            Transform rootzzz = spawnedObject.transform;

            rootzzz.GetComponentsInChildren(false, tflistzzz);

            // With only the root transform, the game's method runs; the list is cleared first so
            // the next shot starts empty.
            if (tflistzzz.Count < 2)
            {
                tflistzzz.Clear();
                return true;
            }

            rootzzz.GetComponentsInChildren(false, complistzzz);
            rootzzz.GetComponentsInChildren(false, hitlistzzz);
            rootzzz.GetComponentsInChildren(false, collistzzz);

            // Fetched once for the whole spawned object, so every loop pass that meets the
            // conditions below changes the same MoveTransform and AddForce again.
            MoveTransform mttt = spawnedObject.GetComponentInChildren<MoveTransform>();
            AddForce afffff = spawnedObject.GetComponent<AddForce>();

            DataHandler whatshappeninghere = __instance.connectedData;

            Transform wepppttt = __instance.transform;
            float levellmult = __instance.levelMultiplier;

            for (int idxxxx = 0; idxxxx < tflistzzz.Count; idxxxx++)
            {
                Transform tfff = tflistzzz[idxxxx];

                if (__instance.force != 0)
                {
                    Rigidbody rbffff = tfff.GetComponent<Rigidbody>();
                    if (rbffff != null)
                    {
                        rbffff.AddForce(spawnDir * __instance.force, ForceMode.Impulse);
                        if (___myLevel != null)
                        {
                            // Mass grows with level to the power 1.5: level 4 multiplies it by 8.
                            rbffff.mass *= Mathf.Pow(___myLevel.level, 1.5f);
                        }
                    }
                }

                Compensation compp = firstunderrr(complistzzz, tfff);

                if (compp != null && targetRig != null)
                {
                    Vector3 compensationnnnn = compp.GetCompensation(
                        targetRigPosition,
                        targetRigVelocity,
                        __instance.shootHelpAngleCurve.Evaluate(
                            Vector3.Angle(directionToTarget, shootPositionForward)));

                    // Aims along the compensated direction plus a random offset of up to 0.01 ×
                    // spread; spread 10 shifts it by at most 0.1.
                    compp.transform.rotation = Quaternion.LookRotation(
                        compensationnnnn +
                        (0.01f * __instance.spread * UnityEngine.Random.insideUnitSphere));

                    // Applies only inside this targeted branch: a target closer than 5 units also
                    // resets internalCounter and adds a random rotation of up to
                    // extraSpreadInMelee degrees per axis.
                    if (__instance.extraSpreadInMelee != 0 &&
                        whatshappeninghere != null &&
                        whatshappeninghere.distanceToTarget < 5)
                    {
                        __instance.internalCounter = -__instance.extraCDInMelee;
                        compp.transform.Rotate(
                            __instance.extraSpreadInMelee * UnityEngine.Random.insideUnitSphere);
                    }
                }

                if (mttt != null)
                {
                    mttt.projectileSpeedSpread = __instance.projectileSpeedSpread;
                    if (compp != null &&
                        compp.forwardCompensation > 0 &&
                        targetRig != null)
                    {
                        float distttt = Vector3.Distance(targetRigPosition, wepppttt.position);
                        // The extra forward push is min(distance, clampDistance) raised to
                        // rangePow, times forwardCompensation. Distance 30, clampDistance 20,
                        // rangePow 1 and forwardCompensation 0.5 add 10.
                        mttt.selfImpulse.z +=
                            Mathf.Pow(
                                Mathf.Clamp(distttt, 0f, compp.clampDistance),
                                compp.rangePow) *
                            compp.forwardCompensation;
                    }
                }

                if (afffff != null &&
                    compp != null &&
                    compp.forwardCompensation > 0 &&
                    targetRig != null)
                {
                    float distffff = Vector3.Distance(targetRigPosition, wepppttt.position);
                    afffff.force.z +=
                        Mathf.Pow(
                            Mathf.Clamp(distffff, 0f, compp.clampDistance),
                            compp.rangePow) *
                        compp.forwardCompensation;
                }

                ProjectileHit proj = firstunderrr(hitlistzzz, tfff);

                if (proj != null)
                {
                    // levellmult scales ProjectileHit and CollisionWeapon damage; a
                    // player-controlled unit also makes its shots hit teammates.
                    proj.damage *= levellmult;
                    if (whatshappeninghere != null && whatshappeninghere.input.hasControl)
                    {
                        proj.alwaysHitTeamMates = true;
                    }

                    if (___myLevel != null)
                    {
                        proj.ignoreTeamMates = ___myLevel.ignoreTeam;
                    }
                }

                CollisionWeapon cw = firstunderrr(collistzzz, tfff);

                if (cw != null)
                {
                    cw.damage *= levellmult;
                }

                // Charge scales the speed impulse, damage and force, and zeroes worldImpulse.y.
                // Because mttt is shared, three passes with charge 2 multiply selfImpulse by 8.
                if (__instance.charge != 0)
                {
                    if (mttt != null)
                    {
                        mttt.selfImpulse *= __instance.charge;
                        mttt.worldImpulse.y = 0;
                    }

                    if (proj != null)
                    {
                        proj.damage *= __instance.charge;
                        proj.force *= __instance.charge;
                    }
                }
            }

            clearlistsss();

            // levelMultiplier is always set; level and ignoreTeam are copied only when the weapon
            // has its own Level.
            Level objuh = spawnedObject.GetComponent<Level>();
            if (objuh == null)
            {
                objuh = spawnedObject.AddComponent<Level>();
            }
            objuh.levelMultiplier = levellmult;
            if (___myLevel == null)
            {
                return false;
            }

            objuh.ignoreTeam = ___myLevel.ignoreTeam;
            objuh.level = ___myLevel.level;

            return false;
        }
    }
}
