// Stand-in for the game's entities, the player and their items: health, damage and death, the
// entity list, hands and grip, falling and swimming, the inventory and hand items.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Entities join a static list while enabled and lose health through Damage, which ignores the
/// dead, clamps health at 0 and calls Kill once it gets there. The player publishes itself on
/// Awake. Each frame a hanging hand loses grip at gripStrengthMax / hangGripSeconds per second, and
/// a free hand regains it at that rate (100 / 20 = 5 per second with the defaults). Landing after a
/// fall of more than 20 deals the excess as damage unless ignoreFallDamageTime is still running. A
/// melee hit strikes the nearest living non-player entity within range.
/// </summary>
public abstract class Damageable : MonoBehaviour
{
    public class DamageInfo
    {
        public float amount;
        public string type = "";
        public GameEntity sourceEntity;
        public GameObject sourceObject;
        public List<string> tags = new List<string>();
        public Vector3 force;
        public static DamageInfo CreateDamageInfo(float amount, string type) => new DamageInfo { amount = amount, type = type };
    }
}

public class GameEntity : Damageable
{
    public static List<GameEntity> entities = new List<GameEntity>();
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public string deathType;

    protected virtual void OnEnable() { if (!entities.Contains(this)) entities.Add(this); }
    protected virtual void OnDisable() { entities.Remove(this); }

    /// <summary>Lowers health; at 0 the entity dies. True when the damage was taken.</summary>
    public virtual bool Damage(DamageInfo info)
    {
        if (dead) return false;
        health -= info.amount;
        if (health <= 0f) { health = 0f; Kill(info.type, info); }
        return true;
    }

    public virtual void Kill(string type, DamageInfo info = null)
    {
        if (dead) return;
        dead = true;
        deathType = type;
        health = 0f;
    }
}

public class ENT_Hitbox : MonoBehaviour
{
    public float health = 100f, maxHealth = 100f;
}

public class ENT_Player : GameEntity
{
    public class Hand
    {
        public int id;
        public bool hanging;
        public float gripStrength = 100f;
        public float gripStrengthMax = 100f;
        public bool IsHanging() => hanging;
        public float GetGripStrengthMax() => gripStrengthMax;
        public void AddGripStrength(float amount) { gripStrength = Mathf.Min(gripStrengthMax, gripStrength + amount); }
    }

    public class SaveData
    {
        public float health;
        public void LoadDataIntoPlayer() { ENT_Player p = GetPlayer(); if (p != null) p.health = health; }
    }

    static ENT_Player player;
    public Transform cam;
    public float gravity = 9.81f;
    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };
    public bool swimming, falling, noclip;
    public float curFallDistance, ignoreFallDamageTime;
    public float visibility = 1f;
    /// <summary>The game's own drain while hanging: a full grip lasts this long.</summary>
    public float hangGripSeconds = 20f;
    public List<Perk> perks = new List<Perk>();
    bool infiniteStamina;

    void Awake() { player = this; }
    public static ENT_Player GetPlayer() => player;

    void Update()
    {
        foreach (Hand h in hands) HandStamina(h);
        if (ignoreFallDamageTime > 0f) ignoreFallDamageTime = Mathf.Max(0f, ignoreFallDamageTime - Time.deltaTime);
    }

    /// <summary>Grip drains while the hand hangs and comes back while it does not.</summary>
    public void HandStamina(Hand curhand)
    {
        if (infiniteStamina) return;
        float rate = curhand.gripStrengthMax / hangGripSeconds * Time.deltaTime;
        curhand.gripStrength = curhand.IsHanging() ? Mathf.Max(0f, curhand.gripStrength - rate) : Mathf.Min(curhand.gripStrengthMax, curhand.gripStrength + rate);
    }

    public float GetCurrentGripStrengthTimer(int hand) => hands[hand].gripStrength;
    public bool IsHanging() => hands.Any(h => h.IsHanging());
    public bool IsSwimming() => swimming;
    public float GetCurrentFallDistance() => falling ? curFallDistance : 0f;
    public float GetVisibility() => visibility;

    /// <summary>On ground when a collider is right below the feet.</summary>
    public bool IsGrounded(bool strict) => !falling && Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f, ~0, QueryTriggerInteraction.Ignore);

    /// <summary>Landing: falls beyond 20 m hurt, 1 health a metre.</summary>
    public void FallingDamage()
    {
        if (!falling) return;
        falling = false;
        float fell = curFallDistance;
        curFallDistance = 0f;
        if (fell > 20f && ignoreFallDamageTime <= 0f) Damage(DamageInfo.CreateDamageInfo(fell - 20f, "falling"));
    }

    /// <summary>The hit's force pushes the player.</summary>
    public Vector3 knockback;

    public override bool Damage(DamageInfo info)
    {
        knockback = info.force;
        return base.Damage(info);
    }

    public Perk AddPerk(Perk perk, int stack, bool silent)
    {
        Perk made = Instantiate(perk);
        made.stack = stack;
        perks.Add(made);
        return made;
    }
}

public class Item
{
    public string itemName, prefabName;
    public bool hasBeenPickedUp, inBag;
    public Item Copy() => (Item)MemberwiseClone();
}

public class Item_Object : MonoBehaviour
{
    public Item itemData = new Item();
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<Item> items = new List<Item>();
    void Awake() { instance = this; }
    public void AddItem(Item item) { item.inBag = true; item.hasBeenPickedUp = true; items.Add(item); }
    public List<Item> GetItems(bool bag, bool hands, bool pockets) => new List<Item>(items);
}

public class HandItem : MonoBehaviour
{
    public Item item;
    /// <summary>Uses the item in the hand.</summary>
    public bool TryUse() => true;
}

public class HandItem_Buff_Grub : HandItem
{
    public void Activate() { TryUse(); }
}

public class HandItem_Melee : HandItem
{
    public float damage = 10f, chargeAttackDamage = 20f;
    public bool banHammer;
    public float lastHitDamage;
    public float range = 2f;

    /// <summary>Hits the nearest entity in front of the player within range.</summary>
    public void Hit() { lastHitDamage = damage; Strike(damage); }
    public void OnChargeAttackHit(GameEntity target) { lastHitDamage = chargeAttackDamage; if (target != null) target.Damage(Damageable.DamageInfo.CreateDamageInfo(chargeAttackDamage, "melee")); }

    void Strike(float amount)
    {
        GameEntity target = GameEntity.entities.Where(e => e != null && !(e is ENT_Player) && !e.dead)
            .OrderBy(e => Vector3.Distance(e.transform.position, transform.position))
            .FirstOrDefault(e => Vector3.Distance(e.transform.position, transform.position) <= range);
        if (target != null) target.Damage(Damageable.DamageInfo.CreateDamageInfo(amount, "melee"));
    }
}
