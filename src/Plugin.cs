using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;
using Unity.Entities;
using BepInEx.Configuration;
using Landfall.TABS.AI.Systems;
using Landfall.TABC;
using Unity.Jobs;
using System.Collections.Generic;
using System;
using System.Reflection;
using Landfall;

namespace myfpsmodd
{
    [BepInPlugin("lanretro.morefps", "More FPS", "1.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            modconfiggg.bindddd(Config);
            new Harmony("lanretro.morefps").PatchAll();
        }
    }

    static class modconfiggg
    {
        public static ConfigEntry<bool> feetgorayzzz;
        public static ConfigEntry<bool> barsgobrrr;
        public static ConfigEntry<bool> brainzzznap;
        public static ConfigEntry<bool> musclebatchhh;
        public static ConfigEntry<bool> eyesrestzzz;
        public static ConfigEntry<bool> targetsnooze;
        public static ConfigEntry<bool> corpsechillzzz;
        public static ConfigEntry<bool> crowdscaleeee;
        public static ConfigEntry<bool> shadowsnoozeeee;
        public static ConfigEntry<bool> deadforcesnooozee;
        public static ConfigEntry<bool> deadtorquesnoozeee;

        public static void bindddd(ConfigFile config)
        {
            feetgorayzzz = config.Bind("Performance", "Foot IK Throttle", true, "far away units' feet update less often. Increases FPS in large battles.");
            barsgobrrr = config.Bind("Performance", "Healthbar Throttle", true, "far away healthbars update less often. Increases FPS in large battles.");
            brainzzznap = config.Bind("Performance", "Pathfinding Throttle", true, "units pathfind less often. Increases FPS in large battles but may make the AI worse.");
            musclebatchhh = config.Bind("Performance", "Force Batching", true, "forces limb and torque updates into one loop instead of individual calls. Increases FPS in large battles.");
            eyesrestzzz = config.Bind("Performance", "Vision Check Throttle", true, "units check line of sight to target less often. Increases FPS in large battles.");
            targetsnooze = config.Bind("Performance", "Target Search Throttle", true, "units attempt to search for new targets less often. Increases FPS in large battles but may make target switching slightly slower.");
            corpsechillzzz = config.Bind("Performance", "Corpses Collision Stuff", true, "corpses can't collide with other dead bodies");
            crowdscaleeee = config.Bind("Performance", "Dynamic Optimize", true, "throttles harder depending on how big the battle is :)");
            shadowsnoozeeee = config.Bind("Performance", "Blob Shadow Throttle", true, "the little shadows under units skip their ground check when the unit has not moved, and far away shadows update less often. Increases FPS in large battles.");
            deadforcesnooozee = config.Bind("Performance", "Skip dead muscle force", true, "dead units stop running muscle force updates. Needs Force Batching. Increases FPS in long battles.");
            deadtorquesnoozeee = config.Bind("Performance", "Skip dead muscle torques", false, "same as above but for torques. needs force batching.");
        }
    }

    static class cameraaaaaa
    {
        static int cachedcamframezzz = -1;
        static Camera itiscached;

        public static Camera getmaincammm()
        {
            if (Time.frameCount != cachedcamframezzz)
            {
                itiscached = Camera.main;
                cachedcamframezzz = Time.frameCount;
            }
            return itiscached;
        }
    }
    static class battleweightstuff
    {
        const int refresheveryyyy = 30;
        static int lastcheckedframezzz = -9999;
        static int cachedcountzzz = 0;
        static TeamSystem cachedteamsystemzzz;

        static TeamSystem gimmeteamsystemzzz()
        {
            if (cachedteamsystemzzz == null)
            {
                World w = World.Active;
                if (w == null)
                {
                    return null;
                }
                cachedteamsystemzzz = w.GetOrCreateManager<TeamSystem>();
            }
            return cachedteamsystemzzz;
        }

