/*
 * Tracks hit prefabs and ranged weapons that carry trail renderers, particle systems or lights,
 * and turns their emitters off while they are farther from the camera than a configured distance.
 * Join registers a component once, recording each emitter's on state at that moment, and puts it
 * on the live list. Tick, driven every frame by the runner, checks one sixth of that list and
 * calls Cull or Restore. The saved flags are exactly what Restore restores, so they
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
    internal static class FxCuller
    {
        // each trail costs a draw call every frame even off in the distance
        // so we just turn off emisson + renderers when too far away n the camera and bring em back when up close again
        private const int Slices = 6;
        /// <summary>
        /// Which of the six interleaved slices Tick visits this frame: with 12 live entries, slice
        /// 0 checks indexes 0 and 6, slice 1 checks 1 and 7, and so on, wrapping back to 0 after
        /// slice 5.
        /// </summary>
        private static int slice;

        /// <summary>
        /// The weak table does not keep the component alive, and a repeat start or reset on the
        /// same component finds its existing entry instead of building a new one.
        /// </summary>
        private static readonly ConditionalWeakTable< Component, FxEntry > entries = new ConditionalWeakTable< Component, FxEntry >();
        /// <summary>
        /// Only entries with at least one emitter land here; listed on the entry stops one from
        /// being added twice.
        /// </summary>
        private static readonly List< FxEntry > live = new List< FxEntry >();

        // called from patched start on every hit prefab on its own. only tracks the ones that actually have visual fx children
        public static void Join( Component component, bool isWeapon )
        {
            if ( component == null ) return;
            // Weapons and hit prefabs have separate toggles. When the matching one is off nothing
            // is registered, but an entry already in the list stays and Tick restores it.
            if ( isWeapon ? !ModConfig.farGunEffects.Value : !ModConfig.farProjectileEffects.Value ) return;

            FxEntry entry;
            if ( !entries.TryGetValue( component, out entry ) )
            {
                entry = new FxEntry();
                entry.component = component;
                entry.isWeapon = isWeapon;
                // Passing true includes inactive children, so emitters that are off at start are
                // captured too.
                entry.trails = component.GetComponentsInChildren< TrailRenderer >( true );
                entry.particles = component.GetComponentsInChildren< ParticleSystem >( true );
                // Lights are collected for weapons only; hit prefabs get an empty array, so every
                // light loop runs zero times for them.
                entry.lights = isWeapon ? component.GetComponentsInChildren< Light >( true ) : new Light[ 0 ];
                // These arrays line up index for index with the component arrays and hold each
                // emitter's state at registration, which is what Restore puts back.
                entry.trailWasEmitting = new bool[ entry.trails.Length ];
                entry.particleWasEmitting = new bool[ entry.particles.Length ];
                entry.lightWasEnabled = new bool[ entry.lights.Length ];

                for ( int i = 0; i < entry.trails.Length; i++ )
                    entry.trailWasEmitting[ i ] = entry.trails[ i ].emitting;

                for ( int i = 0; i < entry.particles.Length; i++ )
                {
                    entry.particleWasEmitting[ i ] = entry.particles[ i ].emission.enabled;
                    if ( isWeapon )
                    {
                        // gun muzzle fx that always simulate keep costing even off screen, let them pause instead
                        ParticleSystem.MainModule main = entry.particles[ i ].main;
                        // This switch is permanent; Restore never undoes it.
                        if ( main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate )
                            main.cullingMode = ParticleSystemCullingMode.Pause;
                    }
                }

                for ( int i = 0; i < entry.lights.Length; i++ )
                {
                    entry.lightWasEnabled[ i ] = entry.lights[ i ].enabled;
                    // Shadows go off on every weapon light for good, whatever the distance.
                    entry.lights[ i ].shadows = LightShadows.None;
                }

                entries.Add( component, entry );
            }
            else if ( entry.culled )
            {
                // A recycled object that was still culled gets its emitters back before it plays
                // again.
                Restore( entry );
            }

            // An object with no emitters stays in the table but is never ticked.
            if ( entry.trails.Length + entry.particles.Length + entry.lights.Length == 0 || entry.listed ) return;
            entry.listed = true;
            live.Add( entry );
        }

        private static void Restore( FxEntry entry )
        {
            for ( int i = 0; i < entry.trails.Length; i++ )
            {
                // Children destroyed after registration compare equal to null and are skipped.
                if ( entry.trails[ i ] != null )
                    entry.trails[ i ].emitting = entry.trailWasEmitting[ i ];
            }

            for ( int i = 0; i < entry.particles.Length; i++ )
            {
                if ( entry.particles[ i ] == null ) continue;
                ParticleSystem.EmissionModule emission = entry.particles[ i ].emission;
                emission.enabled = entry.particleWasEmitting[ i ];
            }

            for ( int i = 0; i < entry.lights.Length; i++ )
            {
                if ( entry.lights[ i ] != null )
                    entry.lights[ i ].enabled = entry.lightWasEnabled[ i ];
            }

            entry.culled = false;
        }

        private static void Cull( FxEntry entry )
        {
            for ( int i = 0; i < entry.trails.Length; i++ )
            {
                if ( entry.trails[ i ] != null )
                    entry.trails[ i ].emitting = false;
            }

            for ( int i = 0; i < entry.particles.Length; i++ )
            {
                if ( entry.particles[ i ] == null ) continue;
                ParticleSystem.EmissionModule emission = entry.particles[ i ].emission;
                emission.enabled = false;
            }

            for ( int i = 0; i < entry.lights.Length; i++ )
            {
                if ( entry.lights[ i ] != null )
                    entry.lights[ i ].enabled = false;
            }

            entry.culled = true;
        }

        // runs every unity frame but only checks 1/6th of em per frame so its really cheap even if theres like a hundred of em
        public static void Tick()
        {
            if ( live.Count == 0 ) return;
            Vector3 cameraPosition;
            // With no camera position nothing is decided, so culled entries stay culled until one
            // is available.
            if ( !CameraCache.TryGetPosition( out cameraPosition ) ) return;

            bool projectileEffectsOn = ModConfig.farProjectileEffects.Value;
            bool gunEffectsOn = ModConfig.farGunEffects.Value;
            float projectileDistance = ModConfig.farProjectileEffectsDistance.Value;
            float gunDistance = ModConfig.farGunEffectsDistance.Value;
            bool anyDead = false;

            for ( int i = slice; i < live.Count; i += Slices )
            {
                FxEntry entry = live[ i ];

                // A destroyed component compares equal to null under Unity's overloaded operator.
                // The entry is only flagged here and removed after the loop, so indexes stay
                // stable while iterating.
                if ( entry.component == null )
                {
                    entry.dead = true;
                    anyDead = true;
                    continue;
                }

                if ( !entry.component.gameObject.activeInHierarchy )
                {
                    // pooled objects get disabled, so restore the emitters before they come back
                    if ( entry.culled ) Restore( entry );
                    continue;
                }

                // If the toggle for this kind was switched off, a culled entry is restored and
                // then left alone.
                if ( entry.isWeapon ? !gunEffectsOn : !projectileEffectsOn )
                {
                    if ( entry.culled ) Restore( entry );
                    continue;
                }

                float distance = entry.isWeapon ? gunDistance : projectileDistance;
                float maxSqr = distance * distance;
                // Worked example: at a distance of 100 the emitters go off beyond 100 and come
                // back only under 80, since 0.64 is 0.8 squared. Between 80 and 100 the current
                // state is kept.
                float minSqr = maxSqr * 0.64f; // hysteresis zone so it dont flicker when youre right at the edge
                // Comparing squared distances avoids a square root per entry.
                float distanceSqr = ( entry.component.transform.position - cameraPosition ).sqrMagnitude;
                if ( distanceSqr > maxSqr )
                {
                    if ( !entry.culled ) Cull( entry );
                }
                else if ( distanceSqr < minSqr && entry.culled )
                {
                    Restore( entry );
                }
            }

            // The slice advances even when a tick found nothing, so every entry is visited once
            // per six frames.
            slice = ( slice + 1 ) % Slices;

            // The sweep runs only when this slice found a destroyed component, so most frames skip
            // it.
            if ( anyDead ) live.RemoveAll( x => x.dead );
        }
    }

    // makes the hit prefabs and weapons show up as culled objects so stuff like hit puffs and bullet sparks and muzzle flashes actually stops at distance
    [HarmonyPatch( typeof( ProjectileHit ), "Start" )]
    internal static class FxJoinOnHitStart
    {
        private static void Postfix( ProjectileHit __instance )
        {
            FxCuller.Join( __instance, false );
        }
    }

    [HarmonyPatch( typeof( RangeWeapon ), "Start" )]
    internal static class FxJoinOnWeaponStart
    {
        private static void Postfix( RangeWeapon __instance )
        {
            FxCuller.Join( __instance, true );
        }
    }

    // reset is patched too so a reused hit gets tracked again
    [HarmonyPatch( typeof( ProjectileHit ), "Reset" )]
    internal static class FxJoinOnHitReset
    {
        private static void Postfix( ProjectileHit __instance )
        {
            FxCuller.Join( __instance, false );
        }
    }
}
