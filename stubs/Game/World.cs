// Stand-in for the game's world (ZoneSystem, GlobalKeys, Game, PlayerProfile, EnvMan, Localization, Container,
// TombStone) and the host's StandIn.World, which boots a small world and spawns chests, drops and workbenches.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>World rules set per world.</summary>
public enum GlobalKeys
{
    KeepInventory,
    KeepEquipment,
    KeepUnequipped,
    KeepHotbar
}

/// <summary>The world's zones (64 m squares centred on multiples of 64) and its global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    protected virtual void Awake()
    {
        instance = this;
    }

    public static Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2i(x, y);
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString());
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString());
}

/// <summary>A character save: the name, the id and the saved character data.</summary>
public class PlayerProfile
{
    /// <summary>When true, cheated items do not mark what they merge into.</summary>
    public static bool s_bypassCheatChecks;

    public string m_playerName;
    public long m_playerID;
    public byte[] m_playerData;

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    /// <summary>Keeps the player's saved data (Player.Save) in the profile.</summary>
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Loads the kept data into a player (Player.Load); nothing when none is kept.</summary>
    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        player.Load(new ZPackage(m_playerData));
    }
}

/// <summary>The running game session.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The world's difficulty level items are made for.</summary>
    public static int m_worldLevel;

    public PlayerProfile m_playerProfile = new PlayerProfile("Tester", 424242L);

    protected virtual void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>One weather environment and its colours.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = string.Empty;
    public Color m_ambColorDay = Color.white;
    public Color m_ambColorNight = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_sunColorDay = Color.white;
}

/// <summary>A weighted environment of a biome.</summary>
[Serializable]
public class EnvEntry
{
    public string m_environment = string.Empty;
    public float m_weight = 1f;
}

/// <summary>The environments a biome can have.</summary>
[Serializable]
public class BiomeEnvSetup
{
    public string m_name = string.Empty;
    public string m_biome = string.Empty;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>The environment manager: the environments and which biome uses which.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    protected virtual void Awake()
    {
        instance = this;
    }
}

/// <summary>Turns "$token" words into display text: a few known tokens, otherwise the token without '$'.</summary>
public class Localization
{
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "piece_chest_wood", "Chest" },
        { "piece_chest", "Reinforced chest" },
        { "piece_chest_blackmetal", "Black metal chest" },
        { "piece_chest_private", "Personal chest" },
        { "piece_workbench", "Workbench" },
        { "piece_tombstone", "Tombstone" },
        { "piece_container_open", "Open" },
        { "piece_container_empty", "Empty" },
        { "menu_yes", "Yes" },
        { "menu_no", "No" },
        { "msg_added", "Added" },
        { "msg_noroom", "No room" },
        { "msg_outof", "Out of" },
        { "item_wood", "Wood" },
        { "item_stone", "Stone" },
        { "item_bronze", "Bronze" },
    };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                result.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(token, out string translated) ? translated : token);
            i = end;
        }
        return result.ToString();
    }
}

/// <summary>An object the player uses with the Use key (E) while hovering it.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>A chest (or any object holding an inventory). Its inventory is saved into its ZDO under
/// ZDOVars.s_items each time it changes, and read back when another peer changed the ZDO.</summary>
public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_nview;
    public Inventory m_inventory;

    private bool m_inUse;
    private bool m_loading;
    // The bytes last written or read, to notice another peer's writes.
    private byte[] m_lastData;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        CreateInventory();
    }

    /// <summary>Makes a fresh inventory of m_name/m_width/m_height, fills it from the ZDO and publishes it.</summary>
    public void CreateInventory()
    {
        if (m_inventory != null) m_inventory.m_onChanged -= OnContainerChanged;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        Save();
    }

    protected virtual void Update()
    {
        // Another peer wrote the inventory: read it again.
        if (m_nview != null && m_nview.IsValid() &&
            !ReferenceEquals(m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null), m_lastData))
            Load();
    }

    protected virtual void OnDestroy()
    {
        if (m_inventory != null) m_inventory.m_onChanged -= OnContainerChanged;
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0) text += " ( $piece_container_empty )";
        text += "\n[E] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Opens the chest in the inventory screen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (!CheckAccess(character is Player player ? player.GetPlayerID() : 0L))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (InventoryGui.instance != null && character == Player.m_localPlayer) InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>Every player may open the stand-in's chests.</summary>
    public bool CheckAccess(long playerID) => true;

    public bool IsInUse()
    {
        if (m_inUse) return true;
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != (inUse ? 1 : 0))
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    /// <summary>Publishes the inventory's bytes (Inventory.Save) into the ZDO; only the owner writes.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        m_lastData = data;
        if (data == null) return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }
}

/// <summary>The grave a dead player leaves; its Container holds what the player carried.</summary>
public class TombStone : MonoBehaviour
{
    public string m_ownerName = string.Empty;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        view.GetZDO().Set(ZDOVars.s_ownerName, ownerName ?? string.Empty);
        view.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public string GetOwnerName() => m_ownerName;
}

namespace StandIn
{
    /// <summary>The host's world: boots the stand-in game and spawns objects into it.</summary>
    public static class World
    {
        /// <summary>Peer id of the other player that owns what SpawnDrop makes with ownedHere false.</summary>
        public const long OtherPeerID = 2002L;

        private static bool s_booted;

