// Stand-in for the battle game's weapons, projectiles, effects, explosions, sound and cleanup
// code. Not the game's code: each method does the plain work its callers and the plugin's comments
// describe, so the effect of a patch can be seen.
using System;
using System.Collections.Generic;
using GameObjectPooling;
using Landfall.TABS;
using UnityEngine;

public class RaycastTrail : MonoBehaviour
{
    public int ignoredFrames;
    public bool useSphereCastOnUnits;
    public float radius = 0.1f;
    public LayerMask mask = -1;
    bool flying;
    Vector3 lastposition;

    // sets the trail up for a new flight: from then on each Update casts along the movement
    public void InitializeOnSpawn()
    {
        flying = true;
        lastposition = transform.position;
    }

    public void Release() { flying = false; }

    public void Reset() { lastposition = transform.position; }

    void Update()
    {
        if (!flying) return;
        Vector3 now = transform.position;
        if (ignoredFrames > 0)
        {
            ignoredFrames--;
            lastposition = now;
            return;
        }
        Vector3 move = now - lastposition;
        lastposition = now;
        ProjectileHit hit = GetComponent<ProjectileHit>();
        if (hit != null && Physics.Raycast(now - move, move, out RaycastHit info, move.magnitude, mask)) hit.Hit(info, 1f);
    }
}

public class ObjectToSpawn
{
    public GameObject objectToSpawn;
    public int particleID = -1;
    public bool spawnOnce;
    public bool destroy;
}

public class ProjectileSurfaceEffect : MonoBehaviour
{
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 10f;
    public float force = 1f;
    public bool alwaysHitTeamMates;
    public bool ignoreTeamMates;
    public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];
    public bool IsManagedByPool;
    public Action ReleaseSelf;
    bool spawned;
    // what the last hit struck, the surface effect found under it and how many objects it spawned
    public int hits;
    public int spawns;
    public Collider lastCollider;
    public ProjectileSurfaceEffect lastSurface;

    void Start() { }

    public void Reset() { spawned = false; }

    public void Hit(RaycastHit hit, float multiplier)
    {
        hits++;
        lastCollider = hit.collider;
        lastSurface = hit.collider.gameObject.GetComponentInChildren<ProjectileSurfaceEffect>();
        if (lastSurface == null)
        {
            Damagable target = hit.collider.GetComponentInParent<Damagable>();
            if (target != null) target.TakeDamage(damage * multiplier);
        }
        foreach (ObjectToSpawn o in objectsToSpawn) Spawn(o);
    }

    // spawns the effect at the hit, then releases or destroys the projectile when asked to
    void Spawn(ObjectToSpawn objectToSpawn)
    {
        if (objectToSpawn.spawnOnce && spawned) return;
        if (objectToSpawn.spawnOnce) spawned = true;
        if (objectToSpawn.objectToSpawn != null)
        {
            spawns++;
            Instantiate(objectToSpawn.objectToSpawn, transform.position, Quaternion.identity);
        }
        if (!objectToSpawn.destroy) return;
        if (IsManagedByPool)
        {
            if (ReleaseSelf != null) ReleaseSelf();
        }
        else Destroy(gameObject);
    }
}

public class ProjectileStick : MonoBehaviour
{
    public bool stuck;
    public bool hardStick;
    public Transform target;
    public Rigidbody targetRig;
    Vector3 velocity;
    Vector3 offset;
    // how many times Update ran
    public int updates;

    public void Stick(Transform target, Vector3 impactVelocity)
    {
        stuck = true;
        this.target = target;
        targetRig = target.GetComponent<Rigidbody>();
        velocity = impactVelocity;
        offset = transform.position - target.position;
    }

    public void Release()
    {
        stuck = false;
        target = null;
        targetRig = null;
    }

    // the arrow wobbles out and rides along with its target
    void Update()
    {
        updates++;
        if (!stuck || target == null) return;
        velocity *= 0.5f;
        transform.position = target.position + offset;
    }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float gravity = 9.81f;
    public float drag;
    public bool useYDrag;
    public bool rotationFollowVelocity;
    public bool UseCappedDeltaTime;
    public float projectileSpeedSpread;
    public Vector3 selfImpulse;
    public Vector3 worldImpulse;
    bool didStart;
    bool velocityInitialized;
    float velMultiplier = 1f;
    float yVelocity;

