/*
 * One behaviour runs all of the mod's per-frame work from Update. It first calls
 * skipmathhh.heynewframeee, then ticks the effect culler and the arrow parker, smooths the frame
 * time and handles hotkeys. Every 30th frame it also ticks corpsestiffennn, rechecks the physics
 * rate and rebuilds the hud text. The same file holds the patches this work serves: farmovezzzz
 * runs projectile flight less often at range, arrowparkinglottt disables settled stuck arrows and
 * wakes them when their target moves, and hitfxlimitzzz drops purely visual hit prefabs over a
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
    internal sealed class fxrunnerrr : MonoBehaviour
    {
        /// <summary>
        /// Starting at -9999 makes the first boltrunninn call do a real lookup.
        /// </summary>
        private static int lastboltcheckframezzz = -9999;
        /// <summary>
        /// The fixed step in effect when the swap began, which backtoorigg restores; it only
        /// matters while swappedzzz is true.
        /// </summary>
        private float origfixedzzz;
        private bool swappedzzz;
        /// <summary>
        /// Moving average of frame time in ms. It starts at 16 so the hud opens near 60 fps instead
        /// of dividing by zero.
        /// </summary>
        private float msbutsmoothhh = 16f;
        private string whatthehudsayzzz = "";
        /// <summary>
        /// Raw frame times for one benchmark run; a capacity of 4096 covers 20 seconds at about 200
        /// fps before the list has to grow.
        /// </summary>
        private readonly List< float > benchframetimesss = new List< float >( 4096 );
        private static Type bolttypezzz;
        private static bool boltlookedzzz;
        private static bool lastboltanswerzzz;

        private bool hudisonnn;

        /// <summary>
        /// A run lasts from the key press until 20 real seconds later, and the peak fields below
        /// are reset each time one starts.
        /// </summary>
        private bool benchisrunninn;
        private float whenbenchstarteddd;
        private int benchpeaktrailsss;
        private long benchtrailsumzzz;
        private int benchpeakunitsss;
        private int benchpeakarrowsss;
        private int benchpeakparkedd;
        private int benchpeakcorpsesss;

        // update + onGUI are cheap so u dont need to worry about that still feels cracked:
        private void Update()
        {
            // Called ahead of the two ticks below, which read skipmathhh.framenowww.
            skipmathhh.heynewframeee();
            fxcullstuff.tickk();
            arrowparkinglottt.tickk();

            // Unscaled time, so slow motion or a paused time scale does not distort the fps
            // readings.
            float msbuttzzz = Time.unscaledDeltaTime;
            // Each frame moves the average 5% toward the new sample: at a 16 ms average, one 36 ms
            // frame lifts it to 17 ms.
            msbutsmoothhh = Mathf.Lerp( msbutsmoothhh, msbuttzzz * 1000f, 0.05f );

            didanykeygetpressedd( msbuttzzz);

            // The slower work below runs on one frame in 30, about twice a second at 60 fps.
            if ( Time.frameCount % 30 != 0 ) return;

            corpsestiffennn.tickk();

            physratecheckk();

            if ( hudisonnn ) makehudtexttt();
        }

        // everything the hotkeys do live in here so the rest of update() is easier to follow
        private void didanykeygetpressedd( float msbuttzzz )
        {
            if ( Input.GetKeyDown( modconfiggg.statskeyzzz.Value ) )
                hudisonnn = !hudisonnn;

            // Pressing the key again during a run is ignored; it does not restart the run.
            if ( Input.GetKeyDown( modconfiggg.fpstestkeyzzz.Value ) && !benchisrunninn )
            {
                benchisrunninn = true;
                whenbenchstarteddd = Time.realtimeSinceStartup;
                benchframetimesss.Clear();
                benchpeaktrailsss = 0;
                benchtrailsumzzz = 0;
                benchpeakunitsss = 0;
                benchpeakarrowsss = 0;
                benchpeakparkedd = 0;
                benchpeakcorpsesss = 0;
                if ( safepatcherzzz.logzzz != null )
                    safepatcherzzz.logzzz.LogMessage( "mfps benchmark 20secs started. units=" + battleweightstuff.howmanydudesrightnowzzz() + " trails=" + istrailbatchingggghh.howmanylivezzz() + " arrows=" + arrowparkinglottt.howmanyarrowswatcheddd() + " frozencorpses=" + corpsestiffennn.howmanyfrozennn() );
            }

            if ( !benchisrunninn ) return;

            // Every frame of the run adds a sample, the starting frame included.
            benchframetimesss.Add( msbuttzzz * 1000f );
            // The trail count is summed every frame so the final log can show an average next to
            // the peak.
            int trailnowzzz = istrailbatchingggghh.howmanylivezzz();
            benchtrailsumzzz += trailnowzzz;
            benchpeaktrailsss = Mathf.Max( benchpeaktrailsss, trailnowzzz );
            benchpeakunitsss = Mathf.Max( benchpeakunitsss, battleweightstuff.howmanydudesrightnowzzz() );
            benchpeakarrowsss = Mathf.Max( benchpeakarrowsss, arrowparkinglottt.howmanyarrowswatcheddd() );
            benchpeakparkedd = Mathf.Max( benchpeakparkedd, arrowparkinglottt.howmanyarrowsparkeddd() );
            benchpeakcorpsesss = Mathf.Max( benchpeakcorpsesss, corpsestiffennn.howmanyfrozennn() );

            // Wall-clock time, so the run lasts 20 real seconds whatever the time scale.
            if ( Time.realtimeSinceStartup - whenbenchstarteddd < 20f ) return;

            benchisrunninn = false;
            // Sorted ascending, so the slowest frames sit at the end of the list.
            benchframetimesss.Sort();
            float sumzzz = 0f;
            for ( int zz = 0; zz < benchframetimesss.Count; zz++ ) sumzzz += benchframetimesss[ zz ];
            float avgzzz = sumzzz / Mathf.Max( 1, benchframetimesss.Count );
            // The 1% low is the mean of the slowest hundredth of the frames, at least one frame:
            // 2400 samples average the last 24 after sorting.
            int tailzzz = Mathf.Max( 1, benchframetimesss.Count / 100 );
            float tailsumzzz = 0f;
            for ( int zz = benchframetimesss.Count - tailzzz; zz < benchframetimesss.Count; zz++ )
                tailsumzzz += benchframetimesss[ zz ];
            float slow1zzz = tailsumzzz / tailzzz;
            if ( safepatcherzzz.logzzz != null )
                safepatcherzzz.logzzz.LogMessage( "mfps benchmark end :D. framess=" + benchframetimesss.Count + " average=" + avgzzz.ToString( "F2" ) + "ms (" + ( 1000f / avgzzz ).ToString( "F1" ) + " fps) 1%low=" + slow1zzz.ToString( "F2" ) + "ms (" + ( 1000f / slow1zzz ).ToString( "F1" ) + " fps) units=" + battleweightstuff.howmanydudesrightnowzzz() + " mult=" + skipmathhh.howmuchharderrr.ToString( "F1" ) + " physHz=" + ( 1f / Time.fixedDeltaTime ).ToString( "F0" ) + " | peakunits=" + benchpeakunitsss + " trails now=" + istrailbatchingggghh.howmanylivezzz() + " peak=" + benchpeaktrailsss + " avg=" + ( (float)benchtrailsumzzz / Mathf.Max( 1, benchframetimesss.Count ) ).ToString( "F1" ) + " arrows peak=" + benchpeakarrowsss + " parkedpeak=" + benchpeakparkedd + " frozencorpsespeak=" + benchpeakcorpsesss + " musclegroups=" + animationbatchh.howmanymusclegroupsss() + " istrailbatchingggg=" + ( modconfiggg.istrailbatchinggggzzz.Value ? "on" : "off" ) );
        }

        private void makehudtexttt()
        {
            // Rebuilt only every 30 frames, so the string concatenation does not happen every
            // frame; OnGUI just draws the cached text.
            whatthehudsayzzz = "Quillon's MoreFPS\n" + ( 1000f / msbutsmoothhh ).ToString( "F0" ) + " fps  " + msbutsmoothhh.ToString( "F1" ) + " ms" + ( benchisrunninn ? "   [BENCHMARKINGGG :D]" : "" ) + "\nunits " + battleweightstuff.howmanydudesrightnowzzz() + ( skipmathhh.tinybattleee ? "  (small battle so no throttle)" : "  throttling :O x" + skipmathhh.howmuchharderrr.ToString( "F1" ) ) + "\nphysics " + ( 1f / Time.fixedDeltaTime ).ToString( "F0" ) + " hz" + ( swappedzzz ? " (30hz swap on)" : "" ) + "\ntrails " + istrailbatchingggghh.howmanylivezzz() + "   frozen arrows " + arrowparkinglottt.howmanyarrowsparkeddd() + "/" + arrowparkinglottt.howmanyarrowswatcheddd() + "\nfrozen corpses :O " + corpsestiffennn.howmanyfrozennn() + "   muscle groups " + animationbatchh.howmanymusclegroupsss();
        }

        private void OnGUI()
        {
            if ( !hudisonnn ) return;
            // The box is 340 pixels wide and starts 348 pixels from the right edge, leaving an
            // 8-pixel margin.
            float xzzz = Screen.width - 348f;
            GUI.Box( new Rect( xzzz, 8f, 340f, 112f ), GUIContent.none );
            GUI.Label( new Rect( xzzz + 6f, 10f, 330f, 108f ), whatthehudsayzzz );
        }

        private void OnDestroy()
        {
            // If the behaviour is destroyed while the swap is active, this puts the original fixed
            // step back.
            backtoorigg();
        }

        // checks if a bolt multiplayer session is running, the answer is cached for 30 frames
        public static bool boltrunninn()
        {
            // Between checks the cached answer is returned: after a lookup on frame 90, frame 100
            // reuses it and frame 120 looks again.
            if ( Time.frameCount - lastboltcheckframezzz < 30 ) return lastboltanswerzzz;
            lastboltcheckframezzz = Time.frameCount;
            lastboltanswerzzz = false;
            try
            {
                if ( !boltlookedzzz )
                {
                    // The type is looked up once. If BoltNetwork is not loaded it stays null, and
                    // every later check returns false.
                    boltlookedzzz = true;
                    bolttypezzz = AccessTools.TypeByName( "BoltNetwork" );
                }

                if ( bolttypezzz == null ) return false;
                // IsRunning is tried as a static property first and then as a static field.
                PropertyInfo propzzz = AccessTools.Property( bolttypezzz, "IsRunning" );
                if ( propzzz != null )
                {
                    lastboltanswerzzz = (bool)propzzz.GetValue( null, null );
                    return lastboltanswerzzz;
                }

                FieldInfo fieldzzz = AccessTools.Field( bolttypezzz, "IsRunning" );
                if ( fieldzzz != null ) lastboltanswerzzz = (bool)fieldzzz.GetValue( null );
            }
            catch ( Exception ) {}

            // Any reflection failure leaves the cached answer at false until the next check.
            return lastboltanswerzzz;
        }

        // the physics rate swap doesnt turn on during multiplayer we just run at the normal rate there
        private void physratecheckk()
        {
            // With the option off or a multiplayer session running, the original rate is restored
            // right away.
            if ( !modconfiggg.physrateswapzzz.Value || boltrunninn() ) {backtoorigg(); return;}

            int dudeszz = battleweightstuff.howmanydudesrightnowzzz();
            int limitzz = modconfiggg.physrateunitszzz.Value;

            // only swap when the physics step is faster than 0.025 so an already slow rate is left alone
            if ( !swappedzzz && dudeszz >= limitzz )
            {
                // Recorded on every attempt. If the step is already 0.025 or slower, no swap
                // happens and swappedzzz stays false, so this check repeats every 30 frames to no
                // effect.
                origfixedzzz = Time.fixedDeltaTime;
                if ( origfixedzzz < 0.025f )
                {
                    // For example, a 0.02 step (50 hz) becomes about 0.0333 (30 hz).
                    Time.fixedDeltaTime = 1f / 30f;
                    swappedzzz = true;
                }
            }
            else if ( swappedzzz && dudeszz < limitzz * 0.8f )
            {
                // The swap ends only below 80% of the threshold: with a limit of 500 it turns on
                // at 500 units and off under 400.
                backtoorigg(); // some hysteresis so it doesnt flicker
            }
        }

        private void backtoorigg()
        {
            if ( !swappedzzz ) return;
            Time.fixedDeltaTime = origfixedzzz;
            swappedzzz = false;
        }
    }

    // skips the flight math on the projectiles which are waaaaay into the distance since the exact arc there doesnt even matter for shooting
    // when it does run it steps all the skipped frames worth of delta time at once
    [HarmonyPatch( typeof( MoveTransform ), "Update" )]
    internal static class farmovezzzz
    {
        /// <summary>
        /// Distances are in world units from the camera and are compared squared below.
        /// </summary>
        private const float midrangeeee = 60f;
        private const float farrangeeee = 130f;
        private const int midskipzzz = 1;
        private const int farskipzzz = 3;

        /// <summary>
        /// The triple-underscore parameters are Harmony's injected private fields of MoveTransform,
        /// and yVelocity is by ref so the write below reaches the instance. Returning false skips
        /// the original Update; returning true lets it run.
        /// </summary>
        private static bool Prefix( MoveTransform __instance, bool ___didStart, bool ___velocityInitialized, float ___velMultiplier, ref float ___yVelocity )
        {
            // Before didStart, with the option off, or in a tiny battle, the original method runs
            // unchanged.
            if ( !configcacheframeyyy.farmovethrottlezzz || !___didStart || skipmathhh.tinybattleee ) return true;
            Vector3 camposzzz;
            if ( !cameraaaaaa.tryposss( out camposzzz ) ) return true;

            Transform trzz = __instance.transform;
            float dsqrzzz = ( trzz.position - camposzzz ).sqrMagnitude;
            int skipzzz = 0;
            // Beyond 130 units the base skip is 3, and between 60 and 130 it is 1; both go through
            // skipmathhh.scaleitupppzzz. Under 60 units, or when the scaled result is 0, the
            // original runs.
            if ( dsqrzzz > farrangeeee * farrangeeee ) skipzzz = skipmathhh.scaleitupppzzz( farskipzzz );
            else if ( dsqrzzz > midrangeeee * midrangeeee ) skipzzz = skipmathhh.scaleitupppzzz( midskipzzz );
            if ( skipzzz == 0 ) return true;
            // On a skipped frame neither the original nor this code moves the projectile.
            if ( skipmathhh.shouldiskipp( __instance, skipzzz ) ) return false;

            // The step that does run covers skipzzz + 1 frames of time: with a skip of 3 and a
            // deltaTime of 0.01, it integrates 0.04 at once.
            float dtzzz = Time.deltaTime * ( skipzzz + 1 );
            // The cap scales the same way, so the 0.02 limit per frame becomes 0.08 with a skip of
            // 3.
            if ( __instance.UseCappedDeltaTime )
                dtzzz = Mathf.Clamp( dtzzz, 0f, 0.02f * ( skipzzz + 1 ) );

            // this is basically copied from the original method but accumulate dt
            __instance.velocity += dtzzz * __instance.gravity * Vector3.down;
            // Gravity changes the velocity before the move, so the whole accumulated step uses the
            // updated velocity. Without an initialized velocity, only the velocity changes and the
            // projectile stays put.
            if ( ___velocityInitialized )
                trzz.position += __instance.velocity * dtzzz * ___velMultiplier;

            // Drag of 0.01 or less in magnitude is ignored. With useYDrag off, the vertical part
            // keeps its value and only x and z shrink.
            if ( Math.Abs( __instance.drag ) > 0.01f )
            {
                Vector3 velzzz = __instance.velocity;
                ___yVelocity = __instance.useYDrag ? velzzz.y - velzzz.y * dtzzz * __instance.drag : velzzz.y;
                __instance.velocity = new Vector3( velzzz.x - velzzz.x * dtzzz * __instance.drag, ___yVelocity, velzzz.z - velzzz.z * dtzzz * __instance.drag );
            }

            // Faces the projectile along its new velocity.
            if ( __instance.rotationFollowVelocity )
                trzz.rotation = Quaternion.LookRotation( __instance.velocity );

            return false;
        }
    }

    // one of these per arrow currently tracked
    internal sealed class arrowinfooo
    {
        /// <summary>
        /// The arrow component itself; it compares equal to null once Unity destroys it.
        /// </summary>
        public ProjectileStick arrowwww;
        public int arrowidd;
        /// <summary>
        /// The frame the arrow last stuck or woke, counted in skipmathhh.framenowww; it cannot park
        /// until 20 frames after this.
        /// </summary>
        public int stuckatframee;
        public bool isparkedd;
        /// <summary>
        /// The target pose from the last didtargetmovee call, used to spot movement when the target
        /// has no rigidbody.
        /// </summary>
        public Vector3 lastposs;
        public Quaternion lastrotzzz;
        /// <summary>
        /// Set once the arrow is released or destroyed; the list drops the entry at the end of a
        /// tick that found any such entry.
        /// </summary>
        public bool isgonee;
    }

    // makes stuck arrows eh um ssleep
    internal static class arrowparkinglottt
    {
        /// <summary>
        /// With 8 slices, each arrow is checked every 8 frames: 400 tracked arrows means about 50
        /// checks a frame.
        /// </summary>
        private const int slicesss = 8;
        private const int framestosettlee = 20;
        /// <summary>
        /// A squared speed limit: 0.0004 is a speed below 0.02.
        /// </summary>
        private const float settledddd = 0.0004f;
        private static readonly List< arrowinfooo > allarrowtrackerss = new List< arrowinfooo >();
        /// <summary>
        /// Maps instance id to entry, so the stick and release patches find an arrow without a
        /// scan. An entry leaves this map as soon as it is gone but stays in the list until swept.
        /// </summary>
        private static readonly Dictionary< int, arrowinfooo > arrowbyidd = new Dictionary< int, arrowinfooo >();
        private static int slicezzz;
        /// <summary>
        /// Every path that changes an isparkedd flag adjusts this count with it.
        /// </summary>
        private static int parkedcountt;

        // reads the private velocity of the arrow so we know if it came to rest
        private static AccessTools.FieldRef< ProjectileStick, Vector3 > getarrowvelocityyy;
        private static bool madethevelrefff;

        public static int howmanyarrowsparkeddd() { return parkedcountt; }
        public static int howmanyarrowswatcheddd() { return allarrowtrackerss.Count; }

        private static bool isvelocitytinyy( ProjectileStick arrowwww )
        {
            if ( !madethevelrefff )
            {
                madethevelrefff = true;
                try { getarrowvelocityyy = AccessTools.FieldRefAccess< ProjectileStick, Vector3 >( "velocity" ); }
                catch ( Exception ) { getarrowvelocityyy = null; }
            }
            return getarrowvelocityyy != null && getarrowvelocityyy( arrowwww ).sqrMagnitude < settledddd;
        }

        public static void arrowarrivedd( ProjectileStick arrowwww )
        {
            // A newly stuck arrow is always enabled, which also undoes a park if the same arrow
            // sticks again.
            arrowwww.enabled = true;
            int idzzz = arrowwww.GetInstanceID();
            arrowinfooo infzzz;
            // Sticking again resets the settle timer of a tracked arrow instead of adding a
            // duplicate.
            if ( arrowbyidd.TryGetValue( idzzz, out infzzz ) )
            {
                if ( infzzz.isparkedd ) parkedcountt--;
                infzzz.isparkedd = false;
                infzzz.stuckatframee = skipmathhh.framenowww;
                return;
            }

            infzzz = new arrowinfooo();
            infzzz.arrowwww = arrowwww;
            infzzz.arrowidd = idzzz;
            infzzz.stuckatframee = skipmathhh.framenowww;
            arrowbyidd[ idzzz ] = infzzz;
            allarrowtrackerss.Add( infzzz );
        }

        public static void arrowlefttt( ProjectileStick arrowwww )
        {
            int idzzz = arrowwww.GetInstanceID();
            arrowinfooo infzzz;
            if ( !arrowbyidd.TryGetValue( idzzz, out infzzz ) ) return;

            if ( infzzz.isparkedd ) parkedcountt--;
            infzzz.isparkedd = false;
            // Only flagged here, so the list is not changed while tickk may be iterating it; tickk
            // sweeps it later.
            infzzz.isgonee = true;
            arrowbyidd.Remove( idzzz );
            // turn it back on so a released arrow isnt left disabled
            if ( arrowwww != null ) arrowwww.enabled = true;
        }

        // wakes every parked arrow back up
        public static void wakeallarrowsss()
        {
            for ( int zz = 0; zz < allarrowtrackerss.Count; zz++ )
            {
                arrowinfooo infzzz = allarrowtrackerss[ zz ];
                if ( infzzz.arrowwww != null ) infzzz.arrowwww.enabled = true;
                infzzz.isparkedd = false;
            }

            // Every flag was just cleared, so the count is set straight to zero.
            parkedcountt = 0;
        }

        private static bool didtargetmovee( arrowinfooo entzzz, Transform targetzzz )
        {
            Vector3 posszz = targetzzz.position;
            Quaternion rotzz = targetzzz.rotation;
            // Unity's == on vectors and quaternions allows a tiny tolerance, so only real motion
            // counts. The stored pose is overwritten either way.
            bool movedzzz = posszz != entzzz.lastposs || rotzz != entzzz.lastrotzzz;
            entzzz.lastposs = posszz;
            entzzz.lastrotzzz = rotzz;
            return movedzzz;
        }

        // checks an eighth of the tracked arrows per frame, parks the settled ones and wakes the ones whose target moved
        public static void tickk()
        {
            if ( allarrowtrackerss.Count == 0 ) return;
            bool throttleezzz = configcacheframeyyy.stickthrottlezzz;
            bool anygonezzz = false;

            for ( int zz = slicezzz; zz < allarrowtrackerss.Count; zz += slicesss )
            {
                arrowinfooo infzzz = allarrowtrackerss[ zz ];

                if ( infzzz.isgonee )
                {
                    anygonezzz = true;
                    continue;
                }

                ProjectileStick arrowwww = infzzz.arrowwww;

                // The arrow was destroyed, so its entry is unparked, removed from the map and
                // flagged for the sweep.
                if ( arrowwww == null )
                {
                    if ( infzzz.isparkedd ) parkedcountt--;
                    infzzz.isparkedd = false;
                    infzzz.isgonee = true;
                    arrowbyidd.Remove( infzzz.arrowidd );
                    anygonezzz = true;
                    continue;
                }

                // An arrow that is no longer stuck is handled as released, which re-enables it and
                // flags it gone.
                if ( !arrowwww.stuck )
                {
                    arrowlefttt( arrowwww );
                    anygonezzz = true;
                    continue;
                }

                Transform targetzz = arrowwww.target;
                if ( targetzz == null ) // arrow planted itself in the ground if its not on a unit so we leave that part alone then
                {
                    // A ground arrow that was parked earlier is woken and left running from then
                    // on.
                    if ( infzzz.isparkedd )
                    {
                        arrowwww.enabled = true;
                        infzzz.isparkedd = false;
                        parkedcountt--;
                    }
                    continue;
                }

                Rigidbody rigzz = arrowwww.targetRig;

                // a parked arrow wakes up as soon as its target moves or the throttle is turned off
                if ( infzzz.isparkedd )
                {
                    // With a rigidbody, waking follows the physics sleep state; without one, any
                    // change in the target pose counts. Turning the throttle off wakes it as well.
                    if ( !throttleezzz || ( rigzz != null ? !rigzz.IsSleeping() : didtargetmovee( infzzz, targetzz ) ) )
                    {
                        arrowwww.enabled = true;
                        infzzz.isparkedd = false;
                        infzzz.stuckatframee = skipmathhh.framenowww;
                        parkedcountt--;
                    }
                    continue;
                }

                // A new or just-woken arrow gets 20 frames before it can park. Since slices come
                // round every 8 frames, the first real check can land up to 7 frames later.
                if ( !throttleezzz || skipmathhh.framenowww - infzzz.stuckatframee < framestosettlee ) continue;

                // the arrow must be stuck hard or have almost no velocity left before we park it
                bool solidzzz = arrowwww.hardStick || isvelocitytinyy( arrowwww );

                // some targets never get a rigidbody so we look at whether they moved instead
                bool bodyzzz = rigzz != null ? rigzz.IsSleeping() : !didtargetmovee( infzzz, targetzz );
                // When the rigidbody decides, the pose is still recorded so lastposs and
                // lastrotzzz stay current.
                if ( rigzz != null ) didtargetmovee( infzzz, targetzz );
                if ( solidzzz && bodyzzz)
                {
                    // Disabling the component stops its update callbacks; every wake path above
                    // enables it again.
                    arrowwww.enabled = false;
                    infzzz.isparkedd = true;
                    parkedcountt++;
                }
            }

            slicezzz = ( slicezzz + 1 ) % slicesss;
            // Gone entries are removed in one pass after the loop, so the indexes used above stay
            // valid.
            if ( anygonezzz ) allarrowtrackerss.RemoveAll( x => x.isgonee );
        }
    }

    // starts keeping track of arrows when they stick
    [HarmonyPatch( typeof( ProjectileStick ), "Stick" )]
    internal static class arrowgotstuckzzz
    {
        private static void Postfix( ProjectileStick __instance )
        {
            arrowparkinglottt.arrowarrivedd( __instance );
        }
    }

    // and lets go again if the game pulls it out of the ground again
    [HarmonyPatch( typeof( ProjectileStick ), "Release" )]
    internal static class arrowletgozzz
    {
        private static void Postfix( ProjectileStick __instance )
        {
            arrowparkinglottt.arrowlefttt( __instance );
        }
    }

    // stops the game from spawning tons of sparks and dust puffs mid big messy battle: only purely visual hit prefabs get skipped,
    // once the per frame budget is used up or when theyre too far from the camera
    internal static class hitfxlimitzzz
    {
        private static readonly Dictionary< int, byte > kindzzz = new Dictionary< int, byte >(); // instance id -> 1 only visual so safe to skip, 2 has other stuff so never skip
        /// <summary>
        /// The frame the budget counter belongs to; the counter resets the first time a new frame
        /// asks.
        /// </summary>
        private static int lastframeee = -1;
        private static int usedddd;

        /// <summary>
        /// Matched by simple type name, so any class with one of these names counts as visual.
        /// </summary>
        private static readonly HashSet< string > visualnameszzz = new HashSet< string >
        {
            "Transform", "ParticleSystem", "ParticleSystemRenderer", "TrailRenderer", "LineRenderer", "MeshFilter", "MeshRenderer", "SpriteRenderer", "Light", "AudioSource"
        };

        private static bool visualtypeee( Component compzzz )
        {
            // A null component counts as visual.
            if ( compzzz == null ) return true;
            Type typezzz = compzzz.GetType();

            if ( visualnameszzz.Contains( typezzz.Name ) ) return true;
            // a remove after seconds only counts as visual if it doesnt spawn anything else
            if ( typezzz.Name == "RemoveAfterSeconds" )
            {
                // This reflection runs once per prefab, because prepprefabbb caches the prefab's
                // kind.
                FieldInfo objecttospawnfieldzzz = AccessTools.Field( typezzz, "objectToSpawn" );
                if ( objecttospawnfieldzzz == null ) return true;
                // A value that is not a Unity object, is unset, or is destroyed counts as nothing
                // spawned, so the component stays visual.
                return objecttospawnfieldzzz.GetValue( compzzz ) as UnityEngine.Object == null;
            }
            return false;
        }

        private static byte prepprefabbb( GameObject prefabzzz )
        {
            int idzzz = prefabzzz.GetInstanceID();
            byte kindzz;
            if ( kindzzz.TryGetValue( idzzz, out kindzz ) ) return kindzz;
            kindzz = 1;
            // Inactive children are included, and one non-visual component anywhere marks the
            // prefab as kind 2.
            Component[] partszz = prefabzzz.GetComponentsInChildren< Component >( true );
            foreach ( Component compzzz in partszz )
            {
                if ( !visualtypeee( compzzz ) )
                {
                    kindzz = 2;
                    break;
                }
            }

            // The culling mode is changed on the prefab itself, so every later instance inherits
            // it. Because the kind is cached, this runs once per prefab.
            if ( kindzz == 1 && modconfiggg.hitfxpausezzz.Value )
            {
                // particles that always simulate get switched to pause when off screen
                foreach ( ParticleSystem psss in prefabzzz.GetComponentsInChildren< ParticleSystem >( true ) )
                {
                    ParticleSystem.MainModule mainnn = psss.main;
                    if ( mainnn.cullingMode == ParticleSystemCullingMode.AlwaysSimulate )
                        mainnn.cullingMode = ParticleSystemCullingMode.Pause;
                }
            }

            kindzzz[ idzzz ] = kindzz;
            return kindzz;
        }

        // returns true if this spawn should simply just be skippeddddd
        public static bool shouldskippp( GameObject prefabzzz, Vector3 posss )
        {
            if ( !modconfiggg.hitfxlimitzzzz.Value || prefabzzz == null ) return false;

            // Prefabs with gameplay components always spawn and never use the budget.
            if ( prepprefabbb( prefabzzz ) != 1 ) return false;

            if ( Time.frameCount != lastframeee )
            {
                lastframeee = Time.frameCount;
                usedddd = 0;
            }

            // With a budget of 10, the 11th visual spawn in a frame is skipped.
            if ( usedddd >= modconfiggg.hitfxbudgetzzz.Value ) return true; // too many this frame

            // too far away so skipped
            Vector3 campos;
            // Without a camera position the distance test is skipped, and the spawn goes ahead
            // against the budget.
            if ( cameraaaaaa.tryposss( out campos ) )
            {
                float distskipzzz = modconfiggg.hitfxdistzzz.Value;
                if ( ( posss - campos ).sqrMagnitude > distskipzzz * distskipzzz ) return true;
            }

            // Only spawns that actually happen use the budget; skips for distance or budget do
            // not.
            usedddd++;
            return false;
        }
    }

    // skips the hit effect spawn when the limiter says so
    [HarmonyPatch( typeof( ProjectileHit ), "Spawn" )]
    internal static class hitspawnlimitzzz
    {
        private static bool Prefix( ProjectileHit __instance, ObjectToSpawn objectToSpawn, ref bool ___spawned )
        {
            // Only entries with a prefab and a particleID of -1 are considered; all others go
            // straight to the original.
            if ( objectToSpawn == null || objectToSpawn.objectToSpawn == null || objectToSpawn.particleID != -1 ) return true;
            if ( !hitfxlimitzzz.shouldskippp( objectToSpawn.objectToSpawn, __instance.transform.position ) ) return true;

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
