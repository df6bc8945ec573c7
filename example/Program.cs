// The start: the host's part, then a few moments of play. Argument: the local player's Mining level
// (default 100).
using System;
using System.Linq;
using UnityEngine;

// A non-numeric argument makes int.Parse throw; with no argument the level is 100.
int level = args.Length > 0 ? int.Parse(args[0]) : 100;
Host.Load();
// Api.HasPerk reads the level of Player.m_localPlayer, so it must be set before any frame or hit.
Player me = Player.m_localPlayer = Host.Spawn(level, 1, new Vector3(0f, 0f, 0f));
Host.Spawn(75, 1, new Vector3(4f, 0f, 0f));
MineRock5 copper = Host.Place("rock5_copper", new Vector3(10f, 0f, 5f)).AddComponent<MineRock5>();
copper.m_dropItems = Host.Deposit(copper, "CopperOre", "Stone");
MineRock boulder = Host.Place("rock_stone", new Vector3(-8f, 0f, 20f)).AddComponent<MineRock>();
boulder.m_dropItems = Host.Deposit(boulder, "Stone");

// One 2-second frame runs the plugin's Update before the deposits are checked for a Light child.
Host.Frame(2f);
Console.WriteLine("Mining level " + level + ". Glowing: copper deposit " + (copper.GetComponentInChildren<Light>() != null)
    + ", stone boulder " + (boulder.GetComponentInChildren<Light>() != null));

const int hits = 20;
// The copper table gives exactly one CopperOre per DamageArea call, so 20 is the count with no
// bonus at all.
int ore = Enumerable.Range(0, hits).Sum(i => copper.DamageArea(0, new HitData { m_attacker = me }).Count(o => o.name == "CopperOre"));
Console.WriteLine("Copper ore from " + hits + " hits on the deposit: " + ore + " (base " + hits + ")");

new Attack { m_character = me, m_weapon = me.m_rightItem }.DoMeleeAttack();
Console.WriteLine("Pickaxe durability after one swing: " + me.m_rightItem.m_durability + " (100 before, a wear of 1)");

me.GetInventory().AddItem(Host.Stack("CopperOre", 10));
Console.WriteLine("Weight carried with 10 copper ore (100 in full): " + me.GetInventory().GetTotalWeight());

me.GetInventory().AddItem(Host.Stack("Coal", 4));
me.GetInventory().AddItem(Host.Stack("Resin", 2));
me.GetInventory().AddItem(Host.Stack("Stone", 4));
Recipe flux = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == "VP_TemperingFlux");
// HaveRequirements counts stacks in the inventory by prefab name; the level gate's postfix can
// still turn the answer to false.
Console.WriteLine("Tempering Flux can be crafted with its materials in the inventory: " + me.HaveRequirements(flux, false, 1));
