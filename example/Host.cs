// The host's part of the game: the item database, the plugin loaded as the loader loads it, players,
// deposits and frames.
using UnityEngine;
using VargheimMining;

public static class Host
{
    public static GameObject Loader;

    // Builds the ObjectDB before the plugin loads, since the plugin copies Coal for its new item.
    public static void Load()
    {
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Item("Coal", 2f, 50, Skills.SkillType.None);
        Item("Resin", 0.3f, 50, Skills.SkillType.None);
        Item("Stone", 2f, 50, Skills.SkillType.None);
        Item("CopperOre", 10f, 30, Skills.SkillType.None);
        Item("PickaxeAntler", 2f, 1, Skills.SkillType.Pickaxes);
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();
    }

    private static void Item(string name, float weight, int maxStack, Skills.SkillType skill)
    {
        GameObject prefab = new GameObject(name);
        ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = prefab;
        item.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_weight = weight, m_maxStackSize = maxStack, m_skillType = skill };
        ObjectDB.instance.m_items.Add(prefab);
    }

    // A stack of an item from the ObjectDB, as it lies in an inventory or in a hand.
    public static ItemDrop.ItemData Stack(string name, int count)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        return new ItemDrop.ItemData { m_stack = count, m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab };
    }

    // A player with its Mining level and group, holding a pickaxe.
    public static Player Spawn(int level, int group, Vector3 at)
    {
        Player player = Place("Player", at).AddComponent<Player>();
        ZDO zdo = player.gameObject.AddComponent<ZNetView>().GetZDO();
        zdo.Set("vp_level_Mining", level);
        zdo.Set("vp_group", group);
        player.m_rightItem = Stack("PickaxeAntler", 1);
        return player;
    }

    public static GameObject Place(string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.position = at;
        return go;
    }

    // A deposit's collider, which Physics finds, and its drop table, one of each item a hit.
    public static DropTable Deposit(Component deposit, params string[] drops)
    {
        deposit.gameObject.AddComponent<Collider>();
        DropTable table = new DropTable();
        foreach (string name in drops)
            table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(name), m_stackMin = 1, m_stackMax = 1 });
        return table;
    }

    // One frame, the given seconds after the last.
    public static void Frame(float seconds)
    {
        Time.time += seconds;
        Loader.SendMessage("Update");
    }
}