    void Start()
    {
        velocity = transform.rotation * selfImpulse + worldImpulse;
        velocityInitialized = true;
        didStart = true;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (UseCappedDeltaTime) dt = Mathf.Clamp(dt, 0f, 0.02f);
        velocity += dt * gravity * Vector3.down;
        if (velocityInitialized) transform.position += velocity * dt * velMultiplier;
        if (Math.Abs(drag) > 0.01f)
        {
            yVelocity = useYDrag ? velocity.y - velocity.y * dt * drag : velocity.y;
            velocity = new Vector3(velocity.x - velocity.x * dt * drag, yVelocity, velocity.z - velocity.z * dt * drag);
        }
        if (rotationFollowVelocity) transform.rotation = Quaternion.LookRotation(velocity);
    }
}

public class Compensation : MonoBehaviour
{
    public float forwardCompensation;
    public float clampDistance = 20f;
    public float rangePow = 1f;

    // aims where the target will be, leading it by its velocity times the help value
    public Vector3 GetCompensation(Vector3 targetPosition, Vector3 targetVelocity, float help) => targetPosition + targetVelocity * help - transform.position;
}

public class CollisionWeapon : MonoBehaviour
{
    public float damage = 10f;
}

public class AddForce : MonoBehaviour
{
    public Vector3 force;
}

public class Level : MonoBehaviour
{
    public int level = 1;
    public bool ignoreTeam;
    public float levelMultiplier = 1f;
}

public class RangeWeapon : MonoBehaviour
{
    public DataHandler connectedData;
    public float levelMultiplier = 1f;
    public float force;
    public float spread;
    public float extraSpreadInMelee;
    public float extraCDInMelee;
    public float internalCounter;
    public float projectileSpeedSpread;
    public float charge;
    public AnimationCurve shootHelpAngleCurve = new AnimationCurve();
    Level myLevel;

    void Start() { myLevel = GetComponentInParent<Level>(); }

    // sets every part of a new shot up, searching the shot again for each part
    public void SetProjectileStats(GameObject spawnedObject, Vector3 spawnDir, Vector3 directionToTarget, Rigidbody targetRig, Vector3 shootPositionForward, Vector3 targetRigPosition, Vector3 targetRigVelocity, byte? randomSeed = null)
    {
        foreach (Transform part in spawnedObject.GetComponentsInChildren<Transform>())
        {
            Rigidbody rig = part.GetComponent<Rigidbody>();
            if (force != 0 && rig != null)
            {
                rig.AddForce(spawnDir * force, ForceMode.Impulse);
                if (myLevel != null) rig.mass *= Mathf.Pow(myLevel.level, 1.5f);
            }
            Compensation comp = part.GetComponentInChildren<Compensation>();
            if (comp != null && targetRig != null)
            {
                float help = shootHelpAngleCurve.Evaluate(Vector3.Angle(directionToTarget, shootPositionForward));
                comp.transform.rotation = Quaternion.LookRotation(comp.GetCompensation(targetRigPosition, targetRigVelocity, help) + 0.01f * spread * UnityEngine.Random.insideUnitSphere);
                if (extraSpreadInMelee != 0 && connectedData != null && connectedData.distanceToTarget < 5)
                {
                    internalCounter = -extraCDInMelee;
                    comp.transform.Rotate(extraSpreadInMelee * UnityEngine.Random.insideUnitSphere);
                }
            }
            float push = comp != null && comp.forwardCompensation > 0 && targetRig != null
                ? Mathf.Pow(Mathf.Clamp(Vector3.Distance(targetRigPosition, transform.position), 0f, comp.clampDistance), comp.rangePow) * comp.forwardCompensation
                : 0f;
            MoveTransform move = spawnedObject.GetComponentInChildren<MoveTransform>();
            if (move != null)
            {
                move.projectileSpeedSpread = projectileSpeedSpread;
                move.selfImpulse.z += push;
            }
            AddForce addForce = spawnedObject.GetComponent<AddForce>();
            if (addForce != null) addForce.force.z += push;
            ProjectileHit hit = part.GetComponentInChildren<ProjectileHit>();
            if (hit != null)
            {
                hit.damage *= levelMultiplier;
                if (connectedData != null && connectedData.input.hasControl) hit.alwaysHitTeamMates = true;
                if (myLevel != null) hit.ignoreTeamMates = myLevel.ignoreTeam;
            }
            CollisionWeapon collisionWeapon = part.GetComponentInChildren<CollisionWeapon>();
            if (collisionWeapon != null) collisionWeapon.damage *= levelMultiplier;
            if (charge == 0) continue;
            if (move != null)
            {
                move.selfImpulse *= charge;
                move.worldImpulse.y = 0;
            }
            if (hit != null)
            {
                hit.damage *= charge;
                hit.force *= charge;
            }
        }
        Level shotLevel = spawnedObject.GetComponent<Level>();
        if (shotLevel == null) shotLevel = spawnedObject.AddComponent<Level>();
        shotLevel.levelMultiplier = levelMultiplier;
        if (myLevel == null) return;
        shotLevel.ignoreTeam = myLevel.ignoreTeam;
        shotLevel.level = myLevel.level;
    }
}