        /// <summary>Boots once: the catalogue, the network (server), zones, prefabs, environment, the game with
        /// its profile, the local player at the origin, then the GUI.</summary>
        public static void Boot()
        {
            if (s_booted) return;
            s_booted = true;

            Catalogue.Build();

            new GameObject("_ZNet").AddComponent<ZNet>();
            if (ZDOMan.instance == null) new ZDOMan();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            BuildPrefabs(scene);
            BuildEnvironment(new GameObject("_EnvMan").AddComponent<EnvMan>());
            new GameObject("_Game").AddComponent<Game>();

            GameObject playerObject = new GameObject("Player");
            playerObject.transform.position = Vector3.zero;
            playerObject.AddComponent<ZNetView>();
            playerObject.AddComponent<VisEquipment>();
            Player player = playerObject.AddComponent<Player>();
            player.m_name = "Human";
            player.m_tombstone = scene.GetPrefab("Player_tombstone");
            Player.m_localPlayer = player;

            // The game's camera (Camera.main), behind and above the player.
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 2f, -4f);
            cameraObject.AddComponent<Camera>();

            Gui.Boot();
        }

        /// <summary>A chest of the given prefab and size at a position, owned here.</summary>
        public static Container SpawnChest(Vector3 position, string prefabName = "piece_chest_wood", int width = 5, int height = 2)
        {
            GameObject go = NewInactive(prefabName, position);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$" + prefabName;
            GameObject closed = new GameObject("closed");
            closed.transform.SetParent(go.transform, false);
            GameObject open = new GameObject("open");
            open.transform.SetParent(go.transform, false);
            open.SetActive(false);
            Container container = go.AddComponent<Container>();
            container.m_name = "$" + prefabName;
            container.m_width = width;
            container.m_height = height;
            container.m_closed = closed;
            container.m_open = open;
            // Awake runs now, with the fields set, as it does for an object loaded from a prefab.
            go.SetActive(true);
            return container;
        }

        /// <summary>A drop of a catalogue item on the ground; with ownedHere false another peer owns it.</summary>
        public static ItemDrop SpawnDrop(string itemName, int amount, Vector3 position, bool ownedHere = true)
        {
            return SpawnDrop(NewItem(itemName, amount), position, ownedHere);
        }

        /// <summary>A drop holding (a copy of) the given item.</summary>
        public static ItemDrop SpawnDrop(ItemDrop.ItemData item, Vector3 position, bool ownedHere = true)
        {
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            GameObject go = NewInactive(prefabName, position);
            ZNetView view = go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = item;
            go.SetActive(true);
            if (!ownedHere && view.IsValid()) view.GetZDO().SetOwner(OtherPeerID);
            return drop;
        }

        /// <summary>A workbench at a position. With placedNow the local player has just built it (Player.PlacePiece);
        /// otherwise it is one loaded from the saved world.</summary>
        public static Piece SpawnWorkbench(Vector3 position, bool placedNow = true)
        {
            GameObject go = NewInactive("piece_workbench", position);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_workbench";
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            go.SetActive(true);
            if (placedNow && Player.m_localPlayer != null) Player.m_localPlayer.PlacePiece(piece);
            return piece;
        }

        /// <summary>A fresh item from the catalogue.</summary>
        public static ItemDrop.ItemData NewItem(string prefabName, int amount) => Catalogue.NewItem(prefabName, amount);

        private static GameObject NewInactive(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            return go;
        }

        private static void BuildPrefabs(ZNetScene scene)
        {
            // Prefabs are templates, not world objects: they sit active under an inactive root, so they never
            // wake, while their clones (Instantiate) are active and wake.
            GameObject root = new GameObject("_Prefabs");
            root.SetActive(false);
            ZNetView.m_forceDisableInit = true;
            try
            {
                foreach (string name in new[] { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(root.transform, false);
                    Piece piece = prefab.AddComponent<Piece>();
                    piece.m_name = "$" + name;
                    piece.m_icon = new Sprite { name = name };
                    scene.AddPrefab(prefab);
                }

                GameObject tomb = new GameObject("Player_tombstone");
                tomb.transform.SetParent(root.transform, false);
                tomb.AddComponent<ZNetView>();
                Container container = tomb.AddComponent<Container>();
                container.m_name = "$piece_tombstone";
                container.m_width = 8;
                container.m_height = 4;
                tomb.AddComponent<TombStone>();
                scene.AddPrefab(tomb);

                if (ObjectDB.instance != null)
                    foreach (GameObject item in ObjectDB.instance.m_items) scene.AddPrefab(item);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
        }

        private static void BuildEnvironment(EnvMan envMan)
        {
            envMan.m_environments.Add(new EnvSetup { m_name = "Clear", m_ambColorDay = new Color(0.8f, 0.8f, 0.9f, 1f) });
            envMan.m_environments.Add(new EnvSetup { m_name = "Misty", m_fogColorDay = new Color(0.6f, 0.6f, 0.65f, 1f) });
            BiomeEnvSetup meadows = new BiomeEnvSetup { m_name = "Meadows", m_biome = "Meadows" };
            meadows.m_environments.Add(new EnvEntry { m_environment = "Clear", m_weight = 4f });
            meadows.m_environments.Add(new EnvEntry { m_environment = "Misty", m_weight = 1f });
            envMan.m_biomes.Add(meadows);
        }
    }
}
