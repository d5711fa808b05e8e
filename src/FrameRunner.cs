/*
 * One behaviour runs all of the mod's per-frame work from Update. It first calls
 * SkipMath.NewFrame, then ticks the effect culler and the arrow parker, smooths the frame
 * time and handles hotkeys. Every 30th frame it also ticks CorpseFreeze, rechecks the physics
 * rate and rebuilds the hud text. The same file holds the patches this work serves: FarProjectileSlow
 * runs projectile flight less often at range, StuckArrowSleep disables settled stuck arrows and
 * wakes them when their target moves, and HitEffectLimit drops purely visual hit prefabs over a
 * per-frame budget or past a distance. The static counters in these classes feed the hud and the
 * benchmark log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using HarmonyLib;
using UnityEngine;

namespace myfpsmodd
{
    // drives the per frame ticks, the hotkeys, the benchmark, the stats hud and the physics rate swap
    [DefaultExecutionOrder( -32000 )]
    internal sealed class FrameRunner : MonoBehaviour
    {
        /// <summary>
        /// Starting at -9999 makes the first BoltRunning call do a real lookup.
        /// </summary>
        private static int lastBoltCheckFrame = -9999;
        /// <summary>
        /// The fixed step in effect when the swap began, which RestoreFixedDeltaTime restores; it only
        /// matters while swapped is true.
        /// </summary>
        private float originalFixedDeltaTime;
        private bool swapped;
        /// <summary>
        /// Moving average of frame time in ms. It starts at 16 so the hud opens near 60 fps instead
        /// of dividing by zero.
        /// </summary>
        private float smoothedMs = 16f;
        private string hudText = "";
        /// <summary>
        /// Raw frame times for one benchmark run; a capacity of 4096 covers 20 seconds at about 200
        /// fps before the list has to grow.
        /// </summary>
        private readonly List< float > benchFrameTimes = new List< float >( 4096 );
        private static Type boltType;
        private static bool boltLookedUp;
        private static bool lastBoltAnswer;

        private bool hudOn;

        /// <summary>
        /// A run lasts from the key press until 20 real seconds later, and the peak fields below
        /// are reset each time one starts.
        /// </summary>
        private bool benchRunning;
        private float benchStartTime;
        private int benchPeakTrails;
        private long benchTrailSum;
        private int benchPeakUnits;
        private int benchPeakArrows;
        private int benchPeakParked;
        private int benchPeakCorpses;

        // update + onGUI are cheap so u dont need to worry about that still feels cracked:
        private void Update()
        {
            // Called ahead of the two ticks below, which read SkipMath.currentFrame.
            SkipMath.NewFrame();
            FxCuller.Tick();
            StuckArrowSleep.Tick();

            // Unscaled time, so slow motion or a paused time scale does not distort the fps
            // readings.
            float frameTime = Time.unscaledDeltaTime;
            // Each frame moves the average 5% toward the new sample: at a 16 ms average, one 36 ms
            // frame lifts it to 17 ms.
            smoothedMs = Mathf.Lerp( smoothedMs, frameTime * 1000f, 0.05f );

            HandleKeys( frameTime);

            // The slower work below runs on one frame in 30, about twice a second at 60 fps.
            if ( Time.frameCount % 30 != 0 ) return;

            CorpseFreeze.Tick();

            CheckPhysicsRate();

            if ( hudOn ) MakeHudText();
        }

        // everything the hotkeys do live in here so the rest of update() is easier to follow
        private void HandleKeys( float frameTime )
        {
            if ( Input.GetKeyDown( ModConfig.statsKey.Value ) )
                hudOn = !hudOn;

            // Pressing the key again during a run is ignored; it does not restart the run.
            if ( Input.GetKeyDown( ModConfig.fpsTestKey.Value ) && !benchRunning )
            {
                benchRunning = true;
                benchStartTime = Time.realtimeSinceStartup;
                benchFrameTimes.Clear();
                benchPeakTrails = 0;
                benchTrailSum = 0;
                benchPeakUnits = 0;
                benchPeakArrows = 0;
                benchPeakParked = 0;
                benchPeakCorpses = 0;
                if ( SafePatcher.log != null )
                    SafePatcher.log.LogMessage( "mfps benchmark 20secs started. units=" + BattleSize.UnitCount() + " trails=" + RaycastTrailBatch.LiveCount() + " arrows=" + StuckArrowSleep.TrackedCount() + " frozencorpses=" + CorpseFreeze.FrozenCount() );
            }

            if ( !benchRunning ) return;

            // Every frame of the run adds a sample, the starting frame included.
            benchFrameTimes.Add( frameTime * 1000f );
            // The trail count is summed every frame so the final log can show an average next to
            // the peak.
            int trailsNow = RaycastTrailBatch.LiveCount();
            benchTrailSum += trailsNow;
            benchPeakTrails = Mathf.Max( benchPeakTrails, trailsNow );
            benchPeakUnits = Mathf.Max( benchPeakUnits, BattleSize.UnitCount() );
            benchPeakArrows = Mathf.Max( benchPeakArrows, StuckArrowSleep.TrackedCount() );
            benchPeakParked = Mathf.Max( benchPeakParked, StuckArrowSleep.ParkedCount() );
            benchPeakCorpses = Mathf.Max( benchPeakCorpses, CorpseFreeze.FrozenCount() );

            // Wall-clock time, so the run lasts 20 real seconds whatever the time scale.
            if ( Time.realtimeSinceStartup - benchStartTime < 20f ) return;

            benchRunning = false;
            // Sorted ascending, so the slowest frames sit at the end of the list.
            benchFrameTimes.Sort();
            float sum = 0f;
            for ( int i = 0; i < benchFrameTimes.Count; i++ ) sum += benchFrameTimes[ i ];
            float average = sum / Mathf.Max( 1, benchFrameTimes.Count );
            // The 1% low is the mean of the slowest hundredth of the frames, at least one frame:
            // 2400 samples average the last 24 after sorting.
            int tailCount = Mathf.Max( 1, benchFrameTimes.Count / 100 );
            float tailSum = 0f;
            for ( int i = benchFrameTimes.Count - tailCount; i < benchFrameTimes.Count; i++ )
                tailSum += benchFrameTimes[ i ];
            float onePercentLow = tailSum / tailCount;
            if ( SafePatcher.log != null )
                SafePatcher.log.LogMessage( "mfps benchmark end :D. framess=" + benchFrameTimes.Count + " average=" + average.ToString( "F2" ) + "ms (" + ( 1000f / average ).ToString( "F1" ) + " fps) 1%low=" + onePercentLow.ToString( "F2" ) + "ms (" + ( 1000f / onePercentLow ).ToString( "F1" ) + " fps) units=" + BattleSize.UnitCount() + " mult=" + SkipMath.multiplier.ToString( "F1" ) + " physHz=" + ( 1f / Time.fixedDeltaTime ).ToString( "F0" ) + " | peakunits=" + benchPeakUnits + " trails now=" + RaycastTrailBatch.LiveCount() + " peak=" + benchPeakTrails + " avg=" + ( (float)benchTrailSum / Mathf.Max( 1, benchFrameTimes.Count ) ).ToString( "F1" ) + " arrows peak=" + benchPeakArrows + " parkedpeak=" + benchPeakParked + " frozencorpsespeak=" + benchPeakCorpses + " musclegroups=" + MuscleBatch.GroupCount() + " istrailbatchingggg=" + ( ModConfig.raycastTrailBatch.Value ? "on" : "off" ) );
        }

        private void MakeHudText()
        {
            // Rebuilt only every 30 frames, so the string concatenation does not happen every
            // frame; OnGUI just draws the cached text.
            hudText = "Quillon's MoreFPS\n" + ( 1000f / smoothedMs ).ToString( "F0" ) + " fps  " + smoothedMs.ToString( "F1" ) + " ms" + ( benchRunning ? "   [BENCHMARKINGGG :D]" : "" ) + "\nunits " + BattleSize.UnitCount() + ( SkipMath.tinyBattle ? "  (small battle so no throttle)" : "  throttling :O x" + SkipMath.multiplier.ToString( "F1" ) ) + "\nphysics " + ( 1f / Time.fixedDeltaTime ).ToString( "F0" ) + " hz" + ( swapped ? " (30hz swap on)" : "" ) + "\ntrails " + RaycastTrailBatch.LiveCount() + "   frozen arrows " + StuckArrowSleep.ParkedCount() + "/" + StuckArrowSleep.TrackedCount() + "\nfrozen corpses :O " + CorpseFreeze.FrozenCount() + "   muscle groups " + MuscleBatch.GroupCount();
        }

        private void OnGUI()
        {
            if ( !hudOn ) return;
            // The box is 340 pixels wide and starts 348 pixels from the right edge, leaving an
            // 8-pixel margin.
            float x = Screen.width - 348f;
            GUI.Box( new Rect( x, 8f, 340f, 112f ), GUIContent.none );
            GUI.Label( new Rect( x + 6f, 10f, 330f, 108f ), hudText );
        }

        private void OnDestroy()
        {
            // If the behaviour is destroyed while the swap is active, this puts the original fixed
            // step back.
            RestoreFixedDeltaTime();
        }

        // checks if a bolt multiplayer session is running, the answer is cached for 30 frames
        public static bool BoltRunning()
        {
            // Between checks the cached answer is returned: after a lookup on frame 90, frame 100
            // reuses it and frame 120 looks again.
            if ( Time.frameCount - lastBoltCheckFrame < 30 ) return lastBoltAnswer;
            lastBoltCheckFrame = Time.frameCount;
            lastBoltAnswer = false;
            try
            {
                if ( !boltLookedUp )
                {
                    // The type is looked up once. If BoltNetwork is not loaded it stays null, and
                    // every later check returns false.
                    boltLookedUp = true;
                    boltType = AccessTools.TypeByName( "BoltNetwork" );
                }

                if ( boltType == null ) return false;
                // IsRunning is tried as a static property first and then as a static field.
                PropertyInfo property = AccessTools.Property( boltType, "IsRunning" );
                if ( property != null )
                {
                    lastBoltAnswer = (bool)property.GetValue( null, null );
                    return lastBoltAnswer;
                }

                FieldInfo field = AccessTools.Field( boltType, "IsRunning" );
                if ( field != null ) lastBoltAnswer = (bool)field.GetValue( null );
            }
            catch ( Exception ) {}

            // Any reflection failure leaves the cached answer at false until the next check.
            return lastBoltAnswer;
        }

        // the physics rate swap doesnt turn on during multiplayer we just run at the normal rate there
        private void CheckPhysicsRate()
        {
            // With the option off or a multiplayer session running, the original rate is restored
            // right away.
            if ( !ModConfig.dynamicPhysicsRate.Value || BoltRunning() ) {RestoreFixedDeltaTime(); return;}

            int units = BattleSize.UnitCount();
            int limit = ModConfig.dynamicPhysicsRateUnits.Value;

            // only swap when the physics step is faster than 0.025 so an already slow rate is left alone
            if ( !swapped && units >= limit )
            {
                // Recorded on every attempt. If the step is already 0.025 or slower, no swap
                // happens and swapped stays false, so this check repeats every 30 frames to no
                // effect.
                originalFixedDeltaTime = Time.fixedDeltaTime;
                if ( originalFixedDeltaTime < 0.025f )
                {
                    // For example, a 0.02 step (50 hz) becomes about 0.0333 (30 hz).
                    Time.fixedDeltaTime = 1f / 30f;
                    swapped = true;
                }
            }
            else if ( swapped && units < limit * 0.8f )
            {
                // The swap ends only below 80% of the threshold: with a limit of 500 it turns on
                // at 500 units and off under 400.
                RestoreFixedDeltaTime(); // some hysteresis so it doesnt flicker
            }
        }

        private void RestoreFixedDeltaTime()
        {
            if ( !swapped ) return;
            Time.fixedDeltaTime = originalFixedDeltaTime;
            swapped = false;
        }
    }

    // skips the flight math on the projectiles which are waaaaay into the distance since the exact arc there doesnt even matter for shooting
    // when it does run it steps all the skipped frames worth of delta time at once
    [HarmonyPatch( typeof( MoveTransform ), "Update" )]
    internal static class FarProjectileSlow
    {
        /// <summary>
        /// Distances are in world units from the camera and are compared squared below.
        /// </summary>
        private const float MidRange = 60f;
        private const float FarRange = 130f;
        private const int MidSkip = 1;
        private const int FarSkip = 3;

        /// <summary>
        /// The triple-underscore parameters are Harmony's injected private fields of MoveTransform,
        /// and yVelocity is by ref so the write below reaches the instance. Returning false skips
        /// the original Update; returning true lets it run.
        /// </summary>
        private static bool Prefix( MoveTransform __instance, bool ___didStart, bool ___velocityInitialized, float ___velMultiplier, ref float ___yVelocity )
        {
            // Before didStart, with the option off, or in a tiny battle, the original method runs
            // unchanged.
            if ( !ConfigCache.farProjectileSlow || !___didStart || SkipMath.tinyBattle ) return true;
            Vector3 cameraPosition;
            if ( !CameraCache.TryGetPosition( out cameraPosition ) ) return true;

            Transform projectileTransform = __instance.transform;
            float distanceSqr = ( projectileTransform.position - cameraPosition ).sqrMagnitude;
            int skip = 0;
            // Beyond 130 units the base skip is 3, and between 60 and 130 it is 1; both go through
            // SkipMath.Scale. Under 60 units, or when the scaled result is 0, the
            // original runs.
            if ( distanceSqr > FarRange * FarRange ) skip = SkipMath.Scale( FarSkip );
            else if ( distanceSqr > MidRange * MidRange ) skip = SkipMath.Scale( MidSkip );
            if ( skip == 0 ) return true;
            // On a skipped frame neither the original nor this code moves the projectile.
            if ( SkipMath.ShouldSkip( __instance, skip ) ) return false;

            // The step that does run covers skip + 1 frames of time: with a skip of 3 and a
            // deltaTime of 0.01, it integrates 0.04 at once.
            float deltaTime = Time.deltaTime * ( skip + 1 );
            // The cap scales the same way, so the 0.02 limit per frame becomes 0.08 with a skip of
            // 3.
            if ( __instance.UseCappedDeltaTime )
                deltaTime = Mathf.Clamp( deltaTime, 0f, 0.02f * ( skip + 1 ) );

            // this is basically copied from the original method but accumulate dt
            __instance.velocity += deltaTime * __instance.gravity * Vector3.down;
            // Gravity changes the velocity before the move, so the whole accumulated step uses the
            // updated velocity. Without an initialized velocity, only the velocity changes and the
            // projectile stays put.
            if ( ___velocityInitialized )
                projectileTransform.position += __instance.velocity * deltaTime * ___velMultiplier;

            // Drag of 0.01 or less in magnitude is ignored. With useYDrag off, the vertical part
            // keeps its value and only x and z shrink.
            if ( Math.Abs( __instance.drag ) > 0.01f )
            {
                Vector3 velocity = __instance.velocity;
                ___yVelocity = __instance.useYDrag ? velocity.y - velocity.y * deltaTime * __instance.drag : velocity.y;
                __instance.velocity = new Vector3( velocity.x - velocity.x * deltaTime * __instance.drag, ___yVelocity, velocity.z - velocity.z * deltaTime * __instance.drag );
            }

            // Faces the projectile along its new velocity.
            if ( __instance.rotationFollowVelocity )
                projectileTransform.rotation = Quaternion.LookRotation( __instance.velocity );

            return false;
        }
    }

    // one of these per arrow currently tracked
    internal sealed class ArrowInfo
    {
        /// <summary>
        /// The arrow component itself; it compares equal to null once Unity destroys it.
        /// </summary>
        public ProjectileStick arrow;
        public int arrowId;
        /// <summary>
        /// The frame the arrow last stuck or woke, counted in SkipMath.currentFrame; it cannot park
        /// until 20 frames after this.
        /// </summary>
        public int stuckAtFrame;
        public bool isParked;
        /// <summary>
        /// The target pose from the last DidTargetMove call, used to spot movement when the target
        /// has no rigidbody.
        /// </summary>
        public Vector3 lastPosition;
        public Quaternion lastRotation;
        /// <summary>
        /// Set once the arrow is released or destroyed; the list drops the entry at the end of a
        /// tick that found any such entry.
        /// </summary>
        public bool isGone;
    }

    // makes stuck arrows eh um ssleep
    internal static class StuckArrowSleep
    {
        /// <summary>
        /// With 8 slices, each arrow is checked every 8 frames: 400 tracked arrows means about 50
        /// checks a frame.
        /// </summary>
        private const int Slices = 8;
        private const int FramesToSettle = 20;
        /// <summary>
        /// A squared speed limit: 0.0004 is a speed below 0.02.
        /// </summary>
        private const float SettledSpeedSqr = 0.0004f;
        private static readonly List< ArrowInfo > tracked = new List< ArrowInfo >();
        /// <summary>
        /// Maps instance id to entry, so the stick and release patches find an arrow without a
        /// scan. An entry leaves this map as soon as it is gone but stays in the list until swept.
        /// </summary>
        private static readonly Dictionary< int, ArrowInfo > byId = new Dictionary< int, ArrowInfo >();
        private static int slice;
        /// <summary>
        /// Every path that changes an isParked flag adjusts this count with it.
        /// </summary>
        private static int parkedCount;

        // reads the private velocity of the arrow so we know if it came to rest
        private static AccessTools.FieldRef< ProjectileStick, Vector3 > arrowVelocity;
        private static bool triedVelocityRef;

        public static int ParkedCount() { return parkedCount; }
        public static int TrackedCount() { return tracked.Count; }

        private static bool IsVelocityTiny( ProjectileStick arrow )
        {
            if ( !triedVelocityRef )
            {
                triedVelocityRef = true;
                try { arrowVelocity = AccessTools.FieldRefAccess< ProjectileStick, Vector3 >( "velocity" ); }
                catch ( Exception ) { arrowVelocity = null; }
            }
            return arrowVelocity != null && arrowVelocity( arrow ).sqrMagnitude < SettledSpeedSqr;
        }

        public static void Stuck( ProjectileStick arrow )
        {
            // A newly stuck arrow is always enabled, which also undoes a park if the same arrow
            // sticks again.
            arrow.enabled = true;
            int id = arrow.GetInstanceID();
            ArrowInfo info;
            // Sticking again resets the settle timer of a tracked arrow instead of adding a
            // duplicate.
            if ( byId.TryGetValue( id, out info ) )
            {
                if ( info.isParked ) parkedCount--;
                info.isParked = false;
                info.stuckAtFrame = SkipMath.currentFrame;
                return;
            }

            info = new ArrowInfo();
            info.arrow = arrow;
            info.arrowId = id;
            info.stuckAtFrame = SkipMath.currentFrame;
            byId[ id ] = info;
            tracked.Add( info );
        }

        public static void Released( ProjectileStick arrow )
        {
            int id = arrow.GetInstanceID();
            ArrowInfo info;
            if ( !byId.TryGetValue( id, out info ) ) return;

            if ( info.isParked ) parkedCount--;
            info.isParked = false;
            // Only flagged here, so the list is not changed while Tick may be iterating it; Tick
            // sweeps it later.
            info.isGone = true;
            byId.Remove( id );
            // turn it back on so a released arrow isnt left disabled
            if ( arrow != null ) arrow.enabled = true;
        }

        // wakes every parked arrow back up
        public static void WakeAll()
        {
            for ( int i = 0; i < tracked.Count; i++ )
            {
                ArrowInfo info = tracked[ i ];
                if ( info.arrow != null ) info.arrow.enabled = true;
                info.isParked = false;
            }

            // Every flag was just cleared, so the count is set straight to zero.
            parkedCount = 0;
        }

        private static bool DidTargetMove( ArrowInfo info, Transform target )
        {
            Vector3 position = target.position;
            Quaternion rotation = target.rotation;
            // Unity's == on vectors and quaternions allows a tiny tolerance, so only real motion
            // counts. The stored pose is overwritten either way.
            bool moved = position != info.lastPosition || rotation != info.lastRotation;
            info.lastPosition = position;
            info.lastRotation = rotation;
            return moved;
        }

        // checks an eighth of the tracked arrows per frame, parks the settled ones and wakes the ones whose target moved
        public static void Tick()
        {
            if ( tracked.Count == 0 ) return;
            bool throttle = ConfigCache.stuckProjectileSleep;
            bool anyGone = false;

            for ( int i = slice; i < tracked.Count; i += Slices )
            {
                ArrowInfo info = tracked[ i ];

                if ( info.isGone )
                {
                    anyGone = true;
                    continue;
                }

                ProjectileStick arrow = info.arrow;

                // The arrow was destroyed, so its entry is unparked, removed from the map and
                // flagged for the sweep.
                if ( arrow == null )
                {
                    if ( info.isParked ) parkedCount--;
                    info.isParked = false;
                    info.isGone = true;
                    byId.Remove( info.arrowId );
                    anyGone = true;
                    continue;
                }

                // An arrow that is no longer stuck is handled as released, which re-enables it and
                // flags it gone.
                if ( !arrow.stuck )
                {
                    Released( arrow );
                    anyGone = true;
                    continue;
                }

                Transform target = arrow.target;
                if ( target == null ) // arrow planted itself in the ground if its not on a unit so we leave that part alone then
                {
                    // A ground arrow that was parked earlier is woken and left running from then
                    // on.
                    if ( info.isParked )
                    {
                        arrow.enabled = true;
                        info.isParked = false;
                        parkedCount--;
                    }
                    continue;
                }

                Rigidbody rig = arrow.targetRig;

                // a parked arrow wakes up as soon as its target moves or the throttle is turned off
                if ( info.isParked )
                {
                    // With a rigidbody, waking follows the physics sleep state; without one, any
                    // change in the target pose counts. Turning the throttle off wakes it as well.
                    if ( !throttle || ( rig != null ? !rig.IsSleeping() : DidTargetMove( info, target ) ) )
                    {
                        arrow.enabled = true;
                        info.isParked = false;
                        info.stuckAtFrame = SkipMath.currentFrame;
                        parkedCount--;
                    }
                    continue;
                }

                // A new or just-woken arrow gets 20 frames before it can park. Since slices come
                // round every 8 frames, the first real check can land up to 7 frames later.
                if ( !throttle || SkipMath.currentFrame - info.stuckAtFrame < FramesToSettle ) continue;

                // the arrow must be stuck hard or have almost no velocity left before we park it
                bool settled = arrow.hardStick || IsVelocityTiny( arrow );

                // some targets never get a rigidbody so we look at whether they moved instead
                bool targetStill = rig != null ? rig.IsSleeping() : !DidTargetMove( info, target );
                // When the rigidbody decides, the pose is still recorded so lastPosition and
                // lastRotation stay current.
                if ( rig != null ) DidTargetMove( info, target );
                if ( settled && targetStill)
                {
                    // Disabling the component stops its update callbacks; every wake path above
                    // enables it again.
                    arrow.enabled = false;
                    info.isParked = true;
                    parkedCount++;
                }
            }

            slice = ( slice + 1 ) % Slices;
            // Gone entries are removed in one pass after the loop, so the indexes used above stay
            // valid.
            if ( anyGone ) tracked.RemoveAll( x => x.isGone );
        }
    }

    // starts keeping track of arrows when they stick
    [HarmonyPatch( typeof( ProjectileStick ), "Stick" )]
    internal static class TrackStuckArrow
    {
        private static void Postfix( ProjectileStick __instance )
        {
            StuckArrowSleep.Stuck( __instance );
        }
    }

    // and lets go again if the game pulls it out of the ground again
    [HarmonyPatch( typeof( ProjectileStick ), "Release" )]
    internal static class ReleaseStuckArrow
    {
        private static void Postfix( ProjectileStick __instance )
        {
            StuckArrowSleep.Released( __instance );
        }
    }

    // stops the game from spawning tons of sparks and dust puffs mid big messy battle: only purely visual hit prefabs get skipped,
    // once the per frame budget is used up or when theyre too far from the camera
    internal static class HitEffectLimit
    {
        private static readonly Dictionary< int, byte > kinds = new Dictionary< int, byte >(); // instance id -> 1 only visual so safe to skip, 2 has other stuff so never skip
        /// <summary>
        /// The frame the budget counter belongs to; the counter resets the first time a new frame
        /// asks.
        /// </summary>
        private static int lastFrame = -1;
        private static int used;

        /// <summary>
        /// Matched by simple type name, so any class with one of these names counts as visual.
        /// </summary>
        private static readonly HashSet< string > visualNames = new HashSet< string >
        {
            "Transform", "ParticleSystem", "ParticleSystemRenderer", "TrailRenderer", "LineRenderer", "MeshFilter", "MeshRenderer", "SpriteRenderer", "Light", "AudioSource"
        };

        private static bool IsVisual( Component component )
        {
            // A null component counts as visual.
            if ( component == null ) return true;
            Type type = component.GetType();

            if ( visualNames.Contains( type.Name ) ) return true;
            // a remove after seconds only counts as visual if it doesnt spawn anything else
            if ( type.Name == "RemoveAfterSeconds" )
            {
                // This reflection runs once per prefab, because GetKind caches the prefab's
                // kind.
                FieldInfo objectToSpawnField = AccessTools.Field( type, "objectToSpawn" );
                if ( objectToSpawnField == null ) return true;
                // A value that is not a Unity object, is unset, or is destroyed counts as nothing
                // spawned, so the component stays visual.
                return objectToSpawnField.GetValue( component ) as UnityEngine.Object == null;
            }
            return false;
        }

        private static byte GetKind( GameObject prefab )
        {
            int id = prefab.GetInstanceID();
            byte kind;
            if ( kinds.TryGetValue( id, out kind ) ) return kind;
            kind = 1;
            // Inactive children are included, and one non-visual component anywhere marks the
            // prefab as kind 2.
            Component[] components = prefab.GetComponentsInChildren< Component >( true );
            foreach ( Component component in components )
            {
                if ( !IsVisual( component ) )
                {
                    kind = 2;
                    break;
                }
            }

            // The culling mode is changed on the prefab itself, so every later instance inherits
            // it. Because the kind is cached, this runs once per prefab.
            if ( kind == 1 && ModConfig.hitEffectOffscreenPause.Value )
            {
                // particles that always simulate get switched to pause when off screen
                foreach ( ParticleSystem particles in prefab.GetComponentsInChildren< ParticleSystem >( true ) )
                {
                    ParticleSystem.MainModule main = particles.main;
                    if ( main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate )
                        main.cullingMode = ParticleSystemCullingMode.Pause;
                }
            }

            kinds[ id ] = kind;
            return kind;
        }

        // returns true if this spawn should simply just be skippeddddd
        public static bool ShouldSkip( GameObject prefab, Vector3 position )
        {
            if ( !ModConfig.hitEffectLimit.Value || prefab == null ) return false;

            // Prefabs with gameplay components always spawn and never use the budget.
            if ( GetKind( prefab ) != 1 ) return false;

            if ( Time.frameCount != lastFrame )
            {
                lastFrame = Time.frameCount;
                used = 0;
            }

            // With a budget of 10, the 11th visual spawn in a frame is skipped.
            if ( used >= ModConfig.hitEffectLimitAmount.Value ) return true; // too many this frame

            // too far away so skipped
            Vector3 campos;
            // Without a camera position the distance test is skipped, and the spawn goes ahead
            // against the budget.
            if ( CameraCache.TryGetPosition( out campos ) )
            {
                float maxDistance = ModConfig.hitEffectLimitDistance.Value;
                if ( ( position - campos ).sqrMagnitude > maxDistance * maxDistance ) return true;
            }

            // Only spawns that actually happen use the budget; skips for distance or budget do
            // not.
            used++;
            return false;
        }
    }

    // skips the hit effect spawn when the limiter says so
    [HarmonyPatch( typeof( ProjectileHit ), "Spawn" )]
    internal static class HitSpawnLimit
    {
        private static bool Prefix( ProjectileHit __instance, ObjectToSpawn objectToSpawn, ref bool ___spawned )
        {
            // Only entries with a prefab and a particleID of -1 are considered; all others go
            // straight to the original.
            if ( objectToSpawn == null || objectToSpawn.objectToSpawn == null || objectToSpawn.particleID != -1 ) return true;
            if ( !HitEffectLimit.ShouldSkip( objectToSpawn.objectToSpawn, __instance.transform.position ) ) return true;

            // same bookkeeping the original does, so a lot closer
            if ( objectToSpawn.spawnOnce && ___spawned ) return false;
            // A spawnOnce entry that already fired returns above, and one that has not is marked
            // spawned here so it will not try again.
            if ( objectToSpawn.spawnOnce ) ___spawned = true;
            // When destroy is false, the hit object stays alive after the skipped spawn.
            if ( !objectToSpawn.destroy ) return false;

            // a pooled one goes back to its pool, if youre not pooled its plain destroyed
            if ( __instance.IsManagedByPool )
            {
                // A pooled hit is handed back through its ReleaseSelf delegate when one is set,
                // and the Reset patch re-tracks it when it is reused.
                if ( __instance.ReleaseSelf != null ) __instance.ReleaseSelf();
            }
            else UnityEngine.Object.Destroy( __instance.gameObject );
            return false;
        }
    }
}
