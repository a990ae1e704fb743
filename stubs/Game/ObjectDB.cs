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
}

/// <summary>What it takes to craft m_amount of m_item.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
