// Stand-in for the game's Piece (a building piece) and its Requirement (one crafting/building material).
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private const string CreatorKey = "creator";

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy()
    {
        m_nview = null;
    }

    /// <summary>Records who placed the piece (kept in its ZDO when it has one): the moment a player places it.</summary>
    public void SetCreator(long uid)
    {
        ZDO zdo = Zdo();
        if (zdo != null)
            zdo.Set(CreatorKey, uid);
    }

    private ZDO Zdo()
    {
        if (m_nview == null)
            m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Used only by an upgrading station, not by crafting.</summary>
        public bool m_upgraderResource;

        /// <summary>Crafting (quality 1 or less) takes m_amount; reaching quality q by upgrade takes m_amountPerLevel × (q − 1).</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}
