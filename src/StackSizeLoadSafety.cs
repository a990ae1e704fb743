using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hearthkeeper;

// Valheim rejects a saved stack when its amount exceeds the item's in-memory maximum.
// This temporarily raises that native limit only while the native inventory loader is using it.
[HarmonyPatch]
internal static class StackSizeLoadSafety
{
    /// <summary>
    /// Harmony asks this first: when the game has no such AddItem overload the class is skipped,
    /// because a null TargetMethod would make Harmony throw and stop every later patch.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    /// <summary>
    /// Picks out the one AddItem overload with exactly these fourteen parameter types, so no other
    /// AddItem overload on Inventory is patched. Null when there is none; Prepare then skips the patch.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(Inventory)).FirstOrDefault(method =>
        method.Name == "AddItem" &&
        method.ReturnType == typeof(bool) &&
        method.GetParameters() is { Length: 14 } parameters &&
        parameters[0].ParameterType == typeof(int) &&
        parameters[1].ParameterType == typeof(int) &&
        parameters[2].ParameterType == typeof(float) &&
        parameters[3].ParameterType == typeof(Vector2i) &&
        parameters[4].ParameterType == typeof(bool) &&
        parameters[5].ParameterType == typeof(int) &&
        parameters[6].ParameterType == typeof(int) &&
        parameters[7].ParameterType == typeof(long) &&
        parameters[8].ParameterType == typeof(string) &&
        parameters[9].ParameterType == typeof(Dictionary<string, string>) &&
        parameters[10].ParameterType == typeof(int) &&
        parameters[11].ParameterType == typeof(bool) &&
        parameters[12].ParameterType == typeof(bool) &&
        parameters[13].ParameterType == typeof(bool));

    [HarmonyPrefix]
    private static void BeforeSavedStackLoad(object[] __args, ref LoadState __state)
    {
        // A null state tells the finalizer that no limit was raised, so it leaves everything
        // alone.
        __state = null;
        if (__args is not { Length: >= 4 } ||
            __args[0] is not int prefabHash ||
            __args[1] is not int amount ||
            __args[3] is not Vector2i position ||
            amount <= 1)
            return;

        ObjectDB objectDB = ObjectDB.instance;
        if (objectDB == null)
            return;

        GameObject prefab = objectDB.GetItemPrefab(prefabHash);
        ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null || itemDrop.m_itemData?.m_shared == null)
            return;

        ItemDrop.ItemData.SharedData prefabShared = itemDrop.m_itemData.m_shared;
        // The limit is raised only when the saved amount is larger than the prefab's current
        // maximum, read as at least 1. For example, a saved stack of 250 against a maximum of 100
        // raises the limit to 250 for this one call.
        int configuredMaximum = Math.Max(1, prefabShared.m_maxStackSize);
        if (amount <= configuredMaximum)
            return;

        __state = new LoadState
        {
            PrefabShared = prefabShared,
            ConfiguredMaximum = configuredMaximum,
            Position = position,
            PrefabName = prefab.name,
            SharedName = prefabShared.m_name
        };
        // This is the prefab's shared data, so the raised value applies to every item using it
        // until the finalizer puts it back.
        prefabShared.m_maxStackSize = amount;
    }

    /// <summary>
    /// Runs even when AddItem throws, so the limit is always put back, and any exception is passed
    /// on unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception AfterSavedStackLoad(Inventory __instance, LoadState __state, Exception __exception)
    {
        if (__state == null)
            return __exception;

        if (__state.PrefabShared != null)
            __state.PrefabShared.m_maxStackSize = __state.ConfiguredMaximum;

        // The loaded item may still carry the temporary limit.
        if (__instance != null)
        {
            // Looks the item up again by its saved slot, because the new item may hold shared data
            // that still carries the raised limit.
            ItemDrop.ItemData loadedItem = __instance.GetItemAt(__state.Position.x, __state.Position.y);
            if (IsSameItem(loadedItem, __state))
                loadedItem.m_shared.m_maxStackSize = __state.ConfiguredMaximum;
        }
        return __exception;
    }

    private static bool IsSameItem(ItemDrop.ItemData item, LoadState state)
    {
        if (item?.m_shared == null || state == null)
            return false;
        // A matching prefab name is tried first. The shared item name is the fallback when the
        // item has no drop prefab.
        if (item.m_dropPrefab && item.m_dropPrefab.name == state.PrefabName)
            return true;
        return item.m_shared.m_name == state.SharedName;
    }

    private sealed class LoadState
    {
        internal ItemDrop.ItemData.SharedData PrefabShared;
        internal int ConfiguredMaximum;
        internal Vector2i Position;
        internal string PrefabName;
        internal string SharedName;
    }
}
