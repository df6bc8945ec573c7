// The plugin's jobs, each reached the way the game reaches it. The plugin is loaded once, as the start
// loads it; the engine stand-in, the plugin's statics and the patches are shared, so the tests stay in
// this one class, which xunit never runs side by side. Chances are set to 0 or 1.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VargheimMining;
using Xunit;

/// <summary>
/// xunit makes a new instance for each fact and calls Dispose after it, so the objects a fact makes
/// are destroyed before the next one, while the static constructor runs once.
/// </summary>
public class PluginTests : IDisposable
{
    static PluginTests() { Host.Load(); }

    private readonly List<GameObject> _made = new List<GameObject>();

    /// <summary>
    /// Destroyed objects compare equal to null, so Player.GetAllPlayers and Physics.OverlapSphere
    /// skip whatever earlier facts made.
    /// </summary>
    public void Dispose() { _made.ForEach(UnityEngine.Object.Destroy); }

    private T Make<T>(Vector3 at) where T : Component, new()
    {
        _made.Add(Host.Place(typeof(T).Name, at));
        return _made.Last().AddComponent<T>();
    }

    private Player Spawn(int level, int group, Vector3 at)
    {
        Player player = Host.Spawn(level, group, at);
        _made.Add(player.gameObject);
        return player;
    }

    /// <summary>
    /// Api.HasPerk reads levels through Player.m_localPlayer, and Api.GroupMembersNear finds nobody
    /// for group 0, the default here.
    /// </summary>
    private Player Local(int level, int group = 0) { return Player.m_localPlayer = Spawn(level, group, new Vector3(0f, 0f, 0f)); }

    /// <summary>
    /// Same ZDO key that Host.Spawn sets and Api.PerkLevelOf reads, so the new level counts from
    /// the next check on.
    /// </summary>
    private static void SetLevel(Player player, int level) { player.GetComponent<ZNetView>().GetZDO().Set("vp_level_Mining", level); }

    private static string Drops(Func<HitData, List<GameObject>> hit, Character attacker)
    {
        return string.Join(",", hit(new HitData { m_attacker = attacker }).Select(o => o.name));
    }

    private static void Chances(float rich, float crew, float mother)
    {
        Plugin.RichChance.Value = rich;
        Plugin.CrewChance.Value = crew;
        Plugin.MotherChance.Value = mother;
    }

    [Fact]
    public void ProspectorGlowsOreDepositsInRangeWhilePickaxeIsHeld()
    {
        Player me = Local(Plugin.ProspectLevel.Value);
        MineRock5 ore = Make<MineRock5>(new Vector3(10f, 0f, 0f));
        ore.m_dropItems = Host.Deposit(ore, "Stone", "CopperOre");
        MineRock stone = Make<MineRock>(new Vector3(5f, 0f, 0f));
        stone.m_dropItems = Host.Deposit(stone, "Stone");
        MineRock5 far = Make<MineRock5>(new Vector3(Plugin.ProspectRange.Value + 1f, 0f, 0f));
        far.m_dropItems = Host.Deposit(far, "CopperOre");
        Host.Frame(2f);
        Host.Frame(2f);
        // Exactly one child must hang under the ore deposit after two frames, so a second pass
        // must not add a second glow.
        Transform glow = Assert.Single(ore.transform.Cast<Transform>());
        Assert.NotNull(glow.GetComponent<Light>());
        Assert.Equal(new Vector3(10f, 1.5f, 0f), glow.position);
        Assert.Null(stone.GetComponentInChildren<Light>());
        Assert.Null(far.GetComponentInChildren<Light>());

        // One level under the threshold the glow is still there after a 1-second frame and gone
        // after the next, so removal is expected within 2 seconds but not within 1.
        SetLevel(me, Plugin.ProspectLevel.Value - 1);
        Host.Frame(1f);
        Assert.NotNull(ore.GetComponentInChildren<Light>());
        Host.Frame(1f);
        Assert.Null(ore.GetComponentInChildren<Light>());
        SetLevel(me, Plugin.ProspectLevel.Value);
        Host.Frame(2f);
        Assert.NotNull(ore.GetComponentInChildren<Light>());
        me.m_rightItem = null;
        Host.Frame(2f);
        Assert.Null(ore.GetComponentInChildren<Light>());
    }

    [Fact]
    public void BonusOreGoesToAMiningPlayerOnEachHitPath()
    {
        Player me = Local(Plugin.RichLevel.Value);
        Character beast = Make<Character>(new Vector3(1f, 0f, 0f));
        MineRock5 piece = Make<MineRock5>(new Vector3(2f, 0f, 0f));
        piece.m_dropItems = Host.Deposit(piece, "CopperOre", "Stone");
        MineRock boulder = Make<MineRock>(new Vector3(3f, 0f, 0f));
        boulder.m_dropItems = Host.Deposit(boulder, "CopperOre", "Stone");
        Destructible vein = Make<Destructible>(new Vector3(4f, 0f, 0f));
        vein.gameObject.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Host.Deposit(vein, "CopperOre", "Stone");
        Chances(1f, 0f, 0f);
        foreach (Func<HitData, List<GameObject>> hit in new Func<HitData, List<GameObject>>[] { h => piece.DamageArea(0, h), h => boulder.RPC_Hit(0L, h), vein.Destroy })
        {
            // CopperOre then Stone from the table, plus one CopperOre at the end; the table itself
            // must stay at two drops, and a plain Character attacker gets no extra.
            Assert.Equal("CopperOre,Stone,CopperOre", Drops(hit, me));
            Assert.Equal("CopperOre,Stone", string.Join(",", piece.m_dropItems.GetDropList().Select(o => o.name)));
            Assert.Equal("CopperOre,Stone", Drops(hit, beast));
        }
        SetLevel(me, Plugin.RichLevel.Value - 1);
        Assert.Equal("CopperOre,Stone", Drops(h => piece.DamageArea(0, h), me));

        SetLevel(me, Plugin.MotherLevel.Value);
        Chances(0f, 0f, 1f);
        // Two CopperOre entries and one Stone give three base drops, and two extra CopperOre are
        // expected after them.
        piece.m_dropItems = Host.Deposit(piece, "CopperOre", "Stone", "CopperOre");
        Assert.Equal("CopperOre,Stone,CopperOre,CopperOre,CopperOre", Drops(h => piece.DamageArea(0, h), me));
    }