        public static int howmanydudesrightnowzzz()
        {
            if (Time.frameCount - lastcheckedframezzz < refresheveryyyy)
            {
                return cachedcountzzz;
            }
            lastcheckedframezzz = Time.frameCount;
            TeamSystem ts = gimmeteamsystemzzz();
            cachedcountzzz = (ts != null) ? ts.GetAllUnits().Count : 0;
            return cachedcountzzz;
        }

        public static float getmultiplierrr()
        {
            if (!modconfiggg.crowdscaleeee.Value)
            {
                return 1f;
            }
            int dudeees = howmanydudesrightnowzzz();

            if (dudeees <= 100)
            {
                return 1f;
            }
            if (dudeees <= 250)
            {
                return 1.5f;
            }
            if (dudeees <= 400)
            {
                return 2f;
            }
            return 3f;
        }
    }
    static class skipmathhh
    {
        public static int scaleitupppzzz(int baseskipzzz)
        {
            if (baseskipzzz <= 0)
            {
                return 0;
            }
            int scaled = Mathf.RoundToInt(baseskipzzz * battleweightstuff.getmultiplierrr());
            return Mathf.Max(baseskipzzz, scaled);
        }
    }
    [HarmonyPatch(typeof(IkLeg), "DoRayCast")]
    public static class throttleyourfeett
    {
        const float closerangeeee = 15f;
        const float midrangeeee = 35f;
        const int midskipzzz = 1;
        const int farskipzzz = 3;
        static readonly ConditionalWeakTable<IkLeg, excusecounter> whosloggingthisss = new ConditionalWeakTable<IkLeg, excusecounter>();
        private sealed class excusecounter
        {
            public int lazyframe;
        }

        static bool Prefix(IkLeg __instance)
        {
            if (!modconfiggg.feetgorayzzz.Value)
            {
                return true;
            }
            Camera cam = cameraaaaaa.getmaincammm();
            if (cam == null)
            {
                return true;
            }
            float howfaraway = Vector3.Distance(cam.transform.position, __instance.transform.position);
            int skipamountttt = 0;
            if (howfaraway > midrangeeee)
            {
                skipamountttt = skipmathhh.scaleitupppzzz(farskipzzz);
            }
            else if (howfaraway > closerangeeee)
            {
                skipamountttt = skipmathhh.scaleitupppzzz(midskipzzz);
            }
            if (skipamountttt == 0)
            {
                return true;
            }
            excusecounter excusee = whosloggingthisss.GetOrCreateValue(__instance);
            excusee.lazyframe++;
            if (excusee.lazyframe <= skipamountttt)
            {
                return false;
            }
            excusee.lazyframe = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(TABCUnitUI), "LateUpdate")]
    public static class healthbarrrelax
    {
        const float closerangeeee = 20f;
        const float midrangeeee = 50f;
        const int midskipzzz = 1;
        const int farskipzzz = 4;
        static readonly ConditionalWeakTable<TABCUnitUI, excusecounter> whosloggingthisss = new ConditionalWeakTable<TABCUnitUI, excusecounter>();
        private sealed class excusecounter
        {
            public int lazyframe;
        }

