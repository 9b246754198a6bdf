// Stand-in for the game's creatures: AI entities with a target, and each enemy class with the fields
// that the plugins read or scale by name (non-zero defaults), doing its plain job.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creature types built as a hierarchy over GameEntity, most of them only holding public tuning
/// fields for other code to read or scale. A few carry behaviour. A tick attached with Attach
/// drains its target by drainDamage per second until maxBloodDrain is reached, and lets go as soon
/// as it takes damage. The death floor moves up every frame by speed times speedMultiplier times
/// the current subregion's and level's massSpeedMult. Rat kings and faces sit in static lists only
/// while enabled, and the Mother and the death floor publish themselves as a static instance on
/// Awake.
/// </summary>
public class AIGameEntity : GameEntity
{
    public float sight = 1f;
    public float sightDistance = 20f;
    public Transform target;
    public Vector3 targetPosition;
    public bool hasTargetPosition;
    public void SetTarget(Transform t) { target = t; }
    public void SetTargetPosition(Vector3 p) { targetPosition = p; hasTargetPosition = true; }
}

public class Denizen : AIGameEntity
{
    public float speed = 4f;
    public float attackCooldown = 1f;
    public float damage = 10f;
    public override void Kill(string type, DamageInfo info = null) { base.Kill(type, info); }
}

public class DEN_BasicDenizen : Denizen
{
    public float moveSpeed = 4f, acceleration = 8f, viewRadius = 15f, attackRecovery = 1f, meleeAttackHitDamage = 10f, attackStartDelay = 0.5f;
    public override void Kill(string type, DamageInfo info = null) { base.Kill(type, info); }
}

public class DEN_BasicFlier : DEN_BasicDenizen { public float flySpeed = 5f, flySpeedClamp = 8f; }
public class DEN_BasicNavigator : DEN_BasicDenizen { }
public class DEN_BasicDenizen_Flier_Swarm : DEN_BasicFlier { public int swarmCount = 4; }
public class DEN_Bloodbug : DEN_BasicFlier { public float rangedAttackCooldown = 2f, projectileShootDelay = 0.5f, projectileDamage = 5f; }
public class DEN_GiantRoach : DEN_BasicDenizen { }
public class DEN_Roach : DEN_BasicDenizen { }
public class DEN_Critter : DEN_BasicDenizen { }
public class DEN_SlugGrub : DEN_BasicDenizen { }
public class DEN_Gasbag : DEN_BasicFlier { public float explodeDamage = 30f, explodeForce = 10f, explodeDetectRadius = 4f; }
public class DEN_Ravelin : DEN_BasicDenizen { }
public class DEN_Barnacle_Zombie : DEN_BasicDenizen { public float timeToAttack = 1f; }

public class DEN_Hopper : DEN_BasicDenizen { public float chargeCooldown = 2f, chargeWindup = 0.5f; }

public class DEN_Hopper_Tick : DEN_Hopper
{
    public float maxBloodDrain = 30f;
    public float drainDamage = 2f;
    bool isAttached;
    float currentBloodDrained;
    GameEntity attachTarget;

    public void Attach(GameEntity target) { attachTarget = target; isAttached = true; }

    /// <summary>Drains its target while attached and lets go once full.</summary>
    void Update()
    {
        if (!isAttached || attachTarget == null) return;
        float amount = drainDamage * Time.deltaTime;
        currentBloodDrained += amount;
        attachTarget.Damage(DamageInfo.CreateDamageInfo(amount, "tick"));
        if (currentBloodDrained >= maxBloodDrain) Detach();
    }

    public void Detach() { isAttached = false; attachTarget = null; }

    public override bool Damage(DamageInfo info)
    {
        bool hurt = base.Damage(info);
        if (hurt && isAttached) Detach();
        return hurt;
    }
}

public class DEN_Barnacle : Denizen
{
    public float attackDistance = 4f, scanDistance = 6f, attackRate = 1f, tongueSpeed = 3f, tongueRetractSpeed = 2f, tongueAimTime = 1f, pullStrength = 5f;
    public Transform reachTarget;
    public void ReachTongues(Transform t) { reachTarget = t; }
    public override void Kill(string type, DamageInfo info = null) { base.Kill(type, info); }
}

public class DEN_Turret : Denizen
{
    public float lookSpeed = 2f, shootDelay = 0.5f, maxRange = 20f, spinScanSpeed = 30f, horizontalTurnSpeed = 90f, verticalTurnSpeed = 60f;
}

