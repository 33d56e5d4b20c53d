// Stand-in for the game's characters (plain): Character, Humanoid and Player with the game's names,
// declaring types and parameter names for what src calls or patches. Bodies do the least that lets the
// plugin's code run and its effect be seen; what the game reads from physics and animation (swimming,
// ground contact, stagger) is state the host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float c_PushForceScale = 2.5f;
    private const float c_ContinuousPushForce = 20f;
    private const float c_PushForceDissipation = 100f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 10f;
    /// <summary>Stand-in state the game takes from physics and animation; the host sets it.</summary>
    public bool m_swimming, m_onGround = true, m_staggering;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_blocking;
    protected bool m_flying;
    protected Animator m_animator;
    protected Vector3 m_pushForce = Vector3.zero;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponent<Animator>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public void Damage(HitData hit)
    {
        // The game sends this to the owner as a remote call; here the handler runs at once in the
        // same call, with sender 0.
        if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        Character attacker = hit.GetAttacker();
        if (IsBlocking()) BlockAttack(hit, attacker);
        // The hit's full total comes off health here; the game's handler first applies the
        // character's damage modifiers.
        m_health -= hit.GetTotalDamage();
        ApplyPushback(hit);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        // Only a flag is set here; in the game a character at zero health goes through its death
        // handling at this point.
        if (!m_dead && GetHealth() <= 0f) m_dead = true;
    }

    private void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero) return;
        float force = pushForce * Mathf.Clamp01(1f + GetEquipmentMovementModifier()) / m_body.mass * c_PushForceScale;
        dir.y = 0f;
        Vector3 push = dir.normalized * force;
        if (m_pushForce.magnitude < push.magnitude) m_pushForce = push;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void AddPushbackForce(ref Vector3 velocity)
    {
        if (m_pushForce == Vector3.zero) return;
        Vector3 direction = m_pushForce.normalized;
        float along = Vector3.Dot(direction, velocity);
        if (along < c_ContinuousPushForce) velocity += direction * (c_ContinuousPushForce - along);
        if (IsSwimming() || m_flying) velocity *= 0.5f;
    }

    /// <summary>
    /// The game's movement step, cut to walking: the body's velocity from the move direction and the push,
    /// then the push fades. The stand-in has no physics, so the body moves here.
    /// </summary>
    protected void UpdateMotion(float dt)
    {
        Vector3 velocity = m_moveDir * m_speed;
        AddPushbackForce(ref velocity);
        m_body.velocity = velocity;
        transform.position += velocity * dt;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, c_PushForceDissipation * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsEncumbered() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggering;

    public virtual bool IsDrawingBow() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InPlaceMode() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool IsPlayer() => false;
    public virtual bool IsBlocking() => false;
    protected virtual void StopEmote() { }
    public virtual string GetHoverName() => m_name;
    public virtual float GetEquipmentMovementModifier() => 0f;
    public virtual bool StartAttack(Character target, bool charge) => false;
    /// <summary>Protected in the game; public here because src names it with nameof.</summary>
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public virtual void OnAttackTrigger() { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public bool IsBoss() => m_boss;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = health;
    public bool IsSwimming() => m_swimming;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => m_onGround;
    public Vector3 GetLookDir() => m_lookDir;
    public ZSyncAnimation GetZAnim() => m_zanim;
}

public class Humanoid : Character
{
    public float m_blockStaminaDrain = 25f;
    public float m_perfectBlockStaminaDrain;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected Attack m_currentAttack;
    protected float m_attackDrawTime;
    protected Inventory m_inventory = new Inventory();
    private bool m_internalBlockingState;
    private float m_blockTimer = 9999f;
    private const float m_perfectBlockInterval = 0.25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    /// <summary>A block takes the whole hit; a perfect one costs the perfect drain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool perfect = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < m_perfectBlockInterval;
        UseStamina(perfect ? m_perfectBlockStaminaDrain : m_blockStaminaDrain);
        if (blocker.m_shared.m_useDurability) blocker.m_durability -= blocker.m_shared.m_durabilityPerUse;
        hit.m_damage = default;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: UnequipItem(m_leftItem); UnequipItem(m_rightItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        UnequipItem(m_rightItem);
        if (!onlyRightHand) UnequipItem(m_leftItem);
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public override bool IsDrawingBow()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return m_attackDrawTime > 0f && weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && !InDodge() && !IsEncumbered() && !IsStaggering();
    public override void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    public ItemDrop.ItemData GetCurrentWeapon()
        => m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null);

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !drop.CanPickup(autoPickupDelay)) return false;
        m_inventory.AddItem(drop.m_itemData);
        Object.Destroy(go);
        return true;
    }

    protected virtual void ClearActionQueue() { }

    public float GetAttackDrawPercentage()
        => IsDrawingBow() ? Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, GetCurrentWeapon().m_shared.m_attack.m_drawDurationMin)) : 0f;

    /// <summary>Runs the current attack until it is done or aborted.</summary>
    protected void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (!m_currentAttack.IsDone()) return;
        m_currentAttack.Stop();
        m_currentAttack = null;
    }

    protected void UpdateBlock(float dt)
    {
        bool blocking = IsBlocking();
        if (blocking != m_internalBlockingState)
        {
            m_internalBlockingState = blocking;
            if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_isBlockingHash, blocking);
            if (m_zanim) m_zanim.SetBool("blocking", blocking);
        }
        m_blockTimer = !blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;
    }
}

