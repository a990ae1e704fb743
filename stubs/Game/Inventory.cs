// Stand-in for the game's Inventory: a width x height grid of item stacks with stacking, moves, weight and save/load through ZPackage.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Inventory
{
    private const int SaveVersion = 1;

    /// <summary>Raised after every change of the items or their stacks.</summary>
    public Action m_onChanged;

    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name ?? "";
        m_width = Math.Max(0, w);
        m_height = Math.Max(0, h);
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;

    /// <summary>The live item list (copy it before changing the inventory while walking it).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds every item whose shared name is <paramref name="name"/> to <paramref name="items"/>.</summary>
    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared != null && item.m_shared.m_name == name)
                items.Add(item);
        }
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
                return item;
        }
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return item != null && m_inventory.Contains(item);
    }

    // ---- Finding room ----------------------------------------------------------------------

    /// <summary>
    /// Hand items (weapons, tools, shields, torches, ammo) fill from the top row, everything else
    /// from the bottom row.
    /// </summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.Ammo:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The first free cell, rows top to bottom (or bottom to top), columns left to right;
    /// (-1, -1) when the grid is full.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int step = 0; step < m_height; step++)
        {
            int y = topFirst ? step : m_height - 1 - step;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    public bool HaveEmptySlot()
    {
        return FindEmptySlot(true).x >= 0;
    }

    public int GetEmptySlots()
    {
        int empty = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                    empty++;
        return empty;
    }

    /// <summary>True when <paramref name="stack"/> units (default: the item's stack) fit in matching stacks and empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || item.m_shared == null)
            return false;
        if (stack < 0)
            stack = item.m_stack;
        if (stack <= 0)
            return true;
        long room = (long)GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData existing in m_inventory)
        {
            if (!ReferenceEquals(existing, item) && existing.IsSameType(item))
                room += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
        }
        return room >= stack;
    }

    // ---- Adding -----------------------------------------------------------------------------

    /// <summary>
    /// Tops up matching stacks (grid order), then puts what is left, as this very item, in the
    /// first empty cell (see TopFirst). All or nothing: false leaves everything unchanged. When the
    /// item is fully merged, the item object itself is not put in the inventory.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0 || m_inventory.Contains(item))
            return false;

        int remaining = item.m_stack;
        var merges = new List<KeyValuePair<ItemDrop.ItemData, int>>();
        foreach (ItemDrop.ItemData existing in InGridOrder())
        {
            if (remaining <= 0)
                break;
            if (!existing.IsSameType(item))
                continue;
            int take = Math.Min(remaining, existing.m_shared.m_maxStackSize - existing.m_stack);
            if (take <= 0)
                continue;
            merges.Add(new KeyValuePair<ItemDrop.ItemData, int>(existing, take));
            remaining -= take;
        }

        Vector2i slot = new Vector2i(-1, -1);
        if (remaining > 0)
        {
            slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0)
                return false;
        }

        foreach (KeyValuePair<ItemDrop.ItemData, int> merge in merges)
            merge.Key.m_stack += merge.Value;
        if (remaining > 0)
        {
            item.m_stack = remaining;
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Puts this very item at <paramref name="pos"/> when the cell is free (or moves it there when
    /// it is already in this inventory), or merges the whole stack into a matching stack there.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || item.m_shared == null || !IsInGrid(pos.x, pos.y))
            return false;
        ItemDrop.ItemData target = GetItemAt(pos.x, pos.y);
        if (ReferenceEquals(target, item))
            return true;
        if (target == null)
        {
            item.m_gridPos = pos;
            if (!m_inventory.Contains(item))
                m_inventory.Add(item);
            Changed();
            return true;
        }
        if (target.IsSameType(item) && target.m_stack + item.m_stack <= target.m_shared.m_maxStackSize)
        {
            target.m_stack += item.m_stack;
            m_inventory.Remove(item);
            Changed();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds <paramref name="amount"/> units of <paramref name="item"/> at (x, y): a copy in a free
    /// cell, or added to a matching stack there that has room for all of them. The given item is
    /// not changed; the caller takes the units from wherever they came from.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (item == null || item.m_shared == null || amount <= 0)
            return false;
        if (!skipValidPositionCheck && !IsInGrid(x, y))
            return false;
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            Changed();
            return true;
        }
        if (ReferenceEquals(target, item) || !target.IsSameType(item) ||
            target.m_stack + amount > target.m_shared.m_maxStackSize)
            return false;
        target.m_stack += amount;
        Changed();
        return true;
    }

    /// <summary>
    /// Creates an item from the ObjectDB prefab named <paramref name="name"/> and adds it at
    /// <paramref name="position"/> if that cell takes it, else wherever it fits. Returns the item
    /// in the inventory (or the stack it merged into), or null when it does not fit. The stand-in
    /// never drops anything into the world, so <paramref name="dropIfFullInv"/> changes nothing.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || stack <= 0)
            return null;

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_customData = new Dictionary<string, string>();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_worldLevel = Game.m_worldLevel;
        item.m_equipped = false;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;

        if (position.x >= 0 && position.y >= 0 && IsInGrid(position.x, position.y))
        {
            ItemDrop.ItemData target = GetItemAt(position.x, position.y);
            if (AddItem(item, position))
                return target != null ? target : item;
        }
        ItemDrop.ItemData mergedInto = FirstStackWithRoom(item);
        if (AddItem(item))
            return m_inventory.Contains(item) ? item : mergedInto;
        return null;
    }

    /// <summary>
    /// The loading form Load uses for each saved stack. Refuses a stack above the prefab's
    /// current m_maxStackSize, as the game does. The item goes to its saved cell, or to a free
    /// cell when that one is taken or outside the grid. With <paramref name="loading"/> the
    /// change notice is left to the caller (Load raises one at the end).
    /// </summary>
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp,
        bool cheated, bool loading)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            return false;
        if (stack <= 0 || stack > drop.m_itemData.m_shared.m_maxStackSize)
            return false;

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_customData = customData != null
            ? new Dictionary<string, string>(customData)
            : new Dictionary<string, string>();
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;

        if (!IsInGrid(pos.x, pos.y) || GetItemAt(pos.x, pos.y) != null)
        {
            pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0)
                return false;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        if (!loading)
            Changed();
        return true;
    }

    // ---- Removing ---------------------------------------------------------------------------

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item))
            return false;
        Changed();
        return true;
    }

    /// <summary>Takes <paramref name="amount"/> units off this stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !m_inventory.Contains(item))
            return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item))
            return false;
        item.m_stack--;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes up to <paramref name="amount"/> units of the named item (any quality when -1), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        var matches = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared != null && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
                matches.Add(item);
        }
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        bool changed = false;
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0)
                break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
                m_inventory.Remove(item);
            changed = true;
        }
        if (changed)
            Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---- Moving -----------------------------------------------------------------------------

    /// <summary>
    /// Moves the whole item from <paramref name="fromInventory"/> into this one: it tops up matching
    /// stacks first, then the rest (this very item) goes to an empty cell. Whatever does not fit
    /// stays behind in the source. True when anything moved.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || item.m_shared == null ||
            ReferenceEquals(fromInventory, this) || !fromInventory.m_inventory.Contains(item))
            return false;

        int before = item.m_stack;
        foreach (ItemDrop.ItemData existing in InGridOrder())
        {
            if (item.m_stack <= 0)
                break;
            if (!existing.IsSameType(item))
                continue;
            int take = Math.Min(item.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
            if (take <= 0)
                continue;
            existing.m_stack += take;
            item.m_stack -= take;
        }

        if (item.m_stack <= 0)
        {
            fromInventory.RemoveItem(item);
            Changed();
            return true;
        }

        Vector2i slot = FindEmptySlot(TopFirst(item));
        if (slot.x >= 0)
        {
            fromInventory.RemoveItem(item);
            item.m_gridPos = slot;
            m_inventory.Add(item);
            Changed();
            return true;
        }

        if (item.m_stack == before)
            return false;
        // Partly merged: the rest stays in the source.
        fromInventory.Changed();
        Changed();
        return true;
    }

    /// <summary>
    /// Moves <paramref name="amount"/> units of <paramref name="item"/> from
    /// <paramref name="fromInventory"/> (which may be this inventory) to cell (x, y). Onto a
    /// matching stack it moves as many as fit there; onto a free cell a whole stack moves as the
    /// item itself, a part as a new stack. Any other occupant refuses the move.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || item.m_shared == null || amount <= 0 ||
            !fromInventory.m_inventory.Contains(item))
            return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (ReferenceEquals(target, item))
            return true;
        if (target != null)
        {
            if (!target.IsSameType(item))
                return false;
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0)
                return false;
        }

        // Through AddItem, so whatever guards that placement also guards the move.
        if (!AddItem(item, amount, x, y))
            return false;

        if (target == null && amount == item.m_stack)
        {
            // A whole stack keeps its identity: the new copy is swapped for the item itself.
            ItemDrop.ItemData copy = GetItemAt(x, y);
            fromInventory.RemoveItem(item);
            int index = m_inventory.IndexOf(copy);
            item.m_gridPos = new Vector2i(x, y);
            if (index >= 0)
                m_inventory[index] = item;
            else
                m_inventory.Add(item);
            Changed();
        }
        else
        {
            fromInventory.RemoveItem(item, amount);
        }
        return true;
    }

    /// <summary>
    /// Moves every item of <paramref name="original"/> that is neither equipped nor a quest item
    /// into this (grave) inventory, to the same cell when free, else to any free cell.
    /// </summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        if (original == null || ReferenceEquals(original, this))
            return;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(original.m_inventory))
        {
            if (item.m_equipped || (item.m_shared != null && item.m_shared.m_questItem))
                continue;
            Vector2i pos = item.m_gridPos;
            if (!IsInGrid(pos.x, pos.y) || GetItemAt(pos.x, pos.y) != null)
                pos = FindEmptySlot(true);
            if (pos.x < 0)
                continue;
            original.m_inventory.Remove(item);
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        original.Changed();
        Changed();
    }

    // ---- Queries ----------------------------------------------------------------------------

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared != null && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
                count += item.m_stack;
        }
        return count;
    }

    /// <summary>
    /// The first ammunition stack (grid order) of the given ammo type, optionally only from the
    /// prefab named <paramref name="matchPrefabName"/>.
    /// </summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in InGridOrder())
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared == null || shared.m_ammoType != ammoName)
                continue;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                continue;
            if (!string.IsNullOrEmpty(matchPrefabName) &&
                (item.m_dropPrefab == null || item.m_dropPrefab.name != matchPrefabName))
                continue;
            return item;
        }
        return null;
    }

    /// <summary>Adds the items that use durability and have lost some (the repair candidates).</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                worn.Add(item);
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped)
                equipped.Add(item);
        }
        return equipped;
    }

    /// <summary>Adds the items on the hotbar row (row 0, columns 0-7), left to right.</summary>
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        foreach (ItemDrop.ItemData item in InGridOrder())
        {
            if (item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < 8)
                bound.Add(item);
        }
    }

    public float GetTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
            total += item.GetWeight();
        return total;
    }

    // ---- Change notice and persistence ------------------------------------------------------

    /// <summary>Raises m_onChanged. The flags say whether items were added and whether one of them was cheated.</summary>
    public void Changed(bool itemsAdded = false, bool cheatedItemAdded = false)
    {
        m_onChanged?.Invoke();
    }

    /// <summary>
    /// Writes: version, item count, then per item the prefab name, stack, durability, cell,
    /// equipped, quality, variant, crafter id and name, custom data, world level, picked up, cheated.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            Dictionary<string, string> customData = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(customData.Count);
            foreach (KeyValuePair<string, string> pair in customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value ?? "");
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
        }
    }

    /// <summary>Replaces the items with the saved ones.</summary>
    public void Load(ZPackage pkg)
    {
        Load(pkg, true);
    }

    /// <summary>
    /// Reads a package written by Save. The whole package is read before anything changes, so a
    /// damaged one throws and leaves the inventory as it was. With <paramref name="clearFirst"/>
    /// false the saved items join the ones already here. Each saved stack goes through the
    /// fourteen-parameter AddItem; stacks it refuses (unknown prefab, too large) are lost.
    /// </summary>
    public void Load(ZPackage pkg, bool clearFirst)
    {
        int version = pkg.ReadInt();
        if (version != SaveVersion)
            throw new InvalidDataException("Unknown inventory save version " + version + ".");
        int count = pkg.ReadInt();
        if (count < 0)
            throw new InvalidDataException("Negative inventory item count " + count + ".");

        var saved = new List<SavedItem>();
        for (int i = 0; i < count; i++)
        {
            var entry = new SavedItem
            {
                PrefabName = pkg.ReadString(),
                Stack = pkg.ReadInt(),
                Durability = pkg.ReadSingle(),
                Position = pkg.ReadVector2i(),
                Equipped = pkg.ReadBool(),
                Quality = pkg.ReadInt(),
                Variant = pkg.ReadInt(),
                CrafterID = pkg.ReadLong(),
                CrafterName = pkg.ReadString(),
                CustomData = new Dictionary<string, string>()
            };
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++)
            {
                string key = pkg.ReadString();
                entry.CustomData[key] = pkg.ReadString();
            }
            entry.WorldLevel = pkg.ReadInt();
            entry.PickedUp = pkg.ReadBool();
            entry.Cheated = pkg.ReadBool();
            saved.Add(entry);
        }

        if (clearFirst)
            m_inventory.Clear();
        foreach (SavedItem entry in saved)
        {
            AddItem(entry.PrefabName.GetStableHashCode(), entry.Stack, entry.Durability, entry.Position, entry.Equipped,
                entry.Quality, entry.Variant, entry.CrafterID, entry.CrafterName, entry.CustomData, entry.WorldLevel,
                entry.PickedUp, entry.Cheated, true);
        }
        Changed();
    }

    // ---- Helpers ----------------------------------------------------------------------------

    private bool IsInGrid(int x, int y)
    {
        return x >= 0 && y >= 0 && x < m_width && y < m_height;
    }

    /// <summary>A copy of the items sorted by row, then column.</summary>
    private List<ItemDrop.ItemData> InGridOrder()
    {
        var sorted = new List<ItemDrop.ItemData>(m_inventory);
        sorted.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
            ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
            : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return sorted;
    }

    private ItemDrop.ItemData FirstStackWithRoom(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData existing in InGridOrder())
        {
            if (existing.IsSameType(item) && existing.m_stack < existing.m_shared.m_maxStackSize)
                return existing;
        }
        return null;
    }

    private sealed class SavedItem
    {
        public string PrefabName;
        public int Stack;
        public float Durability;
        public Vector2i Position;
        public bool Equipped;
        public int Quality;
        public int Variant;
        public long CrafterID;
        public string CrafterName;
        public Dictionary<string, string> CustomData;
        public int WorldLevel;
        public bool PickedUp;
        public bool Cheated;
    }
}
