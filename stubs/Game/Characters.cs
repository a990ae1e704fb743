// Stand-in for the game's characters (Character, Humanoid, Player, Attack, VisEquipment, MonsterAI):
// equipment slots, inventory use, pickup, ammo, hotbar, save/load and the tombstone, without animation or combat.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A living thing in the world.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "Character";
    public float m_health = 100f;
    protected virtual void Awake()
    {
    }

    public bool IsDead() => m_health <= 0f;

    public virtual bool IsTeleporting() => false;

    /// <summary>About chest height above the feet.</summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
}

/// <summary>A character with an inventory and equipment slots.</summary>
public class Humanoid : Character
{
    public Inventory m_inventory;
    public VisEquipment m_visEquipment;

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;

    // Hand items put away (as when swimming); ShowHandItems equips them again.
    private ItemDrop.ItemData m_hiddenLeftItem;
    private ItemDrop.ItemData m_hiddenRightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>The weapon in use: the right hand, else a weapon or bow in the left hand.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
            m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            return m_leftItem;
        return null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem ||
               item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem ||
               item == m_ammoItem;
    }

    /// <summary>Puts an item of the character's inventory into its slot, unequipping what the slot held.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null) return false;
        if (IsItemEquiped(item)) return true;
        // Only items the character carries can be equipped.
        if (m_inventory == null || !m_inventory.ContainsItem(item)) return false;

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                Unequip(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Unequip(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Unequip(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Unequip(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Unequip(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                Unequip(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                Unequip(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                Unequip(m_rightItem, triggerEquipEffects);
                if (IsBothHands(m_leftItem)) Unequip(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                // Beside a one-handed weapon with a free left hand, the torch goes left.
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                    m_leftItem == null)
                {
                    m_leftItem = item;
                }
                else
                {
                    Unequip(m_rightItem, triggerEquipEffects);
                    if (IsBothHands(m_leftItem)) Unequip(m_leftItem, triggerEquipEffects);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Unequip(m_leftItem, triggerEquipEffects);
                if (IsBothHands(m_rightItem)) Unequip(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(m_leftItem, triggerEquipEffects);
                Unequip(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Unequip(m_leftItem, triggerEquipEffects);
                Unequip(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            default:
                return false;
        }

        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    /// <summary>Takes an item out of whichever slot holds it.</summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        Unequip(m_rightItem, false);
        Unequip(m_leftItem, false);
        Unequip(m_helmetItem, false);
        Unequip(m_chestItem, false);
        Unequip(m_legItem, false);
        Unequip(m_shoulderItem, false);
        Unequip(m_utilityItem, false);
        Unequip(m_trinketItem, false);
        Unequip(m_ammoItem, false);
    }

    // Empty slots need no unequip call.
    private void Unequip(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item != null) UnequipItem(item, triggerEquipEffects);
    }

    /// <summary>Equips the item, or unequips it when it is equipped. False for items that cannot be equipped.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
            return true;
        }
        return EquipItem(item, true);
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        if (left == null && right == null) return;
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (left != null) EquipItem(left, true);
        if (right != null) EquipItem(right, true);
    }

    /// <summary>Uses an item of an inventory (the character's own when null): consumables are used up, equipment is toggled.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || item.m_shared == null || inventory == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveOneItem(item);
            return;
        }
        ToggleEquipped(item);
    }

    /// <summary>Picks up a drop: its item goes into the inventory and the drop leaves the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead() || m_inventory == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        ZNetView view = go.GetComponent<ZNetView>();
        if (drop == null || view == null || !view.IsValid()) return false;
        if (!drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (item == null || item.m_shared == null) return false;
        string name = item.m_shared.m_name;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            // What did not fit stays on the ground.
            drop.SetStack(item.m_stack);
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        if (autoequip && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && m_ammoItem == null)
            EquipItem(item, true);
        view.ClaimOwnership();
        view.Destroy();
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, amount, item.GetIcon());
        return true;
    }

    /// <summary>Starts an attack with the current weapon; a weapon that needs ammo uses one.</summary>
    public bool StartAttack()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = new Attack();
        return attack.Start(this, weapon);
    }

    /// <summary>Shows the equipped items on the character's visuals.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetHelmetItem(ItemHash(m_helmetItem));
        m_visEquipment.SetChestItem(ItemHash(m_chestItem));
        m_visEquipment.SetLegItem(ItemHash(m_legItem));
        m_visEquipment.SetUtilityItem(ItemHash(m_utilityItem));
        m_visEquipment.SetShoulderItem(ItemHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0,
            m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
        m_visEquipment.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : string.Empty);
        m_visEquipment.SetRightItem(ItemHash(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 0);
        m_visEquipment.SetLeftItem(ItemHash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0,
            m_leftItem != null ? m_leftItem.m_quality : 0);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    private static bool IsBothHands(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
               type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    private static int ItemHash(ItemDrop.ItemData item) =>
        item == null || item.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
}

/// <summary>The player's character.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Free-form per-character data saved with the character.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    /// <summary>The prefab placed at the player's death, holding what the player carried.</summary>
    public GameObject m_tombstone;

    public string m_playerName = "Tester";
    public long m_playerID = 424242L;
    public bool m_teleporting;
    public bool m_inCutscene;
    public GameObject m_hovering;
    public CraftingStation m_currentStation;

    /// <summary>Messages shown to this player, newest last ("Type: text").</summary>
    public readonly List<string> m_messages = new List<string>();

    public override bool IsTeleporting() => m_teleporting;

    public bool InCutscene() => m_inCutscene;

    public string GetPlayerName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public GameObject GetHoverObject() => m_hovering;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        m_messages.Add(type + ": " + text);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, text, amount, icon);
    }

    /// <summary>The number keys 1-8 use the local player's hotbar slot of that number; Use (E) interacts
    /// with the hovered object.</summary>
    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null) m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
        for (int index = 1; index <= HotkeyBar.SlotCount; index++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + (index - 1))) UseHotbarItem(index);
    }

    /// <summary>Uses the item in hotbar slot <paramref name="index"/> (1-8: row 0 of the inventory).</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>Finishes placing a piece the player built: the piece's object already stands in the world,
    /// and the player is recorded as its creator.</summary>
    public void PlacePiece(Piece piece)
    {
        if (piece == null) return;
        piece.SetCreator(GetPlayerID());
    }

    /// <summary>At death: what the player carries goes into a tombstone at the player's position, following the
    /// world keys (KeepInventory keeps everything; without KeepEquipment everything is unequipped first, with it the
    /// equipped items stay on the player; KeepUnequipped or KeepHotbar keep the unequipped items on the player
    /// instead of burying them).</summary>
    public void CreateTombStone()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null && zones.GetGlobalKey(GlobalKeys.KeepInventory)) return;
        bool keepEquipped = zones != null && zones.GetGlobalKey(GlobalKeys.KeepEquipment);
        bool keepUnequipped = zones != null && zones.GetGlobalKey(GlobalKeys.KeepUnequipped);
        bool keepHotbar = zones != null && zones.GetGlobalKey(GlobalKeys.KeepHotbar);

        if (!keepEquipped) UnequipAllItems();
        if (keepUnequipped || keepHotbar) return;

        bool anyForGrave = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (!item.m_equipped && !item.m_shared.m_questItem) anyForGrave = true;
        if (!anyForGrave || m_tombstone == null) return;

        GameObject tomb = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        tomb.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        TombStone marker = tomb.GetComponent<TombStone>();
        if (marker != null) marker.Setup(profile != null ? profile.GetName() : m_playerName, profile != null ? profile.GetPlayerID() : m_playerID);
    }

    /// <summary>Writes the character: its inventory, then its custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    /// <summary>Reads what Save wrote and equips the items saved as equipped.</summary>
    public void Load(ZPackage pkg)
    {
        UnequipAllItems();
        pkg.ReadInt();
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }
}

