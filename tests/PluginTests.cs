// The plugin's jobs, each reached the way the game reaches it. The plugin is loaded once, as the start
// loads it; the engine stand-in, the plugin's statics and the patches are shared, so the tests stay in
// this one class, which xunit never runs side by side.
using System;
using System.Linq;
using UnityEngine;
using VargheimMining;
using Xunit;

public class PluginTests
{
    static PluginTests() { Host.Load(); }

    [Fact]
    public void LoadRegistersTemperingFluxAndPatchesHits()
    {
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Plugin.Flux));
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == Plugin.Flux);
        Player me = Player.m_localPlayer = Host.Spawn(100, 0, new Vector3(0f, 0f, 0f));
        Plugin.RichChance.Value = 1f;
        MineRock5 rock = Host.Place("rock5_copper", new Vector3(5f, 0f, 0f)).AddComponent<MineRock5>();
        rock.m_dropItems = Host.Deposit(rock, "CopperOre");
        Assert.True(rock.DamageArea(0, new HitData { m_attacker = me }).Count > 1);
    }
}
