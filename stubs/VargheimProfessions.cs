// Working replacement of the professions plugin that this plugin depends on: perk ladders, profession
// levels and groups read from each player's ZDO, and new items and level-gated recipes in the ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VargheimProfessions
{
    public static class Api
    {
        public class Perk
        {
            public readonly int Level;
            public readonly string Name, Description;

            public Perk(int level, string name, string description) { Level = level; Name = name; Description = description; }
        }

        public static void RegisterLadder(string profession, string source, string description, params Perk[] perks)
        {
            Console.WriteLine(profession + " (" + source + "): " + description);
            foreach (Perk p in perks.OrderBy(p => p.Level)) Console.WriteLine("  " + p.Level + " " + p.Name + ": " + p.Description);
        }

        public static int PerkLevelOf(Player player, string profession) { return ZdoInt(player, "vp_level_" + profession); }

        public static bool HasPerk(string profession, int level)
        {
            return Player.m_localPlayer != null && PerkLevelOf(Player.m_localPlayer, profession) >= level;
        }

        public static List<Player> GroupMembersNear(Vector3 position, float range)
        {
            int group = ZdoInt(Player.m_localPlayer, "vp_group");
            return Player.GetAllPlayers().Where(p => group != 0 && p != Player.m_localPlayer && ZdoInt(p, "vp_group") == group
                && Vector3.Distance(p.transform.position, position) <= range).ToList();
        }

        private static int ZdoInt(Player player, string name)
        {
            ZNetView nv = player != null ? player.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(name) : 0;
        }
    }

    public static class Content
    {
        // The recipes that a profession level gates, with that profession and level.
        private static readonly Dictionary<Recipe, (string profession, int level)> s_gates = new Dictionary<Recipe, (string, int)>();

        static Content() { new Harmony("fentetor.vargheim.professions").CreateClassProcessor(typeof(Gate)).Patch(); }

        public static void AddItem(string copyOf, string name, string displayName, string description, Action<ItemDrop.ItemData.SharedData> edit)
        {
            ItemDrop.ItemData.SharedData from = ObjectDB.instance.GetItemPrefab(copyOf).GetComponent<ItemDrop>().m_itemData.m_shared;
            GameObject prefab = new GameObject(name);
            ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            item.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = displayName, m_description = description, m_weight = from.m_weight,
                m_maxStackSize = from.m_maxStackSize, m_skillType = from.m_skillType
            };
            edit(item.m_shared);
            ObjectDB.instance.m_items.Add(prefab);
        }

        public static void AddRecipe(string item, string station, int stationLevel, int amount, string requirements, string profession, int level)
        {
            Recipe recipe = new Recipe
            {
                m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(),
                m_amount = amount, m_craftingStation = station, m_minStationLevel = stationLevel
            };
            foreach (string req in requirements.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = req.Split(':');
                recipe.m_resources[parts[0].Trim()] = int.Parse(parts[1]);
            }
            ObjectDB.instance.m_recipes.Add(recipe);
            s_gates[recipe] = (profession, level);
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements")]
        private static class Gate
        {
            private static void Postfix(Recipe recipe, ref bool __result)
            {
                if (s_gates.TryGetValue(recipe, out (string profession, int level) gate) && !Api.HasPerk(gate.profession, gate.level)) __result = false;
            }
        }
    }
}