    [Fact]
    public void CrewBossInTheGroupNearbyGivesTheCrewCopy()
    {
        Player me = Local(0, 1);
        // The boss stands exactly CrewRange away in the same group 1 as a level-0 local player, so
        // the range edge itself must count.
        Player boss = Spawn(Plugin.CrewLevel.Value, 1, new Vector3(Plugin.CrewRange.Value, 0f, 0f));
        ZDO zdo = me.GetComponent<ZNetView>().GetZDO();
        Host.Frame(2f);
        Assert.Equal(1, zdo.GetInt("vp_mine_crew"));
        MineRock5 piece = Make<MineRock5>(new Vector3(2f, 0f, 0f));
        piece.m_dropItems = Host.Deposit(piece, "CopperOre", "Stone");
        Chances(0f, 1f, 0f);
        Assert.Equal("CopperOre,Stone,CopperOre", Drops(h => piece.DamageArea(0, h), me));

        boss.transform.position = new Vector3(Plugin.CrewRange.Value + 1f, 0f, 0f);
        Host.Frame(2f);
        Assert.Equal(0, zdo.GetInt("vp_mine_crew"));
        // Back in range but in group 2: the flag must stay 0.
        boss.transform.position = new Vector3(1f, 0f, 0f);
        boss.GetComponent<ZNetView>().GetZDO().Set("vp_group", 2);
        Host.Frame(2f);
        Assert.Equal(0, zdo.GetInt("vp_mine_crew"));
    }

    [Fact]
    public void ToughPickWearsOnlyTheLocalPlayersPickaxeLess()
    {
        Player me = Local(Plugin.PickLevel.Value);
        Player other = Spawn(100, 0, new Vector3(2f, 0f, 0f));
        // Durability expected after one swing from 100: the local player's pickaxe loses 0.7
        // instead of the drain of 1, another player's pickaxe loses 1 even at level 100, and Coal
        // swung by the local player loses 1.
        foreach ((Humanoid who, ItemDrop.ItemData weapon, float after) in new[] { (me, me.m_rightItem, 99.3f), (other, other.m_rightItem, 99f), (me, Host.Stack("Coal", 1), 99f) })
        {
            new Attack { m_character = who, m_weapon = weapon }.DoMeleeAttack();
            Assert.Equal(after, weapon.m_durability, 3);
        }
    }

    [Fact]
    public void OreHaulerLightensOreInTheLocalPlayersInventory()
    {
        Player me = Local(Plugin.HaulLevel.Value);
        Inventory chest = new Inventory();
        foreach (Inventory inventory in new[] { me.GetInventory(), chest })
        {
            inventory.AddItem(Host.Stack("CopperOre", 10));
            inventory.AddItem(Host.Stack("Stone", 10));
        }
        // 10 CopperOre of weight 10 is 100 and is expected as 75, while 10 Stone of weight 2 stays
        // at 20.
        Assert.Equal(75f + 20f, me.GetInventory().GetTotalWeight());
        // An Inventory that no player holds keeps the ore at full weight.
        Assert.Equal(100f + 20f, chest.GetTotalWeight());
    }

    [Fact]
    public void TemperingFluxRecipeIsGatedByLevel()
    {
        ItemDrop flux = ObjectDB.instance.GetItemPrefab(Plugin.Flux).GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = flux.m_itemData.m_shared;
        Assert.Equal(("Tempering Flux", 0.5f, 50), (shared.m_name, shared.m_weight, shared.m_maxStackSize));
        Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes, r => r.m_item == flux);
        Assert.Equal((4, "piece_workbench", 1), (recipe.m_amount, recipe.m_craftingStation, recipe.m_minStationLevel));
        Assert.Equal(new Dictionary<string, int> { { "Coal", 4 }, { "Resin", 2 }, { "Stone", 4 } }, recipe.m_resources);

        // All materials are in the inventory one level under FluxLevel, so only the level differs
        // between the false answer here and the true one below.
        Player me = Local(Plugin.FluxLevel.Value - 1);
        foreach (KeyValuePair<string, int> resource in recipe.m_resources) me.GetInventory().AddItem(Host.Stack(resource.Key, resource.Value));
        Assert.False(me.HaveRequirements(recipe, false, 1));
        SetLevel(me, Plugin.FluxLevel.Value);
        Assert.True(me.HaveRequirements(recipe, false, 1));
    }

    [Fact]
    public void OreItemsSettingTakesEffectAtOnceWithoutBlanks()
    {
        string before = Plugin.Ores.Value;
        // Both empty entries, the middle one and the trailing one, must be dropped, and OreSet
        // must change on the assignment itself, with no frame run.
        Plugin.Ores.Value = "CopperOre,,TinOre,";
        Assert.Equal(new[] { "CopperOre", "TinOre" }, Plugin.OreSet);
        // Put back because Plugin.Ores is static and shared with the other facts.
        Plugin.Ores.Value = before;
    }
}
