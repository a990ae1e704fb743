using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper
{
    /// <summary>
    /// The loaded chests Hearthkeeper works with (the allowed chest prefabs), each with its
    /// settings kept in memory, and the checks that decide which of them a feature may use.
    /// </summary>
    internal static class ContainerRegistry
    {
        /// <summary>
        /// The exact reason text Squirrel's refuel diagnostics look for.
        /// </summary>
        internal const string InUseReason = "in use by another player or closed-only pass";
        internal const string Usable = "usable";

        private const string PrivateChestPrefab = "piece_chest_private";

        private static readonly List<Container> Chests = new List<Container>();
        private static readonly Dictionary<Container, ContainerSettings> Settings = new Dictionary<Container, ContainerSettings>();

        internal static void Register(Container container)
        {
            if (container == null || Chests.Contains(container)) return;
            if (!HearthkeeperPlugin.IsAllowedPrefab(PrefabName(container))) return;
            Chests.Add(container);
            // Legacy workbench values count the chests around them, so they wait for chests too.
            WarehouseAnchorService.NoteWorldObjectRegistration();
            Squirrel.LogChestResidency(container, "Register");
            Squirrel.LogContainerCompatibility(container, UsabilityReason(container, true));
        }

        internal static void Unregister(Container container)
        {
            // Looked up by reference, so a chest Unity already reports as destroyed is still found.
            bool removed = Chests.Remove(container);
            Settings.Remove(container);
            if (!removed) return;
            WarehouseAnchorService.NoteWorldObjectRegistration();
            Squirrel.LogChestResidency(container, "Unregister");
        }

        /// <summary>
        /// A new list of the registered chests that still exist; callers may keep or change it.
        /// </summary>
        internal static List<Container> All()
        {
            Prune();
            return new List<Container>(Chests);
        }

        /// <summary>
        /// Never null: a chest gets fresh defaults the first time it is asked about, kept for as
        /// long as the chest is.
        /// </summary>
        internal static ContainerSettings GetSettings(Container container)
        {
            if (container == null) return new ContainerSettings();
            if (!Settings.TryGetValue(container, out ContainerSettings settings))
            {
                settings = new ContainerSettings();
                Settings[container] = settings;
            }
            return settings;
        }

        internal static ZNetView GetView(Container container)
        {
            if (container == null) return null;
            ZNetView view = container.GetComponent<ZNetView>();
            return view != null ? view : container.GetComponentInParent<ZNetView>();
        }

        internal static Inventory SafeInventory(Container container)
        {
            return container != null ? container.GetInventory() : null;
        }

        /// <summary>
        /// The object's name without Unity's "(Clone)" suffix, so a placed chest and its prefab
        /// give the same name.
        /// </summary>
        internal static string PrefabName(Container container)
        {
            return container != null ? WarehouseAnchorService.PrefabName(container.gameObject) : string.Empty;
        }

        /// <summary>
        /// The registered chest whose inventory this is, or null.
        /// </summary>
        internal static Container OwnerOf(Inventory inventory)
        {
            if (inventory == null) return null;
            Prune();
            foreach (Container chest in Chests)
                if (ReferenceEquals(SafeInventory(chest), inventory)) return chest;
            return null;
        }

        /// <summary>
        /// Registered chests with a valid network view within range, nearest first. Without
        /// includePrivate, chests the local player may not open, and private chests when there is
        /// no local player, are left out. With mutableOnly, only chests this client can change now
        /// are kept (see UsabilityReason; a chest open in this client's screen counts).
        /// </summary>
        internal static List<Container> Nearby(Vector3 point, float range, bool includePrivate = true, bool mutableOnly = false)
        {
            Prune();
            float rangeSquared = range * range;
            var found = new List<Container>();
            var distances = new Dictionary<Container, float>();
            foreach (Container chest in Chests)
            {
                float distanceSquared = (chest.transform.position - point).sqrMagnitude;
                if (distanceSquared > rangeSquared) continue;
                ZNetView view = GetView(chest);
                if (view == null || !view.IsValid()) continue;
                if (!includePrivate && !MayOpen(chest)) continue;
                if (mutableOnly && UsabilityReason(chest, true) != Usable) continue;
                found.Add(chest);
                distances[chest] = distanceSquared;
            }
            found.Sort((a, b) => distances[a].CompareTo(distances[b]));
            return found;
        }

        internal static List<Container> NearbyForOwnedGroundStorage(Vector3 point, float range)
        {
            return Nearby(point, range, mutableOnly: true);
        }

        /// <summary>
        /// A registered chest this client owns and can change now, with an inventory.
        /// </summary>
        internal static bool IsEligibleForOwnedGroundStorage(Container container)
        {
            return container != null && Chests.Contains(container) &&
                UsabilityReason(container, true) == Usable;
        }

        /// <summary>
        /// A registered chest with a valid view and an inventory, on a peer with server authority.
        /// includeInUse also counts chests someone has open (for counting and logging); without it
        /// they are left out.
        /// </summary>
        internal static bool IsEligibleForServerAutomation(Container container, bool includeInUse)
        {
            if (container == null || !Chests.Contains(container) || !WarehouseAuthority.HasServerAuthority) return false;
            ZNetView view = GetView(container);
            if (view == null || !view.IsValid() || SafeInventory(container) == null) return false;
            return includeInUse || !container.IsInUse();
        }

        /// <summary>
        /// "usable" when this client may change the chest now, otherwise the reason it may not.
        /// A chest in use reads "in use by another player or closed-only pass", including one open
        /// in this client's own screen unless allowLocallyOpen.
        /// </summary>
        internal static string UsabilityReason(Container container, bool allowLocallyOpen)
        {
            if (container == null) return "missing chest";
            if (!HearthkeeperPlugin.IsAllowedPrefab(PrefabName(container))) return "prefab not supported";
            ZNetView view = GetView(container);
            if (view == null || !view.IsValid()) return "no valid network view";
            if (SafeInventory(container) == null) return "no inventory";
            bool locallyOpen = container == HearthkeeperPlugin.OpenContainer && InventoryGui.IsVisible();
            if (container.IsInUse() && !(locallyOpen && allowLocallyOpen)) return InUseReason;
            if (!view.IsOwner()) return "owned by another peer";
            return Usable;
        }

        private static bool MayOpen(Container container)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return PrefabName(container) != PrivateChestPrefab;
            return container.CheckAccess(player.GetPlayerID());
        }

        /// <summary>
        /// Drops chests Unity has destroyed without an Unregister.
        /// </summary>
        private static void Prune()
        {
            for (int i = Chests.Count - 1; i >= 0; i--)
            {
                if (Chests[i] != null) continue;
                Settings.Remove(Chests[i]);
                Chests.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Registers each allowed chest when it loads and removes it when it goes.
    /// </summary>
    [HarmonyPatch]
    internal static class ContainerRegistryPatches
    {
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void Loaded(Container __instance)
        {
            ContainerRegistry.Register(__instance);
        }

        [HarmonyPatch(typeof(Container), "OnDestroy")]
        [HarmonyPrefix]
        private static void Unloaded(Container __instance)
        {
            ContainerRegistry.Unregister(__instance);
        }
    }
}
