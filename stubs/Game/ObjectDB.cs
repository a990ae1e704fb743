// Stand-in for the game's ObjectDB (the item prefab and recipe database) and Recipe: plain lists with name and hash look-ups.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;

    public static ObjectDB instance => s_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        s_instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    /// <summary>
    /// Rebuilds the hash look-up from m_items. Called whenever the item list is complete
    /// (Awake, and the host after it fills the catalogue): the moment items are ready.
    /// </summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject prefab in m_items)
        {
            if (prefab != null)
                m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        foreach (GameObject prefab in m_items)
        {
            if (prefab != null && prefab.name == name)
                return prefab;
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab != null)
            return prefab;
        // Items added after the last UpdateRegisters are still found.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
                return candidate;
        }
        return null;
    }

    /// <summary>The first enabled recipe that makes this item (matched by the item's shared name).</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return null;
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null &&
                recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        }
        return null;
    }
}

/// <summary>What it takes to craft m_amount of m_item.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
