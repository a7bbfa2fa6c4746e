// A plain stand-in for the game's assembly, written for this project (not the game's code): items,
// items lying on the ground, the item database and the grid inventories of players and containers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;

        /// <summary>A copy that shares the shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;
    }

    /// <summary>Leaves a copy of the item on the ground; an amount of 0 drops the whole stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items;
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public ObjectDB(List<GameObject> items)
    {
        instance = this;
        m_items = items;
        foreach (GameObject item in items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

/// <summary>
/// A width x height grid of item stacks. Every change calls m_onChanged; the bool "notify"
/// parameters let a caller that makes several changes call it once at the end.
/// </summary>
public class Inventory
{
    public const int currentVersion = 110;
    public Action m_onChanged;
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void Changed() => m_onChanged?.Invoke();

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Tops up stacks of the same type first, then puts the rest in the first empty slot. What
    /// does not fit stays in item.m_stack and the call returns false.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.ToArray())
        {
            if (item.m_stack <= 0 || stack == item || !stack.IsSameType(item)) continue;
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved > 0) { stack.m_stack += moved; item.m_stack -= moved; }
        }
        bool added = true;
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else added = false;
        }
        Changed();
        return added;
    }

    /// <summary>Puts amount of the item at x,y: a copy into an empty slot, or onto a stack of its type.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData stack = GetItemAt(x, y);
        if (stack != null)
        {
            if (!stack.IsSameType(item) || stack.m_stack + amount > stack.m_shared.m_maxStackSize) return false;
            stack.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y); copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        if (notify) Changed();
        return true;
    }

    /// <summary>Adds a loaded item of the given prefab at its own grid position, when that slot is free.</summary>
    public bool AddItem(int prefabHash, ItemDrop.ItemData item, bool notify)
    {
        Vector2i pos = item.m_gridPos;
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        m_inventory.Add(item);
        if (notify) Changed();
        return true;
    }

    /// <summary>
    /// Builds a saved item from its prefab's template; the stack is cut to the item's max stack
    /// size. An unknown prefab is skipped.
    /// </summary>
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID,
        string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, bool notify)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        if (prefab == null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = customData ?? new Dictionary<string, string>();
        item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp; item.m_cheated = cheated;
        return AddItem(prefabHash, item, notify);
    }

    /// <summary>Adds stack units of a prefab as a new item (the console's and the host's give).</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount units of the named item across its stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));

    /// <summary>Moves a whole stack here; what does not fit stays where it was.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
    }

    /// <summary>Moves up to amount of the stack onto slot x,y; true when all of amount moved.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData stack = GetItemAt(x, y);
        int room = stack == null ? item.m_shared.m_maxStackSize : stack.m_shared.m_maxStackSize - stack.m_stack;
        int moved = Math.Min(Math.Min(amount, item.m_stack), room);
        if (moved <= 0 || !AddItem(item, moved, x, y, true)) return false;
        fromInventory.RemoveItem(item, moved);
        return moved == amount;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, item);
    }

    /// <summary>Tops up this inventory's stacks from the other one; returns how many units moved.</summary>
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                int amount = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                if (item.m_equipped || !stack.IsSameType(item) || amount <= 0) continue;
                stack.m_stack += amount; moved += amount;
                fromInventory.RemoveItem(item, amount);
            }
        if (moved > 0) Changed();
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name); pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName); pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp); pkg.Write(item.m_cheated);
        }
    }

    /// <summary>Replaces the contents with the saved records, each added through the loader's AddItem.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt(); long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool(); bool cheated = pkg.ReadBool();
            AddItem(name.GetStableHashCode(), stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp, cheated, false);
        }
        Changed();
    }
}
