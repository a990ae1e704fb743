/*
 * Runs a BepInEx plug-in that binds its settings, applies its Harmony patches and calls a set of
 * services every frame, and it also holds Ground Storage, which moves item drops lying on the
 * ground into nearby chests. Awake merges the legacy settings, binds every entry, checks the
 * hotkeys and only then patches, because the patched and per-frame code reads the bound entries.
 * Ground Storage keeps a list of live drops that the ItemDrop Awake and OnDestroy patches fill and
 * empty. On a timer it walks that list from the newest drop backwards, within a per-pass budget,
 * and adds each drop this client owns to nearby chests that already hold its item type. Around
 * each add it compares the chest's published save bytes with its live inventory, and it stops
 * Ground Storage for the session if the result can't be confirmed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace Hearthkeeper
{
    /// <summary>
    /// The plug-in's start: binds the configuration, applies the Harmony patches and drives the
    /// per-frame services.
    /// </summary>
    [BepInPlugin(GUID, PluginName, PluginVersion)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class HearthkeeperPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so the UnpatchAll in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        internal const string GUID = "ZaldeDor365.Hearthkeeper";
        internal const string PluginName = "Hearthkeeper";
        internal const string PluginVersion = "1.0.4";

        /// <summary>
        /// Set in Awake; until then it is null, which is why some callers use Log?.
        /// </summary>
        internal static ManualLogSource Log;
        internal static HearthkeeperPlugin Instance;

        // Every entry stays null until Awake binds it; several readers check for that.
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Read by GroundStorageService: its master switch, the timer between passes, the budget of
        /// drops examined per pass and the chest search radius.
        /// </summary>
        internal static ConfigEntry<bool> GroundStorage;
        internal static ConfigEntry<float> GroundInterval;
        internal static ConfigEntry<int> GroundItemsPerCycle;
        internal static ConfigEntry<float> GroundPickupRange;

        internal static ConfigEntry<bool> ProtectHotbar;
        internal static ConfigEntry<bool> RestockAutomatic;
        internal static ConfigEntry<float> RestockInterval;
        internal static ConfigEntry<float> RestockRange;
        internal static ConfigEntry<float> RestockBelowPercent;
        internal static ConfigEntry<int> RestockFoodDrinkTarget;

        /// <summary>
        /// Changing any of these nine stack entries calls StackSizeService.Apply at once (see
        /// BindConfiguration).
        /// </summary>
        internal static ConfigEntry<bool> StackSizesEnabled;
        internal static ConfigEntry<float> StackMultiplier;
        internal static ConfigEntry<int> MaximumStackSize;
        internal static ConfigEntry<string> StackOverrides;
        internal static ConfigEntry<bool> ConsumableStackSizesEnabled;
        internal static ConfigEntry<float> ConsumableStackMultiplier;
        internal static ConfigEntry<int> ConsumableMaximumStackSize;
        internal static ConfigEntry<string> ConsumableStackOverrides;
        internal static ConfigEntry<bool> LegacyStackMode;

        internal static ConfigEntry<float> AutoRefuelRange;

        internal static ConfigEntry<bool> ChestNameLabelsEnabled;
        internal static ConfigEntry<float> ChestNameLabelRange;
        internal static ConfigEntry<float> ChestNameLabelSize;

        internal static ConfigEntry<bool> ReceivingGlowEnabled;
        internal static ConfigEntry<float> ReceivingGlowDuration;
        internal static ConfigEntry<float> ReceivingGlowIntensity;
        internal static ConfigEntry<string> ReceivingGlowColourChoice;

        internal static ConfigEntry<float> WarehouseAnchorRange;

        internal static ConfigEntry<bool> EquipsPlusEnabled;
        internal static ConfigEntry<int> AuxiliarySlotCount;
        internal static ConfigEntry<bool> ShowEquipmentAuxiliaryStartupNotice;

        internal static ConfigEntry<string> MainHandKeyChoice;
        internal static ConfigEntry<string> MainHandModifierChoice;
        internal static ConfigEntry<string> OffHandKeyChoice;
        internal static ConfigEntry<string> OffHandModifierChoice;
        // One entry per Aux hotkey (Aux 1 to Aux 8). The arrays exist before binding because
        // DedicatedSlotHotkeys reads their Length; the entries in them stay null until then.
        internal static ConfigEntry<string>[] AuxiliaryKeyChoices = new ConfigEntry<string>[DedicatedSlots.MaximumAuxiliarySlotCount];
        internal static ConfigEntry<string>[] AuxiliaryModifierChoices = new ConfigEntry<string>[DedicatedSlots.MaximumAuxiliarySlotCount];

        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> HostedMultiplayerTestDiagnostics;
        internal static ConfigEntry<bool> DiagnosticConsolidation;
        internal static ConfigEntry<bool> DiagnosticContainers;
        internal static ConfigEntry<bool> DiagnosticCraftBuildPayments;
        internal static ConfigEntry<bool> DiagnosticDedicatedSlots;
        internal static ConfigEntry<bool> DiagnosticFeeding;
        internal static ConfigEntry<bool> DiagnosticInterface;
        internal static ConfigEntry<bool> DiagnosticRestock;
        internal static ConfigEntry<bool> DiagnosticServerAuthority;
        internal static ConfigEntry<bool> DiagnosticStorageTransfers;
        internal static ConfigEntry<bool> DiagnosticUpgradeTracing;
        internal static ConfigEntry<bool> DiagnosticVisualInspector;

        /// <summary>
        /// The chest open in this client's inventory screen, or null.
        /// </summary>
        internal static Container OpenContainer;

        /// <summary>
        /// Equips+ (the dedicated Equipment and Extra slots) runs only while both Hearthkeeper and
        /// its own switch are on; that switch is off by default.
        /// </summary>
        internal static bool DedicatedSlotsActive =>
            Enabled != null && Enabled.Value && EquipsPlusEnabled != null && EquipsPlusEnabled.Value;

        /// <summary>
        /// The chest prefabs Hearthkeeper works with: the ones ChestLabelProfiles has a profile for.
        /// </summary>
        internal static bool IsAllowedPrefab(string prefabName)
        {
            // A null or empty prefab name is rejected before the profile lookup.
            return !string.IsNullOrEmpty(prefabName) && ChestLabelProfiles.Has(prefabName);
        }

        /// <summary>
        /// Null until Awake runs; OnDestroy uses ?. so a destroy before patching does not throw.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Set first, so anything Awake calls from here on can reach the instance and the
            // shared log.
            Instance = this;
            Log = Logger;

            // The legacy file is merged before anything is bound, so the merged values are the
            // ones the entries read. Retired chest label keys are then dropped from the file.
            LegacyConfigMigration.Migrate(Config, Logger);
            ChestLabelProfiles.RemoveLegacyConfiguration(Config);
            // Binding runs before the hotkey check, so the entries are no longer null when it
            // runs.
            BindConfiguration();

            // Runs once at start-up; the handlers added in BindConfiguration run it again on later
            // changes.
            DedicatedSlotHotkeys.ValidateHotkeyConflicts();

            _harmony = new Harmony(GUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // GroundStoragePatches below, which is how drops reach Ground Storage's list.
            _harmony.PatchAll(typeof(HearthkeeperPlugin).Assembly);
            // The bridge is handed this Harmony instance; OnDestroy calls its Shutdown after
            // unpatching.
            EpicLootEquipmentBridge.Initialize(_harmony);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void BindConfiguration()
        {
            const string general = "01 General";
            Enabled = Bind(general, "Enabled", true, "Turns every Hearthkeeper feature on or off.");

            const string ground = "02 Ground Storage";
            GroundStorage = Bind(ground, "Enabled", true,
                "Items on the ground go into a nearby chest that already holds the same item.");
            // With 0, Update sets NextRun to the current Time.time, so the check passes again on
            // the next frame.
            GroundInterval = Bind(ground, "Interval Seconds", 1f,
                "Seconds between ground storage passes. 0 runs every frame.",
                new AcceptableValueRange<float>(0f, 60f));
            // Only drops that pass every ownership and validity check count against this budget.
            GroundItemsPerCycle = Bind(ground, "Items Per Pass", 10,
                "Most ground items examined in one pass.",
                new AcceptableValueRange<int>(1, 500));
            GroundPickupRange = Bind(ground, "Range", 5f,
                "Metres from a ground item within which a chest can take it.",
                new AcceptableValueRange<float>(0.5f, 50f));

            const string restock = "03 Lock and Restock";
            ProtectHotbar = Bind(restock, "Protect Hotbar", true,
                "Items in the hotbar row are kept out of storage, like Locked slots.");
            RestockAutomatic = Bind(restock, "Automatic Restock", true,
                "Restock-marked slots refill from nearby chests on a timer. The Restock button works either way.");
            RestockInterval = Bind(restock, "Interval Seconds", 30f,
                "Seconds between automatic Restock runs. Values below 10 count as 10.",
                new AcceptableValueRange<float>(0f, 3600f));
            RestockRange = Bind(restock, "Range", 10f,
                "Metres from the player within which chests supply Restock.",
                new AcceptableValueRange<float>(1f, 50f));
            RestockBelowPercent = Bind(restock, "Refill Below Percent", 50f,
                "An automatic run refills a slot only at or below this percent of its target. The button ignores it.",
                new AcceptableValueRange<float>(0f, 100f));
            RestockFoodDrinkTarget = Bind(restock, "Food And Drink Target", 0,
                "Most units Restock keeps in a food, drink or mead slot. 0 fills to a full stack.",
                new AcceptableValueRange<int>(0, 1000));

            const string stacks = "04 Stack Sizes";
            StackSizesEnabled = Bind(stacks, "Enabled", false,
                "Changes the stack sizes of stackable items. Off restores the game's own sizes.");
            StackMultiplier = Bind(stacks, "Multiplier", 2f,
                "Each stackable item's own stack size is multiplied by this.",
                new AcceptableValueRange<float>(0.1f, 100f));
            MaximumStackSize = Bind(stacks, "Maximum Stack Size", 9999,
                "No stack size goes above this, overrides included.",
                new AcceptableValueRange<int>(1, 1000000));
            StackOverrides = Bind(stacks, "Overrides", "",
                "Stack sizes for single items as Name=Count (prefab or item name), separated by commas, semicolons or new lines.");
            ConsumableStackSizesEnabled = Bind(stacks, "Consumables Enabled", false,
                "Changes the stack sizes of food, drinks and meads by the Consumable entries below. Off keeps their game sizes.");
            ConsumableStackMultiplier = Bind(stacks, "Consumable Multiplier", 2f,
                "Each consumable's own stack size is multiplied by this.",
                new AcceptableValueRange<float>(0.1f, 100f));
            ConsumableMaximumStackSize = Bind(stacks, "Consumable Maximum Stack Size", 9999,
                "No consumable stack size goes above this, overrides included.",
                new AcceptableValueRange<int>(1, 1000000));
            ConsumableStackOverrides = Bind(stacks, "Consumable Overrides", "",
                "Stack sizes for single consumables as Name=Count (prefab or item name), separated by commas, semicolons or new lines.");
            LegacyStackMode = Bind(stacks, "Legacy Mode", false,
                "Consumables follow the general entries above instead of the Consumable entries.");

            // Section 05 is Consolidation ("05 Consolidation", formerly "05 Sorting"); none of its
            // entries is read by the code built here, so none is bound.

            const string refuel = "06 Auto Refuel";
            AutoRefuelRange = Bind(refuel, "Range", 10f,
                "Metres from a refuelled device within which chests are searched for fuel.",
                new AcceptableValueRange<float>(1f, 50f));

            const string labels = "07 Chest Labels";
            ChestNameLabelsEnabled = Bind(labels, "Enabled", true,
                "Named chests show their name on their front and lid.");
            ChestNameLabelRange = Bind(labels, "Range", 10f,
                "Metres from the camera within which chest names are shown. At least 1.",
                new AcceptableValueRange<float>(1f, 100f));
            ChestNameLabelSize = Bind(labels, "Size", 1f,
                "Scale of the chest name text.",
                new AcceptableValueRange<float>(0.1f, 5f));

            const string glow = "08 Receiving Glow";
            ReceivingGlowEnabled = Bind(glow, "Enabled", true,
                "A chest's name glows briefly when it receives items.");
            ReceivingGlowDuration = Bind(glow, "Duration Seconds", 1.5f,
                "How long the glow lasts. At least 0.1.",
                new AcceptableValueRange<float>(0.1f, 10f));
            ReceivingGlowIntensity = Bind(glow, "Intensity", 1f,
                "Strength of the glow.",
                new AcceptableValueRange<float>(0f, 5f));
            // Choices is passed as the acceptable-values argument, so it limits the entry to the
            // palette's names.
            ReceivingGlowColourChoice = Bind(glow, "Colour", ColourPaletteOptions.DefaultChoice,
                "Colour of the glow.", ColourPaletteOptions.Choices);

            const string warehouse = "09 Warehouse";
            WarehouseAnchorRange = Bind(warehouse, "Anchor Range", 100f,
                "Metres around the eldest workbench within which it governs the chests.",
                new AcceptableValueRange<float>(1f, 500f));

            const string equips = "10 Equips+";
            EquipsPlusEnabled = Bind(equips, "Enabled", false,
                "Dedicated Equipment and Extra slots beside the inventory. Empty the Equipment and Extra panels before turning this off; items left there stay saved but hidden.");
            AuxiliarySlotCount = Bind(equips, "Extra Slot Count", DedicatedSlots.DefaultAuxiliarySlotCount,
                "Number of Extra (Aux) slots.",
                new AcceptableValueRange<int>(1, DedicatedSlots.MaximumAuxiliarySlotCount));
            ShowEquipmentAuxiliaryStartupNotice = Bind(equips, "Show Startup Notice", true,
                "Shows the Equips+ compatibility notice on the main menu once per launch.");

            const string hotkeys = "11 Equips+ Hotkeys";
            MainHandKeyChoice = Bind(hotkeys, "Main Hand Key", "9",
                "Key that equips or unequips the Main Hand item.", HotkeyConfigOptions.Keys);
            MainHandModifierChoice = Bind(hotkeys, "Main Hand Modifier", "Left Alt",
                "Modifier held with the Main Hand key.", HotkeyConfigOptions.Modifiers);
            OffHandKeyChoice = Bind(hotkeys, "Off Hand Key", "0",
                "Key that equips or unequips the Off Hand item.", HotkeyConfigOptions.Keys);
            OffHandModifierChoice = Bind(hotkeys, "Off Hand Modifier", "Left Alt",
                "Modifier held with the Off Hand key.", HotkeyConfigOptions.Modifiers);
            // All Aux entries are bound whatever Extra Slot Count is. Aux names count from 1 while
            // the index counts from 0: index 0 binds "Aux 1 Key" with default "1", and index 7
            // binds "Aux 8 Key" with default "8", each with Left Alt.
            for (int i = 0; i < AuxiliaryKeyChoices.Length; i++)
            {
                string slot = "Aux " + (i + 1);
                AuxiliaryKeyChoices[i] = Bind(hotkeys, slot + " Key", (i + 1).ToString(),
                    "Key that uses, selects or equips the item in " + slot + ".", HotkeyConfigOptions.Keys);
                AuxiliaryModifierChoices[i] = Bind(hotkeys, slot + " Modifier", "Left Alt",
                    "Modifier held with the " + slot + " key.", HotkeyConfigOptions.Modifiers);
            }

            const string diagnostics = "12 Diagnostics";
            DebugLogging = Bind(diagnostics, "Debug Logging", false,
                "Master switch for diagnostic logging; each category below also needs its own switch.");
            HostedMultiplayerTestDiagnostics = Bind(diagnostics, "Hosted Multiplayer Test", false,
                "Logs the Containers and Craft And Build Payments categories even with Debug Logging off.");
            DiagnosticConsolidation = Bind(diagnostics, "Consolidation", false, "Logs consolidation and automatic warehouse cycles.");
            DiagnosticContainers = Bind(diagnostics, "Containers", false, "Logs chest compatibility, ownership and the chest panel.");
            DiagnosticCraftBuildPayments = Bind(diagnostics, "Craft And Build Payments", false, "Logs crafting and building material payments.");
            DiagnosticDedicatedSlots = Bind(diagnostics, "Dedicated Slots", false, "Logs Equips+ slots, character preview and death handling.");
            DiagnosticFeeding = Bind(diagnostics, "Feeding", false, "Logs livestock feeding from chests.");
            DiagnosticInterface = Bind(diagnostics, "Interface", false, "Logs hotkeys, compact stack counts and panel styling.");
            DiagnosticRestock = Bind(diagnostics, "Restock", false, "Logs Restock runs and the slots they skip.");
            DiagnosticServerAuthority = Bind(diagnostics, "Server Authority", false, "Logs warehouse anchors, chest residency and server authority.");
            DiagnosticStorageTransfers = Bind(diagnostics, "Storage Transfers", false, "Logs item transfers, ground storage and refuelling.");
            DiagnosticUpgradeTracing = Bind(diagnostics, "Upgrade Tracing", false, "Logs items added to and removed from the player and dedicated inventories.");
            DiagnosticVisualInspector = Bind(diagnostics, "Visual Inspector", false, "Ctrl+F11 logs the hovered object's visuals; U starts the chest colour audition.");

            // Stack sizes are recomputed at once when any of their entries changes.
            StackSizesEnabled.SettingChanged += (sender, args) => StackSizeService.Apply();
            StackMultiplier.SettingChanged += (sender, args) => StackSizeService.Apply();
            MaximumStackSize.SettingChanged += (sender, args) => StackSizeService.Apply();
            StackOverrides.SettingChanged += (sender, args) => StackSizeService.Apply();
            ConsumableStackSizesEnabled.SettingChanged += (sender, args) => StackSizeService.Apply();
            ConsumableStackMultiplier.SettingChanged += (sender, args) => StackSizeService.Apply();
            ConsumableMaximumStackSize.SettingChanged += (sender, args) => StackSizeService.Apply();
            ConsumableStackOverrides.SettingChanged += (sender, args) => StackSizeService.Apply();
            LegacyStackMode.SettingChanged += (sender, args) => StackSizeService.Apply();

            // Hotkey conflicts are checked again whenever a binding or the number of Aux slots
            // changes.
            EventHandler revalidate = (sender, args) => DedicatedSlotHotkeys.ValidateHotkeyConflicts();
            MainHandKeyChoice.SettingChanged += revalidate;
            MainHandModifierChoice.SettingChanged += revalidate;
            OffHandKeyChoice.SettingChanged += revalidate;
            OffHandModifierChoice.SettingChanged += revalidate;
            for (int i = 0; i < AuxiliaryKeyChoices.Length; i++)
            {
                AuxiliaryKeyChoices[i].SettingChanged += revalidate;
                AuxiliaryModifierChoices[i].SettingChanged += revalidate;
            }
            AuxiliarySlotCount.SettingChanged += revalidate;
        }

        /// <summary>
        /// Wraps Config.Bind with a description and an optional restriction. A null restriction
        /// leaves the value unrestricted. A range restriction makes BepInEx clamp values that fall
        /// outside it.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueBase acceptableValues = null)
        {
            return Config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }

        /// <summary>
        /// Every service is called on every frame. Timed services such as Ground Storage check
        /// their own timers to decide whether to do any work.
        /// </summary>
        private void Update()
        {
            // While the rename dialog is open it owns the keyboard, so the services that read keys
            // skip this frame. Everything else keeps running.
            bool dialogOwnsInput = ContainerNameService.HandleDialogUpdate();
            // Null while there is no local player, for example on the main menu. It is passed on
            // as it is.
            Player player = Player.m_localPlayer;

            // Ground Storage runs even while the rename dialog is open, because it reads no keys.
            GroundStorageService.Update();
            PlayerRestockService.Update();
            ChestLabelService.Update();
            ChestGlowService.Update();
            ChestViewportService.Update(InventoryGui.instance);
            HandHotbarPreview.Update();
            AuxiliaryHudPreview.Update();
            WarehouseAnchorService.UpdateLegacyEstablishment();
            Squirrel.UpdateUpgradeDiagnostics(player);
            Squirrel.UpdateCompatibilityDiagnostics(player);

            // The services below read keys, so they are skipped while the dialog holds input.
            if (dialogOwnsInput) return;
            DedicatedSlotHotkeys.Update(player);
            Squirrel.UpdateDeveloperTools();
            Squirrel.TryRunColourAudition();
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plug-in's id; skipped if Awake never
            // created the Harmony instance.
            _harmony?.UnpatchAll(_harmony.Id);
            EpicLootEquipmentBridge.Shutdown();

            HandHotbarPreview.Clear();
            AuxiliaryHudPreview.Clear();
            ChestLabelService.Clear();
            ChestGlowService.Clear();
            ChestViewportService.Clear();

            // Items left in the Trash or Recycle slot go back to the player before the slots go.
            RecycleTrashPanel.ReturnAllToPlayer();
            // Runs only after ReturnAllToPlayer, so the Trash and Recycle services are cleared
            // after their items have gone back to the player.
            TrashServices.Clear();
            RecyclingServices.Clear();
        }
    }

    /// <summary>
    /// Moves owned ground drops into nearby chests that already hold the same item type. The list
    /// is filled by the ItemDrop patches and worked through by Update on a timer.
    /// </summary>
    internal static class GroundStorageService
    {
        /// <summary>
        /// The Time.time before which no pass starts. It starts at 0, so the first eligible frame
        /// runs a pass.
        /// </summary>
        static float NextRun;

        /// <summary>
        /// The Contains check keeps duplicates out if the same drop wakes twice. It is a linear
        /// search over the list.
        /// </summary>
        internal static void Register(ItemDrop item)
        {
            if (item != null && !GroundItems.Contains(item))
            {
                GroundItems.Add(item);
                Squirrel.LogGroundResidency(item, "Register", GroundItems.Count);
            }
        }

        /// <summary>
        /// Remove returns false when the drop is not in the list, for example after a pass has
        /// already removed it while storing its whole stack, so nothing is logged twice.
        /// </summary>
        internal static void Unregister(ItemDrop item)
        {
            if (GroundItems.Remove(item))
            {
                Squirrel.LogGroundResidency(item, "Unregister", GroundItems.Count);
            }
        }

        /// <summary>
        /// Kept in registration order, newest last. Destroyed drops compare equal to null under
        /// Unity and are removed by CleanupGround.
        /// </summary>
        static readonly List<ItemDrop> GroundItems = new List<ItemDrop>();
        /// <summary>
        /// Where the next pass resumes its backward walk; -1 means start from the newest drop.
        /// </summary>
        static int _nextGroundScanIndex = -1;
        /// <summary>
        /// Set only when a transfer can't be confirmed. Nothing in this class clears it, so once it
        /// is true Update returns early on every later frame.
        /// </summary>
        static bool _suspendedForUncertainTransfer;

        internal static void Update()
        {
            // The null checks cover frames before Awake has bound the entries.
            if (HearthkeeperPlugin.Enabled == null || !HearthkeeperPlugin.Enabled.Value || HearthkeeperPlugin.GroundStorage == null || !HearthkeeperPlugin.GroundStorage.Value || !WarehouseAuthority.CanRunOwnedGroundStorage || _suspendedForUncertainTransfer) return;
            if (Time.time < NextRun) return;
            // The next pass time is set before the pass runs, so the interval counts from the
            // start of a pass. For example, an interval of 1 at Time.time 10.2 gives the next pass
            // at 11.2.
            NextRun = Time.time + HearthkeeperPlugin.GroundInterval.Value;

            ProcessGroundItems();
        }

        /// <summary>
        /// Visits each registered drop at most once per pass, walking backwards from the saved
        /// position and wrapping to the newest drop. It stops once the budget is spent or the list
        /// is empty, then saves where the next pass should resume.
        /// </summary>
        static void ProcessGroundItems()
        {
            // Clears destroyed entries first, so the index arithmetic below only sees live drops.
            CleanupGround();
            int budget = HearthkeeperPlugin.GroundItemsPerCycle.Value;
            var diagnostics = Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticStorageTransfers)
                ? new Squirrel.GroundStorageCycleDiagnostics()
                : null;
            if (diagnostics != null)
            {
                diagnostics.Registered = GroundItems.Count;
                diagnostics.Budget = budget;
            }

            int initialCount = GroundItems.Count;
            int index = _nextGroundScanIndex;
            // The saved index may be stale if drops were removed since the last pass, so one
            // outside the list restarts at the newest drop.
            if (index < 0 || index >= initialCount)
            {
                index = initialCount - 1; // newest drops first
            }

            // The visit count is capped at the count taken at the start of the pass. With 5 drops,
            // a saved index of 2 and a large budget, the pass visits 2, 1, 0, then wraps to 4 and
            // 3.
            for (int visited = 0; visited < initialCount && GroundItems.Count > 0 && budget > 0; visited++)
            {
                // Wraps after index 0, or after a removal leaves the index past the end.
                if (index < 0 || index >= GroundItems.Count)
                {
                    index = GroundItems.Count - 1;
                }
                ItemDrop drop = GroundItems[index];
                // Invalid drops stay in the list and cost no budget; they are removed only once
                // Unity has destroyed them.
                if (!ValidGroundItem(drop))
                {
                    diagnostics?.InvalidGroundItem(drop);
                }
                else
                {
                    var dropView = drop.GetComponent<ZNetView>();
                    // Only the client that owns the drop's network view moves it; every other
                    // client leaves the drop alone.
                    if (dropView == null || !dropView.IsOwner())
                    {
                        diagnostics?.Skip("drop_not_owned_by_this_client");
                    }
                    else
                    {
                        // Ownership alone does not prove the drop object has
                        // loaded its ItemData. Shared data and stack data may
                        // legitimately be null on a just-created drop. Load the
                        // vanilla ItemDrop data first and re-check the identity.
                        drop.Load();
                        if (!ValidGroundItem(drop) || !dropView.IsOwner())
                        {
                            diagnostics?.Skip("drop_changed_after_load");
                        }
                        else if (drop.m_itemData.m_shared == null || drop.m_itemData.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
                        {
                            diagnostics?.Skip("oversized_drop_stack");
                        }
                        else
                        {
                            // The budget is spent only here. For example, a budget of 10 with 3
                            // unowned drops in the list can still examine 10 owned drops.
                            budget--;
                            if (diagnostics != null) diagnostics.Examined++;
                            // Chests are tried in the order the registry returns them, until the
                            // drop's stack is used up.
                            List<Container> nearby = ContainerRegistry.NearbyForOwnedGroundStorage(drop.transform.position, HearthkeeperPlugin.GroundPickupRange.Value);
                            if (diagnostics != null && nearby.Count == 0)
                            {
                                diagnostics.Skip("no_eligible_chests");
                            }
                            // The loop ends early once the drop has been emptied or destroyed.
                            for (int chestIndex = 0; chestIndex < nearby.Count && drop != null && drop.m_itemData != null && drop.m_itemData.m_stack > 0; chestIndex++)
                            {
                                var chest = nearby[chestIndex];
                                diagnostics?.Consider(chest);
                                ContainerSettings settings = ContainerRegistry.GetSettings(chest);
                                // A chest must accept ground items and must also be either a
                                // storage chest or a fuel chest.
                                if (!settings.CanCollectGround || (!settings.AcceptStorage && !settings.FuelChest))
                                {
                                    diagnostics?.SkipItem("storage_rules", drop.m_itemData, chest);
                                    continue;
                                }

                                Inventory inv = ContainerRegistry.SafeInventory(chest);
                                if (inv == null)
                                {
                                    diagnostics?.Skip("missing_inventory", chest);
                                    continue;
                                }
                                diagnostics?.SnapshotChest(chest, settings, inv);

                                // Only chests that already hold this item type are used, so a drop
                                // never starts a new kind of item in a chest.
                                if (!InventoryTransfers.HasType(inv, drop.m_itemData))
                                {
                                    diagnostics?.SkipItem("no_matching_stack", drop.m_itemData, chest);
                                    continue;
                                }

                                var dropNetView = drop.GetComponent<ZNetView>();
                                // Failures that concern the drop itself break out of the chest
                                // loop, because no other chest could help. Failures that concern a
                                // chest continue with the next chest.
                                if (dropNetView == null || !dropNetView.IsValid())
                                {
                                    diagnostics?.Skip("invalid_ground_view");
                                    break;
                                }
                                if (!dropNetView.IsOwner())
                                {
                                    diagnostics?.Skip("drop_ownership_changed");
                                    break;
                                }
                                // A drop that can't be picked up yet stays on the ground and is
                                // tried on a later pass.
                                if (!drop.CanPickup(true))
                                {
                                    diagnostics?.SkipItem("pickup_delay", drop.m_itemData, chest);
                                    break;
                                }
                                if (!ContainerRegistry.IsEligibleForOwnedGroundStorage(chest))
                                {
                                    diagnostics?.Skip("chest became unavailable", chest);
                                    continue;
                                }
                                // Before adding, the chest's published save bytes must equal its
                                // live inventory, which shows that this client owns a loaded,
                                // up-to-date copy.
                                if (!TryReadPublishedChest(chest, inv, out byte[] before))
                                {
                                    diagnostics?.Skip("chest_inventory_not_published", chest);
                                    continue;
                                }
                                // The result is the number of units actually added, which can be
                                // less than the whole stack when the chest fills up.
                                int added = InventoryTransfers.AddCopy(inv, drop.m_itemData, drop.m_itemData.m_stack, true, true, false);
                                if (added <= 0)
                                {
                                    diagnostics?.SkipItem("add_rejected", drop.m_itemData, chest);
                                    continue;
                                }
                                // After the add, the published bytes must again match the live
                                // inventory and must differ from the earlier snapshot. If they are
                                // unchanged, the add never reached the saved data. Returning here
                                // also skips saving the resume index and the diagnostics report.
                                if (!ContainerRegistry.IsEligibleForOwnedGroundStorage(chest) || !dropNetView.IsOwner() || !TryReadPublishedChest(chest, inv, out byte[] after) || ByteArraysEqual(before, after))
                                {
                                    // The destination no longer unambiguously and currently
                                    // owns an accessible, externally published inventory.
                                    // Leave the source drop untouched and stop storing until a
                                    // human can inspect the evidence. No inserted item is rolled
                                    // back because that could destroy newer or unrelated state.
                                    _suspendedForUncertainTransfer = true;
                                    HearthkeeperPlugin.Log?.LogError("Ground Storage paused: destination save/ownership could not be confirmed after a transfer. Ground item was left unchanged; inspect this session before resuming Ground Storage.");
                                    return;
                                }
                                diagnostics?.Stored(chest, added);
                                // Makes the receiving chest's name glow briefly when the
                                // receiving-glow feature is enabled.
                                ChestGlowService.Pulse(chest);

                                // For example, a stack of 30 with 20 added leaves 10: the drop is
                                // set to 10 and the next chest is tried. If all 30 are added, the
                                // drop is removed.
                                int remaining = drop.m_itemData.m_stack - added;
                                if (remaining <= 0)
                                {
                                    // Removed before Destroy, so the later Unregister from the
                                    // OnDestroy patch finds nothing. Entries below this index keep
                                    // their positions, so the backward walk continues correctly.
                                    GroundItems.RemoveAt(index);
                                    dropNetView.Destroy();
                                    break;
                                }
                                drop.SetStack(remaining);
                            }
                        }
                    }
                }

                // Steps to the next older drop; a value of -1 is wrapped at the top of the loop.
                index--;
            }
            // With an empty list the pass restarts at the newest drop next time; an index that
            // fell off either end is reset to the newest.
            _nextGroundScanIndex = GroundItems.Count == 0
                ? -1
                : index < 0 || index >= GroundItems.Count
                    ? GroundItems.Count - 1
                    : index;
            if (diagnostics != null)
            {
                // Drops neither examined nor invalid; this includes those skipped for ownership or
                // other reasons. Clamped at 0.
                diagnostics.Unvisited = Mathf.Max(0, diagnostics.Registered - diagnostics.Examined - diagnostics.Invalid);
                diagnostics.Report();
            }
        }

        /// <summary>
        /// Returns true only when this client owns a valid view and ZDO for the chest, the ZDO
        /// holds an items array, and that array matches the live inventory saved afresh. Any
        /// exception counts as false.
        /// </summary>
        static bool TryReadPublishedChest(Container container, Inventory inventory, out byte[] published)
        {
            published = null;
            try
            {
                var view = ContainerRegistry.GetView(container);
                // Ownership is checked, so a copy held by a client that doesn't own the chest
                // can't pass.
                if (view == null || !view.IsValid() || !view.IsOwner() || inventory == null) return false;
                ZDO chestZdo = view.GetZDO();
                if (chestZdo == null || !chestZdo.IsValid()) return false;
                published = chestZdo.GetByteArray(ZDOVars.s_items, null);
                if (published == null) return false;
                // Saves the live inventory into a new package, so the comparison uses the same
                // byte layout as the published array.
                var liveData = new ZPackage(); inventory.Save(liveData);
                return ByteArraysEqual(published, liveData.GetArray());
            }
            catch (Exception) { return false; }
        }

        static bool ByteArraysEqual(byte[] left, byte[] right)
        {
            // A null array never counts as equal, even when both arrays are null, so a missing
            // snapshot always fails the check.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        static bool ValidGroundItem(ItemDrop drop)
        {
            // Empty stacks, stacks with no item data, and drops that are pieces are not Ground
            // Storage items.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_stack <= 0 || drop.IsPiece()) return false;
            var nview = drop.GetComponent<ZNetView>();
            // A drop whose network view is missing or invalid can't be owned or destroyed over the
            // network.
            return nview != null && nview.IsValid();
        }

        static void CleanupGround()
        {
            // Walks backwards, so RemoveAt does not shift entries that are still to be checked.
            for (int i = GroundItems.Count - 1; i >= 0; i--)
            {
                if (GroundItems[i] == null) GroundItems.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Keeps Ground Storage's list in step with the world: a drop joins it when it wakes and
    /// leaves it when it is destroyed.
    /// </summary>
    [HarmonyPatch]
    internal static class GroundStoragePatches
    {
        /// <summary>
        /// A postfix, so the drop has finished its own Awake before it is listed.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void Loaded(ItemDrop __instance)
        {
            GroundStorageService.Register(__instance);
        }

        /// <summary>
        /// A prefix, so the drop leaves the list before Unity destroys it.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
        [HarmonyPrefix]
        private static void Unloaded(ItemDrop __instance)
        {
            GroundStorageService.Unregister(__instance);
        }
    }
}
