// Plain stand-in for the game's own classes, in the global namespace as the game has them: players and
// their inventories, network views, items, drop tables, the three hit paths of deposits, melee attacks,
// recipes and the item database.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    private readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private void Awake() { s_players.Add(this); }

    public static List<Player> GetAllPlayers() { return s_players.Where(p => p != null).ToList(); }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        return recipe.m_resources.All(r => GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == r.Key).Sum(i => i.m_stack) >= r.Value);
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    /// <summary>
    /// Always true in this stub, unlike the game, where a view with no ZDO is not valid.
    /// </summary>
    public bool IsValid() { return true; }

    public bool IsOwner() { return true; }

    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue = 0) { return m_ints.TryGetValue(name, out int v) ? v : defaultValue; }

    public void Set(string name, int value) { m_ints[name] = value; }
}

public class Skills
{
    public enum SkillType { None, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public float GetWeight(int stack) { return m_shared.m_weight * (stack < 0 ? m_stack : stack); }

        public class SharedData
        {
            public string m_name, m_description;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType;
            public float m_useDurabilityDrain = 1f;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public void AddItem(ItemDrop.ItemData item)
    {
        // Appends a new entry without merging stacks or checking space in this stub, unlike the
        // game's AddItem, which merges into existing stacks and can fail when full.
        m_inventory.Add(item);
        UpdateTotalWeight();
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public void UpdateTotalWeight() { m_totalWeight = m_inventory.Sum(i => i.GetWeight(-1)); }

    public float GetTotalWeight() { return m_totalWeight; }
}

public class HitData
{
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
    }

    public List<GameObject> GetDropList()
    {
        List<GameObject> drops = new List<GameObject>();
        // Every entry drops on each call in this stub, unlike the game's DropTable, which rolls a
        // drop chance and draws a number of weighted entries.
        foreach (DropData d in m_drops)
            drops.AddRange(Enumerable.Repeat(d.m_item, Random.Range(d.m_stackMin, d.m_stackMax + 1)));
        return drops;
    }
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();

    public List<GameObject> DamageArea(int hitAreaIndex, HitData hit) { return m_dropItems.GetDropList(); }
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();

    public List<GameObject> RPC_Hit(long sender, HitData hit) { return m_dropItems.GetDropList(); }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class Destructible : MonoBehaviour
{
    public List<GameObject> Destroy(HitData hit) { return GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.GetDropList(); }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public void DoMeleeAttack() { m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain; }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public string m_craftingStation;
    public int m_minStationLevel = 1;
    public Dictionary<string, int> m_resources = new Dictionary<string, int>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}