        static bool Prefix(TABCUnitUI __instance)
        {
            if (!modconfiggg.barsgobrrr.Value)
            {
                return true;
            }
            Camera cam = cameraaaaaa.getmaincammm();
            if (cam == null)
            {
                return true;
            }
            float howfaraway = Vector3.Distance(cam.transform.position, __instance.transform.position);
            int skipamountttt = 0;
            if (howfaraway > midrangeeee)
            {
                skipamountttt = skipmathhh.scaleitupppzzz(farskipzzz);
            }
            else if (howfaraway > closerangeeee)
            {
                skipamountttt = skipmathhh.scaleitupppzzz(midskipzzz);
            }
            if (skipamountttt == 0)
            {
                return true;
            }
            excusecounter excusee = whosloggingthisss.GetOrCreateValue(__instance);
            excusee.lazyframe++;
            if (excusee.lazyframe <= skipamountttt)
            {
                return false;
            }
            excusee.lazyframe = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
    public static class pathpathpath
    {
        const int skipeveryyyy = 1;
        static int ticktockzzz;

        static bool Prefix()
        {
            if (!modconfiggg.brainzzznap.Value)
            {
                return true;
            }
            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                return false;
            }
            ticktockzzz = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(CanSeeSystem), "OnUpdate", typeof(JobHandle))]
    public static class visstuff
    {
        const int skipeveryyyy = 1;
        static int ticktockzzz;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!modconfiggg.eyesrestzzz.Value)
            {
                return true;
            }
            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                __result = inputDeps;
                return false;
            }
            ticktockzzz = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindEnemyTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class enemysnoozeee
    {
        const int skipeveryyyy = 2;
        static int ticktockzzz;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!modconfiggg.targetsnooze.Value)
            {
                return true;
            }

            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                __result = inputDeps;
                return false;
            }

            ticktockzzz = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindFriendlyTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class friendsnoozeee
    {
        const int skipeveryyyy = 2;
        static int ticktockzzz;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!modconfiggg.targetsnooze.Value)
            {
                return true;
            }

            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                __result = inputDeps;
                return false;
            }

            ticktockzzz = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindNearestFriendTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class nearestfriendsnoozeee
    {
        const int skipeveryyyy = 2;
        static int ticktockzzz;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!modconfiggg.targetsnooze.Value)
            {
                return true;
            }

            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                __result = inputDeps;
                return false;
            }

            ticktockzzz = 0;
            return true;
        }
    }
    [HarmonyPatch(typeof(FindFriendlyHighestPriceTargetSystem), "OnUpdate", typeof(JobHandle))]
    public static class highestpricesnoozeee
    {
        const int skipeveryyyy = 2;
        static int ticktockzzz;

        static bool Prefix(ref JobHandle __result, JobHandle inputDeps)
        {
            if (!modconfiggg.targetsnooze.Value)
            {
                return true;
            }

            ticktockzzz++;
            if (ticktockzzz <= skipmathhh.scaleitupppzzz(skipeveryyyy))
            {
                __result = inputDeps;
                return false;
            }

            ticktockzzz = 0;
            return true;
        }
    }
    static class stopcolondead
    {
        static readonly List<Collider> allcorpsecolliderzzz = new List<Collider>();
        static readonly ConditionalWeakTable<DataHandler, object> whojoinedddd = new ConditionalWeakTable<DataHandler, object>();
        const int maxtrackedzzz = 120;
        public static void jointheclubbb(HealthHandler deadonezzz, DataHandler datazzz)
        {
            allcorpsecolliderzzz.RemoveAll(x => x == null);
            if (allcorpsecolliderzzz.Count >= maxtrackedzzz)
            {
                return;
            }
            if (whojoinedddd.TryGetValue(datazzz, out _))
            {
                return;
            }
            whojoinedddd.Add(datazzz, new object());
            Collider[] theircolliderzzz = deadonezzz.GetComponentsInChildren<Collider>();
            for (int i = 0; i < theircolliderzzz.Length; i++)
            {
                Collider ii = theircolliderzzz[i];
                if (ii == null)
                {
                    continue;
                }
                for (int j = 0; j < allcorpsecolliderzzz.Count; j++)
                {
                    Collider itiss = allcorpsecolliderzzz[j];
                    if (itiss == null)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(ii, itiss, true);
                }
            }
            allcorpsecolliderzzz.AddRange(theircolliderzzz);
        }
        public static void leavetheclubbb(DataHandler datazzz)
        {
            if (!whojoinedddd.TryGetValue(datazzz, out _))
            {
                return;
            }
            whojoinedddd.Remove(datazzz);
            Collider[] theircolliderzzz = datazzz.GetComponentsInChildren<Collider>();
            for (int i = 0; i < theircolliderzzz.Length; i++)
            {
                Collider ii = theircolliderzzz[i];
                if (ii == null)
                {
                    continue;
                }
                for (int j = 0; j < allcorpsecolliderzzz.Count; j++)
                {
                    Collider other = allcorpsecolliderzzz[j];
                    if (other == null || other == ii)
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(ii, other, false);
                }
            }
            allcorpsecolliderzzz.RemoveAll(x => x == null || Array.IndexOf(theircolliderzzz, x) >= 0);
        }
    }
    [HarmonyPatch(typeof(HealthHandler), "Die", typeof(Landfall.TABS.Unit))]
    public static class corpsenapzzz
    {
        const int lowsolverzzz = 1;
        const float sleepythresholdzzz = 0.5f;

        sealed class oldrigstuff
        {
            public int solverrr;
            public int velocitysolverrr;
            public float sleeppp;
        }

        static readonly ConditionalWeakTable<Rigidbody, oldrigstuff> whatitwasbeforeee = new ConditionalWeakTable<Rigidbody, oldrigstuff>();
        static void Postfix(HealthHandler __instance, bool __result)
        {
            if (!modconfiggg.corpsechillzzz.Value)
            {
                return;
            }
            if (!__result)
            {
                return;
            }
            DataHandler data = __instance.GetComponentInParent<DataHandler>();
            if (data == null)
            {
                return;
            }
            if (!data.Dead)
            {
                return;
            }
            
            var righoldiii = __instance.GetComponent<RigidbodyHolder>();
            if (righoldiii == null)
            {
                return;
            }
            var allriggyyy = righoldiii.AllRigs;
            if (allriggyyy == null)
            {
                return;
            }
            for (int bbihi = 0; bbihi < allriggyyy.Length; bbihi++)
            {
                Rigidbody temp = allriggyyy[bbihi];
                if (temp == null)
                {
                    continue;
                }
                if (!whatitwasbeforeee.TryGetValue(temp, out _))
                {
                    oldrigstuff b = new oldrigstuff();
                    b.solverrr = temp.solverIterations;
                    b.velocitysolverrr = temp.solverVelocityIterations;
                    b.sleeppp = temp.sleepThreshold;
                    whatitwasbeforeee.Add(temp, b);
                }
                temp.solverIterations = lowsolverzzz;
                temp.solverVelocityIterations = lowsolverzzz;
                temp.sleepThreshold = Mathf.Max(temp.sleepThreshold, sleepythresholdzzz);
            }
            stopcolondead.jointheclubbb(__instance, data);
        }
        public static void backtolifeee(DataHandler datazzz)
        {
            if (datazzz.allRigs == null)
            {
                return;
            }
            var allriggyyy = datazzz.allRigs.AllRigs;
            if (allriggyyy == null)
            {
                return;
            }
            for (int bbihi = 0; bbihi < allriggyyy.Length; bbihi++)
            {
                var temp = allriggyyy[bbihi];
                if (temp == null)
                {
                    continue;
                }
                if (!whatitwasbeforeee.TryGetValue(temp, out var nnn))
                {
                    continue;
                }
                temp.solverIterations = nnn.solverrr;
                temp.solverVelocityIterations = nnn.velocitysolverrr;
                temp.sleepThreshold = nnn.sleeppp;
                whatitwasbeforeee.Remove(temp);
            }
            
        }
    }
    [HarmonyPatch(typeof(DataHandler), "Dead", MethodType.Setter)]
    public static class revivedwatchhh
    {
        static void Postfix(DataHandler __instance, bool value)
        {
            if (value)
            {
                return;
            }
            corpsenapzzz.backtolifeee(__instance);
            stopcolondead.leavetheclubbb(__instance);
        }
    }
    [HarmonyPatch(typeof(BlobShadowService), "Update")]
    public static class shadowsnoozeee
    {
        const float closerangeeee = 30f;
        const int farskipzzz = 2;
        const float tinymoveee = 0.0001f;

        sealed class shadowtrackerrr
        {
            public Vector3 lastposs;
            public bool hasposs;
            public int versionn;
            public int lazyframe;
        }

        static readonly ConditionalWeakTable<Transform, shadowtrackerrr> whosloggingthisss = new ConditionalWeakTable<Transform, shadowtrackerrr>();
        static readonly FieldInfo castersfieldd = AccessTools.Field(typeof(BlobShadowService), "shadowCasters");
        static readonly FieldInfo showfieldd = AccessTools.Field(typeof(BlobShadowService), "showShadows");
        static readonly FieldInfo distfieldd = AccessTools.Field(typeof(BlobShadowService), "castDistance");
        static readonly FieldInfo offsetfieldd = AccessTools.Field(typeof(BlobShadowService), "offset");
        static readonly FieldInfo layersfieldd = AccessTools.Field(typeof(BlobShadowService), "allowedLayers");
        static readonly FieldInfo alignfieldd = AccessTools.Field(typeof(BlobShadowService), "forceAlignUp");
        static bool lastshowwwww = true;
        static int versionnn = 0;

        static bool Prefix(BlobShadowService __instance)
        {
            if (!modconfiggg.shadowsnoozeeee.Value)
            {
                return true;
            }

            if (castersfieldd == null || showfieldd == null || distfieldd == null ||
                offsetfieldd == null || layersfieldd == null || alignfieldd == null)
            {
                return true;
            }

            if (!(castersfieldd.GetValue(__instance) is Dictionary<Transform, GameObject> casterrrr))
            {
                return true;
            }

            bool showwww = (bool)showfieldd.GetValue(__instance);
            float ffff = (float)distfieldd.GetValue(__instance);
            float aoffset = (float)offsetfieldd.GetValue(__instance);
            int youlayerises = (int)(LayerMask)layersfieldd.GetValue(__instance);
            bool alignnnn = (bool)alignfieldd.GetValue(__instance);

            if (showwww != lastshowwwww)
            {
                lastshowwwww = showwww;
                versionnn++;
            }

            Camera camwoooww = cameraaaaaa.getmaincammm();

            Vector3 holycampos = (camwoooww != null) ? camwoooww.transform.position : Vector3.zero;

            foreach (KeyValuePair<Transform, GameObject> stuff in casterrrr)
            {
                Transform tf = stuff.Key;
                GameObject obb = stuff.Value;

                if (tf == null || obb == null)
                {
                    continue;
                }
                if (!showwww)
                {
                    obb.SetActive(false);
                    continue;
                }

                shadowtrackerrr dance = whosloggingthisss.GetOrCreateValue(tf);
                Vector3 startpositionn = tf.position;

                if (dance.hasposs && dance.versionn == versionnn)
                {
                    if ((startpositionn - dance.lastposs).sqrMagnitude < tinymoveee)
                    {
                        continue;
                    }

                    if (camwoooww != null && Vector3.Distance(holycampos, startpositionn) > closerangeeee)
                    {
                        dance.lazyframe++;
                        if (dance.lazyframe <= skipmathhh.scaleitupppzzz(farskipzzz))
                        {
                            continue;
                        }
                        dance.lazyframe = 0;
                    }
                }
                dance.lastposs = startpositionn;
                dance.hasposs = true;
                dance.versionn = versionnn;

                if (Physics.Raycast(startpositionn, Vector3.down, out RaycastHit hiihiihiii, ffff, youlayerises))
                {
                    obb.SetActive(true);
                    obb.transform.position = new Vector3(startpositionn.x, hiihiihiii.point.y + aoffset, startpositionn.z);
                    obb.transform.up = alignnnn ? Vector3.up : -hiihiihiii.normal;
                    continue;
                }
                obb.SetActive(false);
            }
            return false;
        }
    }
    sealed class animberunnin : MonoBehaviour
    {
        public static animberunnin onlyoneee;
        void FixedUpdate()
        {
            animationbatchh.runbatch();
        }
    }
    static class animationbatchh
    {
        static readonly List<forceentryy> listofforce = new List<forceentryy>();
        static readonly List<torqueentryy> listoftorque = new List<torqueentryy>();

        static readonly System.Action<AnimationForce> callforceup = AccessTools.MethodDelegate<System.Action<AnimationForce>>(AccessTools.Method(typeof(AnimationForce), "FixedUpdate"));

        static readonly System.Action<AnimationTorque> calltorquedog = AccessTools.MethodDelegate<System.Action<AnimationTorque>>(AccessTools.Method(typeof(AnimationTorque), "FixedUpdate"));

        // the part the batch is calling right now: the FixedUpdate prefixes let that call through
        public static UnityEngine.Object callingnowww;

        sealed class forceentryy
        {
            public AnimationForce whoo;
            public DataHandler dataaa;
        }
        sealed class torqueentryy
        {
            public AnimationTorque whoo;
            public DataHandler dataaa;
        }

        public static void betterrun()
        {
            if (animberunnin.onlyoneee != null)
            {
                return;
            }
            GameObject objj = new GameObject("animberunnin");
            UnityEngine.Object.DontDestroyOnLoad(objj);
            animberunnin.onlyoneee = objj.AddComponent<animberunnin>();
        }
        public static void forcer(AnimationForce whoisit)
        {
            animationbatchh.betterrun();
            forceentryy entry = new forceentryy();
            entry.whoo = whoisit;
            entry.dataaa = whoisit.GetComponentInParent<DataHandler>();
            listofforce.Add(entry);
        }
        public static void torquer(AnimationTorque whoisit)
        {
            betterrun();
            torqueentryy entry = new torqueentryy();
            entry.whoo = whoisit;
            entry.dataaa = whoisit.GetComponentInParent<DataHandler>();
            listoftorque.Add(entry);
        }

        public static void runbatch()
        {
            if (!modconfiggg.musclebatchhh.Value)
            {
                return;
            }
            bool skipforced = modconfiggg.deadforcesnooozee.Value;
            bool skiptorqued = modconfiggg.deadtorquesnoozeee.Value;
            for (int bbihi = listofforce.Count - 1; bbihi >= 0; bbihi--)
            {
                var entry = listofforce[bbihi];
                if (entry.whoo == null)
                {
                    listofforce.RemoveAt(bbihi);
                    continue;
                }
                if (skipforced && entry.dataaa != null && entry.dataaa.Dead)
                {
                    continue;
                }
                callingnowww = entry.whoo;
                callforceup(entry.whoo);
            }
            for (int bbihii = listoftorque.Count - 1; bbihii >= 0; bbihii--)
            {
                var entryy = listoftorque[bbihii];
                if (entryy.whoo == null)
                {
                    listoftorque.RemoveAt(bbihii);
                    continue;
                }
                if (skiptorqued && entryy.dataaa != null && entryy.dataaa.Dead)
                {
                    continue;
                }
                callingnowww = entryy.whoo;
                calltorquedog(entryy.whoo);
            }
            callingnowww = null;
        }
    }
    [HarmonyPatch(typeof(AnimationForce), "Start")]
    static class forcething
    {
        static void Postfix(AnimationForce __instance)
        {
            animationbatchh.forcer(__instance);
        }
    }
    [HarmonyPatch(typeof(AnimationForce), "FixedUpdate")]
    static class skipitt
    {
        static bool Prefix(AnimationForce __instance)
        {
            if (modconfiggg.musclebatchhh.Value && __instance != animationbatchh.callingnowww)
            {
                return false;
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(AnimationTorque), "Start")]
    static class torquestuff
    {
        static void Postfix(AnimationTorque __instance)
        {
            animationbatchh.torquer(__instance);
        }
    }
    [HarmonyPatch(typeof(AnimationTorque), "FixedUpdate")]
    static class dontdotorquestuff
    {
        static bool Prefix(AnimationTorque __instance)
        {
            if (modconfiggg.musclebatchhh.Value && __instance != animationbatchh.callingnowww)
            {
                return false;
            }
            return true;
        }
    }
}
