/*
 * Adds a mining profession to the game as a BepInEx plugin. It binds perk settings, registers a
 * Tempering Flux item and recipe and a perk ladder through the professions API, then patches game
 * methods with Harmony. Every 1.5 seconds Update writes a crew-boss flag on the local player's
 * network object and refreshes point lights over nearby deposits that can drop ore. The mining
 * hooks store the hit's attacker in a thread-static field while the drop code runs, so the
 * DropTable postfix adds extra ore only to drops a character caused. Other patches give back part
 * of the pickaxe wear and lower the inventory's total weight for listed ore and bars.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace VargheimMining
{
    [BepInPlugin(Guid, "VargheimMining", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.vargheim.mining";
        public const string Version = "1.1.1";
        /// <summary>
        /// Profession name passed to every perk and level lookup and to the ladder registration, so
        /// all of them must use the same string.
        /// </summary>
        private const string Prof = "Mining";

        internal const string Flux = "VP_TemperingFlux";
        internal static ConfigEntry<int> ProspectLevel, RichLevel, PickLevel, HaulLevel, CrewLevel, MotherLevel, FluxLevel, FluxAmount;
        internal static ConfigEntry<float> ProspectRange, RichChance, PickWear, HaulFactor, CrewRange, CrewChance, MotherChance;
        internal static ConfigEntry<string> Ores, HaulItems, FluxRecipe;
        internal static Plugin Instance;

        /// <summary>
        /// Earliest Time.time at which Update may run its work again; it is pushed 1.5 s ahead on
        /// each pass.
        /// </summary>
        private float _next;
        /// <summary>
        /// Attacker of the hit currently being handled. It is set by the prefixes, cleared by the
        /// finalizers and read by BonusOre during GetDropList. ThreadStatic gives each thread its
        /// own value.
        /// </summary>
        [ThreadStatic] internal static Character s_digger;

        private void Awake()
        {
            Instance = this;
            ProspectLevel = Config.Bind("Perks", "ProspectorLevel", 25, "Prospector: ore deposits near you glow while you hold a pickaxe.");
            ProspectRange = Config.Bind("Perks", "ProspectorRange", 30f, "Prospector range in metres.");
            FluxLevel = Config.Bind("Perks", "TemperingFluxLevel", 35, "Tempering flux: level to make Tempering Flux, which smiths need to upgrade modded weapons and armor.");
            FluxRecipe = Config.Bind("Perks", "TemperingFluxRecipe", "Coal:4,Resin:2,Stone:4", "Materials for Tempering Flux (at a workbench).");
            FluxAmount = Config.Bind("Perks", "TemperingFluxAmount", 4, "Tempering Flux per craft.");
            Content.AddItem("Coal", Flux, "Tempering Flux", "Crushed coal and stone bound with resin. Smiths need it to upgrade modded weapons and armor. Only a miner can make it.", s => { s.m_weight = 0.5f; s.m_maxStackSize = 50; });
            // The flux amount and level are read once at this point. The SettingChanged handler
            // only rebuilds the item sets, so later changes to these settings do not reach the
            // recipe through this code. Math.Max keeps the yield at 1 or more when the setting is
            // 0 or negative.
            Content.AddRecipe(Flux, "piece_workbench", 1, Math.Max(1, FluxAmount.Value), FluxRecipe.Value, Prof, FluxLevel.Value);
            RichLevel = Config.Bind("Perks", "RichVeinLevel", 35, "Rich vein level.");
            RichChance = Config.Bind("Perks", "RichVeinChance", 0.15f, "Rich vein: chance of one extra ore per ore drop.");
            PickLevel = Config.Bind("Perks", "ToughPickLevel", 45, "Tough pick level.");
            PickWear = Config.Bind("Perks", "ToughPickWearReduction", 0.30f, "Tough pick: pickaxe wear reduced by this much (0.3 = 30% less).");
            HaulLevel = Config.Bind("Perks", "OreHaulerLevel", 60, "Ore hauler level.");
            HaulFactor = Config.Bind("Perks", "OreHaulerWeightReduction", 0.25f, "Ore hauler: ore and bars weigh this much less in the miner's inventory.");
            CrewLevel = Config.Bind("Perks", "CrewBossLevel", 75, "Crew boss level.");
            CrewRange = Config.Bind("Perks", "CrewBossRange", 15f, "Crew boss: group members within this range get the bonus.");
            CrewChance = Config.Bind("Perks", "CrewBossChance", 0.25f, "Crew boss: chance of one extra ore per ore drop for group members near a crew boss.");
            MotherLevel = Config.Bind("Perks", "MotherlodeLevel", 100, "Motherlode level.");
            MotherChance = Config.Bind("Perks", "MotherlodeChance", 0.25f, "Motherlode: chance that a piece of a deposit you break drops double ore.");
            Ores = Config.Bind("Perks", "OreItems", "CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,CopperScrap,Obsidian", "Items that count as ore for these perks.");
            HaulItems = Config.Bind("Perks", "HaulItems", "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew,CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,CopperScrap", "Items made lighter by Ore hauler.");
            Load();
            Config.SettingChanged += (s, e) => Load();

            // The perk texts are built from the values at startup. The break-apart perk is fixed
            // at level 50 and has no setting.
            Api.RegisterLadder(Prof, "VargheimMining " + Version, "Smoothbrain Mining: up to x3 damage and x2 yield at 100; deposits can break apart from level 50.",
                new Api.Perk(ProspectLevel.Value, "Prospector", "With a pickaxe in hand, ore deposits within " + ProspectRange.Value + " m glow faintly."),
                new Api.Perk(FluxLevel.Value, "Tempering flux", "Make Tempering Flux at a workbench. Smiths need 1 per upgrade level of modded weapons and armor."),
                new Api.Perk(RichLevel.Value, "Rich vein", Pct(RichChance.Value) + " chance of one extra ore per piece mined."),
                new Api.Perk(PickLevel.Value, "Tough pick", "Pickaxe wear " + Pct(PickWear.Value) + " lower."),
                new Api.Perk(50, "Break apart", "Deposits can break apart in one go (Smoothbrain Mining)."),
                new Api.Perk(HaulLevel.Value, "Ore hauler", "Ore and bars weigh " + Pct(HaulFactor.Value) + " less in your inventory."),
                new Api.Perk(CrewLevel.Value, "Crew boss", "Group members mining within " + CrewRange.Value + " m of you get " + Pct(CrewChance.Value) + " more ore."),
                new Api.Perk(MotherLevel.Value, "Motherlode", Pct(MotherChance.Value) + " chance a piece of a deposit you break drops double ore."));
            new Harmony(Guid).PatchAll(typeof(Patches));
            Logger.LogInfo("VargheimMining " + Version + " loaded.");
        }

        /// <summary>
        /// Turns a fraction into a whole percent, for example 0.25 becomes "25%".
        /// </summary>
        internal static string Pct(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }

        private static void Load()
        {
            // Entries are split on commas only and compared ordinally. Matching is therefore
            // case-sensitive, and a space after a comma becomes part of the name. Empty entries
            // are dropped.
            OreSet = new HashSet<string>(Ores.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            HaulSet = new HashSet<string>(HaulItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        /// <summary>
        /// Maps the instance ID of a deposit component to the light object created for it. The keys
        /// match the IDs used in Prospect's deduplication.
        /// </summary>
        private readonly Dictionary<int, GameObject> _glows = new Dictionary<int, GameObject>();

        /// <summary>
        /// Both sets start empty and Load fills them in Awake, so the lookups never see a null set.
        /// </summary>
        internal static HashSet<string> OreSet = new HashSet<string>(StringComparer.Ordinal);
        internal static HashSet<string> HaulSet = new HashSet<string>(StringComparer.Ordinal);

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1.5f;
            // An exception is logged as a warning rather than thrown, so one bad object cannot
            // stop future passes.
            try { PublishCrew(p); Prospect(p); } catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        private static void PublishCrew(Player p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner of the player's network object writes the flag, and the write happens
            // only when the value changes.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            int lvl = 0;
            foreach (Player m in Api.GroupMembersNear(p.transform.position, CrewRange.Value))
                if (Api.PerkLevelOf(m, Prof) >= CrewLevel.Value) { lvl = 1; break; }
            // Stores 1 when any nearby group member has reached the crew-boss level, otherwise 0.
            // BonusOre reads this int from the digger's object.
            if (nv.GetZDO().GetInt("vp_mine_crew") != lvl) nv.GetZDO().Set("vp_mine_crew", lvl);
        }

        internal static bool HoldingPickaxe(Player p)
        {
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            return w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        // could this rock/ore drop something ore-like
        private static bool HasOre(DropTable t)
        {
            // Tests prefab names from the drop table against OreSet. A deposit whose table lists
            // no ore gets no glow.
            if (t == null || t.m_drops == null) return false;
            foreach (DropTable.DropData d in t.m_drops)
                if (d.m_item != null && OreSet.Contains(d.m_item.name)) return true;
            return false;
        }

        private void Prospect(Player p)
        {
            bool on = Api.HasPerk(Prof, ProspectLevel.Value) && HoldingPickaxe(p);
            List<int> gone = new List<int>();
            // With the perk missing or no pickaxe in hand, every light is destroyed and the map
            // emptied, so no glow stays behind.
            if (!on)
            {
                foreach (KeyValuePair<int, GameObject> g in _glows) if (g.Value != null) Destroy(g.Value);
                _glows.Clear();
                return;
            }
            Vector3 me = p.transform.position;
            float r = ProspectRange.Value;
            HashSet<int> seen = new HashSet<int>();
            HashSet<int> objs = new HashSet<int>();
            // Queries every layer and skips triggers. A single deposit can return many colliders.
            foreach (Collider c in Physics.OverlapSphere(me, r, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                MineRock5 m5 = c.GetComponentInParent<MineRock5>();
                // objs holds instance IDs, so each deposit is checked once per pass however many
                // of its colliders are hit. MineRock5 is tested first, then MineRock, then a
                // DropOnDestroyed that sits with a Destructible.
                if (m5 != null) { if (objs.Add(m5.GetInstanceID())) Glow(m5, HasOre(m5.m_dropItems), me, r, seen); continue; }
                MineRock m0 = c.GetComponentInParent<MineRock>();
                if (m0 != null) { if (objs.Add(m0.GetInstanceID())) Glow(m0, HasOre(m0.m_dropItems), me, r, seen); continue; }
                DropOnDestroyed d = c.GetComponentInParent<DropOnDestroyed>();
                if (d != null && objs.Add(d.GetInstanceID()) && d.GetComponent<Destructible>() != null)
                    Glow(d, HasOre(d.m_dropWhenDestroyed), me, r, seen);
            }
            // Stale keys are collected into a separate list because entries cannot be removed from
            // the dictionary while it is being enumerated.
            foreach (KeyValuePair<int, GameObject> g in _glows)
                if (!seen.Contains(g.Key)) gone.Add(g.Key);
            foreach (int k in gone) { if (_glows[k] != null) Destroy(_glows[k]); _glows.Remove(k); }
        }

        private void Glow(Component c, bool ore, Vector3 me, float r, HashSet<int> seen)
        {
            // Only objects with ore reach seen. A glow already in place on a non-ore object is
            // therefore removed at the end of Prospect.
            if (!ore || c == null) return;
            Vector3 center = c.transform.position;
            Collider own = c.GetComponentInChildren<Collider>();
            if (own != null) center = own.bounds.center;
            // Distance is measured to the collider's bounds centre, so a large rock whose edge
            // falls inside the sphere but whose centre is farther than r gets no glow.
            if (Vector3.Distance(center, me) > r) return;
            int key = c.GetInstanceID();
            seen.Add(key);
            GameObject g;
            // A live glow is kept as it is. An entry whose object has been destroyed reads as null
            // and is created again.
            if (_glows.TryGetValue(key, out g) && g != null) return;
            g = new GameObject("VargheimProspectorGlow");
            // The light is parented to the deposit so it goes away with it. The world position is
            // then set 1.5 m above the centre.
            g.transform.SetParent(c.transform, false);
            g.transform.position = center + Vector3.up * 1.5f;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.62f, 0.25f);
            l.range = 5f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
            _glows[key] = g;
        }

        // add extra copies of ore drops to the drop list
        internal static void BonusOre(List<GameObject> drops)
        {
            // Drops caused by non-player attackers, or by no tracked attacker, are left unchanged.
            Player p = s_digger as Player;
            if (p == null || drops == null || drops.Count == 0) return;
            int level = Api.PerkLevelOf(p, Prof);
            ZNetView nv = p.GetComponent<ZNetView>();
            bool crew = nv != null && nv.IsValid() && nv.GetZDO().GetInt("vp_mine_crew") == 1;
            // Motherlode is rolled once per drop list, so a success doubles every ore entry in
            // that list.
            bool mother = level >= MotherLevel.Value && UnityEngine.Random.value < MotherChance.Value;
            List<GameObject> extra = new List<GameObject>();
            // Each ore entry can gain up to three copies from independent rolls. For example, at
            // level 100 with the crew flag set and motherlode hit, one CopperOre can become four.
            // Copies go into a separate list and are appended after the loop, because the list
            // cannot change during enumeration.
            foreach (GameObject o in drops)
            {
                if (o == null || !OreSet.Contains(o.name)) continue;
                if (level >= RichLevel.Value && UnityEngine.Random.value < RichChance.Value)
                    extra.Add(o);
                if (crew && UnityEngine.Random.value < CrewChance.Value)
                    extra.Add(o);
                if (mother) extra.Add(o);
            }
            drops.AddRange(extra);
        }

        /// <summary>
        /// Each prefix stores the attacker and each finalizer clears it, even when the patched
        /// method throws. This limits the bonus to drops made inside these three methods.
        /// </summary>
        [HarmonyPatch]
        internal static class Patches
        {
            // rocks (MineRock5) drop of their own; lists come from GetDropList
            // boulders and ore veins (MineRock) drop in RPC_Hit
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyPrefix]
            private static void Rock5Pre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(MineRock5), "DamageArea"), HarmonyFinalizer]
            private static void Rock5Post() { s_digger = null; }

            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyPrefix]
            private static void RockPre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyFinalizer]
            private static void RockPost() { s_digger = null; }

            // destructibles (embedded ore, pickable ore stages) drop in Destructible.Destroy
            [HarmonyPatch(typeof(Destructible), "Destroy"), HarmonyPrefix]
            private static void DestrPre(HitData hit) { s_digger = hit != null ? hit.GetAttacker() : null; }
            [HarmonyPatch(typeof(Destructible), "Destroy"), HarmonyFinalizer]
            private static void DestrPost() { s_digger = null; }

            // everything a miner destroys goes through DropTable.GetDropList (DropOnDestroyed, MineRock)
            [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[0]), HarmonyPostfix]
            private static void Drops(List<GameObject> __result)
            {
                // Drop lists built outside a tracked hit, such as other loot, are skipped.
                if (s_digger == null) return;
                // Errors are swallowed so the game's drop list is still returned.
                try { BonusOre(__result); } catch { }
            }

            // tough pick
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPrefix]
            private static void MeleePre(Attack __instance, out float __state)
            {
                // -1 marks "not tracked" and makes the postfix do nothing. A durability is
                // recorded only for the local player swinging a pickaxe with the perk.
                __state = -1f;
                // Traverse reads these private Attack fields.
                ItemDrop.ItemData w = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
                Humanoid ch = Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>();
                if (w != null && ch != null && ch == Player.m_localPlayer && w.m_shared.m_skillType == Skills.SkillType.Pickaxes
                    && Api.HasPerk(Prof, PickLevel.Value)) __state = w.m_durability;
            }
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPostfix]
            private static void MeleePost(Attack __instance, float __state)
            {
                if (__state < 0f) return;
                ItemDrop.ItemData w = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
                // Gives back a share of the durability lost during this attack. For example, 100
                // falling to 98 with a wear reduction of 0.3 adds back 0.6, leaving 98.6.
                if (w != null && w.m_durability < __state) w.m_durability += (__state - w.m_durability) * PickWear.Value;
            }

            [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight"), HarmonyPostfix]
            private static void Weight(Inventory __instance, ref float ___m_totalWeight)
            {
                Player p = Player.m_localPlayer;
                // Only the local player's own inventory is discounted.
                if (p == null || __instance != p.GetInventory() || !Api.HasPerk(Prof, HaulLevel.Value)) return;
                float discount = 0f;
                // Items are matched by their drop prefab name. Each match takes off HaulFactor
                // times its weight, so 30 kg of Iron at 0.25 removes 7.5 kg.
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    if (it != null && it.m_dropPrefab != null && HaulSet.Contains(it.m_dropPrefab.name))
                        discount += it.GetWeight(-1) * HaulFactor.Value;
                // The result is clamped so the total weight cannot go below zero.
                ___m_totalWeight = Mathf.Max(0f, ___m_totalWeight - discount);
            }
        }
    }
}
