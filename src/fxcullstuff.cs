/*
 * Tracks hit prefabs and ranged weapons that carry trail renderers, particle systems or lights,
 * and turns their emitters off while they are farther from the camera than a configured distance.
 * joinn registers a component once, recording each emitter's on state at that moment, and puts it
 * on the live list. tickk, driven every frame by the runner, checks one sixth of that list and
 * calls shutitdownn or bringbackkk. The saved flags are exactly what bringbackkk restores, so they
 * are captured before anything is ever culled. Entries whose component was destroyed are swept
 * from the list at the end of a tick.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    // makes it so that far bullet trails, hit puffs, muzzle flashes and sparks get culled instead of just standing in the middle of nowhere
    // trail renderers are the big one so culling them is what gets the actual ms back.
    internal static class fxcullstuff
    {
        // each trail costs a draw call every frame even off in the distance
        // so we just turn off emisson + renderers when too far away n the camera and bring em back when up close again
        private const int slicesss = 6;
        /// <summary>
        /// Which of the six interleaved slices tickk visits this frame: with 12 live entries, slice
        /// 0 checks indexes 0 and 6, slice 1 checks 1 and 7, and so on, wrapping back to 0 after
        /// slice 5.
        /// </summary>
        private static int slicezzz;

        /// <summary>
        /// The weak table does not keep the component alive, and a repeat start or reset on the
        /// same component finds its existing entry instead of building a new one.
        /// </summary>
        private static readonly ConditionalWeakTable< Component, fxentryyy > entryzzz = new ConditionalWeakTable< Component, fxentryyy >();
        /// <summary>
        /// Only entries with at least one emitter land here; inlistzzz on the entry stops one from
        /// being added twice.
        /// </summary>
        private static readonly List< fxentryyy > livezzz = new List< fxentryyy >();

        // called from patched start on every hit prefab on its own. only tracks the ones that actually have visual fx children
        public static void joinn( Component hitzzz, bool weaponzzz )
        {
            if ( hitzzz == null ) return;
            // Weapons and hit prefabs have separate toggles. When the matching one is off nothing
            // is registered, but an entry already in the list stays and tickk restores it.
            if ( weaponzzz ? !modconfiggg.weaponfxcullzzz.Value : !modconfiggg.farfxcullzzz.Value ) return;

            fxentryyy entt;
            if ( !entryzzz.TryGetValue( hitzzz, out entt ) )
            {
                entt = new fxentryyy();
                entt.hitzzz = hitzzz;
                entt.weaponzzz = weaponzzz;
                // Passing true includes inactive children, so emitters that are off at start are
                // captured too.
                entt.trailzzz = hitzzz.GetComponentsInChildren< TrailRenderer >( true );
                entt.partzzz = hitzzz.GetComponentsInChildren< ParticleSystem >( true );
                // Lights are collected for weapons only; hit prefabs get an empty array, so every
                // light loop runs zero times for them.
                entt.lightzzz = weaponzzz ? hitzzz.GetComponentsInChildren< Light >( true ) : new Light[ 0 ];
                // These arrays line up index for index with the component arrays and hold each
                // emitter's state at registration, which is what bringbackkk puts back.
                entt.trailwaszzz = new bool[ entt.trailzzz.Length ];
                entt.partwaszzz = new bool[ entt.partzzz.Length ];
                entt.lightwaszzz = new bool[ entt.lightzzz.Length ];

                for ( int zz = 0; zz < entt.trailzzz.Length; zz++ )
                    entt.trailwaszzz[ zz ] = entt.trailzzz[ zz ].emitting;

                for ( int zz = 0; zz < entt.partzzz.Length; zz++ )
                {
                    entt.partwaszzz[ zz ] = entt.partzzz[ zz ].emission.enabled;
                    if ( weaponzzz )
                    {
                        // gun muzzle fx that always simulate keep costing even off screen, let them pause instead
                        ParticleSystem.MainModule mainzzz = entt.partzzz[ zz ].main;
                        // This switch is permanent; bringbackkk never undoes it.
                        if ( mainzzz.cullingMode == ParticleSystemCullingMode.AlwaysSimulate )
                            mainzzz.cullingMode = ParticleSystemCullingMode.Pause;
                    }
                }

                for ( int zz = 0; zz < entt.lightzzz.Length; zz++ )
                {
                    entt.lightwaszzz[ zz ] = entt.lightzzz[ zz ].enabled;
                    // Shadows go off on every weapon light for good, whatever the distance.
                    entt.lightzzz[ zz ].shadows = LightShadows.None;
                }

                entryzzz.Add( hitzzz, entt );
            }
            else if ( entt.culledzzz )
            {
                // A recycled object that was still culled gets its emitters back before it plays
                // again.
                bringbackkk( entt );
            }

            // An object with no emitters stays in the table but is never ticked.
            if ( entt.trailzzz.Length + entt.partzzz.Length + entt.lightzzz.Length == 0 || entt.inlistzzz ) return;
            entt.inlistzzz = true;
            livezzz.Add( entt );
        }

        private static void bringbackkk( fxentryyy entt )
        {
            for ( int zz = 0; zz < entt.trailzzz.Length; zz++ )
            {
                // Children destroyed after registration compare equal to null and are skipped.
                if ( entt.trailzzz[ zz ] != null )
                    entt.trailzzz[ zz ].emitting = entt.trailwaszzz[ zz ];
            }

            for ( int zz = 0; zz < entt.partzzz.Length; zz++ )
            {
                if ( entt.partzzz[ zz ] == null ) continue;
                ParticleSystem.EmissionModule emissionzzz = entt.partzzz[ zz ].emission;
                emissionzzz.enabled = entt.partwaszzz[ zz ];
            }

            for ( int zz = 0; zz < entt.lightzzz.Length; zz++ )
            {
                if ( entt.lightzzz[ zz ] != null )
                    entt.lightzzz[ zz ].enabled = entt.lightwaszzz[ zz ];
            }

            entt.culledzzz = false;
        }

        private static void shutitdownn( fxentryyy entt )
        {
            for ( int zz = 0; zz < entt.trailzzz.Length; zz++ )
            {
                if ( entt.trailzzz[ zz ] != null )
                    entt.trailzzz[ zz ].emitting = false;
            }

            for ( int zz = 0; zz < entt.partzzz.Length; zz++ )
            {
                if ( entt.partzzz[ zz ] == null ) continue;
                ParticleSystem.EmissionModule emissionzzz = entt.partzzz[ zz ].emission;
                emissionzzz.enabled = false;
            }

            for ( int zz = 0; zz < entt.lightzzz.Length; zz++ )
            {
                if ( entt.lightzzz[ zz ] != null )
                    entt.lightzzz[ zz ].enabled = false;
            }

            entt.culledzzz = true;
        }

        // runs every unity frame but only checks 1/6th of em per frame so its really cheap even if theres like a hundred of em
        public static void tickk()
        {
            if ( livezzz.Count == 0 ) return;
            Vector3 camposzzz;
            // With no camera position nothing is decided, so culled entries stay culled until one
            // is available.
            if ( !cameraaaaaa.tryposss( out camposzzz ) ) return;

            bool farokzzz = modconfiggg.farfxcullzzz.Value;
            bool weapokzzz = modconfiggg.weaponfxcullzzz.Value;
            float fardistzzz = modconfiggg.farfxdistzzz.Value;
            float weapdistzzz = modconfiggg.weaponfxdistzzz.Value;
            bool anydeadzzz = false;

            for ( int zz = slicezzz; zz < livezzz.Count; zz += slicesss )
            {
                fxentryyy entt = livezzz[ zz ];

                // A destroyed component compares equal to null under Unity's overloaded operator.
                // The entry is only flagged here and removed after the loop, so indexes stay
                // stable while iterating.
                if ( entt.hitzzz == null )
                {
                    entt.deadzzz = true;
                    anydeadzzz = true;
                    continue;
                }

                if ( !entt.hitzzz.gameObject.activeInHierarchy )
                {
                    // pooled objects get disabled, so restore the emitters before they come back
                    if ( entt.culledzzz ) bringbackkk( entt );
                    continue;
                }

                // If the toggle for this kind was switched off, a culled entry is restored and
                // then left alone.
                if ( entt.weaponzzz ? !weapokzzz : !farokzzz )
                {
                    if ( entt.culledzzz ) bringbackkk( entt );
                    continue;
                }

                float distzz = entt.weaponzzz ? weapdistzzz : fardistzzz;
                float maxsqrzzz = distzz * distzz;
                // Worked example: at a distance of 100 the emitters go off beyond 100 and come
                // back only under 80, since 0.64 is 0.8 squared. Between 80 and 100 the current
                // state is kept.
                float minsqrzzz = maxsqrzzz * 0.64f; // hysteresis zone so it dont flicker when youre right at the edge
                // Comparing squared distances avoids a square root per entry.
                float dsqrzzz = ( entt.hitzzz.transform.position - camposzzz ).sqrMagnitude;
                if ( dsqrzzz > maxsqrzzz )
                {
                    if ( !entt.culledzzz ) shutitdownn( entt );
                }
                else if ( dsqrzzz < minsqrzzz && entt.culledzzz )
                {
                    bringbackkk( entt );
                }
            }

            // The slice advances even when a tick found nothing, so every entry is visited once
            // per six frames.
            slicezzz = ( slicezzz + 1 ) % slicesss;

            // The sweep runs only when this slice found a destroyed component, so most frames skip
            // it.
            if ( anydeadzzz ) livezzz.RemoveAll( x => x.deadzzz );
        }
    }

    // makes the hit prefabs and weapons show up as culled objects so stuff like hit puffs and bullet sparks and muzzle flashes actually stops at distance
    [HarmonyPatch( typeof( ProjectileHit ), "Start" )]
    internal static class fxjoinstartzzz
    {
        private static void Postfix( ProjectileHit __instance )
        {
            fxcullstuff.joinn( __instance, false );
        }
    }

    [HarmonyPatch( typeof( RangeWeapon ), "Start" )]
    internal static class fxjoinweaponzzz
    {
        private static void Postfix( RangeWeapon __instance )
        {
            fxcullstuff.joinn( __instance, true );
        }
    }

    // reset is patched too so a reused hit gets tracked again
    [HarmonyPatch( typeof( ProjectileHit ), "Reset" )]
    internal static class fxjoinresetzzz
    {
        private static void Postfix( ProjectileHit __instance )
        {
            fxcullstuff.joinn( __instance, false );
        }
    }
}
