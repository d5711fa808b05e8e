/*
 * Checks the plugin's changes to projectiles, hit effects and stuck arrows by building small
 * scenes with the base class's Make, Unit and Set helpers, stepping Host frame by frame or calling
 * Hit, Stick and similar methods directly, and asserting on counters such as hits, spawns,
 * updates, searches and starts. Tests that compare the game's method with a rewrite run one
 * builder twice, with a ModConfig switch off and then on, and require identical output strings.
 * Object.Destroy only takes effect when a frame ends, so a frame is stepped before a destroyed
 * object is expected to compare equal to null.
 */
using System.Collections.Generic;
using System.Linq;
using GameObjectPooling;
using HarmonyLib;
using Landfall.TABS.RuntimeCleanup;
using myfpsmodd;
using TFBGames;
using UnityEngine;
using Xunit;

/// <summary>
/// Carries no state; each instance is a distinct reference, which is all the spawn tracker test
/// compares.
/// </summary>
public class Pooled : IPoolable
{
}

public class ProjectileTests : GameTest
{
    /// <summary>
    /// Places the child exactly on its parent: SetParent keeps the world position, and setting the
    /// position afterwards makes the local offset zero, so the child moves with the parent.
    /// </summary>
    GameObject child(GameObject parent, string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.position = parent.transform.position;
        // Components are added after parenting, so each Awake, which runs inside AddComponent,
        // already sees the parent.
        foreach (System.Type t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>
    /// A hit made without any cast, with the target's first collider and its position and with
    /// normal and distance left zero, for calling Hit directly.
    /// </summary>
    static RaycastHit hitOn(GameObject target) => new RaycastHit { collider = target.GetComponent<Collider>(), point = target.transform.position };

    /// <summary>
    /// A thin slab across the z axis: with the default width it spans x from -5 to 5, is 2 high and
    /// only 0.2 deep, so a wall at z 20 covers z 19.9 to 20.1 and a trail moving along z crosses
    /// it.
    /// </summary>
    GameObject wall(Vector3 at, float width = 10f)
    {
        GameObject go = Make("Wall", at, typeof(BoxCollider));
        go.GetComponent<BoxCollider>().size = new Vector3(width, 2f, 0.2f);
        return go;
    }

    ProjectileHit trail(Vector3 at)
    {
        GameObject go = Make("Arrow", at, typeof(RaycastTrail), typeof(ProjectileHit));
        go.GetComponent<RaycastTrail>().InitializeOnSpawn();
        return go.GetComponent<ProjectileHit>();
    }

    /// <summary>
    /// Shifting arrows between frames gives each trail a path from its last position to the new
    /// one, and that path is what gets cast.
    /// </summary>
    static void move(IEnumerable<ProjectileHit> arrows, Vector3 by)
    {
        foreach (ProjectileHit a in arrows) a.transform.position += by;
    }

    [Fact]
    public void ASecondEffectOfTheSameKindComesFromTheCacheUntilItIsDestroyed()
    {
        UnitEffectBase prefab = Make("Burn", new Vector3(0f, -50f, 0f), typeof(UnitEffectBase)).GetComponent<UnitEffectBase>();
        prefab.effectID = 7;
        foreach (Landfall.TABS.Unit unit in new[] { Unit(new Vector3(0f, 0f, 5f)), Unit(new Vector3(3f, 0f, 5f)) })
        {
            // The first effect goes on a leg, so the later lookup from the unit's root has to find
            // it below the root.
            GameObject leg = unit.GetComponentInChildren<IkLeg>().gameObject;
            UnitEffectBase first = UnitEffectBase.AddEffectToTarget(leg, prefab);
            // An unchanged search count after the second call shows the cached effect answered it
            // without a hierarchy search.
            int searches = UnitEffectBase.searches;
            Assert.Same(first, UnitEffectBase.AddEffectToTarget(unit.gameObject, prefab));
            Assert.Equal(searches, UnitEffectBase.searches);

            // Destroy is deferred, so a frame is stepped before asking again; until then the old
            // effect still counts as alive.
            Object.Destroy(first.gameObject);
            Host.Frame();
            UnitEffectBase second = UnitEffectBase.AddEffectToTarget(leg, prefab);
            // != uses Unity's null comparison, and ReferenceEquals rules out the destroyed effect
            // coming back from the cache.
            Assert.True(second != null && !ReferenceEquals(second, first));
        }
    }

    [Fact]
    public void HitsFindShieldsThroughTheCacheAndNoticeNewOnesWithinHalfASecond()
    {
        ProjectileHit bullet = Make("Bullet", Vector3.zero, typeof(ProjectileHit)).GetComponent<ProjectileHit>();
        GameObject limb = Make("Limb", new Vector3(0f, 0f, 30f), typeof(Rigidbody), typeof(BoxCollider));
        GameObject post = Make("Post", new Vector3(5f, 0f, 30f), typeof(BoxCollider));
        // A limb with a Rigidbody and a post without one cover both kinds of target.
        foreach (GameObject target in new[] { limb, post })
        {
            bullet.Hit(hitOn(target), 1f);
            Assert.Null(bullet.lastSurface);
            // The shield sits two levels below the target, under an Arm child, so only a search of
            // the target's hierarchy finds it.
            ProjectileSurfaceEffect shield = child(child(target, "Arm"), "Shield", typeof(ProjectileSurfaceEffect)).GetComponent<ProjectileSurfaceEffect>();
            // Hitting straight away still gives no surface, because the answer cached by the first
            // hit is reused.
            bullet.Hit(hitOn(target), 1f);
            Assert.Null(bullet.lastSurface);
            // 0.6 seconds is past the half second within which, by the test's name, a new shield
            // must be noticed.
            Host.Seconds(0.6f);
            bullet.Hit(hitOn(target), 1f);
            Assert.Same(shield, bullet.lastSurface);
        }
    }

    [Fact]
    public void OneSoundStartsAtMostCapTimesAFrame()
    {
        SoundPlayer player = Make("Sound", Vector3.zero, typeof(SoundPlayer)).GetComponent<SoundPlayer>();
        AudioPathData sword = new AudioPathData { Category = "Hit", Effect = "Sword" }, arrow = new AudioPathData { Category = "Hit", Effect = "Arrow" };
        Host.Frame();
        AudioPlayer[] got = Enumerable.Range(0, SavedSoundCap + 3).Select(i => player.PlaySoundEffectNonAlloc(sword, Vector3.zero)).ToArray();
        Assert.All(got.Take(SavedSoundCap), Assert.NotNull);
        Assert.All(got.Skip(SavedSoundCap), Assert.Null);
        // A different effect in the same frame still plays, so the cap counts each sound
        // separately.
        Assert.NotNull(player.PlaySoundEffectNonAlloc(arrow, Vector3.zero));
        Host.Frame();
        // A new frame resets the count for the sword.
        Assert.NotNull(player.PlaySoundEffectNonAlloc(sword, Vector3.zero));
        // SavedSoundCap capped sword starts, plus one arrow and one sword on the next frame, give
        // SavedSoundCap + 2.
        Assert.Equal(SavedSoundCap + 2, player.starts);
    }

    /// <summary>
    /// Builds one archer, bow and two-part shot, runs SetProjectileStats and joins every value it
    /// is expected to set into one string, so the two runs are compared in a single Assert.Equal;
    /// floats are written in round-trip format, so a difference in the last bit fails the
    /// comparison.
    /// </summary>
    string shotsetup(bool cache)
    {
        Set(ModConfig.shotSetUpCache, cache);
        GameObject archer = Make("Archer", new Vector3(0f, 0f, 10f), typeof(Level), typeof(DataHandler));
        archer.GetComponent<Level>().level = 2;
        archer.GetComponent<Level>().ignoreTeam = true;
        archer.GetComponent<DataHandler>().input.hasControl = true;
        RangeWeapon bow = child(archer, "Bow", typeof(RangeWeapon)).GetComponent<RangeWeapon>();
        bow.connectedData = archer.GetComponent<DataHandler>();
        bow.force = 5f;
        bow.levelMultiplier = 1.5f;
        bow.charge = 2f;
        bow.projectileSpeedSpread = 0.1f;
        Host.Frame();

        GameObject shot = Make("Shot", new Vector3(0f, 1f, 10f), typeof(MoveTransform), typeof(AddForce), typeof(Rigidbody), typeof(ProjectileHit));
        shot.GetComponent<MoveTransform>().selfImpulse = new Vector3(0f, 1f, 20f);
        shot.GetComponent<MoveTransform>().worldImpulse = new Vector3(0f, 2f, 0f);
        // The second part has its own Rigidbody, ProjectileHit and CollisionWeapon and an Aim
        // grandchild with a Compensation, so the set-up has to reach components below the shot's
        // root.
        GameObject part = child(shot, "Part", typeof(Rigidbody), typeof(ProjectileHit), typeof(CollisionWeapon));
        Compensation aim = child(part, "Aim", typeof(Compensation)).GetComponent<Compensation>();
        aim.forwardCompensation = 0.5f;
        Rigidbody target = Make("Target", new Vector3(0f, 0f, 40f), typeof(Rigidbody)).GetComponent<Rigidbody>();
        bow.SetProjectileStats(shot, Vector3.forward, Vector3.forward, target, Vector3.forward, target.transform.position, new Vector3(1f, 0f, 0f), null);

        MoveTransform mt = shot.GetComponent<MoveTransform>();
        // Make gave the shot no Level, so reading level.level below needs SetProjectileStats to
        // have added one; otherwise it throws.
        Level level = shot.GetComponent<Level>();
        return string.Join(" | ", shot.GetComponentsInChildren<Rigidbody>().Select(x => r(x.velocity) + " m" + x.mass)
            .Concat(shot.GetComponentsInChildren<ProjectileHit>().Select(h => h.damage + " f" + h.force + " " + h.alwaysHitTeamMates + " " + h.ignoreTeamMates))
            .Concat(new[] { part.GetComponent<CollisionWeapon>().damage.ToString("R"), r(mt.selfImpulse), r(mt.worldImpulse), mt.projectileSpeedSpread.ToString("R"),
                            r(shot.GetComponent<AddForce>().force), r(aim.transform.forward), level.level + " " + level.ignoreTeam + " " + level.levelMultiplier }));
    }

    [Fact]
    public void MultiPartShotsGetTheSameSetUpAsFromTheGamesMethod()
    {
        // The game's method gives the reference string, and the cached path must match it exactly.
        string game = shotsetup(false);
        Assert.Equal(game, shotsetup(true));
    }

    [Fact]
    public void ATrailsHitReachesHitOneFrameAfterTheMove()
    {
        // The wall at z 20 lies between the trails' start at z 10 and the z 30 they are moved to.
        Collider target = wall(new Vector3(0f, 1f, 20f)).GetComponent<Collider>();
        ProjectileHit[] arrows = { trail(new Vector3(-1f, 1f, 10f)), trail(new Vector3(1f, 1f, 10f)) };
        Host.Frame();
        move(arrows, new Vector3(0f, 0f, 20f));
        // This frame casts the path but delivers nothing yet.
        Host.Frame();
        Assert.All(arrows, a => Assert.Equal(0, a.hits));
        // The hit arrives on the next frame, exactly once, with the wall's collider.
        Host.Frame();
        Assert.All(arrows, a => Assert.True(a.hits == 1 && a.lastCollider == target));

        // a sphere-casting trail's ray is kept on the frames without its sphere cast too
        ProjectileHit[] spheres = { trail(new Vector3(-1f, 1f, 10f)), trail(new Vector3(0f, 1f, 10f)), trail(new Vector3(1f, 1f, 10f)) };
        foreach (ProjectileHit s in spheres) s.GetComponent<RaycastTrail>().useSphereCastOnUnits = true;
        Host.Frame();
        // Each trail moves on its own frame, so the three moves land on different frames, and
        // every one must still give exactly one hit.
        foreach (ProjectileHit s in spheres)
        {
            s.transform.position += new Vector3(0f, 0f, 20f);
            Host.Frame();
        }
        // One more frame delivers the hit of the trail moved last.
        Host.Frame();
        Assert.All(spheres, s => Assert.True(s.hits == 1 && s.lastCollider == target));
    }

    [Fact]
    public void WithAggressiveCullingFarTrailsCastSomeFramesAndCoverTheSkippedPath()
    {
        Set(ModConfig.aggressiveCulling, true);
        Collider target = wall(new Vector3(0f, 1f, 200f)).GetComponent<Collider>();
        var arrows = new List<ProjectileHit>();
        // The trails are created one frame apart, so each starts its pattern of skipped frames at
        // a different point, which is what spreads the delays over 2, 3 and 4.
        for (int i = 0; i < 3; i++)
        {
            arrows.Add(trail(new Vector3(i - 1f, 1f, 195f)));
            Host.Frame();
        }
        // All three cross the wall on this move, from z 195 to 205.
        move(arrows, new Vector3(0f, 0f, 10f));
        var delays = new int[3];
        for (int frame = 1; frame <= 5; frame++)
        {
            Host.Frame();
            // Only the first frame with a hit is recorded.
            for (int i = 0; i < 3; i++) if (arrows[i].hits == 1 && delays[i] == 0) delays[i] = frame;
        }
        // Exactly one hit each shows the skipped path was cast once, neither missed nor cast
        // twice.
        Assert.All(arrows, a => Assert.True(a.hits == 1 && a.lastCollider == target));
        // one frame for the cast and one for the delivery, plus up to two skipped frames
        Assert.Equal(new[] { 2, 3, 4 }, delays.OrderBy(d => d));
    }

    [Fact]
    public void PendingHitsSurviveTheBatchGrowingAndShrinking()
    {
        // The 100-wide wall at z 20 lies in front of all ten trails, which sit at x -5 to 4.
        wall(new Vector3(0f, 1f, 20f), 100f);
        List<ProjectileHit> few = Enumerable.Range(0, 10).Select(i => trail(new Vector3(i - 5f, 1f, 10f))).ToList();
        Host.Frame();
        move(few, new Vector3(0f, 0f, 20f));
        Host.Frame();
        // Adds 300 trails in 15 rows of 20, at x 0 to 19 and z from 5 up by 0.1 per row (trail 45
        // is at x 5, z 5.2); they grow the batch while the first ten's hits are pending.
        List<ProjectileHit> many = Enumerable.Range(0, 300).Select(i => trail(new Vector3(i % 20, 1f, 5f + i / 20 * 0.1f))).ToList();
        Host.Frame();
        Assert.All(few, a => Assert.Equal(1, a.hits));

        // Releasing the 300 shrinks the batch just as the ten cross the wall again, going back
        // from z 30 to 10.
        foreach (ProjectileHit a in many) a.GetComponent<RaycastTrail>().Release();
        move(few, new Vector3(0f, 0f, -20f));
        Host.Frames(2);
        // One frame casts and one delivers; the released trails never moved, so they have no hits.
        Assert.All(few, a => Assert.Equal(2, a.hits));
        Assert.All(many, a => Assert.Equal(0, a.hits));
    }

    [Fact]
    public void ATrailReleasedOrDestroyedMidBatchGetsNoHitAndLeaves()
    {
        wall(new Vector3(0f, 1f, 20f));
        ProjectileHit released = trail(new Vector3(-1f, 1f, 10f)), destroyed = trail(new Vector3(0f, 1f, 10f)), kept = trail(new Vector3(1f, 1f, 10f));
        Host.Frame();
        int live = RaycastTrailBatch.LiveCount();
        move(new[] { released, destroyed, kept }, new Vector3(0f, 0f, 20f));
        // Destroy only takes effect at the end of the coming frame, so this trail is still there
        // on the frame that casts the paths.
        Object.Destroy(destroyed.gameObject);
        Host.Frame();
        // Released after its path was cast but before the delivery frame.
        released.GetComponent<RaycastTrail>().Release();
        Host.Frame();
        Assert.Equal(new[] { 0, 0, 1 }, new[] { released.hits, destroyed.hits, kept.hits });
        Assert.Equal(live - 2, RaycastTrailBatch.LiveCount());
    }

    [Fact]
    public void SpawnTrackerArraysDoubleWhenFullAndKeepEveryItemInOrder()
    {
        // Runs once with the game's growth and once with doubling; both add the same 250 game
        // objects and 250 poolables, so only the capacity, 300 or 400, differs.
        foreach (var (doubling, length) in new[] { (false, 300), (true, 400) })
        {
            Set(ModConfig.spawnTrackerGrowth, doubling);
            RuntimeGarbageCollector gc = Make("Cleanup", Vector3.zero, typeof(RuntimeGarbageCollector)).GetComponent<RuntimeGarbageCollector>();
            GameObject[] objects = Enumerable.Range(0, 250).Select(i => new GameObject("Spawned")).ToArray();
            IPoolable[] pooled = Enumerable.Range(0, 250).Select(i => (IPoolable)new Pooled()).ToArray();
            foreach (GameObject go in objects) gc.AddGameObject(go);
            foreach (IPoolable p in pooled) gc.AddPoolable(p);
            Traverse t = Traverse.Create(gc);
            Assert.Equal(length, t.Field<GameObject[]>("m_trackedObjects").Value.Length);
            // Comparing the first 250 slots checks both that every item was kept and that the
            // order of adding survived each growth.
            Assert.Equal(objects, t.Field<GameObject[]>("m_trackedObjects").Value.Take(250));
            Assert.Equal(250, t.Field<int>("m_objectCount").Value);
            Assert.Equal(length, t.Field<IPoolable[]>("m_trackedPooledObjects").Value.Length);
            Assert.Equal(pooled, t.Field<IPoolable[]>("m_trackedPooledObjects").Value.Take(250));
            Assert.Equal(250, t.Field<int>("m_pooledObjectCount").Value);
        }
    }

    /// <summary>
    /// Effect prefabs sit at y -50 and start with AlwaysSimulate culling, so a switch to Pause can
    /// only come from the plugin.
    /// </summary>
    GameObject effect(string name, params System.Type[] parts)
    {
        GameObject go = Make(name, new Vector3(0f, -50f, 0f), parts);
        // main is a struct copy, but, as in Unity, setting its property is expected to change the
        // particle system itself, which the budget test reads back.
        ParticleSystem.MainModule main = go.GetComponent<ParticleSystem>().main;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        return go;
    }

    ProjectileHit bullet(Vector3 at, ObjectToSpawn spawn)
    {
        ProjectileHit b = Make("Bullet", at, typeof(ProjectileHit)).GetComponent<ProjectileHit>();
        b.objectsToSpawn = new[] { spawn };
        return b;
    }

    [Fact]
    public void OnlyABudgetOfVisualHitEffectsSpawnEachFrameAndNoneFarAway()
    {
        // Sparks has only a ParticleSystem; Blast also has a BoxCollider, and the test expects
        // that to keep it spawning whatever the budget or distance.
        GameObject sparks = effect("Sparks", typeof(ParticleSystem)), blast = effect("Blast", typeof(ParticleSystem), typeof(BoxCollider));
        ProjectileHit[] near = { bullet(new Vector3(0f, 1f, 0f), new ObjectToSpawn { objectToSpawn = sparks }), bullet(new Vector3(1f, 1f, 0f), new ObjectToSpawn { objectToSpawn = sparks }) };
        ProjectileHit far = bullet(new Vector3(0f, 1f, 200f), new ObjectToSpawn { objectToSpawn = sparks });
        ProjectileHit gameplay = bullet(new Vector3(0f, 1f, 200f), new ObjectToSpawn { objectToSpawn = blast });
        GameObject target = Make("Target", new Vector3(0f, 1f, 3f), typeof(BoxCollider));
        Host.Frame();
        // Three rounds give the two near bullets six attempts, so the budget assertion assumes the
        // configured budget is at most six.
        for (int i = 0; i < 3; i++)
            foreach (ProjectileHit b in near.Append(far).Append(gameplay)) b.Hit(hitOn(target), 1f);
        int budget = ModConfig.hitEffectLimitAmount.Value;
        Assert.Equal(budget, near.Sum(b => b.spawns));
        Assert.Equal(0, far.spawns);
        Assert.Equal(3, gameplay.spawns);
        Assert.Equal(ParticleSystemCullingMode.Pause, sparks.GetComponent<ParticleSystem>().main.cullingMode);
        Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, blast.GetComponent<ParticleSystem>().main.cullingMode);
        // A new frame gives a fresh budget, so one more near hit spawns.
        Host.Frame();
        near[0].Hit(hitOn(target), 1f);
        Assert.Equal(budget + 1, near.Sum(b => b.spawns));
    }

    [Fact]
    public void ASkippedSpawnStillHandsAPooledHitBackOrDestroysAPlainOne()
    {
        GameObject sparks = effect("Sparks", typeof(ParticleSystem));
        GameObject target = Make("Target", new Vector3(0f, 1f, 3f), typeof(BoxCollider));
        // Both bullets are at z 200, far enough that the sparks are skipped, and both ask for the
        // bullet to be destroyed after spawning.
        ProjectileHit pooled = bullet(new Vector3(0f, 1f, 200f), new ObjectToSpawn { objectToSpawn = sparks, destroy = true, spawnOnce = true });
        ProjectileHit plain = bullet(new Vector3(1f, 1f, 200f), new ObjectToSpawn { objectToSpawn = sparks, destroy = true });
        int released = 0;
        pooled.IsManagedByPool = true;
        // A pooled bullet is handed back through ReleaseSelf, and released counts the calls.
        pooled.ReleaseSelf = () => released++;
        Host.Frame();
        pooled.Hit(hitOn(target), 1f);
        // The second hit must not hand the pooled bullet back again, so released stays 1.
        pooled.Hit(hitOn(target), 1f);
        plain.Hit(hitOn(target), 1f);
        // The frame lets the deferred Destroy of the plain bullet take effect, after which it
        // compares equal to null.
        Host.Frame();
        Assert.Equal(1, released);
        Assert.True(pooled != null && plain == null);
        Assert.Equal(0, pooled.spawns + plain.spawns);
    }

    [Fact]
    public void FarProjectilesMoveOnSomeFramesByTheSummedTimeAndEndWhereNearOnesWould()
    {
        Throttled();
        foreach (var (slow, moves) in new[] { (true, 2), (false, 8) })
        {
            // With the slow-down on, the far shot is moved on 2 of the 8 frames; otherwise it
            // moves on all 8.
            Set(ModConfig.farProjectileSlow, slow);
            MoveTransform shot = Make("Shot", new Vector3(0f, 5f, 200f), typeof(MoveTransform)).GetComponent<MoveTransform>();
            shot.gravity = 0f;
            shot.worldImpulse = new Vector3(6f, 0f, 0f);
            Host.Frame();
            Vector3 start = shot.transform.position;
            int moved = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 before = shot.transform.position;
                Host.Frame();
                if (shot.transform.position.x != before.x) moved++;
            }
            Assert.Equal(moves, moved);
            // Either way the shot must cover what 8 full frames at 6 units a second give, 48 times
            // Host.FrameTime, to 4 decimal places, so the time of skipped frames has to be added
            // to the next move.
            Assert.Equal(start.x + 6f * 8 * Host.FrameTime, shot.transform.position.x, 4);
        }
    }

