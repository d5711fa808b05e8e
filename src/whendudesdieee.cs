/*
 * Reacts to each real change of a unit's dead state, and only for units that already have a muscle
 * group, that is, units whose AnimationForce or AnimationTorque has started. On death, the leg
 * instance IDs go into throttleyourfeett.deadfeetidszzz, the corpse is queued for freezing, and
 * the unit is put into the AI pool. On revive, the rigidbody settings, the ignored collision
 * pairs, the frozen bodies, the leg IDs and the pool state are undone in turn. The group's
 * isdeaddd holds the previous state, so the handlers run once per transition.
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
    public static class whendudesdieee
    {
        /// <summary>
        /// Counts logged ECS failures so that at most three warnings are ever written.
        /// </summary>
        static int ecsoopsiecountt = 0;

        static void Postfix(DataHandler __instance, bool value)
        {
            onepersonsmusclesss belongsto;
            // A unit without a muscle group gets no death or revive handling from this patch at
            // all.
            if (!animationbatchh.trygetmusclesss(__instance, out belongsto)) return;
            // The setter can be called with an unchanged value, for example Dead = true twice.
            // Only the first call passes, so the death work is never repeated.
            if (belongsto.isdeaddd == value) return;

            // Stored before the handlers run, and also read by animationbatchh.runbatch to skip
            // dead units' forces and torques.
            belongsto.isdeaddd = value;

            if (value) thingstodoondeathh(__instance);
            else thingstodoonlifeee(__instance);
        }

        static void thingstodoondeathh(DataHandler dataaa)
        {
            // the dead corpse does stop walking
            IkLeg[] legssss = dataaa.GetComponentsInChildren<IkLeg>(true);
            // A crude cap: once the set holds more than 4096 IDs it is emptied completely, so legs
            // of older corpses lose their entries too.
            if (throttleyourfeett.deadfeetidszzz.Count > 4096) throttleyourfeett.deadfeetidszzz.Clear();
            for (int iiii = 0; iiii < legssss.Length; iiii++)
                throttleyourfeett.deadfeetidszzz.Add(legssss[iiii].GetInstanceID());
            // nap the body so it can not slide through the floor
            corpsestiffennn.justdiedd(dataaa);
            // the ai still tried to pathfind a dead body.
            // moving it out of the ai world stops that
            moveinoroutofecss(dataaa, false);
        }

        static void thingstodoonlifeee(DataHandler dataaa)
        {
            // Each death step is reversed: the solver and sleep settings, the ignored collider
            // pairs, then the kinematic freeze.
            corpsenapzzz.backtolifeee(dataaa);
            stopcolondead.leavetheclubbb(dataaa);
            corpsestiffennn.backfromdeadd(dataaa);
            // restore every leg this patch told to stop
            IkLeg[] legssss = dataaa.GetComponentsInChildren<IkLeg>(true);
            for (int iiii = 0; iiii < legssss.Length; iiii++)
                throttleyourfeett.deadfeetidszzz.Remove(legssss[iiii].GetInstanceID());
            // The unit is taken out of the pool as the last step, after its physics and legs are
            // restored.
            moveinoroutofecss(dataaa, true);
        }

        // moves the unit in or out of tabs ai world via the api.
        // only if everything works. cant break revive
        static void moveinoroutofecss(DataHandler dataaa, bool arrowarrivedd)
        {
            // Does nothing when the setting is off or while fxrunnerrr.boltrunninn() returns true.
            if (!configcacheframeyyy.deadleaveaizzz || fxrunnerrr.boltrunninn()) return;
            try
            {
                Landfall.TABS.AI.UnitAPI apiii = dataaa.GetComponentInParent<Landfall.TABS.AI.UnitAPI>();
                if (apiii == null) return;

                // never grab a unit thats already resting in the pool to meddle with
                Landfall.TABS.Unit unittt = apiii.GetComponent<Landfall.TABS.Unit>();
                if (unittt != null && unittt.IsInPool) return;

                Unity.Entities.GameObjectEntity unitEntityyy = apiii.GetComponent<Unity.Entities.GameObjectEntity>();
                if (unitEntityyy == null || unitEntityyy.EntityManager == null) return;

                Unity.Entities.EntityManager ecsmanagerrr = unitEntityyy.EntityManager;
                // The state is read from whether the entity has the IsInPool component.
                // SetIsInPool and SetIsOutOfPool are called only when that state actually has to
                // change.
                bool currentlyInPoolll = ecsmanagerrr.HasComponent<Landfall.TABS.AI.Components.IsInPool>(unitEntityyy.Entity);

                if (arrowarrivedd)
                {
                    if (currentlyInPoolll) apiii.SetIsOutOfPool();
                }
                else
                {
                    if (!currentlyInPoolll) apiii.SetIsInPool();
                }
            }
            catch (Exception oopsiee)
            {
                // Every failure is swallowed so the setter never throws, and at most three
                // warnings are logged in total.
                if (ecsoopsiecountt < 3 && safepatcherzzz.logzzz != null) { ecsoopsiecountt++; safepatcherzzz.logzzz.LogWarning("more fps could not move a dead unit out of the ai world :( " + oopsiee.GetType().Name + ": " + oopsiee.Message); }
            }
        }
    }
}
