// Host side of the item stand-ins (never called from src/): StandIn.Catalogue builds ObjectDB with a small item and recipe catalogue.
using System;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StandIn
{
    public static class Catalogue
    {
        /// <summary>
        /// Creates ObjectDB.instance (once) with the catalogue prefabs and recipes, then calls
        /// ObjectDB.UpdateRegisters, the "items are ready" moment.
        /// </summary>
        public static void Build()
        {
            if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
                return;

            ObjectDB db = ObjectDB.instance != null ? ObjectDB.instance : new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            ItemDrop wood = Item(db, "Wood", "$item_wood", ItemType.Material, 50, 2f);
            ItemDrop stone = Item(db, "Stone", "$item_stone", ItemType.Material, 50, 2f);
            ItemDrop bronze = Item(db, "Bronze", "$item_bronze", ItemType.Material, 30, 6f);

            ItemDrop arrows = Item(db, "ArrowWood", "$item_arrowwood", ItemType.Ammo, 100, 0.1f);
            arrows.m_itemData.m_shared.m_ammoType = "$ammo_arrows";

            ItemDrop bow = Item(db, "Bow", "$item_bow", ItemType.Bow, 1, 1f);
            bow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            Durable(bow, 100f);

            ItemDrop sword = Item(db, "SwordBronze", "$item_sword_bronze", ItemType.OneHandedWeapon, 1, 0.8f);
            Durable(sword, 200f);
            sword.m_itemData.m_shared.m_maxQuality = 4;

            ItemDrop helmet = Item(db, "HelmetBronze", "$item_helmet_bronze", ItemType.Helmet, 1, 3f);
            Durable(helmet, 200f);
            helmet.m_itemData.m_shared.m_setName = "bronze";
            helmet.m_itemData.m_shared.m_maxQuality = 4;

            ItemDrop chest = Item(db, "ArmorBronzeChest", "$item_chest_bronze", ItemType.Chest, 1, 10f);
            Durable(chest, 200f);
            chest.m_itemData.m_shared.m_setName = "bronze";
            chest.m_itemData.m_shared.m_maxQuality = 4;

            ItemDrop shield = Item(db, "ShieldWood", "$item_shield_wood", ItemType.Shield, 1, 4f);
            Durable(shield, 150f);

            ItemDrop mead = Item(db, "MeadHealthMinor", "$item_mead_hp_minor", ItemType.Consumable, 10, 1f);
            StatusEffect potion = ScriptableObject.CreateInstance<StatusEffect>();
            potion.name = "Potion_health_minor";
            potion.m_name = "$se_potion_health_minor";
            mead.m_itemData.m_shared.m_consumeStatusEffect = potion;

            ItemDrop meat = Item(db, "CookedMeat", "$item_cookedmeat", ItemType.Consumable, 20, 1f);
            meat.m_itemData.m_shared.m_food = 30f;
            meat.m_itemData.m_shared.m_foodStamina = 10f;

            ItemDrop axe = Item(db, "AxeStone", "$item_axe_stone", ItemType.OneHandedWeapon, 1, 2f);
            Durable(axe, 100f);

            ItemDrop hammer = Item(db, "Hammer", "$item_hammer", ItemType.Tool, 1, 2f);
            Durable(hammer, 100f);

            ItemDrop torch = Item(db, "Torch", "$item_torch", ItemType.Torch, 1, 1f);
            Durable(torch, 20f);

            AddRecipe(db, "Recipe_SwordBronze", sword, 1, Need(bronze, 8, 4), Need(wood, 2, 0));
            AddRecipe(db, "Recipe_HelmetBronze", helmet, 1, Need(bronze, 5, 3));
            AddRecipe(db, "Recipe_ArmorBronzeChest", chest, 1, Need(bronze, 5, 3));
            AddRecipe(db, "Recipe_ShieldWood", shield, 1, Need(wood, 10, 5));
            AddRecipe(db, "Recipe_Bow", bow, 1, Need(wood, 10, 5));
            AddRecipe(db, "Recipe_ArrowWood", arrows, 20, Need(wood, 8, 0));
            AddRecipe(db, "Recipe_Hammer", hammer, 1, Need(wood, 3, 1), Need(stone, 2, 1));
            AddRecipe(db, "Recipe_Torch", torch, 1, Need(wood, 1, 0));
            // Two enabled recipes for one item: recycling must refuse it ("Multiple recipes").
            AddRecipe(db, "Recipe_AxeStone", axe, 1, Need(wood, 5, 2), Need(stone, 4, 2));
            AddRecipe(db, "Recipe_AxeStone_Alternative", axe, 1, Need(wood, 3, 1), Need(stone, 6, 3));

            db.UpdateRegisters();
        }

        /// <summary>A fresh item of the catalogue prefab (shared data shared with the prefab, full durability).</summary>
        public static ItemDrop.ItemData NewItem(string prefabName, int amount)
        {
            Build();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                throw new ArgumentException("No catalogue item named '" + prefabName + "'.", nameof(prefabName));
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = amount;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = Game.m_worldLevel;
            item.m_dropPrefab = prefab;
            return item;
        }

        /// <summary>An inactive prefab (a template: no Awake, never in the world) with a filled ItemDrop.</summary>
        private static ItemDrop Item(ObjectDB db, string prefabName, string token, ItemType type, int maxStack, float weight)
        {
            GameObject prefab = new GameObject(prefabName);
            prefab.SetActive(false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_stack = 1,
                m_quality = 1,
                m_dropPrefab = prefab,
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = token,
                    m_itemType = type,
                    m_maxStackSize = maxStack,
                    m_weight = weight,
                    m_icons = new[] { new Sprite { name = prefabName } }
                }
            };
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            db.m_items.Add(prefab);
            return drop;
        }

        private static void Durable(ItemDrop drop, float maxDurability)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_useDurability = true;
            shared.m_maxDurability = maxDurability;
            drop.m_itemData.m_durability = maxDurability;
        }

        private static Piece.Requirement Need(ItemDrop item, int amount, int amountPerLevel)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = amountPerLevel };
        }

        private static void AddRecipe(ObjectDB db, string name, ItemDrop item, int amount, params Piece.Requirement[] resources)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = item;
            recipe.m_amount = amount;
            recipe.m_enabled = true;
            recipe.m_resources = resources;
            db.m_recipes.Add(recipe);
        }
    }
}
