// Stand-in for the Epic Loot plug-in: its public equipment-provider API, its per-player effect cache,
// its reader of the equipped pieces of an item set, and its item set check.
using System;
using System.Collections.Generic;
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        // The providers and cached effects go with the plug-in.
        private void OnDestroy() => API.Reset();
    }

    /// <summary>
    /// Other plug-ins hand Epic Loot equipment the player's own inventory does not hold. Effects are
    /// computed once per player from that equipment and kept until the player's cache is invalidated.
    /// </summary>
    public static class API
    {
        private static readonly Dictionary<string, Func<Player, List<ItemDrop.ItemData>>> Providers =
            new Dictionary<string, Func<Player, List<ItemDrop.ItemData>>>(StringComparer.Ordinal);
        private static readonly Dictionary<Player, List<ItemDrop.ItemData>> ProvidedCache =
            new Dictionary<Player, List<ItemDrop.ItemData>>();

        /// <summary>False for an empty id, a null provider or an id already registered.</summary>
        public static bool RegisterEquipmentProvider(string id, Func<Player, List<ItemDrop.ItemData>> provider)
        {
            if (string.IsNullOrEmpty(id) || provider == null || Providers.ContainsKey(id)) return false;
            Providers.Add(id, provider);
            return true;
        }

        public static bool UnregisterEquipmentProvider(string id) => id != null && Providers.Remove(id);

        public static void InvalidatePlayerEffectCache(Player player)
        {
            if (player != null) ProvidedCache.Remove(player);
        }

        /// <summary>The providers' equipment for the player, as cached since the last invalidation.</summary>
        internal static List<ItemDrop.ItemData> ProvidedEquipment(Player player)
        {
            if (ProvidedCache.TryGetValue(player, out List<ItemDrop.ItemData> cached)) return cached;
            var items = new List<ItemDrop.ItemData>();
            foreach (Func<Player, List<ItemDrop.ItemData>> provider in Providers.Values)
            {
                List<ItemDrop.ItemData> provided = provider(player);
                if (provided != null) items.AddRange(provided);
            }
            ProvidedCache[player] = items;
            return items;
        }

        internal static void Reset()
        {
            Providers.Clear();
            ProvidedCache.Clear();
        }
    }

    public static class PlayerExtensions
    {
        /// <summary>The equipped items of the player's inventory and of the providers that belong to the set.</summary>
        public static List<ItemDrop.ItemData> GetEquippedSetPieces(this Player player, string setName)
        {
            var pieces = new List<ItemDrop.ItemData>();
            if (player == null || string.IsNullOrEmpty(setName)) return pieces;
            var equipped = new List<ItemDrop.ItemData>(player.GetInventory().GetEquippedItems());
            equipped.AddRange(API.ProvidedEquipment(player));
            foreach (ItemDrop.ItemData item in equipped)
            {
                if (item.IsPartOfSet(setName) && !pieces.Contains(item)) pieces.Add(item);
            }
            return pieces;
        }
    }

    public static class ItemDataExtensions
    {
        public static bool IsPartOfSet(this ItemDrop.ItemData itemData, string setName) =>
            itemData != null && itemData.m_shared != null && !string.IsNullOrEmpty(setName) &&
            itemData.m_shared.m_setName == setName;
    }
}
