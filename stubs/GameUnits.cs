// Stand-in for the battle game's unit code: the parts of a unit (data, health, rigidbodies, legs,
// muscles, health bar, AI handle and entity), the AI systems, the team registry, the blob shadow
// service and the multiplayer flag. Not the game's code: each method does the plain work its
// callers and the plugin's comments describe, so the effect of a patch can be seen.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

public class DataHandler : MonoBehaviour
{
    bool dead;
    public RigidbodyHolder allRigs;
    public float distanceToTarget = 10f;
    public UnitInput input = new UnitInput();
    public int team;

    public bool Dead
    {
        get => dead;
        set => dead = value;
    }

    void Awake() { allRigs = GetComponent<RigidbodyHolder>(); }
}

public class UnitInput
{
    // true while a player steers the unit
    public bool hasControl;
}

public class HealthHandler : MonoBehaviour
{
    // kills the unit; false when it was dead already
    public bool Die(Unit damager = null)
    {
        DataHandler data = GetComponentInParent<DataHandler>();
        if (data == null || data.Dead) return false;
        data.Dead = true;
        return true;
    }
}

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs;

    void Awake() { AllRigs = GetComponentsInChildren<Rigidbody>(); }
}

public class IkLeg : MonoBehaviour
{
    public LayerMask groundMask = 1;
    public Vector3 footPosition;
    // how many ground rays this leg has cast
    public int casts;

    void Update() { DoRayCast(); }

    // finds the ground under the leg for the foot
    void DoRayCast()
    {
        casts++;
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 5f, groundMask)) footPosition = hit.point;
    }
}

// a muscle: pushes its rigidbody every physics step
public class AnimationForce : MonoBehaviour
{
    public Vector3 force;
    Rigidbody rig;

    void Start() { rig = GetComponent<Rigidbody>(); }

    void FixedUpdate() { rig.AddForce(force, ForceMode.Acceleration); }
}

public class AnimationTorque : MonoBehaviour
{
    public Vector3 torque;
    Rigidbody rig;

    void Start() { rig = GetComponent<Rigidbody>(); }

    void FixedUpdate() { rig.AddTorque(torque); }
}

public static class BoltNetwork
{
    // true while a multiplayer session runs; the host starts one by setting it
    public static bool IsRunning { get; set; }
}

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        internal static readonly List<Unit> all = new List<Unit>();

        public bool IsInPool;
        public float health = 100f;

        void Awake() { all.Add(this); }

        void OnDestroy() { all.Remove(this); }

        public void TakeDamage(float damage)
        {
            health -= damage;
            HealthHandler healthHandler = GetComponent<HealthHandler>();
            if (health <= 0f && healthHandler != null) healthHandler.Die(null);
        }
    }
}

namespace Landfall.TABS.AI.Components
{
    // marks an entity that the AI systems leave alone
    public struct IsInPool { }
}

namespace Landfall.TABS.AI
{
    // the AI's handle on a unit
    public class UnitAPI : MonoBehaviour
    {
        DataHandler m_unitData;
        public Vector3 lookDirection;
        public float movementSpeed;
        public Unit attackTarget;

        void Awake() { m_unitData = GetComponentInChildren<DataHandler>(); }

        Rigidbody hip => m_unitData.allRigs.AllRigs[0];

        public Vector3 GetHipPosition() => hip.transform.position;
        public Vector3 GetPredictedPosition() => hip.transform.position + hip.velocity * 0.5f;
        public Vector3 GetRightWeaponPosition() => hip.transform.position + hip.transform.rotation * new Vector3(0.4f, 0.5f, 0f);

        public void SetLookDirection(Vector3 direction) { lookDirection = direction; }
        public void SetMovementSpeed(float speed) { movementSpeed = speed; }
        public void SetAttackTarget(Unit target) { attackTarget = target; }

        public void SetIsInPool()
        {
            GameObjectEntity e = GetComponent<GameObjectEntity>();
            e.EntityManager.AddComponent<IsInPool>(e.Entity);
        }

        public void SetIsOutOfPool()
        {
            GameObjectEntity e = GetComponent<GameObjectEntity>();
            e.EntityManager.RemoveComponent<IsInPool>(e.Entity);
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    public class TeamSystem : ComponentSystem
    {
        protected override void OnUpdate() { }

        public List<Unit> GetAllUnits() => new List<Unit>(Unit.all);
    }

    // each AI system counts the times it ran
    public class CalculateNavPathSystem : ComponentSystem
    {
        public int runs;
        protected override void OnUpdate() { runs++; }
    }

    public class CanSeeSystem : JobComponentSystem
    {
        public int runs;
        protected override JobHandle OnUpdate(JobHandle inputDeps) { runs++; return inputDeps; }
    }

    public class FindEnemyTargetSystem : JobComponentSystem
    {
        public int runs;
        protected override JobHandle OnUpdate(JobHandle inputDeps) { runs++; return inputDeps; }
    }

    public class FindFriendlyTargetSystem : JobComponentSystem
    {
        public int runs;
        protected override JobHandle OnUpdate(JobHandle inputDeps) { runs++; return inputDeps; }
    }

    public class FindNearestFriendTargetSystem : JobComponentSystem
    {
        public int runs;
        protected override JobHandle OnUpdate(JobHandle inputDeps) { runs++; return inputDeps; }
    }

    public class FindFriendlyHighestPriceTargetSystem : JobComponentSystem
    {
        public int runs;
        protected override JobHandle OnUpdate(JobHandle inputDeps) { runs++; return inputDeps; }
    }
}

namespace Landfall.TABC
{
    public class TABCUnitUI : MonoBehaviour
    {
        public float fill = 1f;
        // how many times the bar was redrawn
        public int updates;

        void LateUpdate()
        {
            updates++;
            Unit unit = GetComponentInParent<Unit>();
            if (unit != null) fill = Mathf.Clamp(unit.health / 100f, 0f, 1f);
        }
    }
}

namespace Landfall
{
    public class BlobShadowService : MonoBehaviour
    {
        Dictionary<Transform, GameObject> shadowCasters = new Dictionary<Transform, GameObject>();
        bool showShadows = true;
        float castDistance = 10f;
        float offset = 0.02f;
        LayerMask allowedLayers = 1;
        bool forceAlignUp;

        public GameObject AddShadowCaster(Transform caster)
        {
            GameObject shadow = new GameObject("BlobShadow");
            shadowCasters[caster] = shadow;
            return shadow;
        }

        // places every shadow under its unit, turning each off and on again on the way
        void Update()
        {
            foreach (KeyValuePair<Transform, GameObject> pair in shadowCasters)
            {
                if (pair.Key == null || pair.Value == null) continue;
                pair.Value.SetActive(false);
                if (!showShadows) continue;
                Vector3 pos = pair.Key.position;
                if (!Physics.Raycast(pos, Vector3.down, out RaycastHit hit, castDistance, allowedLayers)) continue;
                pair.Value.SetActive(true);
                pair.Value.transform.position = new Vector3(pos.x, hit.point.y + offset, pos.z);
                pair.Value.transform.up = forceAlignUp ? Vector3.up : -hit.normal;
            }
        }
    }
}