    ProjectileStick arrowIn(GameObject target, Vector3 at, bool hard = false)
    {
        ProjectileStick arrow = Make("Arrow", at, typeof(ProjectileStick)).GetComponent<ProjectileStick>();
        arrow.hardStick = hard;
        arrow.Stick(target.transform, new Vector3(0f, 0f, 5f));
        return arrow;
    }

    [Fact]
    public void ArrowsInAStillTargetSleepAfterSettlingAndWakeWhenItMovesOrIsReleased()
    {
        GameObject dummy = Make("Dummy", new Vector3(0f, 1f, 5f)), crate = Make("Crate", new Vector3(3f, 1f, 5f), typeof(Rigidbody));
        ProjectileStick[] arrows = { arrowIn(dummy, new Vector3(0f, 1.5f, 5f)), arrowIn(crate, new Vector3(3f, 1.5f, 5f)) };
        int parked = StuckArrowSleep.ParkedCount();
        // Ten frames are too few to sleep; by forty frames both arrows are disabled and parked.
        Host.Frames(10);
        Assert.All(arrows, a => Assert.True(a.enabled));
        Host.Frames(30);
        Assert.All(arrows, a => Assert.False(a.enabled));
        Assert.Equal(parked + 2, StuckArrowSleep.ParkedCount());

        // Moving the dummy and giving the crate a velocity both wake their arrows within eight
        // frames.
        dummy.transform.position += Vector3.up;
        crate.GetComponent<Rigidbody>().velocity = Vector3.one;
        Host.Frames(8);
        Assert.All(arrows, a => Assert.True(a.enabled));
        // With its velocity back at zero the crate counts as still, and 36 frames put both arrows
        // to sleep again.
        crate.GetComponent<Rigidbody>().velocity = Vector3.zero;
        Host.Frames(36);
        Assert.All(arrows, a => Assert.False(a.enabled));

        // Release, and then turning the setting off, wake the arrows at once with no frame
        // stepped, and the parked count returns to its starting value.
        arrows[0].Release();
        Assert.True(arrows[0].enabled);
        Set(ModConfig.stuckProjectileSleep, false);
        Assert.True(arrows[1].enabled);
        Assert.Equal(parked, StuckArrowSleep.ParkedCount());
    }

