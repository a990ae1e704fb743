/*
 * Reports how the optional Path plugin, registered under PathPluginGuid, divides the local
 * player's inventory grid, so Hearthkeeper knows which cells hold equipment and which top rows are
 * ordinary backpack. Calls into Valheiman.Api go through the PathEquipmentApi wrapper. When the
 * plugin is not loaded, no cell counts as protected and the full inventory height counts as
 * backpack. When the API is missing or throws, the cell check answers "protected" and the row
 * check answers "unknown". Both failure paths share one warning, which is logged once per session.
 */
using System;
using BepInEx.Bootstrap;

namespace Hearthkeeper;

internal static class PathOfValheimCompatibility
{
    private const string PathPluginGuid = "treextr.pathofvalheiman";
    /// <summary>
    /// Set by the first LogUnavailable call and never cleared, so later reasons are not logged for
    /// the rest of the session.
    /// </summary>
    private static bool _unavailableLogged;

    /// <summary>
    /// Also returns false while the chainloader has no plugin table yet.
    /// </summary>
    internal static bool IsInstalled() =>
        Chainloader.PluginInfos != null &&
        Chainloader.PluginInfos.ContainsKey(PathPluginGuid);

    // Path owns its equipment cells. When its API cannot answer, every
    // position is treated as protected.
    internal static bool IsProtectedEquipmentCell(Player player, ItemDrop.ItemData item) =>
        item != null && IsProtectedEquipmentPosition(player, item.m_gridPos);

    internal static bool IsProtectedEquipmentPosition(Player player, Vector2i position)
    {
        // If the plugin is absent, it owns no cells, so nothing is protected here and
        // Hearthkeeper's own reservations decide.
        if (player == null || Chainloader.PluginInfos == null ||
            !Chainloader.PluginInfos.ContainsKey(PathPluginGuid))
        {
            return false;
        }

        try
        {
            if (!PathEquipmentApi.HasEquipmentCells())
            {
                LogUnavailable("equipment.cells API is unavailable");
                // Protected by default, so automatic storage leaves the cell alone while the
                // boundary is unknown.
                return true;
            }

            return PathEquipmentApi.IsEquipmentCell(player, position);
        }
        catch (Exception ex)
        {
            LogUnavailable($"{ex.GetType().Name}: {ex.Message}");
            return true;
        }
    }

    // Only boundaries Hearthkeeper can verify are reported. Path equipment
    // can be enabled while its boundary still equals the inventory height,
    // so that case is refused.
    internal static bool TryGetBackpackRows(Player player, Inventory inventory, out int rows)
    {
        // Rows are reported only for the player's own non-empty inventory and never during
        // Inventory.Load, when the grid is still being filled.
        rows = 0;
        if (player == null || inventory == null ||
            player.GetInventory() != inventory ||
            inventory.GetWidth() <= 0 || inventory.GetHeight() <= 0 ||
            PlayerInventoryPatches.IsLoading)
        {
            return false;
        }

        // With no plugin table, the plugin's absence cannot be confirmed, so no boundary is
        // reported.
        if (Chainloader.PluginInfos == null)
        {
            return false;
        }
        // Without the plugin, every row is ordinary backpack; for example, a 4-row inventory gives
        // rows = 4.
        if (!Chainloader.PluginInfos.ContainsKey(PathPluginGuid))
        {
            rows = inventory.GetHeight();
            return true;
        }

        try
        {
            if (!PathEquipmentApi.HasEquipmentCells())
            {
                LogUnavailable("equipment.cells API is unavailable");
                return false;
            }

            int boundary = PathEquipmentApi.BackpackRows(player);
            // Valid boundaries are 1 through the grid height; 0, a negative value or a value past
            // the last row is refused.
            if (boundary <= 0 || boundary > inventory.GetHeight())
            {
                LogUnavailable("backpack row boundary is invalid");
                return false;
            }

            if (boundary == inventory.GetHeight())
            {
                if (PathEquipmentApi.EquipmentEnabled())
                {
                    LogUnavailable(
                        "PoV equipment enabled but backpack boundary is not attached");
                    return false;
                }
                // With equipment disabled, the whole grid must be free of equipment cells before
                // every row counts; an 8-wide, 4-high grid checks 32 cells.
                for (int y = 0; y < boundary; y++)
                {
                    for (int x = 0; x < inventory.GetWidth(); x++)
                    {
                        if (PathEquipmentApi.IsEquipmentCell(
                                player, new Vector2i(x, y)))
                        {
                            LogUnavailable(
                                "PoV equipment cell detected inside reported backpack rows");
                            return false;
                        }
                    }
                }
                rows = boundary;
                return true;
            }

            // Require the last backpack row to be ordinary and the row after
            // it to start with an equipment cell.
            if (PathEquipmentApi.IsEquipmentCell(player, new Vector2i(0, boundary - 1)) ||
                !PathEquipmentApi.IsEquipmentCell(player, new Vector2i(0, boundary)))
            {
                LogUnavailable("PoV equipment-row boundary is not verifiable");
                return false;
            }
            // Example: boundary 4 on a 5-row grid needs cell (0,3) to be ordinary and (0,4) to be
            // equipment, and then reports 4 rows.
            rows = boundary;
            return true;
        }
        catch (Exception e)
        {
            LogUnavailable(e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Writes the warning only on the first call; the reason from any later call is dropped.
    /// </summary>
    private static void LogUnavailable(string reason)
    {
        if (_unavailableLogged) return;
        _unavailableLogged = true;
        HearthkeeperPlugin.Log?.LogWarning(
            "Path equipment API check unavailable. Hearthkeeper will keep " +
            "protected player items out of automatic storage and decline " +
            "unverified ordinary-backpack transfers. Reason: " + reason);
    }
}

internal static class PathEquipmentApi
{
    /// <summary>
    /// Each member forwards one call to Valheiman.Api; "equipment.cells" is the capability key
    /// tested before the other calls are trusted.
    /// </summary>
    internal static bool HasEquipmentCells() => Valheiman.Api.Pov.Has("equipment.cells");
    internal static int BackpackRows(Player player) => Valheiman.Api.Equipment.BackpackRows(player);
    internal static bool EquipmentEnabled() => Valheiman.Api.Equipment.On;
    internal static bool IsEquipmentCell(Player player, Vector2i position) =>
        Valheiman.Api.Equipment.IsCellPosition(player, position);
}
