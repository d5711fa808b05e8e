/*
 * Reacts to each real change of a unit's dead state, and only for units that already have a muscle
 * group, that is, units whose AnimationForce or AnimationTorque has started. On death, the leg
 * instance IDs go into FootIkThrottle.deadFootIds, the corpse is queued for freezing, and
 * the unit is put into the AI pool. On revive, the rigidbody settings, the ignored collision
 * pairs, the frozen bodies, the leg IDs and the pool state are undone in turn. The group's
 * isDead holds the previous state, so the handlers run once per transition.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    // the dead guys stop fighting.
    //
    // while someone is dead their legs go on the dead feet list, the corpse
    // gets handed to the stiffener and the unit gets moved out of the ai world.
    // when they come back everything gets put back how it was.
    [HarmonyPatch(typeof(DataHandler), nameof(DataHandler.Dead), MethodType.Setter)]
    public static class DeathAndRevive
    {
        /// <summary>
        /// Counts logged ECS failures so that at most three warnings are ever written.
        /// </summary>
        static int ecsErrorCount = 0;

        static void Postfix(DataHandler __instance, bool value)
        {
            MuscleGroup group;
            // A unit without a muscle group gets no death or revive handling from this patch at
            // all.
            if (!MuscleBatch.TryGetGroup(__instance, out group)) return;
            // The setter can be called with an unchanged value, for example Dead = true twice.
            // Only the first call passes, so the death work is never repeated.
            if (group.isDead == value) return;

            // Stored before the handlers run, and also read by MuscleBatch.RunBatch to skip
            // dead units' forces and torques.
            group.isDead = value;

            if (value) OnDeath(__instance);
            else OnRevive(__instance);
        }

        static void OnDeath(DataHandler data)
        {
            // the dead corpse does stop walking
            IkLeg[] legs = data.GetComponentsInChildren<IkLeg>(true);
            // A crude cap: once the set holds more than 4096 IDs it is emptied completely, so legs
            // of older corpses lose their entries too.
            if (FootIkThrottle.deadFootIds.Count > 4096) FootIkThrottle.deadFootIds.Clear();
            for (int i = 0; i < legs.Length; i++)
                FootIkThrottle.deadFootIds.Add(legs[i].GetInstanceID());
            // nap the body so it can not slide through the floor
            CorpseFreeze.Died(data);
            // the ai still tried to pathfind a dead body.
            // moving it out of the ai world stops that
            MoveInOrOutOfAi(data, false);
        }

        static void OnRevive(DataHandler data)
        {
            // Each death step is reversed: the solver and sleep settings, the ignored collider
            // pairs, then the kinematic freeze.
            CorpseSolver.Revive(data);
            CorpseCollisions.Leave(data);
            CorpseFreeze.Revive(data);
            // restore every leg this patch told to stop
            IkLeg[] legs = data.GetComponentsInChildren<IkLeg>(true);
            for (int i = 0; i < legs.Length; i++)
                FootIkThrottle.deadFootIds.Remove(legs[i].GetInstanceID());
            // The unit is taken out of the pool as the last step, after its physics and legs are
            // restored.
            MoveInOrOutOfAi(data, true);
        }

        // moves the unit in or out of tabs ai world via the api.
        // only if everything works. cant break revive
        static void MoveInOrOutOfAi(DataHandler data, bool outOfPool)
        {
            // Does nothing when the setting is off or while FrameRunner.BoltRunning() returns true.
            if (!ConfigCache.deadUnitsLeaveAi || FrameRunner.BoltRunning()) return;
            try
            {
                Landfall.TABS.AI.UnitAPI api = data.GetComponentInParent<Landfall.TABS.AI.UnitAPI>();
                if (api == null) return;

                // never grab a unit thats already resting in the pool to meddle with
                Landfall.TABS.Unit unit = api.GetComponent<Landfall.TABS.Unit>();
                if (unit != null && unit.IsInPool) return;

                Unity.Entities.GameObjectEntity unitEntity = api.GetComponent<Unity.Entities.GameObjectEntity>();
                if (unitEntity == null || unitEntity.EntityManager == null) return;

                Unity.Entities.EntityManager entityManager = unitEntity.EntityManager;
                // The state is read from whether the entity has the IsInPool component.
                // SetIsInPool and SetIsOutOfPool are called only when that state actually has to
                // change.
                bool currentlyInPool = entityManager.HasComponent<Landfall.TABS.AI.Components.IsInPool>(unitEntity.Entity);

                if (outOfPool)
                {
                    if (currentlyInPool) api.SetIsOutOfPool();
                }
                else
                {
                    if (!currentlyInPool) api.SetIsInPool();
                }
            }
            catch (Exception error)
            {
                // Every failure is swallowed so the setter never throws, and at most three
                // warnings are logged in total.
                if (ecsErrorCount < 3 && SafePatcher.log != null) { ecsErrorCount++; SafePatcher.log.LogWarning("more fps could not move a dead unit out of the ai world :( " + error.GetType().Name + ": " + error.Message); }
            }
        }
    }
}
