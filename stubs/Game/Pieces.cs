// A plain stand-in for the game's assembly, written for this project (not the game's code): build
// pieces and their recipes, the hammer's piece table, crafting stations, structural wear and support,
// and storage containers with their open / take-all / stack-all RPCs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Models build pieces, their structure and storage containers. Placing a piece runs each IPlaced
/// component on it. WearNTear.Destroy first lets a subscribed container drop its contents, then
/// drops the piece's cost. A container mirrors its inventory into its ZDO and answers open,
/// take-all and stack-all requests through RPCs answered by the owner. Crafting stations register
/// themselves on wake so HaveBuildStationInRange can search them, and PieceTable tracks which of
/// its pieces is selected.
/// </summary>
public interface IPlaced
{
    void OnPlaced();
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;

        /// <summary>
        /// The quality level is ignored in this stub, so every level costs m_amount; in the game,
        /// levels above 1 cost a per-level amount instead.
        /// </summary>
        public int GetAmount(int qualityLevel) => m_amount;
    }

    public string m_name = "";
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Called once on the new piece by whoever placed it.</summary>
    public void OnPlaced()
    {
        foreach (IPlaced placed in GetComponents<IPlaced>()) placed.OnPlaced();
    }

    public bool CanBeRemoved()
    {
        Container container = GetComponent<Container>();
        return container == null || container.CanBeRemoved();
    }

    /// <summary>The build cost comes back on the ground, in stacks of the item's max size.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
            for (int left = requirement.m_amount; left > 0; left -= item.m_shared.m_maxStackSize)
                ItemDrop.DropItem(item, Math.Min(left, item.m_shared.m_maxStackSize), transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

/// <summary>The pieces a build tool offers, and the one selected.</summary>
public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private int m_selected = -1;

    public Piece GetSelectedPiece() => m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;

    public bool SetSelected(Piece piece)
    {
        int index = m_pieces.FindIndex(p => p == piece.gameObject);
        if (index >= 0) m_selected = index;
        return index >= 0;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => m_allStations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>
/// A piece's structure: it stands when it rests on the ground or on a supporting piece below it,
/// and is destroyed (removed by the hammer, or broken) through Destroy.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;
    public bool m_supports = true;
    private ZNetView m_nview;
    private Piece m_piece;
    private Collider[] m_colliders = new Collider[0];
    private float m_support = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        SetupColliders();
    }

    /// <summary>Takes the piece's current solid colliders as its shape.</summary>
    public void SetupColliders() => m_colliders = GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger).ToArray();

    public void ClearCachedSupport() => m_support = -1f;

    /// <summary>1 on the ground or on a supporting piece's collider just below; 0 otherwise. Cached until cleared.</summary>
    public float GetSupport()
    {
        // In this stub support is only ever 0 or 1; in the game it is a graded value that falls
        // off through connected pieces according to their material.
        if (m_support >= 0f) return m_support;
        Collider[] solid = m_colliders.Where(c => c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy).ToArray();
        if (solid.Length == 0) return m_support = 0f;
        Bounds bounds = solid[0].bounds;
        foreach (Collider collider in solid) bounds.Encapsulate(collider.bounds);
        if (bounds.min.y <= 0.05f) return m_support = 1f;
        foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.05f, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
        {
            WearNTear below = other.GetComponentInParent<WearNTear>();
            if (below != null && below != this && below.m_supports && other.bounds.max.y <= bounds.min.y + 0.1f) return m_support = 1f;
        }
        return m_support = 0f;
    }

    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        if (m_piece != null) m_piece.DropResources();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>
/// A storage container. Its inventory is saved to its ZDO under "items" on every change and
/// loaded from it; "inUse" on the ZDO marks it open. Opening, take-all and stack-all go through
/// RPCs to the ZDO owner.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    /// <summary>
    /// Never read in this stub; in the game a true value also makes opening require access to any
    /// guard stone that covers the container.
    /// </summary>
    public bool m_checkGuardStone;
    /// <summary>
    /// Never read in this stub; in the game the owner destroys the container once it has been
    /// emptied.
    /// </summary>
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab;
    public bool m_inUse;
    public bool m_loading;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private static readonly int s_items = "items".GetStableHashCode(), s_inUse = "inUse".GetStableHashCode(),
        s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        AddDefaultItems();
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool(s_addedDefaultItems)) return;
        // Every default drop is added exactly once here, whereas the game rolls the drop table
        // randomly.
        foreach (GameObject drop in m_defaultItems.m_drops) m_inventory.AddItem(drop.GetComponent<ItemDrop>().m_itemData.Clone());
        m_nview.GetZDO().Set(s_addedDefaultItems, true);
    }

    public bool Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(s_items) : null;
        if (data == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(s_items, pkg.GetArray());
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(s_inUse) == 1;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner()) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Only public containers exist in this world: private and group ones would need a creator and groups.</summary>
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public;

    public bool CanBeRemoved() => !IsInUse() && m_inventory.NrOfItems() == 0;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = ((Player)character).GetPlayerID();
        if (!CheckAccess(playerID)) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_OpenResponse", !IsInUse() && CheckAccess(playerID));
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void TakeAll(Humanoid character) => m_nview.InvokeRPC("RPC_RequestTakeAll", ((Player)character).GetPlayerID());

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", CheckAccess(playerID));
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public void StackAll(Humanoid character) => m_nview.InvokeRPC("RPC_RequestStack", ((Player)character).GetPlayerID());

    private void RPC_RequestStack(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_StackResponse", CheckAccess(playerID));
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        int moved = m_inventory.StackAll(Player.m_localPlayer.GetInventory());
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
    }

    /// <summary>The name, the stacks it holds, and the use key.</summary>
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) text += "\n" + item.m_shared.m_name + " x" + item.m_stack;
        return Localization.instance.Localize(text + "\n[$KEY_Use] $piece_container_open");
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>The container breaks: its owner drops what it holds.</summary>
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
