/*
 * Speeds up a battle game by skipping some calls of its per-unit and AI-system methods. Awake
 * binds every setting, copies the values into static fields, applies each Harmony patch class on
 * its own and creates a runner object that survives scene loads. Each prefix returns false on the
 * frames it wants to skip and true to let the game's method run. The foot and health bar prefixes
 * pick a skip count from the squared camera distance, while the AI-system prefixes count calls.
 * Both scale that count by a multiplier from battle size, which is read from skipmathhh, and the
 * unit count behind it is refreshed only every 30 frames. All throttling stops while
 * skipmathhh.tinybattleee is true, and that is its starting value.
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
        /// the order matters: the entries must be bound before hookupallsettingsss reads them, and
        /// the cached fields are filled before any patch can run a prefix that reads them. The
        /// logger is set before patching so failures during patching can be logged.
        /// </summary>
        void Awake()
    {
        // fills every ConfigEntry field of modconfiggg. Until this runs they are null, and any
        // .Value read on them would throw.
        modconfiggg.bindddd(base.Config);
        // copies the current values into configcacheframeyyy and subscribes to later changes, so
        // edits made in game reach the prefixes without a restart.
        configcacheframeyyy.hookupallsettingsss();

        safepatcherzzz.logzzz = base.Logger;
        // patching happens class by class inside patcheverythinggg, so one class that fails only
        // loses its own patch.
        safepatcherzzz.patcheverythinggg(new Harmony("lanretro.morefps"));

        GameObject runnerobjjj = new GameObject("fxrunnerrr");
        // without DontDestroyOnLoad the runner would be destroyed at the next scene change along
        // with its component.
        Object.DontDestroyOnLoad(runnerobjjj);
        runnerobjjj.AddComponent<fxrunnerrr>();
    }
}



// patches each class separately so if one is weird it skips that one instead of everything
internal static class safepatcherzzz
{
    /// <summary>
    /// stays null until Awake sets it, and patcheverythinggg checks for null before logging, so
    /// patching without a logger just skips failures silently.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource logzzz;

    /// <summary>
    /// walks every type in this assembly and calls PatchAll on each one marked with HarmonyPatch.
    /// It catches errors per class, so a bad target method in one class doesn't stop the rest from
    /// being patched.
    /// </summary>
    public static void patcheverythinggg(HarmonyLib.Harmony harmonyyy)
    {
        System.Type[] allthisstuffff;
        try
        {
            // GetTypes throws ReflectionTypeLoadException if any type in the assembly fails to
            // load. The exception's Types array still holds the types that loaded, with null in
            // the slots that didn't.
            allthisstuffff = typeof(safepatcherzzz).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException whatdidibreaknow)
        {
            // if one mod class is broken unity throws this  in there then null class that makes patching everything stop
            // take the ones that aint null and use them
            allthisstuffff = whatdidibreaknow.Types;
        }

        for (int iboredddd = 0; iboredddd < allthisstuffff.Length; iboredddd++)
        {
            System.Type currentklazzz = allthisstuffff[iboredddd];
            // nulls come from the exception path above, one for each type that failed to load.
            if (currentklazzz == null)
            {
                continue;
            }

            // dont patch helpers or anything else . only actual patch classes and stuff aand things and yadayadadada
            if (!currentklazzz.IsDefined(typeof(HarmonyPatch), true))
            {
                continue;
            }

            try
            {
                // PatchAll on a single type applies only the patches declared on that class, not
                // the whole assembly.
                harmonyyy.PatchAll(currentklazzz);
            }
            catch (System.Exception boohoooo)
            {
                // one classe breaks gets skipped instead  of the whole plugin dying
                // tell you what got skipped and the real error grr
                if (logzzz != null)
                {
                    // the exception is appended as a string, so the log shows its type, message
                    // and stack trace.
                    logzzz.LogError("nimbo's very cool mroe fps  optimization " + currentklazzz.Name + " did nto work :( and got skipped like that one guy in regular show: " + boohoooo);
                }
            }
        }
    }
}


/// <summary>
/// every user setting as a BepInEx ConfigEntry. Some prefixes read .Value here directly, while most
/// read the plain copies kept in configcacheframeyyy.
/// </summary>
internal static class modconfiggg
{
    // the boolean settign things cuz it needs to be
    public static BepInEx.Configuration.ConfigEntry<bool> feetgorayzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> barsgobrrr;
    public static BepInEx.Configuration.ConfigEntry<bool> brainzzznap;
    public static BepInEx.Configuration.ConfigEntry<bool> musclebatchhh;
    public static BepInEx.Configuration.ConfigEntry<bool> eyesrestzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> targetsnooze;
    public static BepInEx.Configuration.ConfigEntry<bool> corpsechillzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> crowdscaleeee;
    public static BepInEx.Configuration.ConfigEntry<bool> shadowsnoozeeee;
    public static BepInEx.Configuration.ConfigEntry<bool> deadforcesnooozee;
    public static BepInEx.Configuration.ConfigEntry<bool> deadtorquesnoozeee;
    public static BepInEx.Configuration.ConfigEntry<bool> effectmemoryyy;
    public static BepInEx.Configuration.ConfigEntry<bool> boomcachehhh;
    public static BepInEx.Configuration.ConfigEntry<bool> shieldcachezzz;
    public static BepInEx.Configuration.ConfigEntry<bool> soundcapzzz;
    /// <summary>
    /// per-frame cap on starts of the same hit sound. The default of 8 only matters while
    /// soundcapzzz is on.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> soundcapamountzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> shotsetupzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> istrailbatchinggggzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> gcgrowzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> aggressivecullzzz;
    public static BepInEx.Configuration.ConfigEntry<int> culldistancezzz;
    public static BepInEx.Configuration.ConfigEntry<bool> deadfeetnoraycastzzz;

    // hit effect limit
    public static BepInEx.Configuration.ConfigEntry<bool> hitfxlimitzzzz;
    /// <summary>
    /// the budget and distance pair only apply while hitfxlimitzzzz is true. With a budget of 3, at
    /// most three particle hit effects spawn per frame.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> hitfxbudgetzzz;
    public static BepInEx.Configuration.ConfigEntry<int> hitfxdistzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> hitfxpausezzz;

    public static BepInEx.Configuration.ConfigEntry<bool> farmovethrottlezzz;
    public static BepInEx.Configuration.ConfigEntry<bool> stickthrottlezzz;
    public static BepInEx.Configuration.ConfigEntry<bool> weaponfxcullzzz;
    public static BepInEx.Configuration.ConfigEntry<int> weaponfxdistzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> farfxcullzzz;
    public static BepInEx.Configuration.ConfigEntry<int> farfxdistzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> deadunitsyncskipzzz;
    public static BepInEx.Configuration.ConfigEntry<bool> physrateswapzzz;
    public static BepInEx.Configuration.ConfigEntry<int> physrateunitszzz;
    /// <summary>
    /// compared with the cached unit count in skipmathhh.heynewframeee. A count below this value
    /// turns all throttles off.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> tinybattleunitszzz;

    public static BepInEx.Configuration.ConfigEntry<bool> deadleaveaizzz;
    public static BepInEx.Configuration.ConfigEntry<bool> corpsestiffenzzz;
    public static BepInEx.Configuration.ConfigEntry<int> corpsestiffensecondszzz;
    public static BepInEx.Configuration.ConfigEntry<bool> corpsesbumpeachotherzzz;

    /// <summary>
    /// key codes are stored as enum settings, so the config file holds the key name, such as F3.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> statskeyzzz;
    public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> fpstestkeyzzz;

    /// <summary>
    /// Bind creates each entry with its default, or returns the value already saved in the config
    /// file under the same section and key. Renaming a key therefore starts fresh from the default,
    /// which is why the old dead unit ai skip key is still bound.
    /// </summary>
    public static void bindddd(BepInEx.Configuration.ConfigFile config)
    {
        // BOOLEAN SETTINGS
        feetgorayzzz = config.Bind("Performance", "Foot ik throttle", true, "far away units' feet update less often. Increases FPS in large battles.");
        barsgobrrr = config.Bind("Performance", "Healthbar slow", true, "far away healthbars update less often. Increases FPS in large battles.");
        brainzzznap = config.Bind("Performance", "Pathfinding slow", true, "units pathfind less often. Increases FPS in large battles but may make the AI worse.");
        musclebatchhh = config.Bind("Performance", "Force batch", true, "forces limb and torque updates into one loop and turns off the individual ones so the game stops calling them. Increases FPS in large battles.");
        eyesrestzzz = config.Bind("Performance", "Vision check throttle", true, "units check line of sight to target less often. Increases FPS in large battles.");
        targetsnooze = config.Bind("Performance", "Target search slow", true, "units attempt to search for new targets less often. Increases FPS in large battles but may make target switching slightly slower.");
        corpsechillzzz = config.Bind("Performance", "Corpse solver", true, "corpses use less physics solver stuff and sleep sooner. Increases FPS in long battles.");
        crowdscaleeee = config.Bind("Performance", "Dynamic optimize", true, "throttles harder depending on how big the battle is :)");
        shadowsnoozeeee = config.Bind("Performance", "Blob shadow throttle", true, "the little shadows under units skip their ground check when the unit has not moved, and far away shadows update less often. Increases FPS in large battles.");
        deadforcesnooozee = config.Bind("Performance", "Skip dead muscle force", true, "dead units stop running muscle force updates. Needs Force Batching. Increases FPS in long battles.");
        deadtorquesnoozeee = config.Bind("Performance", "Skip dead muscle torques", false, "same as above but for torques. needs force batching.");
        effectmemoryyy = config.Bind("Performance", "Effect look cache", true, "effect hits remember which effect a unit already has instead of searching the whole unit on every hit. increases FPS with lots of bullets/projectiles.");
        boomcachehhh = config.Bind("Performance", "explosion rewrite", true, "explosions cache the unit and healthh lookups of every limb they touch and skip a bunch of unneeded allocs. increases FPS with lots of explosions.");
        shieldcachezzz = config.Bind("Performance", "Projectile shield cache", true, "projectile hits check a by unit list of shields or blocking things instead of searching the limb every hit. a new shield can take up to half a second to be noticed. Increases FPS with many of projectiles.");
        soundcapzzz = config.Bind("Performance", "Hit sound spam cap", true, "caps how many copies of the same hit sound can start in a single frame. audio only. it stacks the same sound anyway. Increases FPS with many of projectiles.");
        soundcapamountzzz = config.Bind("Performance", "Hit sound spam cap amount", 8, "how many clone of the same sound can start per frame when the cap is enablde. higher is closer to normal game / vanilla.");
        shotsetupzzz = config.Bind("Performance", "Shot set up cache", true, "weapons lok up the parts of a new projectile once per shot instead of searching the projectile again for every part. Increases FPS with lots of multi part projectiles.");
        istrailbatchinggggzzz = config.Bind("Performance", "Raycast trail batc", true, "all projectile ray cast check run as one batch job per frame instead of one job per projectile. the hits are still found one frame later like normal game. Increases FPS with tons of projectiles.");
        gcgrowzzz = config.Bind("Performance", "Spawn tracker growth", true, "the game lists of projectiles grows by doubling instead of by 100 which makes way less arra garbage garbage. reduces lag spikes with lots of projectiles.");

        aggressivecullzzz = config.Bind("Performance", "Aggressive culling", false, "projectiles far away from camera check for hits less often. they still hit what they flew through, just a few frames late. high risk high reward.");
        culldistancezzz = config.Bind("Performance", "Cull distance", 75, "projectiles farther than this many units from camera get extra throttling when aggressive culling is on");
        deadfeetnoraycastzzz = config.Bind("Performance", "Dead foot ik skip", true, "dead units dont check the ground with their feet. Increases FPS in long battles.");

        hitfxlimitzzzz = config.Bind("Performance", "Hit effect limit", true, "limits how many particle only hit effects spawn per frame and skips the far away ones. Increases FPS in large battles with lots of hits.");
        hitfxbudgetzzz = config.Bind("Performance", "Hit effect limit amount", 3, "how many hit effects can spawn per frame when the limit is enabled. higher is closer to normal game / vanilla.");
        hitfxdistzzz = config.Bind("Performance", "Hit effect distance", 110, "hit effects farther than this many units from camera dont spawn when the limit is enabled");
        hitfxpausezzz = config.Bind("Performance", "Hit effect offscreen pause", true, "particles of hit effects pause when they are offscreen..");

        farmovethrottlezzz = config.Bind("Performance", "Far projectile slow", true, "far away projectiles move less often but in bigger steps. they still hit what they flew through. Increases FPS with lots of projectiles.");
        stickthrottlezzz = config.Bind("Performance", "Stuck projectile sleep", true, "projectiles stuck in a unit that stopped moving get turned off and wake back up when the unit moves, can be up to 8 frames late. Increases FPS in long battles with lots of proj.");
        weaponfxcullzzz = config.Bind("Performance", "Far gun effects", true, "far away guns dont do muzzle effects, shadows, and lights. customize distance in setting below");
        weaponfxdistzzz = config.Bind("Performance", "Far gun effects distance", 70, "guns farther than this many units from camera lose their effects when far gun effects is enabled");
        farfxcullzzz = config.Bind("Performance", "Far projectile effects", true, "far away projectiles lose their trails and particles. Increases FPS with lots of projectiles.");
        farfxdistzzz = config.Bind("Performance", "Far projectile effects distance", 70, "projectiles farther than this many units from camera lose their effects n stuff when far particle effects is enabled");

        // i would love to remove the unit sync canceller but it causes some nasty side effects >.< removing it for now
        deadunitsyncskipzzz = config.Bind("Performance", "Dead unit ai skip", true, "doesnt do anything anymore, kept so old configs still load. look at Dead units leave AI instead.");
        physrateswapzzz = config.Bind("Performance", "Dynamic physics rate", true, "switches to 30 physics updates per second when there are lots of units. Increases FPS in huge battles but the game feels weird sometimes.");
        physrateunitszzz = config.Bind("Performance", "Dynamic physics rate units", 300, "when dynamic physis rate is enabled, it switches on wit hthis many units");
        // with the default 120, a battle of 119 units runs untouched and one of 120 gets
        // throttled. With 0, the check count < 0 is never true, so throttling always runs.
        tinybattleunitszzz = config.Bind("Performance", "Throttle min units", 120, "under this many units nothing gets throttled because the throttles cost more than they save in small battles. 0 is always throttle like the old version.");

        deadleaveaizzz = config.Bind("Performance", "Dead units leave AI", true, "dead units get taken out of the ai systems so corpses stop pathfinding, checking line of sight and syncing. comes back if the unit is revived. Increases FPS in long battles. turn this off if win conditions or revives act weird.");
        corpsestiffenzzz = config.Bind("Performance", "Corpse freeze", true, "corpses that stopped moving for a few seconds get frozen in place so they cost no physics. explosions wont push them anymore. Increases FPS in long battles.");
        corpsestiffensecondszzz = config.Bind("Performance", "Corpse freeze delay", 6, "how many seconds after death before a stopped corpse gets frozen");
        corpsesbumpeachotherzzz = config.Bind("Performance", "Corpses ignore corpses", false, "corpses cant collide with other dead bodies. off by default now because it does a ton of ignore collision calls on every death and causes some bad :( stuff.");

        statskeyzzz = config.Bind("Debug", "Stats key", KeyCode.F3, "shows a little thing with performance stats");
        fpstestkeyzzz = config.Bind("Debug", "FPS test key", KeyCode.F4, "press to benchmark performance and stuff for 20 seconds");
    }
}


// this was to bridge the old value stuff to not need to cconstantly change the content everytime the original content changes.
// literally just a IM DIRTY TESTER thing that i threw into a file and didnt feel like carrying too  much content around
// its the settings thing
internal static class configcacheframeyyy
{
    /// <summary>
    /// plain static copies of config values. Prefixes that run for every unit every frame read
    /// these fields instead of going through a ConfigEntry, and the SettingChanged handlers wired
    /// in hookupallsettingsss keep them current.
    /// </summary>
    public static bool musclebatchhh;
    public static bool effectmemoryyy;
    public static bool boomcachehhh;
    public static bool shieldcachezzz;
    public static bool eyesrestzzz;
    public static bool targetsnooze;
    public static bool aggressivecullzzz;
    public static bool crowdscaleeee;
    public static bool feetgorayzzz;
    public static bool barsgobrrr;
    public static bool deadfeetnoraycastzzz;
    public static bool deadforcesnooozee;
    public static bool deadtorquesnoozeee;
    public static bool farmovethrottlezzz;
    public static bool stickthrottlezzz;
    public static bool deadleaveaizzz;
    public static bool corpsestiffenzzz;
    public static bool corpsesbumpeachotherzzz;
    public static bool shadowsnoozeeee;
    /// <summary>
    /// kept as an int, so skipmathhh compares the unit count against it directly each frame.
    /// </summary>
    public static int tinybattleunitszzz;
    public static int corpsestiffensecondszzz;

    /// <summary>
    /// runs the action once right away with the current value, then again on every SettingChanged.
    /// The field is therefore correct from the start and stays in sync.
    /// </summary>
    static void bindthisboolll(BepInEx.Configuration.ConfigEntry<bool> entryyy, System.Action<bool> whattodoo)
    {
        whattodoo(entryyy.Value);
        // the lambda captures entryyy and reads .Value again when the event fires, rather than
        // using the event arguments.
        entryyy.SettingChanged += (whosendd, whatargsss) =>
        {
            whattodoo(entryyy.Value);
        };
    }

    static void bindthisinttt(BepInEx.Configuration.ConfigEntry<int> entryyy, System.Action<int> whattodoo)
    {
        whattodoo(entryyy.Value);
        entryyy.SettingChanged += (whosendd, whatargsss) =>
        {
            whattodoo(entryyy.Value);
        };
    }

    /// <summary>
    /// every setting must already be bound by modconfiggg.bindddd, otherwise entryyy is null and
    /// the first whattodoo call throws.
    /// </summary>
    public static void hookupallsettingsss()
    {
// turning musclebatchhh off puts the normal update stuff back in
        bindthisboolll(modconfiggg.musclebatchhh, (newvaluee) =>
        {
            musclebatchhh = newvaluee;
            // runs on the first bind too, not only when the value flips, because bindthisboolll
            // calls the action once straight away.
            animationbatchh.batchgotflippedd();

        });
        bindthisboolll(modconfiggg.effectmemoryyy, (newvaluee) => { effectmemoryyy = newvaluee; });
        bindthisboolll(modconfiggg.boomcachehhh, (newvaluee) => { boomcachehhh = newvaluee; });
        bindthisboolll(modconfiggg.shieldcachezzz, (newvaluee) => { shieldcachezzz = newvaluee; });
        bindthisboolll(modconfiggg.eyesrestzzz, (newvaluee) => { eyesrestzzz = newvaluee; });
        bindthisboolll(modconfiggg.targetsnooze, (newvaluee) => { targetsnooze = newvaluee; });
        bindthisboolll(modconfiggg.aggressivecullzzz, (newvaluee) => { aggressivecullzzz = newvaluee; });
        bindthisboolll(modconfiggg.crowdscaleeee, (newvaluee) => { crowdscaleeee = newvaluee; });
        bindthisboolll(modconfiggg.feetgorayzzz, (newvaluee) => { feetgorayzzz = newvaluee; });
        bindthisboolll(modconfiggg.barsgobrrr, (newvaluee) => { barsgobrrr = newvaluee; });
        bindthisboolll(modconfiggg.deadfeetnoraycastzzz, (newvaluee) => { deadfeetnoraycastzzz = newvaluee; });
        bindthisboolll(modconfiggg.deadforcesnooozee, (newvaluee) => { deadforcesnooozee = newvaluee; });
        bindthisboolll(modconfiggg.deadtorquesnoozeee, (newvaluee) => { deadtorquesnoozeee = newvaluee; });
        bindthisboolll(modconfiggg.farmovethrottlezzz, (newvaluee) => { farmovethrottlezzz = newvaluee; });
        bindthisboolll(modconfiggg.stickthrottlezzz, (newvaluee) =>
        {
            stickthrottlezzz = newvaluee;
            // turning this off wakes all the stuck arrows back up right away
            if (!newvaluee)
            {
                // only called on false. Turning the setting back on just sets the flag.
                arrowparkinglottt.wakeallarrowsss();
            }
        });
        bindthisboolll(modconfiggg.deadleaveaizzz, (newvaluee) => { deadleaveaizzz = newvaluee; });
        bindthisboolll(modconfiggg.corpsestiffenzzz, (newvaluee) =>
        {
            corpsestiffenzzz = newvaluee;
            // turning this off unfreezes all corpses again
            if (!newvaluee)
            {
                // only called on false, so turning it on waits for the normal path to freeze
                // corpses again.
                corpsestiffennn.unfreezeeveryoneee();
            }
        });
        bindthisboolll(modconfiggg.corpsesbumpeachotherzzz, (newvaluee) => { corpsesbumpeachotherzzz = newvaluee; });
        bindthisboolll(modconfiggg.shadowsnoozeeee, (newvaluee) => { shadowsnoozeeee = newvaluee; });
        // both int settings go through bindthisinttt, which follows the same call-then-subscribe
        // pattern as the bools.
        bindthisinttt(modconfiggg.tinybattleunitszzz, (newvaluee) => { tinybattleunitszzz = newvaluee; });
        bindthisinttt(modconfiggg.corpsestiffensecondszzz, (newvaluee) => { corpsestiffensecondszzz = newvaluee; });
    }

	// aparently something changed but not restarted so if for whatever reason the thing is beinig dirty its fine
    public static void refreshcacheifneedediiii()
    {
    }
}


internal static class cameraaaaaa
{
    /// <summary>
    /// starts at -1, so the first call always does a real lookup, since frameCount is never -1.
    /// </summary>
    static int cachedcamframezzz = -1;
    static UnityEngine.Camera itiscached;

	// the game calles Camera.main everywhere without remembering it
	// caching it once per frame is has the same effect and not much code
    public static UnityEngine.Camera getmaincammm()
    {
        // Camera.main is looked up at most once per frame. A null result is also cached until the
        // next frame, so a camera that appears mid-frame is only picked up on the following frame.
        if (UnityEngine.Time.frameCount != cachedcamframezzz)
        {
            itiscached = UnityEngine.Camera.main;
            cachedcamframezzz = UnityEngine.Time.frameCount;
        }

        return itiscached;
    }

    static int cachedposframezzz = -1;
    static UnityEngine.Vector3 cachedpossszzz;

    // camera position cached too
    public static bool tryposss(out UnityEngine.Vector3 posss)
    {
        // a null camera returns false, and every throttle treats false as run normally instead of
        // guessing a distance.
        UnityEngine.Camera camlll = getmaincammm();
        if (camlll == null)
        {
            posss = UnityEngine.Vector3.zero;
            return false;
        }

        // the position is cached per frame only after a camera exists. Every distance check in the
        // same frame sees the same position even if the camera moves later that frame.
        if (UnityEngine.Time.frameCount != cachedposframezzz)
        {
            cachedposframezzz = UnityEngine.Time.frameCount;
            cachedpossszzz = camlll.transform.position;
        }

        posss = cachedpossszzz;
        return true;
    }
}


internal static class battleweightstuff
{
    /// <summary>
    /// the unit count is refreshed at most once every 30 frames. lastcheckedframezzz starts at
    /// -9999, so the very first call always counts.
    /// </summary>
    const int refresheveryyyy = 30;
	
	// the registry thing does search on its own no need to spam with call
    static int lastcheckedframezzz = -9999;
    static int cachedcountzzz;
    static float cachedmultiplierzzz = 1f;
    static int cachedmultiplierframezzz = -1;
    static TeamSystem cachedteamsystemzzz;

    /// <summary>
    /// World.Active may be null, for example before the ECS world exists. In that case nothing is
    /// cached, and the next call tries again.
    /// </summary>
    static TeamSystem gimmeteamsystemzzz()
    {
        if (cachedteamsystemzzz == null)
        {
            World worldnow = World.Active;
            if (worldnow == null)
            {
                return null;
            }

            // once found, the TeamSystem reference is kept for every later call.
            cachedteamsystemzzz = worldnow.GetOrCreateManager<TeamSystem>();
        }

        return cachedteamsystemzzz;
    }

    /// <summary>
    /// returns the cached count for 29 frames after each refresh. With frameCount 100 refreshed,
    /// calls on frames 100 to 129 return that value and frame 130 counts again.
    /// </summary>
    public static int howmanydudesrightnowzzz()
    {
        if (UnityEngine.Time.frameCount - lastcheckedframezzz < refresheveryyyy)
        {
            return cachedcountzzz;
        }

        lastcheckedframezzz = UnityEngine.Time.frameCount;

        TeamSystem teamsssss = gimmeteamsystemzzz();
        // with no TeamSystem the count is 0. That makes skipmathhh treat the battle as tiny when
        // tinybattleunitszzz is above 0.
        cachedcountzzz = teamsssss != null ? teamsssss.GetAllUnits().Count : 0;

        return cachedcountzzz;
    }

    /// <summary>
    /// maps unit count to a throttle multiplier: under 50 gives 1, 50 to 149 gives 1.2, 150 to 249
    /// gives 1.5, 250 to 399 gives 2.2, and 400 or more gives 3.5. For example, 300 units gives
    /// 2.2.
    /// </summary>
    public static float getmultiplierrr()
    {
        // with dynamic optimize off it returns 1 and leaves the frame cache untouched.
        // scaleitupppzzz then returns the base skip unchanged.
        if (!configcacheframeyyy.crowdscaleeee)
        {
            return 1f;
        }

        // this gets asked tons of times and getall units makes lina
        // cache it for the whole frame
        if (UnityEngine.Time.frameCount == cachedmultiplierframezzz)
        {
            // the count underneath only changes every 30 frames, so the multiplier can also only
            // change on those refreshes.
            return cachedmultiplierzzz;
        }

        cachedmultiplierframezzz = UnityEngine.Time.frameCount;

        int howmanyyyyy = howmanydudesrightnowzzz();

        if (howmanyyyyy < 50)
        {
            cachedmultiplierzzz = 1f;
        }
        else if (howmanyyyyy < 150)
        {
            cachedmultiplierzzz = 1.2f;
        }
        else if (howmanyyyyy < 250)
        {
            cachedmultiplierzzz = 1.5f;
        }
        else if (howmanyyyyy < 400)
        {
            cachedmultiplierzzz = 2.2f;
        }
        else
        {
            cachedmultiplierzzz = 3.5f;
        }

        return cachedmultiplierzzz;
    }
}


/// <summary>
/// shared throttle state: the current frame, the multiplier and the tiny battle flag. Prefixes read
/// these fields instead of asking the game per call.
/// </summary>
internal static class skipmathhh
{
    public static int framenowww;
    /// <summary>
    /// starts at 1 and tinybattleee starts true, so until heynewframeee has run, every throttle
    /// lets the game method run normally.
    /// </summary>
    public static float howmuchharderrr = 1f;
    public static bool tinybattleee = true;

    // everything that can throttle asks  frame count and the multiplier first
    public static void heynewframeee()
    {
        // framenowww is what shouldiskipp staggers against, so it must be set for the current
        // frame before any prefix runs.
        framenowww = UnityEngine.Time.frameCount;
        // the unit count here comes from the same 30-frame cache as the multiplier, so both change
        // together.
        howmuchharderrr = battleweightstuff.getmultiplierrr();

        // the throttles cost more than they save in a small battle
        // true means just run the patched method normally and skip the throttling
        tinybattleee = battleweightstuff.howmanydudesrightnowzzz() < configcacheframeyyy.tinybattleunitszzz;
    }

	// more units gets more throttling
    public static int scaleitupppzzz(int baseskipzzz)
    {
        // a base of 0 or less means never skip, and it is passed straight through without scaling.
        if (baseskipzzz <= 0)
        {
            return 0;
        }

        // RoundToInt rounds halves to even. A base of 3 at 3.5 gives 10.5, which becomes 10. A
        // base of 1 at 1.5 gives 2, and at 1.2 gives 1. Max keeps the result from dropping below
        // the base.
        int scaledddd = UnityEngine.Mathf.RoundToInt(baseskipzzz * howmuchharderrr);
        return UnityEngine.Mathf.Max(baseskipzzz, scaledddd);
    }

	// helper functions for my sanity
	// returns true on frames where this one should be skipped
	// so it only runs once every skipzzz + 1 frames
    public static bool shouldiskipp(object whoisthisss, int skipzzz)
    {
        // skip counts of 0 or less always run, which is how close units escape throttling.
        if (skipzzz <= 0)
        {
            return false;
        }

        // the gethashcode masked is so each class runs on a different frame instead of everything being skipped on the same frame togetther
        int whichoneeee = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(whoisthisss) & int.MaxValue;
        // runs when (frame + offset) is a multiple of skip + 1. With skip 3, an object runs one
        // frame in four, and objects with different offsets run on different frames of that cycle.
        return (framenowww + whichoneeee) % (skipzzz + 1) != 0;
    }
}


// foot stuff
// far feet dont raycast every frame
[HarmonyPatch(typeof(IkLeg), "DoRayCast")]
public static class throttleyourfeett
{
    /// <summary>
    /// the distances are compared squared, against 225 and 1225, so no square root is needed per
    /// leg.
    /// </summary>
    const float closerangeeee = 15f;
    const float midrangeeee = 35f;
    const int midskipzzz = 1;
    /// <summary>
    /// with 400 or more units these scale to 4 and 10. A far foot then raycasts one frame in 11.
    /// </summary>
    const int farskipzzz = 3;

    // dead units dont need to raycast their feet at all.
    // its on its back

    public static readonly System.Collections.Generic.HashSet<int> deadfeetidszzz = new System.Collections.Generic.HashSet<int>();

    /// <summary>
    /// returning false skips the game's DoRayCast for this call. Returning true lets it run.
    /// </summary>
    static bool Prefix(IkLeg __instance)
    {
        // checked before the enable and tiny battle tests, so feet listed as dead skip raycasts
        // even in small battles. Count > 0 avoids the hash lookup when the set is empty. The set
        // is keyed by the IkLeg's instance id.
        if (deadfeetidszzz.Count > 0 && configcacheframeyyy.deadfeetnoraycastzzz && deadfeetidszzz.Contains(__instance.GetInstanceID()))
        {
            return false;
        }

        // the living-foot throttle is off when the setting is off or the battle is under the min
        // unit count.
        if (!configcacheframeyyy.feetgorayzzz || skipmathhh.tinybattleee)
        {
            return true;
        }

        UnityEngine.Vector3 camposss;
        if (!cameraaaaaa.tryposss(out camposss))
        {
            return true;
        }

        // squared distance from the camera to the leg's own transform, not the unit root.
        float idkwhatthisissss = (camposss - __instance.transform.position).sqrMagnitude;

        int skipzzz = 0;
        // a foot 20 units away is past 15 but not 35, so it gets the mid skip. At 250 to 399 units
        // that is scale(1) = 2, which means one raycast every 3 frames.
        if (idkwhatthisissss > closerangeeee * closerangeeee)
        {
            skipzzz = skipmathhh.scaleitupppzzz(midskipzzz);
        }

        // this overwrites the mid value rather than adding to it, so far feet use only the far
        // skip.
        if (idkwhatthisissss > midrangeeee * midrangeeee)
        {
            skipzzz = skipmathhh.scaleitupppzzz(farskipzzz);
        }

        // shouldiskipp returns true on frames to skip, so it is negated into Harmony's
        // run-original flag.
        return !skipmathhh.shouldiskipp(__instance, skipzzz);
    }
}

// health bars but only far away ones one
[HarmonyPatch(typeof(TABCUnitUI), "LateUpdate")]
public static class healthbarrrelax
{
    /// <summary>
    /// wider bands than the feet, because bars within 20 units always update.
    /// </summary>
    const float closerangeeee = 20f;
    const float midrangeeee = 50f;
    const int midskipzzz = 1;
    const int farskipzzz = 4;

    /// <summary>
    /// same distance-band scheme as the feet, applied to TABCUnitUI.LateUpdate. A skipped frame
    /// leaves the bar showing its last drawn state.
    /// </summary>
    static bool Prefix(TABCUnitUI __instance)
    {
        // this reads the cached bool, and unlike the feet there is no dead-unit shortcut.
        if (!configcacheframeyyy.barsgobrrr || skipmathhh.tinybattleee)
        {
            return true;
        }

        UnityEngine.Vector3 camposss;
        if (!cameraaaaaa.tryposss(out camposss))
        {
            return true;
        }

        // measured from the UI component's transform position.
        float idkwhatthisissss = (camposss - __instance.transform.position).sqrMagnitude;

        int skipzzz = 0;
        if (idkwhatthisissss > closerangeeee * closerangeeee)
        {
            skipzzz = skipmathhh.scaleitupppzzz(midskipzzz);
        }

        if (idkwhatthisissss > midrangeeee * midrangeeee)
        {
            // past 50 units, at 3.5 the skip is 14, so a far bar updates one frame in 15.
            skipzzz = skipmathhh.scaleitupppzzz(farskipzzz);
        }

        // the frame offset comes from the TABCUnitUI instance, so different bars refresh on
        // different frames.
        return !skipmathhh.shouldiskipp(__instance, skipzzz);
    }
}

// the pathfinding
[HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
public static class pathpathpath
{
    /// <summary>
    /// the skip is counted in calls rather than frames, with one static counter shared by every
    /// call to this system.
    /// </summary>
    const int skipeveryyyy = 1;
    static int ticktockzzz;

    /// <summary>
    /// reads brainzzznap.Value straight from the ConfigEntry rather than a cached copy.
    /// </summary>
    static bool Prefix()
    {
        if (!modconfiggg.brainzzznap.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        // with dynskip 2 the counter goes 1 and 2, which are skipped, then 3 runs and resets. That
        // is one update in three.
        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        // dynskip is recomputed each call, so if the multiplier drops while the counter is already
        // past the new limit, the very next call runs.
        if (ticktockzzz <= dynskipzzz)
        {
            return false;
        }

        // reset only when the system runs, so the counter never grows past dynskip + 1.
        ticktockzzz = 0;
        return true;
    }
}

// the vision or o to the eyes is the better term
[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class visstuff
{
    // same call-counting scheme as the pathfinding throttle, with a base of one skipped call.
    const int skipeveryyyy = 1;
    static int ticktockzzz;

    // the patch targets the OnUpdate overload that takes and returns a JobHandle. A skipped call
    // must still return a handle, so __result is set.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!modconfiggg.eyesrestzzz.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        if (ticktockzzz <= dynskipzzz)
        {
            // handing back inputDeps schedules no new job, and systems that depend on this one
            // just wait on the incoming dependencies.
            __result = inputDeps;
            return false;
        }

        ticktockzzz = 0;
        // a skipped call uses the last results of the system, so line of sight info can be a few
        // frames old.
        return true;
    }
}

// the targets
[HarmonyPatch(typeof(FindEnemyTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class enemysnoozeee
{
    // a base of 2 skips more than pathfinding. At 1.5 it scales to 3, giving one search in four
    // calls.
    const int skipeveryyyy = 2;
    static int ticktockzzz;

    // same skip scheme as the vision prefix. All four target-search prefixes share the
    // targetsnooze setting but each keeps its own counter.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!modconfiggg.targetsnooze.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        if (ticktockzzz <= dynskipzzz)
        {
            // returning the incoming handle keeps the job dependency chain intact while no search
            // job is scheduled.
            __result = inputDeps;
            return false;
        }

        ticktockzzz = 0;
        return true;
    }
}

/// <summary>
/// the friendly target search, throttled by the same setting and base as the enemy search.
/// </summary>
[HarmonyPatch(typeof(FindFriendlyTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class friendsnoozeee
{
    const int skipeveryyyy = 2;
    static int ticktockzzz;

    // its counter is separate from the enemy one, so the two searches can run on different calls.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!modconfiggg.targetsnooze.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        if (ticktockzzz <= dynskipzzz)
        {
            __result = inputDeps;
            return false;
        }

        ticktockzzz = 0;
        return true;
    }
}

/// <summary>
/// nearest-friend target search, on the same scheme with its own counter.
/// </summary>
[HarmonyPatch(typeof(FindNearestFriendTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class nearestfriendsnoozeee
{
    const int skipeveryyyy = 2;
    static int ticktockzzz;

    // skips up to dynskip calls in a row, then runs one and resets.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!modconfiggg.targetsnooze.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        if (ticktockzzz <= dynskipzzz)
        {
            __result = inputDeps;
            return false;
        }

        ticktockzzz = 0;
        return true;
    }
}

/// <summary>
/// highest-price friendly target search, the last of the four target systems, all gated by
/// targetsnooze.
/// </summary>
[HarmonyPatch(typeof(FindFriendlyHighestPriceTargetSystem), "OnUpdate", new System.Type[] { typeof(Unity.Jobs.JobHandle) })]
public static class highestpricesnoozeee
{
    const int skipeveryyyy = 2;
    static int ticktockzzz;

    // with 400 or more units the base of 2 scales to 7, so this search runs one call in eight.
    static bool Prefix(ref Unity.Jobs.JobHandle __result, Unity.Jobs.JobHandle inputDeps)
    {
        if (!modconfiggg.targetsnooze.Value || skipmathhh.tinybattleee)
        {
            return true;
        }

        ticktockzzz++;
        int dynskipzzz = skipmathhh.scaleitupppzzz(skipeveryyyy);
        if (ticktockzzz <= dynskipzzz)
        {
            __result = inputDeps;
            return false;
        }

        ticktockzzz = 0;
        // reached only on running calls, after the counter has been cleared for the next cycle.
        return true;
    }
}

}
