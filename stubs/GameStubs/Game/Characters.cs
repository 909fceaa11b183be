/*
 * Stand-in for the game's player side: Character, Humanoid and Player with their inventory, items,
 * status effects and teleport. The methods the plugin patches carry NoInlining so that a Harmony
 * patch is always reached, and do the game's plain work: a teleport loads for the game's fixed 8
 * seconds and then moves the player, status effects run out as time passes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Pow(dx * dx + dz * dz, 0.5f);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    /// <summary>
    /// An effect with no time to live lasts until removed.
    /// </summary>
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public float GetRemaningTime() => m_ttl - m_time;

    public void ResetTime() => m_time = 0f;

    public virtual string GetTooltipString() => m_tooltip;

    public virtual string GetIconText() => string.Empty;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// Adds a copy of the given effect, set up for this character; an effect of the same name
    /// already present is kept, its time restarted when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }

        StatusEffect added = statusEffect.Clone();
        added.Setup(m_character);
        m_statusEffects.Add(added);
        return added;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.UpdateStatusEffect(dt);
        }
        m_statusEffects.RemoveAll(effect => effect.IsDone());
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability;
        public bool m_equipped;

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Chest,
            Ammo,
            Tool,
            AmmoNonEquipable
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
        }

        public float GetWeight(int dataStack = -1) => m_shared.m_weight * (dataStack < 0 ? m_stack : dataStack);

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public bool IsEquipable()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Chest || type == ItemType.Ammo || type == ItemType.Tool;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());

    public bool IsTeleportable() => m_inventory.All(item => item.m_shared.m_teleportable);
}

public class Character : MonoBehaviour
{
    protected SEMan m_seman;

    protected virtual void Awake() => m_seman = new SEMan(this);

    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems) => allowAllItems || m_inventory.IsTeleportable();
}

public class Player : Humanoid
{
    public const float TeleportLoadSeconds = 8f;

    public static Player m_localPlayer;
    private static long s_lastPlayerID;

    public string m_playerName = "Player";
    public readonly List<string> m_messages = new List<string>();
    private long m_playerID;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;

    public enum PlacementStatus
    {
        Valid,
        Invalid
    }

    protected override void Awake()
    {
        base.Awake();
        m_playerID = ++s_lastPlayerID;
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        m_seman.Update(Time.deltaTime);
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    /// <summary>
    /// Shows the message: it is printed and kept, newest last.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_messages.Add(msg);
        System.Console.WriteLine($"[{type}] {msg}");
    }

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos)
    {
        if (m_teleporting)
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    /// <summary>
    /// Counts the loading time and, once the game's 8 seconds have passed, puts the player at the
    /// target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer >= TeleportLoadSeconds)
        {
            transform.position = m_teleportTargetPos;
            m_teleporting = false;
        }
    }

    /// <summary>
    /// Selects the object the player is about to build: the piece itself, placed where it stands.
    /// </summary>
    public void SetupPlacementGhost(GameObject ghost) => m_placementGhost = ghost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_placementStatus = m_placementGhost != null ? PlacementStatus.Valid : PlacementStatus.Invalid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        return PlacePiece(piece, m_placementGhost.transform.position);
    }

    /// <summary>
    /// Places the piece at pos: it becomes a world object with a net view and its own ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos)
    {
        GameObject placed = piece.gameObject;
        if (placed == m_placementGhost)
        {
            m_placementGhost = null;
        }
        placed.transform.position = pos;
        placed.AddComponent<ZNetView>();
        return true;
    }
}
