// Stand-in for the game's items, attacks, projectiles, hits and skills (plain), with the game's names,
// declaring types and parameter names for what src calls or patches. Bodies do the least that lets the
// plugin's code run and its effect be seen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_slash;
        /// <summary>
        /// Only slash counts in this stub; the game's DamageTypes holds further kinds of damage
        /// (blunt, pierce, fire, frost and others), and its GetTotalDamage adds them up.
        /// </summary>
        public float GetTotalDamage() => m_slash;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_ranged;
    public float m_pushForce;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.GetAllCharacters().Find(character => character.GetZDOID() == m_attacker);
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile = 2 }

    /// <summary>Stand-in for the length of the attack animation.</summary>
    private const float c_attackDuration = 1f;
    public AttackType m_attackType;
    public float m_attackStamina = 20f;
    public float m_attackRange = 1.5f;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public string m_drawAnimationState = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public bool m_consumeItem;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private bool m_abortAttack;
    private ItemDrop.ItemData m_lastUsedAmmo;
    private float m_attackDrawPercentage;
    private float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>The game's Start, cut to what the stand-in needs: pays the attack's stamina.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        character.UseStamina(stamina);
        m_attackDrawPercentage = character.GetAttackDrawPercentage();
        return true;
    }

    public void Update(float dt) => m_time += dt;
    public bool IsDone() => m_abortAttack || m_time >= c_attackDuration;
    public void Abort() => m_abortAttack = true;

    /// <summary>Ends the attack; the stand-in has no effects to stop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() => m_time = c_attackDuration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        UseAmmo();
        if (m_attackType != AttackType.Projectile)
        {
            DoMeleeAttack();
            return;
        }
        FireProjectileBurst();
        if (!m_consumeItem) return;
        m_character.UnequipItem(m_weapon);
        m_character.GetInventory().RemoveItem(m_weapon);
    }

    private void UseAmmo()
    {
        m_lastUsedAmmo = m_weapon.m_shared.m_ammoType.Length == 0 ? null : m_character.GetAmmoItem();
        if (m_lastUsedAmmo != null) m_lastUsedAmmo.m_stack--;
    }

    /// <summary>
    /// Stand-in for the game's ray casts: hits every other character within reach (the character-only
    /// radius included) whose elevation seen from the attacker is within m_maxYAngle. The hit is dodgeable:
    /// a dodge-invincible player takes no damage and gets the perfect-dodge call instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            Vector3 offset = target.transform.position - origin;
            float flat = new Vector3(offset.x, 0f, offset.z).magnitude;
            if (target == m_character || offset.magnitude > m_attackRange + m_attackRayWidthCharExtra
                || Mathf.Abs(Mathf.Atan2(offset.y, flat) * Mathf.Rad2Deg) > m_maxYAngle) continue;
            if (target.IsDodgeInvincible() && target is Player dodging) dodging.RPC_HitWhileDodging(0L);
            else target.Damage(new HitData { m_damage = m_weapon.m_shared.m_damages, m_dodgeable = true, m_dir = offset, m_attacker = m_character.GetZDOID() });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        float velocity = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage) : m_projectileVel;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        GameObject projectile = Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.identity);
        HitData hitData = new HitData { m_damage = m_weapon.m_shared.m_damages, m_attacker = m_character.GetZDOID() };
        projectile.GetComponent<IProjectile>()?.Setup(m_character, aimDir * velocity, 10f, hitData, m_weapon, m_lastUsedAmmo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.transform.position;
        aimDir = m_character.GetLookDir();
    }

    /// <summary>
    /// Returns the base cost unchanged; the game's GetAttackStamina lowers it by the level of the
    /// weapon's skill and by equipment modifiers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackStamina() => m_attackStamina;
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    private Vector3 m_vel = Vector3.zero;
    private Character m_owner;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (m_respawnItemOnHit) m_spawnItem = item;
    }

    /// <summary>Stand-in for the game's collision: the projectile ends at hitPoint.</summary>
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        transform.position = hitPoint;
        SpawnOnHit(collider ? collider.gameObject : null, collider, normal);
        Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, transform.position, Quaternion.identity);
    }
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!m_nview || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    public class ItemData
    {
        public enum ItemType { OneHandedWeapon = 3, Bow = 4, Shield = 5, Ammo = 9, Misc = 16 }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_durabilityPerUse = 1f;
            public float m_timedBlockBonus = 1.5f;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public SharedData m_shared;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Always appends and returns true, with no stacking, slot or capacity check; the game's
    /// Inventory merges stacks and can refuse an item when there is no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => new List<ItemDrop.ItemData>(m_inventory);

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        return weight;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { Swords = 1, Spears = 5, Axes = 7, Bows = 8, Pickaxes = 12, Crossbows = 14 }

    private readonly Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();
    private Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    /// <summary>
    /// The level rises by the whole factor at once, with no cap; the game adds experience toward
    /// the next level and stops skills at 100.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f) => m_skillData[skillType] = GetSkillLevel(skillType) + factor;

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out float level) ? level : 0f;
}