public class DEN_GantryTurret : Denizen { public float repositionTimerMin = 2f, repositionTimerMax = 5f; }
public class DEN_Drone : Denizen { public float chargeCooldown = 2f; }

public class DEN_Remains_Active : Denizen
{
    public bool active;
    public float moveSpeed = 2f, moveSpeedRand = 1f, viewRadius = 10f, scanDistance = 12f;
}

public class DEN_EngravedDoor : Denizen { public float damageTime = 1f, pullForce = 5f, lookForce = 2f, lookFreq = 1f; }

public class DEN_Teeth : Denizen
{
    public float baseSpeed = 3f, chargeSpeed = 8f, walkSpeed = 2f, jumpSpeed = 6f, aggressionRate = 1f, attackDamage = 40f, jumpArcHeight = 2f;
    public bool despawned;
    /// <summary>Teeth leaves the level.</summary>
    public void Despawn() { despawned = true; gameObject.SetActive(false); }
}

public class DEN_VentThing : Denizen
{
    public float handSpeed = 3f, pullForce = 5f, activationDistance = 6f, retreatTime = 2f, finalStrikeSpeedMult = 1f, handRetreatSpeed = 2f;
}

public class DEN_RatKing : Denizen
{
    public static List<DEN_RatKing> activeRatKings = new List<DEN_RatKing>();
    protected override void OnEnable() { base.OnEnable(); activeRatKings.Add(this); }
    protected override void OnDisable() { base.OnDisable(); activeRatKings.Remove(this); }
}

public class DEN_Face : Denizen
{
    public static List<DEN_Face> faceInstances = new List<DEN_Face>();
    public float baseVelocityMult = 1f, aggressionIncreaseRate = 1f, commandSpeedMult = 1f;
    public Vector3 overrideTarget;
    public bool hasOverrideTarget;
    protected override void OnEnable() { base.OnEnable(); faceInstances.Add(this); }
    protected override void OnDisable() { base.OnDisable(); faceInstances.Remove(this); }
    public void SetOverrideTargetPosition(Vector3 p) { overrideTarget = p; hasOverrideTarget = true; }
}

public class DEN_Mother : Denizen
{
    public static DEN_Mother instance;
    public bool enraged;
    void Awake() { instance = this; }
    public void Enrage(bool value) { enraged = value; }
    public void KillPlayer() { ENT_Player p = ENT_Player.GetPlayer(); if (p != null) p.Kill("mother"); }
}

public class DEN_Hunter : Denizen
{
    public float startSpeed = 5f, speedIncreaseRate = 0.1f, lurchSpeed = 6f, turnSpeed = 2f, stunTime = 2f, freezeTime = 1f, slamRecoveryRate = 1f, collisionDamage = 50f, trackPositionDistance = 2f;
    public bool diesInMass = true;
    float curSpeed;
    bool active;
    public List<Vector3> trackPositions = new List<Vector3>();
    void Start() { curSpeed = startSpeed; }
    void Update() { if (active) curSpeed += speedIncreaseRate * Time.deltaTime; }
    public void WipeTrackPositions() { trackPositions.Clear(); }
    public void ResetSegments() { curSpeed = startSpeed; }
}

public class DEN_Strider : Denizen { public float acceleration = 3f; public float turnSpeed = 2f; }
public class DEN_Mask : Denizen { void Update() { } }
public class DEN_Phage : Denizen { public void OnAttackHit() { } }
public class DEN_Tracker : Denizen { }
public class DEN_Pseudopod : Denizen { }
public class DEN_SimpleChaseKiller : Denizen { }

/// <summary>The Mass: rises at its speed times the multiplier and the current area's own multipliers.</summary>
public class DEN_DeathFloor : GameEntity
{
    public static DEN_DeathFloor instance;
    public float speed = 1f;
    public float speedMultiplier = 1f;
    public float globalVolume = 1f;
    void Awake() { instance = this; }
    public void SetUpdateSpeedMultiplier(float mult) { speedMultiplier = mult; }
    void Update()
    {
        float area = (CL_EventManager.currentSubregion != null ? CL_EventManager.currentSubregion.massSpeedMult : 1f)
                   * (CL_EventManager.currentLevel != null ? CL_EventManager.currentLevel.massSpeedMult : 1f);
        transform.position = transform.position + Vector3.up * (speed * speedMultiplier * area * Time.deltaTime);
    }
}

public class DEN_Deathwall : MonoBehaviour { public float speed = 2f; }