/// <summary>One attack with a weapon: checks, selects and spends ammunition.</summary>
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    /// <summary>What a thrown or shot attack launches; null for a melee attack.</summary>
    public GameObject m_attackProjectile;

    /// <summary>Runs the attack's ammo steps; false when the weapon needs ammo the character lacks.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (!HaveAmmo(character, weapon)) return false;
        EquipAmmoItem(character, weapon);
        return UseAmmo(out _);
    }

    /// <summary>True when the weapon needs no ammo or the character carries ammo of its type.</summary>
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        if (FindAmmo(character, weapon) != null) return true;
        character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
        return false;
    }

    /// <summary>Equips ammo of the weapon's type when none is equipped.</summary>
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        if (character.GetAmmoItem() == ammo) return true;
        if (ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) return character.EquipItem(ammo, true);
        return true;
    }

    /// <summary>Spends one unit of the weapon's ammo from the character's inventory.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null) return false;
        Inventory inventory = m_character.GetInventory();
        if (ammoItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return inventory.RemoveOneItem(ammoItem);
        return inventory.RemoveItem(ammoItem, 1);
    }

    /// <summary>The equipped ammo when it is carried and fits the weapon, else the first fitting ammo carried.</summary>
    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        Inventory inventory = character.GetInventory();
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && (!inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)) ammo = null;
        return ammo ?? inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
    }
}

/// <summary>What a character shows it wears and holds, as item prefab hashes.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_shoulderItemVariant;
    public int m_chestItem;
    public int m_legItem;
    public int m_utilityItem;
    public string m_trinketItem = string.Empty;
    public int m_rightItem;
    public int m_rightItemQuality;
    public int m_leftItem;
    public int m_leftItemVariant;
    public int m_leftItemQuality;

    public void SetHelmetItem(int hash) => m_helmetItem = hash;

    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
    }

    public void SetChestItem(int hash) => m_chestItem = hash;

    public void SetLegItem(int hash) => m_legItem = hash;

    public void SetUtilityItem(int hash) => m_utilityItem = hash;

    public void SetTrinketItem(string name) => m_trinketItem = name ?? string.Empty;

    public void SetRightItem(int hash, int quality)
    {
        m_rightItem = hash;
        m_rightItemQuality = quality;
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_leftItem = hash;
        m_leftItemVariant = variant;
        m_leftItemQuality = quality;
    }
}

/// <summary>A tame or wild creature's brain; the stand-in has no behaviour.</summary>
public class MonsterAI : MonoBehaviour
{
}