public class UnitEffectBase : MonoBehaviour
{
    public int effectID;
    // how many times AddEffectToTarget searched a unit
    public static int searches;

    // the effect of this kind the unit already has, else a new one under the unit's root
    public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase EffectPrefab)
    {
        searches++;
        Transform root = target.transform.root;
        foreach (UnitEffectBase effect in root.GetComponentsInChildren<UnitEffectBase>())
            if (effect.GetType() == EffectPrefab.GetType() && effect.effectID == EffectPrefab.effectID) return effect;
        return Instantiate(EffectPrefab, root);
    }
}

public class Damagable : MonoBehaviour
{
    public float health = 100f;
    // set off when the health runs out, as an explosive barrel's
    public Explosion breakExplosion;

    public void TakeDamage(float damage)
    {
        health -= damage;
        if (health > 0f || breakExplosion == null) return;
        Explosion boom = breakExplosion;
        breakExplosion = null;
        boom.Explode();
    }
}

public class Explosion : MonoBehaviour
{
    public float radius = 3f;
    public LayerMask layerMask = -1;
    public float force = 10f;
    public float damage = 50f;
    public int team;
    public bool ignoreTeam;
    // the damaged objects the last CheckAchivements was given
    public List<Damagable> checkedDamagables = new List<Damagable>();

    // pushes every rigidbody in range away once and damages each damagable once
    public void Explode()
    {
        var rigs = new List<Rigidbody>();
        var damaged = new List<Damagable>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, radius, layerMask))
        {
            Rigidbody rig = c.attachedRigidbody;
            if (rig == null || rigs.Contains(rig)) continue;
            rigs.Add(rig);
            Transform root = rig.transform.root;
            DataHandler data = root.GetComponentInChildren<DataHandler>();
            Unit unit = root.GetComponent<Unit>();
            if (unit != null && unit.IsInPool) continue;
            if (ignoreTeam && data != null && data.team == team) continue;
            rig.AddForce((rig.transform.position - transform.position).normalized * force, ForceMode.Impulse);
            Damagable target = rig.GetComponentInParent<Damagable>();
            if (target == null || damaged.Contains(target)) continue;
            DataHandler targetData = target.GetComponent<DataHandler>();
            if (targetData != null && targetData.Dead) continue;
            damaged.Add(target);
            target.TakeDamage(damage);
        }
        CheckAchivements(damaged);
    }

    void CheckAchivements(List<Damagable> damagedObjects) { checkedDamagables = new List<Damagable>(damagedObjects); }
}

namespace GameObjectPooling
{
    public interface IPoolable
    {
    }
}

namespace Landfall.TABS.RuntimeCleanup
{
    // tracks spawned objects for the next cleanup
    public class RuntimeGarbageCollector : MonoBehaviour
    {
        GameObject[] m_trackedObjects = new GameObject[100];
        int m_objectCount;
        IPoolable[] m_trackedPooledObjects = new IPoolable[100];
        int m_pooledObjectCount;

        // a full array grows by 100
        public void AddGameObject(GameObject go)
        {
            if (m_objectCount >= m_trackedObjects.Length) Array.Resize(ref m_trackedObjects, m_trackedObjects.Length + 100);
            m_trackedObjects[m_objectCount++] = go;
        }

        public void AddPoolable(IPoolable poolable)
        {
            if (m_pooledObjectCount >= m_trackedPooledObjects.Length) Array.Resize(ref m_trackedPooledObjects, m_trackedPooledObjects.Length + 100);
            m_trackedPooledObjects[m_pooledObjectCount++] = poolable;
        }
    }
}

namespace TFBGames
{
    public class AudioPathData
    {
        public string Category;
        public string Effect;
    }

    public class AudioPlayer
    {
        public AudioPathData playing;
    }

    public class SoundPlayer : MonoBehaviour
    {
        // how many sounds were started
        public int starts;

        public AudioPlayer PlaySoundEffectNonAlloc(AudioPathData audioPathData, Vector3 position)
        {
            starts++;
            return new AudioPlayer { playing = audioPathData };
        }
    }
}
