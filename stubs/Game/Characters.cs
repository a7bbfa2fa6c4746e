// A plain stand-in for the game's assembly, written for this project (not the game's code): the
// player with its inventory, equipped tool, per-frame controls, and the hammer's build mode (ghost,
// requirements, placement, payment and removal of pieces).
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory;

    protected virtual void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes an item of this inventory into the right hand, in place of what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only the right hand exists here, so any item, tool or not, replaces m_rightItem; the
        // game chooses the slot by item type.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild }
    public enum PlacementStatus { Valid, Invalid }

    public static Player m_localPlayer;
    public long m_playerID = 1;
    public GameObject m_hovering;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_placementGhostValid;
    public float m_queuedAttackTimer, m_queuedSecondAttackTimer;
    private GameObject m_ghostPrefab;

    public long GetPlayerID() => m_playerID;
    /// <summary>This world has no portals.</summary>
    public bool IsTeleporting() => false;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance.ShowMessage(type, msg);
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public Piece GetSelectedPiece() => InPlaceMode() ? m_rightItem.m_shared.m_buildPieces.GetSelectedPiece() : null;
    public bool SetSelectedPiece(Piece piece) => InPlaceMode() && m_rightItem.m_shared.m_buildPieces.SetSelected(piece);

    private void Update()
    {
        if (this != m_localPlayer) return;
        // While the inventory window is open, the mouse works the window, not the player.
        bool takeInput = !InventoryGui.IsVisible();
        SetControls(takeInput && ZInput.GetButtonDown("Attack"), takeInput && ZInput.GetButton("Attack"),
            takeInput && ZInput.GetButtonDown("SecondaryAttack"), takeInput && ZInput.GetButton("SecondaryAttack"));
        UpdatePlacement(takeInput, Time.deltaTime);
    }

    /// <summary>This frame's attack input; a press is kept queued for half a second.</summary>
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold)
    {
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_queuedAttackTimer = attack ? 0.5f : System.Math.Max(0f, m_queuedAttackTimer - Time.deltaTime);
        m_queuedSecondAttackTimer = secondaryAttack ? 0.5f : System.Math.Max(0f, m_queuedSecondAttackTimer - Time.deltaTime);
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece piece = GetSelectedPiece();
        UpdatePlacementGhost(false);
        if (!takeInput || piece == null || !ZInput.GetButtonDown("Attack")) return;
        if (TryPlacePiece(piece)) ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    /// <summary>Keeps a ghost of the selected piece two metres in front of the player.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || m_ghostPrefab != piece.gameObject)
        {
            if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null; m_ghostPrefab = null;
        }
        if (piece == null) return;
        // The ghost always sits two metres ahead and is always valid, so the invalid-placement
        // branch of TryPlacePiece never runs here; the game aims the ghost along a ray from the
        // camera and can mark it invalid.
        Vector3 position = transform.position + transform.forward * 2f;
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject, position, transform.rotation); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = piece.gameObject.name;
            m_ghostPrefab = piece.gameObject;
            foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }
        m_placementGhost.transform.position = position;
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        return PlacePiece(piece);
    }

    public bool PlacePiece(Piece piece)
    {
        GameObject built = UnityEngine.Object.Instantiate<GameObject>(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        built.GetComponent<Piece>().OnPlaced();
        return true;
    }

    /// <summary>The piece's station in range, and every resource of its recipe in the inventory.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement resource in piece.m_resources)
            if (resource.m_resItem != null && resource.m_amount > 0 && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>The hammer's remove: a piece that can be removed is destroyed through its structure.</summary>
    public bool RemovePiece(Piece piece)
    {
        if (!piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Destroy();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}