public class Player : Humanoid
{
    private const float c_dodgeDuration = 0.5f;
    public static Player m_localPlayer = null;
    public float m_perfectDodgeStaminaReturnMultiplier;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir = Vector3.zero;
    private float m_dodgeTimer;
    private bool m_attackHold;
    /// <summary>
    /// Stamina only rises through AddStamina here; the game also regains it over time.
    /// </summary>
    private float m_stamina = 100f;
    private float m_maxStamina = 100f;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = GetInstanceID();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_attackHold = attackHold;
        if (attack) { m_queuedAttackTimer = 0.5f; m_queuedSecondAttackTimer = 0f; }
        if (secondaryAttack) { m_queuedSecondAttackTimer = 0.5f; m_queuedAttackTimer = 0f; }
        m_blocking = blockHold;
        if ((jump && m_blocking) || dodge)
        {
            Vector3 direction = m_moveDir.magnitude < 0.1f ? -m_lookDir : m_moveDir;
            direction.y = 0f;
            Dodge(direction.normalized);
        }
    }

    /// <summary>Private in the game; public here because src names it with nameof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        // Only item drops answer here; the game's Interact also works other interactable objects.
        if (go && go.GetComponent<ItemDrop>()) Pickup(go, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        if (IsSwimming() && !IsOnGround()) HideHandItems();
        PlayerAttackInput(dt);
        UpdateAttack(dt);
        UpdateBlock(dt);
        UpdateDodge(dt);
        UpdateMotion(dt);
        AutoPickup(dt);
    }

    /// <summary>A draw bow draws while the attack is held and fires on release; other weapons attack when queued.</summary>
    private void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            m_queuedAttackTimer = 0f;
            if (m_attackDrawTime < 0f) { if (!m_attackHold) m_attackDrawTime = 0f; }
            else if (m_attackHold) m_attackDrawTime += dt;
            else if (m_attackDrawTime > 0f) { StartAttack(null, false); m_attackDrawTime = 0f; }
        }
        else if (m_queuedAttackTimer > 0f)
        {
            m_queuedAttackTimer -= dt;
            if (StartAttack(null, false)) m_queuedAttackTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDodge(float dt)
    {
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer <= 0f || !IsOnGround() || IsDead() || InAttack() || IsEncumbered() || InDodge() || IsStaggering()) return;
        float stamina = GetDodgeStaminaUse();
        if (!HaveStamina(stamina)) return;
        ClearActionQueue();
        m_queuedDodgeTimer = 0f;
        m_dodgeTimer = c_dodgeDuration;
        transform.forward = m_queuedDodgeDir;
        UseStamina(stamina);
        if (m_zanim) m_zanim.SetTrigger("dodge");
    }

    /// <summary>Private in the game; public here because src names it with nameof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    /// <summary>Private in the game; internal here because the stand-in's attack calls it as the game's RPC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RPC_HitWhileDodging(long sender) => AddStamina(GetDodgeStaminaUse() * m_perfectDodgeStaminaReturnMultiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() => base.InAttack();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;

    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => InDodge();
    public override bool IsPlayer() => true;

    private void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    private void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            // Drops within range are taken at once here; the game first pulls them toward the
            // player and takes them once they are close.
            if (!drop || !drop.m_autoPickup || (drop.transform.position - transform.position).magnitude > m_autoPickupRange) continue;
            if (drop.CanPickup()) Pickup(drop.gameObject);
        }
    }

    public long GetPlayerID() => m_playerID;
    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);

    public void FaceLookDirection()
    {
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look != Vector3.zero) transform.forward = look.normalized;
    }
}
