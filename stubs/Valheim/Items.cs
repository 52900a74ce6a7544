// Stand-in for the game's items: ItemDrop and its data, Inventory, ObjectDB, Container, Fish, Piece, PieceTable, Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's item data as plain classes: an Inventory is a list of ItemData placed on a
/// grid, which AddItem fills by first topping up stacks of the same name and quality and then
/// taking the first free slot, row by row. The prefab overload of AddItem adds all or nothing.
/// RemoveItem by name drains the smallest stacks first. ObjectDB maps stable name hashes to
/// prefabs, which Inventory.Load uses to rebuild saved items. A Container keeps its Inventory in
/// its ZNetView's record: it writes the saved bytes on every change and reloads when the stored
/// array is a different one. Localization replaces $tokens from a fixed word table.
/// </summary>
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// A shallow copy: the shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0
            ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

/// A grid of item stacks.
public class Inventory
{
    private const int Version = 1;
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++) { if (GetItemAt(x, y) == null) return new Vector2i(x, y); }
        }
        return null;
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));

    /// Adds all of it or nothing: first onto stacks of the same item, then into free slots.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = Math.Max(1, template.m_shared.m_maxStackSize);
        int room = Stacks(template.m_shared.m_name, template.m_quality).Sum(i => Math.Max(0, max - i.m_stack)) + GetEmptySlots() * max;
        if (amount > room) return false;
        foreach (ItemDrop.ItemData stack in Stacks(template.m_shared.m_name, template.m_quality))
        {
            int take = Math.Min(amount, max - stack.m_stack);
            if (take <= 0) continue;
            stack.m_stack += take;
            amount -= take;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            item.m_gridPos = FreeSlot().Value;
            m_inventory.Add(item);
            amount -= item.m_stack;
        }
        Changed();
        return true;
    }

    /// Adds the item itself (stacking what fits onto existing stacks); false if it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = Stacks(item.m_shared.m_name, item.m_quality).Sum(i => Math.Max(0, max - i.m_stack));
        if (item.m_stack > room && !HaveEmptySlot()) return false;
        foreach (ItemDrop.ItemData stack in Stacks(item.m_shared.m_name, item.m_quality))
        {
            int take = Math.Min(item.m_stack, max - stack.m_stack);
            if (take <= 0) continue;
            stack.m_stack += take;
            item.m_stack -= take;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FreeSlot().Value;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in Stacks(name, itemQuality).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Stacks(name, quality).Sum(i => i.m_stack);
    public bool HaveItem(string name) => CountItems(name) > 0;

    /// Version, count, then per item its prefab name, stack, durability, grid position, quality and variant.
    public void Save(ZPackage pkg)
    {
        // Writes fewer fields per item than the game's inventory save, which also holds the
        // equipped flag and crafter data, so the two byte layouts differ.
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
        }
    }

    /// Replaces the contents; items are rebuilt from their ObjectDB prefabs, unknown ones are dropped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_quality = quality;
            item.m_variant = variant;
            m_inventory.Add(item);
        }
    }
}

/// The item prefabs by name.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

/// Storage whose inventory lives in the record of the ZNetView above it (s_items); using it opens it in the inventory screen.
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private byte[] m_loaded;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Sync();
    }

    private void Update() => Sync();

    /// Reloads when something else wrote the record's items since this container last read or wrote them.
    private void Sync()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] bytes = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (bytes == m_loaded) return;
        m_loaded = bytes;
        if (bytes != null) m_inventory.Load(new ZPackage(bytes));
    }

    private void OnContainerChanged()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loaded = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loaded);
    }

    public Inventory GetInventory()
    {
        Sync();
        return m_inventory;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + "\n[E] Open";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_inUse || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
}

public class Fish : MonoBehaviour
{
    public List<BaitSetting> m_baits = new();

    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

/// English for the $tokens of the world the host builds; an unknown token stays as it is.
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private static readonly Regex Token = new(@"\$\w+");

    private readonly Dictionary<string, string> m_words = new()
    {
        ["KEY_Use"] = "E",
        ["item_coal"] = "Coal", ["item_surtlingcore"] = "Surtling Core", ["item_tar"] = "Tar",
        ["item_eitr"] = "Refined Eitr", ["item_wood"] = "Wood", ["item_coins"] = "Coins",
        ["item_hammer"] = "Hammer", ["item_thunderstone"] = "Thunder Stone",
        ["item_mechanicalspring"] = "Mechanical Spring", ["item_dvergrneedle"] = "Dvergr Extractor",
        ["item_blackcore"] = "Black Core", ["item_linenthread"] = "Linen Thread",
        ["item_fishingrod"] = "Fishing Rod", ["item_chain"] = "Chain", ["item_fishingbait"] = "Fishing Bait",
        ["item_fishingbaitocean"] = "Heavy Fishing Bait",
        ["item_fish1"] = "Perch", ["item_fish2"] = "Pike", ["item_fish3"] = "Tuna", ["item_fish4"] = "Tetra",
        ["item_fish5"] = "Troll Fish", ["item_fish6"] = "Giant Herring", ["item_fish7"] = "Grouper",
        ["item_fish8"] = "Coral Cod", ["item_fish9"] = "Anglerfish", ["item_fish10"] = "Northern Salmon",
        ["item_fish11"] = "Magmafish", ["item_fish12"] = "Pufferfish",
        ["ship_vikingship"] = "Longship", ["ship_karve"] = "Karve",
        ["piece_cartographytable"] = "Cartography Table", ["piece_drawbridge"] = "Drawbridge",
        ["enemy_greydwarf"] = "Greydwarf", ["enemy_leviathan"] = "Leviathan",
    };

    public string Localize(string text) =>
        text == null ? null : Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}
