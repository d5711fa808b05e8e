/*
 * Speeds up a battle game by skipping some calls of its per-unit and AI-system methods. Awake
 * binds every setting, copies the values into static fields, applies each Harmony patch class on
 * its own and creates a runner object that survives scene loads. Each prefix returns false on the
 * frames it wants to skip and true to let the game's method run. The foot and health bar prefixes
 * pick a skip count from the squared camera distance, while the AI-system prefixes count calls.
 * Both scale that count by a multiplier from battle size, which is read from SkipMath, and the
 * unit count behind it is refreshed only every 30 frames. All throttling stops while
 * SkipMath.tinyBattle is true, and that is its starting value.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABC;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace myfpsmodd
{

/// <summary>
/// the same id string is passed to Harmony in Awake, so the patches carry the plugin's id.
/// </summary>
[BepInPlugin("lanretro.morefps", "More FPS", "1.5.0")]
public class Plugin : BaseUnityPlugin
{
        /// <summary>
        /// the order matters: the entries must be bound before HookUpAllSettings reads them, and
        /// the cached fields are filled before any patch can run a prefix that reads them. The
        /// logger is set before patching so failures during patching can be logged.
        /// </summary>
        void Awake()
    {
        // fills every ConfigEntry field of ModConfig. Until this runs they are null, and any
        // .Value read on them would throw.
        ModConfig.Bind(base.Config);
        // copies the current values into ConfigCache and subscribes to later changes, so
        // edits made in game reach the prefixes without a restart.
        ConfigCache.HookUpAllSettings();

        SafePatcher.log = base.Logger;
        // patching happens class by class inside PatchEverything, so one class that fails only
        // loses its own patch.
        SafePatcher.PatchEverything(new Harmony("lanretro.morefps"));

        GameObject runnerObject = new GameObject("fxrunnerrr");
        // without DontDestroyOnLoad the runner would be destroyed at the next scene change along
        // with its component.
        Object.DontDestroyOnLoad(runnerObject);
        runnerObject.AddComponent<FrameRunner>();
    }
}



// patches each class separately so if one is weird it skips that one instead of everything
internal static class SafePatcher
{
    /// <summary>
    /// stays null until Awake sets it, and PatchEverything checks for null before logging, so
    /// patching without a logger just skips failures silently.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource log;

    /// <summary>
    /// walks every type in this assembly and calls PatchAll on each one marked with HarmonyPatch.
    /// It catches errors per class, so a bad target method in one class doesn't stop the rest from
    /// being patched.
    /// </summary>
    public static void PatchEverything(HarmonyLib.Harmony harmony)
    {
        System.Type[] types;
        try
        {
            // GetTypes throws ReflectionTypeLoadException if any type in the assembly fails to
            // load. The exception's Types array still holds the types that loaded, with null in
            // the slots that didn't.
            types = typeof(SafePatcher).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException loadError)
        {
            // if one mod class is broken unity throws this  in there then null class that makes patching everything stop
            // take the ones that aint null and use them
            types = loadError.Types;
        }

        for (int i = 0; i < types.Length; i++)
        {
            System.Type patchClass = types[i];
            // nulls come from the exception path above, one for each type that failed to load.
            if (patchClass == null)
            {
                continue;
            }

            // dont patch helpers or anything else . only actual patch classes and stuff aand things and yadayadadada
            if (!patchClass.IsDefined(typeof(HarmonyPatch), true))
            {
                continue;
            }

            try
            {
                // PatchAll on a single type applies only the patches declared on that class, not
                // the whole assembly.
                harmony.PatchAll(patchClass);
            }
            catch (System.Exception error)
            {
                // one classe breaks gets skipped instead  of the whole plugin dying
                // tell you what got skipped and the real error grr
                if (log != null)
                {
                    // the exception is appended as a string, so the log shows its type, message
                    // and stack trace.
                    log.LogError("nimbo's very cool mroe fps  optimization " + patchClass.Name + " did nto work :( and got skipped like that one guy in regular show: " + error);
                }
            }
        }
    }
}


/// <summary>
/// every user setting as a BepInEx ConfigEntry. Some prefixes read .Value here directly, while most
/// read the plain copies kept in ConfigCache.
/// </summary>
internal static class ModConfig
{
    // the boolean settign things cuz it needs to be
    public static BepInEx.Configuration.ConfigEntry<bool> footIkThrottle;
    public static BepInEx.Configuration.ConfigEntry<bool> healthbarSlow;
    public static BepInEx.Configuration.ConfigEntry<bool> pathfindingSlow;
    public static BepInEx.Configuration.ConfigEntry<bool> forceBatch;
    public static BepInEx.Configuration.ConfigEntry<bool> visionCheckThrottle;
    public static BepInEx.Configuration.ConfigEntry<bool> targetSearchSlow;
    public static BepInEx.Configuration.ConfigEntry<bool> corpseSolver;
    public static BepInEx.Configuration.ConfigEntry<bool> dynamicOptimize;
    public static BepInEx.Configuration.ConfigEntry<bool> blobShadowThrottle;
    public static BepInEx.Configuration.ConfigEntry<bool> skipDeadMuscleForce;
    public static BepInEx.Configuration.ConfigEntry<bool> skipDeadMuscleTorques;
    public static BepInEx.Configuration.ConfigEntry<bool> effectLookCache;
    public static BepInEx.Configuration.ConfigEntry<bool> explosionRewrite;
    public static BepInEx.Configuration.ConfigEntry<bool> projectileShieldCache;
    public static BepInEx.Configuration.ConfigEntry<bool> hitSoundSpamCap;
    /// <summary>
    /// per-frame cap on starts of the same hit sound. The default of 8 only matters while
    /// hitSoundSpamCap is on.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> hitSoundSpamCapAmount;
    public static BepInEx.Configuration.ConfigEntry<bool> shotSetUpCache;
    public static BepInEx.Configuration.ConfigEntry<bool> raycastTrailBatch;
    public static BepInEx.Configuration.ConfigEntry<bool> spawnTrackerGrowth;
    public static BepInEx.Configuration.ConfigEntry<bool> aggressiveCulling;
    public static BepInEx.Configuration.ConfigEntry<int> cullDistance;
    public static BepInEx.Configuration.ConfigEntry<bool> deadFootIkSkip;

    // hit effect limit
    public static BepInEx.Configuration.ConfigEntry<bool> hitEffectLimit;
    /// <summary>
    /// the budget and distance pair only apply while hitEffectLimit is true. With a budget of 3, at
    /// most three particle hit effects spawn per frame.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> hitEffectLimitAmount;
    public static BepInEx.Configuration.ConfigEntry<int> hitEffectLimitDistance;
    public static BepInEx.Configuration.ConfigEntry<bool> hitEffectOffscreenPause;

    public static BepInEx.Configuration.ConfigEntry<bool> farProjectileSlow;
    public static BepInEx.Configuration.ConfigEntry<bool> stuckProjectileSleep;
    public static BepInEx.Configuration.ConfigEntry<bool> farGunEffects;
    public static BepInEx.Configuration.ConfigEntry<int> farGunEffectsDistance;
    public static BepInEx.Configuration.ConfigEntry<bool> farProjectileEffects;
    public static BepInEx.Configuration.ConfigEntry<int> farProjectileEffectsDistance;
    public static BepInEx.Configuration.ConfigEntry<bool> deadUnitAiSkip;
    public static BepInEx.Configuration.ConfigEntry<bool> dynamicPhysicsRate;
    public static BepInEx.Configuration.ConfigEntry<int> dynamicPhysicsRateUnits;
    /// <summary>
    /// compared with the cached unit count in SkipMath.NewFrame. A count below this value
    /// turns all throttles off.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> throttleMinUnits;

    public static BepInEx.Configuration.ConfigEntry<bool> deadUnitsLeaveAi;
    public static BepInEx.Configuration.ConfigEntry<bool> corpseFreeze;
    public static BepInEx.Configuration.ConfigEntry<int> corpseFreezeDelay;
    public static BepInEx.Configuration.ConfigEntry<bool> corpsesIgnoreCorpses;

    /// <summary>
    /// key codes are stored as enum settings, so the config file holds the key name, such as F3.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> statsKey;
    public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> fpsTestKey;

    /// <summary>
    /// Bind creates each entry with its default, or returns the value already saved in the config
    /// file under the same section and key. Renaming a key therefore starts fresh from the default,
    /// which is why the old dead unit ai skip key is still bound.
    /// </summary>
    public static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        // BOOLEAN SETTINGS
        footIkThrottle = config.Bind("Performance", "Foot ik throttle", true, "far away units' feet update less often. Increases FPS in large battles.");
        healthbarSlow = config.Bind("Performance", "Healthbar slow", true, "far away healthbars update less often. Increases FPS in large battles.");
        pathfindingSlow = config.Bind("Performance", "Pathfinding slow", true, "units pathfind less often. Increases FPS in large battles but may make the AI worse.");
        forceBatch = config.Bind("Performance", "Force batch", true, "forces limb and torque updates into one loop and turns off the individual ones so the game stops calling them. Increases FPS in large battles.");
        visionCheckThrottle = config.Bind("Performance", "Vision check throttle", true, "units check line of sight to target less often. Increases FPS in large battles.");
        targetSearchSlow = config.Bind("Performance", "Target search slow", true, "units attempt to search for new targets less often. Increases FPS in large battles but may make target switching slightly slower.");
        corpseSolver = config.Bind("Performance", "Corpse solver", true, "corpses use less physics solver stuff and sleep sooner. Increases FPS in long battles.");
        dynamicOptimize = config.Bind("Performance", "Dynamic optimize", true, "throttles harder depending on how big the battle is :)");
        blobShadowThrottle = config.Bind("Performance", "Blob shadow throttle", true, "the little shadows under units skip their ground check when the unit has not moved, and far away shadows update less often. Increases FPS in large battles.");
        skipDeadMuscleForce = config.Bind("Performance", "Skip dead muscle force", true, "dead units stop running muscle force updates. Needs Force Batching. Increases FPS in long battles.");
        skipDeadMuscleTorques = config.Bind("Performance", "Skip dead muscle torques", false, "same as above but for torques. needs force batching.");
        effectLookCache = config.Bind("Performance", "Effect look cache", true, "effect hits remember which effect a unit already has instead of searching the whole unit on every hit. increases FPS with lots of bullets/projectiles.");
        explosionRewrite = config.Bind("Performance", "explosion rewrite", true, "explosions cache the unit and healthh lookups of every limb they touch and skip a bunch of unneeded allocs. increases FPS with lots of explosions.");
        projectileShieldCache = config.Bind("Performance", "Projectile shield cache", true, "projectile hits check a by unit list of shields or blocking things instead of searching the limb every hit. a new shield can take up to half a second to be noticed. Increases FPS with many of projectiles.");
        hitSoundSpamCap = config.Bind("Performance", "Hit sound spam cap", true, "caps how many copies of the same hit sound can start in a single frame. audio only. it stacks the same sound anyway. Increases FPS with many of projectiles.");
        hitSoundSpamCapAmount = config.Bind("Performance", "Hit sound spam cap amount", 8, "how many clone of the same sound can start per frame when the cap is enablde. higher is closer to normal game / vanilla.");
        shotSetUpCache = config.Bind("Performance", "Shot set up cache", true, "weapons lok up the parts of a new projectile once per shot instead of searching the projectile again for every part. Increases FPS with lots of multi part projectiles.");
        raycastTrailBatch = config.Bind("Performance", "Raycast trail batc", true, "all projectile ray cast check run as one batch job per frame instead of one job per projectile. the hits are still found one frame later like normal game. Increases FPS with tons of projectiles.");
        spawnTrackerGrowth = config.Bind("Performance", "Spawn tracker growth", true, "the game lists of projectiles grows by doubling instead of by 100 which makes way less arra garbage garbage. reduces lag spikes with lots of projectiles.");

        aggressiveCulling = config.Bind("Performance", "Aggressive culling", false, "projectiles far away from camera check for hits less often. they still hit what they flew through, just a few frames late. high risk high reward.");
        cullDistance = config.Bind("Performance", "Cull distance", 75, "projectiles farther than this many units from camera get extra throttling when aggressive culling is on");
        deadFootIkSkip = config.Bind("Performance", "Dead foot ik skip", true, "dead units dont check the ground with their feet. Increases FPS in long battles.");

        hitEffectLimit = config.Bind("Performance", "Hit effect limit", true, "limits how many particle only hit effects spawn per frame and skips the far away ones. Increases FPS in large battles with lots of hits.");
        hitEffectLimitAmount = config.Bind("Performance", "Hit effect limit amount", 3, "how many hit effects can spawn per frame when the limit is enabled. higher is closer to normal game / vanilla.");
        hitEffectLimitDistance = config.Bind("Performance", "Hit effect distance", 110, "hit effects farther than this many units from camera dont spawn when the limit is enabled");
        hitEffectOffscreenPause = config.Bind("Performance", "Hit effect offscreen pause", true, "particles of hit effects pause when they are offscreen..");

        farProjectileSlow = config.Bind("Performance", "Far projectile slow", true, "far away projectiles move less often but in bigger steps. they still hit what they flew through. Increases FPS with lots of projectiles.");
        stuckProjectileSleep = config.Bind("Performance", "Stuck projectile sleep", true, "projectiles stuck in a unit that stopped moving get turned off and wake back up when the unit moves, can be up to 8 frames late. Increases FPS in long battles with lots of proj.");
        farGunEffects = config.Bind("Performance", "Far gun effects", true, "far away guns dont do muzzle effects, shadows, and lights. customize distance in setting below");
        farGunEffectsDistance = config.Bind("Performance", "Far gun effects distance", 70, "guns farther than this many units from camera lose their effects when far gun effects is enabled");
        farProjectileEffects = config.Bind("Performance", "Far projectile effects", true, "far away projectiles lose their trails and particles. Increases FPS with lots of projectiles.");
        farProjectileEffectsDistance = config.Bind("Performance", "Far projectile effects distance", 70, "projectiles farther than this many units from camera lose their effects n stuff when far particle effects is enabled");

        // i would love to remove the unit sync canceller but it causes some nasty side effects >.< removing it for now
        deadUnitAiSkip = config.Bind("Performance", "Dead unit ai skip", true, "doesnt do anything anymore, kept so old configs still load. look at Dead units leave AI instead.");
        dynamicPhysicsRate = config.Bind("Performance", "Dynamic physics rate", true, "switches to 30 physics updates per second when there are lots of units. Increases FPS in huge battles but the game feels weird sometimes.");
        dynamicPhysicsRateUnits = config.Bind("Performance", "Dynamic physics rate units", 300, "when dynamic physis rate is enabled, it switches on wit hthis many units");
        // with the default 120, a battle of 119 units runs untouched and one of 120 gets
        // throttled. With 0, the check count < 0 is never true, so throttling always runs.
        throttleMinUnits = config.Bind("Performance", "Throttle min units", 120, "under this many units nothing gets throttled because the throttles cost more than they save in small battles. 0 is always throttle like the old version.");

        deadUnitsLeaveAi = config.Bind("Performance", "Dead units leave AI", true, "dead units get taken out of the ai systems so corpses stop pathfinding, checking line of sight and syncing. comes back if the unit is revived. Increases FPS in long battles. turn this off if win conditions or revives act weird.");
        corpseFreeze = config.Bind("Performance", "Corpse freeze", true, "corpses that stopped moving for a few seconds get frozen in place so they cost no physics. explosions wont push them anymore. Increases FPS in long battles.");
        corpseFreezeDelay = config.Bind("Performance", "Corpse freeze delay", 6, "how many seconds after death before a stopped corpse gets frozen");
        corpsesIgnoreCorpses = config.Bind("Performance", "Corpses ignore corpses", false, "corpses cant collide with other dead bodies. off by default now because it does a ton of ignore collision calls on every death and causes some bad :( stuff.");

        statsKey = config.Bind("Debug", "Stats key", KeyCode.F3, "shows a little thing with performance stats");
        fpsTestKey = config.Bind("Debug", "FPS test key", KeyCode.F4, "press to benchmark performance and stuff for 20 seconds");
    }
}


// this was to bridge the old value stuff to not need to cconstantly change the content everytime the original content changes.
// literally just a IM DIRTY TESTER thing that i threw into a file and didnt feel like carrying too  much content around
// its the settings thing
internal static class ConfigCache
{
    /// <summary>
    /// plain static copies of config values. Prefixes that run for every unit every frame read
    /// these fields instead of going through a ConfigEntry, and the SettingChanged handlers wired
    /// in HookUpAllSettings keep them current.
    /// </summary>
    public static bool forceBatch;
    public static bool effectLookCache;
    public static bool explosionRewrite;
    public static bool projectileShieldCache;
    public static bool visionCheckThrottle;
    public static bool targetSearchSlow;
    public static bool aggressiveCulling;
    public static bool dynamicOptimize;
    public static bool footIkThrottle;
    public static bool healthbarSlow;
    public static bool deadFootIkSkip;
    public static bool skipDeadMuscleForce;
    public static bool skipDeadMuscleTorques;
    public static bool farProjectileSlow;
    public static bool stuckProjectileSleep;
    public static bool deadUnitsLeaveAi;
    public static bool corpseFreeze;
    public static bool corpsesIgnoreCorpses;
    public static bool blobShadowThrottle;
    /// <summary>
    /// kept as an int, so SkipMath compares the unit count against it directly each frame.
    /// </summary>
    public static int throttleMinUnits;
    public static int corpseFreezeDelay;

    /// <summary>
    /// runs the action once right away with the current value, then again on every SettingChanged.
    /// The field is therefore correct from the start and stays in sync.
    /// </summary>
    static void BindBool(BepInEx.Configuration.ConfigEntry<bool> entry, System.Action<bool> apply)
    {
        apply(entry.Value);
        // the lambda captures entry and reads .Value again when the event fires, rather than
        // using the event arguments.
        entry.SettingChanged += (sender, args) =>
        {
            apply(entry.Value);
        };
    }

    static void BindInt(BepInEx.Configuration.ConfigEntry<int> entry, System.Action<int> apply)
    {
        apply(entry.Value);
        entry.SettingChanged += (sender, args) =>
        {
            apply(entry.Value);
        };
    }

    /// <summary>
    /// every setting must already be bound by ModConfig.Bind, otherwise entry is null and
    /// the first apply call throws.
    /// </summary>
    public static void HookUpAllSettings()
    {
// turning forceBatch off puts the normal update stuff back in
        BindBool(ModConfig.forceBatch, (value) =>
        {
            forceBatch = value;
            // runs on the first bind too, not only when the value flips, because BindBool
            // calls the action once straight away.
            MuscleBatch.ApplySetting();

        });
        BindBool(ModConfig.effectLookCache, (value) => { effectLookCache = value; });
        BindBool(ModConfig.explosionRewrite, (value) => { explosionRewrite = value; });
        BindBool(ModConfig.projectileShieldCache, (value) => { projectileShieldCache = value; });
        BindBool(ModConfig.visionCheckThrottle, (value) => { visionCheckThrottle = value; });
        BindBool(ModConfig.targetSearchSlow, (value) => { targetSearchSlow = value; });
        BindBool(ModConfig.aggressiveCulling, (value) => { aggressiveCulling = value; });
        BindBool(ModConfig.dynamicOptimize, (value) => { dynamicOptimize = value; });
        BindBool(ModConfig.footIkThrottle, (value) => { footIkThrottle = value; });
        BindBool(ModConfig.healthbarSlow, (value) => { healthbarSlow = value; });
        BindBool(ModConfig.deadFootIkSkip, (value) => { deadFootIkSkip = value; });
        BindBool(ModConfig.skipDeadMuscleForce, (value) => { skipDeadMuscleForce = value; });
        BindBool(ModConfig.skipDeadMuscleTorques, (value) => { skipDeadMuscleTorques = value; });
        BindBool(ModConfig.farProjectileSlow, (value) => { farProjectileSlow = value; });
        BindBool(ModConfig.stuckProjectileSleep, (value) =>
        {
            stuckProjectileSleep = value;
            // turning this off wakes all the stuck arrows back up right away
            if (!value)
            {
                // only called on false. Turning the setting back on just sets the flag.
                StuckArrowSleep.WakeAll();
            }
        });
        BindBool(ModConfig.deadUnitsLeaveAi, (value) => { deadUnitsLeaveAi = value; });
        BindBool(ModConfig.corpseFreeze, (value) =>
        {
            corpseFreeze = value;
            // turning this off unfreezes all corpses again
            if (!value)
            {
                // only called on false, so turning it on waits for the normal path to freeze
                // corpses again.
                CorpseFreeze.UnfreezeAll();
            }
        });
        BindBool(ModConfig.corpsesIgnoreCorpses, (value) => { corpsesIgnoreCorpses = value; });
        BindBool(ModConfig.blobShadowThrottle, (value) => { blobShadowThrottle = value; });
        // both int settings go through BindInt, which follows the same call-then-subscribe
        // pattern as the bools.
        BindInt(ModConfig.throttleMinUnits, (value) => { throttleMinUnits = value; });
        BindInt(ModConfig.corpseFreezeDelay, (value) => { corpseFreezeDelay = value; });
    }

	// aparently something changed but not restarted so if for whatever reason the thing is beinig dirty its fine
    public static void RefreshIfNeeded()
    {
    }
}


internal static class CameraCache
{
    /// <summary>
    /// starts at -1, so the first call always does a real lookup, since frameCount is never -1.
    /// </summary>
    static int cachedCameraFrame = -1;
    static UnityEngine.Camera cachedCamera;

	// the game calles Camera.main everywhere without remembering it
	// caching it once per frame is has the same effect and not much code
    public static UnityEngine.Camera GetMainCamera()
    {
        // Camera.main is looked up at most once per frame. A null result is also cached until the
        // next frame, so a camera that appears mid-frame is only picked up on the following frame.
        if (UnityEngine.Time.frameCount != cachedCameraFrame)
        {
            cachedCamera = UnityEngine.Camera.main;
            cachedCameraFrame = UnityEngine.Time.frameCount;
        }

        return cachedCamera;
    }

    static int cachedPositionFrame = -1;
    static UnityEngine.Vector3 cachedPosition;

    // camera position cached too
    public static bool TryGetPosition(out UnityEngine.Vector3 position)
    {
        // a null camera returns false, and every throttle treats false as run normally instead of
        // guessing a distance.
        UnityEngine.Camera camera = GetMainCamera();
        if (camera == null)
        {
            position = UnityEngine.Vector3.zero;
            return false;
        }

        // the position is cached per frame only after a camera exists. Every distance check in the
        // same frame sees the same position even if the camera moves later that frame.
        if (UnityEngine.Time.frameCount != cachedPositionFrame)
        {
            cachedPositionFrame = UnityEngine.Time.frameCount;
            cachedPosition = camera.transform.position;
        }

        position = cachedPosition;
        return true;
    }
}


internal static class BattleSize
{
    /// <summary>
    /// the unit count is refreshed at most once every 30 frames. lastCheckedFrame starts at
    /// -9999, so the very first call always counts.
    /// </summary>
    const int RefreshEvery = 30;
	
	// the registry thing does search on its own no need to spam with call
    static int lastCheckedFrame = -9999;
    static int cachedCount;
    static float cachedMultiplier = 1f;
    static int cachedMultiplierFrame = -1;
    static TeamSystem cachedTeamSystem;

    /// <summary>
    /// World.Active may be null, for example before the ECS world exists. In that case nothing is
    /// cached, and the next call tries again.
    /// </summary>
    static TeamSystem GetTeamSystem()
    {
        if (cachedTeamSystem == null)
        {
            World world = World.Active;
            if (world == null)
            {
                return null;
            }

            // once found, the TeamSystem reference is kept for every later call.
            cachedTeamSystem = world.GetOrCreateManager<TeamSystem>();
        }

        return cachedTeamSystem;
    }

    /// <summary>
    /// returns the cached count for 29 frames after each refresh. With frameCount 100 refreshed,
    /// calls on frames 100 to 129 return that value and frame 130 counts again.
    /// </summary>
    public static int UnitCount()
    {
        if (UnityEngine.Time.frameCount - lastCheckedFrame < RefreshEvery)
        {
            return cachedCount;
        }

        lastCheckedFrame = UnityEngine.Time.frameCount;

        TeamSystem teamSystem = GetTeamSystem();
        // with no TeamSystem the count is 0. That makes SkipMath treat the battle as tiny when
        // throttleMinUnits is above 0.
        cachedCount = teamSystem != null ? teamSystem.GetAllUnits().Count : 0;

        return cachedCount;
    }

    /// <summary>
    /// maps unit count to a throttle multiplier: under 50 gives 1, 50 to 149 gives 1.2, 150 to 249
    /// gives 1.5, 250 to 399 gives 2.2, and 400 or more gives 3.5. For example, 300 units gives
    /// 2.2.
    /// </summary>
    public static float GetMultiplier()
    {
        // with dynamic optimize off it returns 1 and leaves the frame cache untouched.
        // Scale then returns the base skip unchanged.
        if (!ConfigCache.dynamicOptimize)
        {
            return 1f;
        }

        // this gets asked tons of times and getall units makes lina
        // cache it for the whole frame
        if (UnityEngine.Time.frameCount == cachedMultiplierFrame)
        {
            // the count underneath only changes every 30 frames, so the multiplier can also only
            // change on those refreshes.
            return cachedMultiplier;
        }

        cachedMultiplierFrame = UnityEngine.Time.frameCount;

        int unitCount = UnitCount();

        if (unitCount < 50)
        {
            cachedMultiplier = 1f;
        }
        else if (unitCount < 150)
        {
            cachedMultiplier = 1.2f;
        }
        else if (unitCount < 250)
        {
            cachedMultiplier = 1.5f;
        }
        else if (unitCount < 400)
        {
            cachedMultiplier = 2.2f;
        }
        else
        {
            cachedMultiplier = 3.5f;
        }

        return cachedMultiplier;
    }
}


/// <summary>
/// shared throttle state: the current frame, the multiplier and the tiny battle flag. Prefixes read
/// these fields instead of asking the game per call.
/// </summary>
internal static class SkipMath
{
    public static int currentFrame;
    /// <summary>
    /// starts at 1 and tinyBattle starts true, so until NewFrame has run, every throttle
    /// lets the game method run normally.
    /// </summary>
    public static float multiplier = 1f;
    public static bool tinyBattle = true;

    // everything that can throttle asks  frame count and the multiplier first
    public static void NewFrame()
    {
        // currentFrame is what ShouldSkip staggers against, so it must be set for the current
        // frame before any prefix runs.
        currentFrame = UnityEngine.Time.frameCount;
        // the unit count here comes from the same 30-frame cache as the multiplier, so both change
        // together.
        multiplier = BattleSize.GetMultiplier();

        // the throttles cost more than they save in a small battle
        // true means just run the patched method normally and skip the throttling
        tinyBattle = BattleSize.UnitCount() < ConfigCache.throttleMinUnits;
    }

	// more units gets more throttling
    public static int Scale(int baseSkip)
    {
        // a base of 0 or less means never skip, and it is passed straight through without scaling.
        if (baseSkip <= 0)
        {
            return 0;
        }

        // RoundToInt rounds halves to even. A base of 3 at 3.5 gives 10.5, which becomes 10. A
        // base of 1 at 1.5 gives 2, and at 1.2 gives 1. Max keeps the result from dropping below
        // the base.
        int scaled = UnityEngine.Mathf.RoundToInt(baseSkip * multiplier);
        return UnityEngine.Mathf.Max(baseSkip, scaled);
    }

	// helper functions for my sanity
	// returns true on frames where this one should be skipped
	// so it only runs once every skip + 1 frames
    public static bool ShouldSkip(object owner, int skip)
    {
        // skip counts of 0 or less always run, which is how close units escape throttling.
        if (skip <= 0)
        {
            return false;
        }

        // the gethashcode masked is so each class runs on a different frame instead of everything being skipped on the same frame togetther
        int offset = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(owner) & int.MaxValue;
        // runs when (frame + offset) is a multiple of skip + 1. With skip 3, an object runs one
        // frame in four, and objects with different offsets run on different frames of that cycle.
        return (currentFrame + offset) % (skip + 1) != 0;
    }
}


// foot stuff
// far feet dont raycast every frame
[HarmonyPatch(typeof(IkLeg), "DoRayCast")]
public static class FootIkThrottle
{
    /// <summary>
    /// the distances are compared squared, against 225 and 1225, so no square root is needed per
    /// leg.
    /// </summary>
    const float CloseRange = 15f;
    const float MidRange = 35f;
    const int MidSkip = 1;
    /// <summary>
    /// with 400 or more units these scale to 4 and 10. A far foot then raycasts one frame in 11.
    /// </summary>
    const int FarSkip = 3;

    // dead units dont need to raycast their feet at all.
    // its on its back

    public static readonly System.Collections.Generic.HashSet<int> deadFootIds = new System.Collections.Generic.HashSet<int>();

    /// <summary>
    /// returning false skips the game's DoRayCast for this call. Returning true lets it run.
    /// </summary>
    static bool Prefix(IkLeg __instance)
    {
        // checked before the enable and tiny battle tests, so feet listed as dead skip raycasts
        // even in small battles. Count > 0 avoids the hash lookup when the set is empty. The set
        // is keyed by the IkLeg's instance id.
        if (deadFootIds.Count > 0 && ConfigCache.deadFootIkSkip && deadFootIds.Contains(__instance.GetInstanceID()))
        {
            return false;
        }

        // the living-foot throttle is off when the setting is off or the battle is under the min
        // unit count.
        if (!ConfigCache.footIkThrottle || SkipMath.tinyBattle)
        {
            return true;
        }

        UnityEngine.Vector3 cameraPosition;
        if (!CameraCache.TryGetPosition(out cameraPosition))
        {
            return true;
        }

        // squared distance from the camera to the leg's own transform, not the unit root.
        float distanceSqr = (cameraPosition - __instance.transform.position).sqrMagnitude;

        int skip = 0;
        // a foot 20 units away is past 15 but not 35, so it gets the mid skip. At 250 to 399 units
        // that is scale(1) = 2, which means one raycast every 3 frames.
        if (distanceSqr > CloseRange * CloseRange)
        {
            skip = SkipMath.Scale(MidSkip);
        }

        // this overwrites the mid value rather than adding to it, so far feet use only the far
        // skip.
        if (distanceSqr > MidRange * MidRange)
        {
            skip = SkipMath.Scale(FarSkip);
        }

        // ShouldSkip returns true on frames to skip, so it is negated into Harmony's
        // run-original flag.
        return !SkipMath.ShouldSkip(__instance, skip);
    }
}

// health bars but only far away ones one
[HarmonyPatch(typeof(TABCUnitUI), "LateUpdate")]
public static class HealthbarSlow
{
    /// <summary>
    /// wider bands than the feet, because bars within 20 units always update.
    /// </summary>
    const float CloseRange = 20f;
    const float MidRange = 50f;
    const int MidSkip = 1;
    const int FarSkip = 4;

    /// <summary>
    /// same distance-band scheme as the feet, applied to TABCUnitUI.LateUpdate. A skipped frame
    /// leaves the bar showing its last drawn state.
    /// </summary>
    static bool Prefix(TABCUnitUI __instance)
    {
        // this reads the cached bool, and unlike the feet there is no dead-unit shortcut.
        if (!ConfigCache.healthbarSlow || SkipMath.tinyBattle)
        {
            return true;
        }

        UnityEngine.Vector3 cameraPosition;
        if (!CameraCache.TryGetPosition(out cameraPosition))
        {
            return true;
        }

        // measured from the UI component's transform position.
        float distanceSqr = (cameraPosition - __instance.transform.position).sqrMagnitude;

        int skip = 0;
        if (distanceSqr > CloseRange * CloseRange)
        {
            skip = SkipMath.Scale(MidSkip);
        }

        if (distanceSqr > MidRange * MidRange)
        {
            // past 50 units, at 3.5 the skip is 14, so a far bar updates one frame in 15.
            skip = SkipMath.Scale(FarSkip);
        }

        // the frame offset comes from the TABCUnitUI instance, so different bars refresh on
        // different frames.
        return !SkipMath.ShouldSkip(__instance, skip);
    }
}

// the pathfinding
[HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
public static class PathfindingSlow
{
    /// <summary>
    /// the skip is counted in calls rather than frames, with one static counter shared by every
    /// call to this system.
    /// </summary>
    const int SkipEvery = 1;
    static int callCount;

    /// <summary>
    /// reads pathfindingSlow.Value straight from the ConfigEntry rather than a cached copy.
    /// </summary>
    static bool Prefix()
    {
        if (!ModConfig.pathfindingSlow.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        // with dynamicSkip 2 the counter goes 1 and 2, which are skipped, then 3 runs and resets. That
        // is one update in three.
        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        // dynamicSkip is recomputed each call, so if the multiplier drops while the counter is already
        // past the new limit, the very next call runs.
        if (callCount <= dynamicSkip)
        {
            return false;
        }

        // reset only when the system runs, so the counter never grows past dynamicSkip + 1.
        callCount = 0;
        return true;
    }
}

// the vision or o to the eyes is the better term
[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class VisionCheckThrottle
{
    // same call-counting scheme as the pathfinding throttle, with a base of one skipped call.
    const int SkipEvery = 1;
    static int callCount;

    // the patch targets the OnUpdate overload that takes and returns a JobHandle. A skipped call
    // must still return a handle, so __result is set.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!ModConfig.visionCheckThrottle.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        if (callCount <= dynamicSkip)
        {
            // handing back inputDeps schedules no new job, and systems that depend on this one
            // just wait on the incoming dependencies.
            __result = inputDeps;
            return false;
        }

        callCount = 0;
        // a skipped call uses the last results of the system, so line of sight info can be a few
        // frames old.
        return true;
    }
}

// the targets
[HarmonyPatch(typeof(FindEnemyTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class EnemyTargetSearchSlow
{
    // a base of 2 skips more than pathfinding. At 1.5 it scales to 3, giving one search in four
    // calls.
    const int SkipEvery = 2;
    static int callCount;

    // same skip scheme as the vision prefix. All four target-search prefixes share the
    // targetSearchSlow setting but each keeps its own counter.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!ModConfig.targetSearchSlow.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        if (callCount <= dynamicSkip)
        {
            // returning the incoming handle keeps the job dependency chain intact while no search
            // job is scheduled.
            __result = inputDeps;
            return false;
        }

        callCount = 0;
        return true;
    }
}

/// <summary>
/// the friendly target search, throttled by the same setting and base as the enemy search.
/// </summary>
[HarmonyPatch(typeof(FindFriendlyTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class FriendlyTargetSearchSlow
{
    const int SkipEvery = 2;
    static int callCount;

    // its counter is separate from the enemy one, so the two searches can run on different calls.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!ModConfig.targetSearchSlow.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        if (callCount <= dynamicSkip)
        {
            __result = inputDeps;
            return false;
        }

        callCount = 0;
        return true;
    }
}

/// <summary>
/// nearest-friend target search, on the same scheme with its own counter.
/// </summary>
[HarmonyPatch(typeof(FindNearestFriendTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class NearestFriendTargetSearchSlow
{
    const int SkipEvery = 2;
    static int callCount;

    // skips up to dynamicSkip calls in a row, then runs one and resets.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!ModConfig.targetSearchSlow.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        if (callCount <= dynamicSkip)
        {
            __result = inputDeps;
            return false;
        }

        callCount = 0;
        return true;
    }
}

/// <summary>
/// highest-price friendly target search, the last of the four target systems, all gated by
/// targetSearchSlow.
/// </summary>
[HarmonyPatch(typeof(FindFriendlyHighestPriceTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class HighestPriceTargetSearchSlow
{
    const int SkipEvery = 2;
    static int callCount;

    // with 400 or more units the base of 2 scales to 7, so this search runs one call in eight.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!ModConfig.targetSearchSlow.Value || SkipMath.tinyBattle)
        {
            return true;
        }

        callCount++;
        int dynamicSkip = SkipMath.Scale(SkipEvery);
        if (callCount <= dynamicSkip)
        {
            __result = inputDeps;
            return false;
        }

        callCount = 0;
        // reached only on running calls, after the counter has been cleared for the next cycle.
        return true;
    }
}

}