    [Fact]
    public void StuckArrowsSkipUpdateWhileTheirTargetIsStillAndFarOnesEveryOtherFrame()
    {
        GameObject dummy = Make("Dummy", new Vector3(0f, 1f, 5f)), faraway = Make("Dummy", new Vector3(0f, 1f, 100f));
        ProjectileStick still = arrowIn(dummy, new Vector3(0f, 1.5f, 5f), true), far = arrowIn(faraway, new Vector3(0f, 1.5f, 100f), true);
        Host.Frames(10);
        // Over the first ten frames the still arrow updates only once, because its target does not
        // move.
        Assert.Equal(1, still.updates);
        int stillbefore = still.updates, farbefore = far.updates;
        // Moving both targets by 0.1 each frame keeps them from counting as still, so only
        // distance is left to thin the far arrow's updates.
        for (int i = 0; i < 10; i++)
        {
            dummy.transform.position += Vector3.up * 0.1f;
            faraway.transform.position += Vector3.up * 0.1f;
            Host.Frame();
        }
        Assert.Equal(10, still.updates - stillbefore);
        // The near arrow updates on all 10 frames and the far one on every other frame, 5 times.
        Assert.Equal(5, far.updates - farbefore);
    }

    [Fact]
    public void FarWeaponAndHitEffectsGoOffAndComeBackNear()
    {
        // The hit and the gun start at z 100, with a trail, a particle puff and a light flash as
        // children.
        GameObject hit = Make("Hit", new Vector3(0f, 0f, 100f), typeof(ProjectileHit)), gun = Make("Gun", new Vector3(3f, 0f, 100f), typeof(RangeWeapon));
        TrailRenderer trail = child(hit, "Trail", typeof(TrailRenderer)).GetComponent<TrailRenderer>();
        ParticleSystem puff = child(hit, "Puff", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        Light flash = child(gun, "Flash", typeof(Light)).GetComponent<Light>();
        // on and off each need all three effects in the same state, so neither holds while only
        // some have switched.
        bool on() => trail.emitting && puff.emission.enabled && flash.enabled;
        bool off() => !trail.emitting && !puff.emission.enabled && !flash.enabled;
        Host.Frames(7);
        Assert.True(off());
        Assert.Equal(LightShadows.None, flash.shadows);

        // At z 50 the effects stay off, and only at z 30 are they back on, so the distance at
        // which they return lies between the two.
        hit.transform.position = new Vector3(0f, 0f, 50f);
        gun.transform.position = new Vector3(3f, 0f, 50f);
        Host.Frames(6);
        Assert.True(off());
        hit.transform.position = new Vector3(0f, 0f, 30f);
        gun.transform.position = new Vector3(3f, 0f, 30f);
        Host.Frames(6);
        Assert.True(on());
    }
}
