/*
 * Turns a supported build piece into a one-slot resource store. Placement seeds the networked
 * object's data with one stack equal to the build cost, and later loads hydrate a vanilla
 * Container from that data once it validates. A periodic Update re-reads the data on the owner,
 * counts the stock, deletes the piece when the rules allow, and refreshes the optional collision
 * and visuals. A static map from each live Inventory to its component lets other code find the
 * pile behind an inventory. Any exception sets Faulted, which blocks further load, save and
 * mutation but leaves the stored data untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus;

internal sealed class PileStorage : MonoBehaviour, IPlaced
{
    /// <summary>
    /// This is the same dictionary as PileInventoryRegistry.Entries, so entries added in Bind are
    /// visible under either name. Entries are removed in DetachContainer and OnDestroy.
    /// </summary>
    internal static readonly Dictionary<Inventory, PileStorage> Inventories = PileInventoryRegistry.Entries;
    /// <summary>
    /// Reads Container's private loading flag. The change, save and deletion checks refuse to act
    /// while it is set.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Container, bool> Loading = AccessTools.FieldRefAccess<Container, bool>("m_loading");
    /// <summary>
    /// Gives access to WearNTear's private destruction callback, used only to unsubscribe the
    /// Container's OnDestroyed handler when detaching.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTear, Action> Destroyed = AccessTools.FieldRefAccess<WearNTear, Action>("m_onDestroyed");
    private static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");
    private static readonly MethodInfo DestroyMethod = AccessTools.Method(typeof(Container), "OnDestroyed");
    /// <summary>
    /// These RPC names are unregistered from the ZNetView on detach, so the removed Container no
    /// longer receives them.
    /// </summary>
    private static readonly string[] ContainerRpcs =
    {
        "RPC_RequestOpen", "RPC_OpenResponse", "RPC_RequestStack", "RPC_StackResponse",
        "RPC_RequestTakeAll", "RPC_TakeAllResponse", "RPC_Discovered"
    };

    private IPileDisplay _display;
    private PileCollision _collision;
    private bool _collisionFailed;
    private Inventory _registeredInventory;
    /// <summary>
    /// Holds the last payload array that passed ReadInventory. ValidateForLoad compares it by
    /// reference, so only a different array from the ZDO triggers a full re-parse.
    /// </summary>
    private byte[] _validatedPayload;
    private int _validatedCapacity;
    /// <summary>
    /// A value of -1 means no count has been taken yet.
    /// </summary>
    private int _lastCount = -1;
    /// <summary>
    /// Earliest unscaled time for the next Update pass. ObserveChange resets it to 0 so the next
    /// frame checks again at once.
    /// </summary>
    private float _nextCheck;
    /// <summary>
    /// Set in Awake to two seconds ahead, which delays the legacy trace for piles that have no mod
    /// data.
    /// </summary>
    private float _legacyAfter;
    private bool _loggedLegacy;
    private bool _visualFailed;

    internal Container Container { get; private set; }
    internal PileDefinition Definition { get; private set; }
    internal string Resource => Definition.ItemPrefab;
    internal ZNetView View { get; private set; }
    internal bool Ready { get; private set; }
    internal bool Hydrating { get; private set; }
    internal bool Faulted { get; private set; }
    internal bool Destroying { get; private set; }
    /// <summary>
    /// A pile is managed only while its ZDO carries the mod's data; pieces without that data stay
    /// vanilla.
    /// </summary>
    internal bool Managed => View != null && View.IsValid() && PileData.IsManaged(View.GetZDO());
    internal int Capacity => Managed ? View.GetZDO().GetInt(PileData.CapacityKey) : 0;
    internal string Id => View != null && View.IsValid() ? View.GetZDO().m_uid.ToString() : name;
    /// <summary>
    /// Gates transfers. Only the ZDO owner may change stock, and only after a finished load and
    /// before destruction starts.
    /// </summary>
    internal bool CanMutate => Ready && !Faulted && !Hydrating && !Destroying && View != null && View.IsOwner();

    internal static PileStorage Attach(Piece piece)
    {
        // Returns null for pieces that are not in the catalog or have no ZNetView. Reusing an
        // existing component keeps repeated calls from adding duplicates.
        if (piece == null || PileCatalog.Find(Utils.GetPrefabName(piece.name)) == null || piece.GetComponent<ZNetView>() == null) return null;
        return piece.GetComponent<PileStorage>() ?? piece.gameObject.AddComponent<PileStorage>();
    }

    private void Awake()
    {
        View = GetComponent<ZNetView>();
        Definition = PileCatalog.Find(Utils.GetPrefabName(name));
        _legacyAfter = Time.unscaledTime + 2f;
    }

    // ZNetView has already connected/created the ZDO and assigned ownership, and Piece
    // invokes this after its placement effects. We may only seed a new ZDO on the owner.
    public void OnPlaced()
    {
        // The ZDO already holding data causes an early return, so a reloaded or replicated piece
        // is never seeded a second time.
        if (!Plugin.EnablePileStorage.Value || !PileData.IsPile(gameObject) || Managed) return;
        if (!View.IsOwner())
        {
            Plugin.Error("Placement was not on the ZDO owner: " + Id + "; pile left vanilla.");
            return;
        }

        try
        {
            // A foreign Container is not shared. The exception reaches Fail and leaves the piece
            // as an ordinary pile.
            if (GetComponent<Container>() != null) throw new InvalidOperationException("Another mod already attached a Container.");
            Piece piece = GetComponent<Piece>();
            int cost = PileData.BuildCost(piece);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Resource);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // This check runs before any ZDO write, so a bad recipe leaves no partial data behind.
            if (cost <= 0) throw new InvalidOperationException("Invalid single-resource pile recipe: " + Definition.Prefab);
            // The whole build cost becomes a single stack in slot 0,0. For example, a cost of 50
            // stores one stack of 50, and Capacity then reads 50.
            item.m_dropPrefab = prefab; item.m_stack = cost; item.m_gridPos = new Vector2i(0, 0);
            PileData.NormalizeStoredItem(item, cost);
            Inventory inventory = new Inventory(piece.m_name, null, 1, 1);
            inventory.GetAllItems().Add(item);
            byte[] payload = PileData.Serialize(inventory);
            ZDO zdo = View.GetZDO();
            // Items, capacity and schema version are written together; Managed and Capacity read
            // these keys from then on.
            zdo.Set(PileData.ItemsKey, payload); zdo.Set(PileData.CapacityKey, cost); zdo.Set(PileData.VersionKey, PileRules.Schema);
            Plugin.Trace("New " + Definition.Prefab + " " + Id + ": " + Resource + "=" + cost + ", inventory seeded once.");
            EnsureReady();
        }
        catch (Exception ex) { Fail("Placement initialization failed; original refundable pile retained", ex); }
    }

    internal bool EnsureReady()
    {
        // Once ready, the result depends only on whether a fault has happened since.
        if (Ready) return !Faulted;
        // Without the item database the payload cannot be rebuilt, so hydration is left for a
        // later call from Update.
        if (!Managed || Faulted || Hydrating || ObjectDB.instance == null) return false;
        try
        {
            if (!ValidateForLoad()) return false;
            Container existing = GetComponent<Container>();
            // An existing Container is reused only if this component already bound it; a foreign
            // one throws and faults the pile.
            if (existing != null && Container != existing) throw new InvalidOperationException("Conflicting Container from another mod; refusing to overwrite it.");
            // Hydrating is set before the Container is added, so ObserveChange and ValidateForSave
            // ignore events fired during Load. The finally block clears it even when loading
            // fails.
            Hydrating = true;
            Container = existing ?? gameObject.AddComponent<Container>();
            Bind(Container);
            // Container.Load is private, so it is invoked through reflection, after Bind has
            // registered the inventory.
            LoadMethod.Invoke(Container, null);
            _lastCount = Count(); Ready = true;
            Plugin.Trace("Container ready " + Id + ": 1x1, " + Resource + "=" + _lastCount + "/" + Capacity + ", owner=" + View.GetZDO().GetOwner());
            return true;
        }
        catch (Exception ex) { Fail("Could not load managed pile; data retained", ex); return false; }
        finally { Hydrating = false; }
    }

    internal void Bind(Container container)
    {
        // Keeps the exact inventory instance so that later removal from the map uses the same key,
        // even after the Container is gone.
        Container = container; _registeredInventory = container.GetInventory(); Inventories[_registeredInventory] = this;
    }

    internal bool ValidateForLoad()
    {
        if (Faulted) return false;
        try
        {
            ZDO zdo = View.GetZDO();
            byte[] payload = zdo.GetByteArray(PileData.ItemsKey);
            // Fast path: the same array reference, the same capacity and the current schema skip
            // re-reading. Any change re-parses the payload.
            if (payload != null && payload == _validatedPayload && Capacity == _validatedCapacity && zdo.GetInt(PileData.VersionKey) == PileRules.Schema)
                return true;
            // If ReadInventory throws, the catch faults the pile before the cache is updated.
            PileData.ReadInventory(zdo); _validatedPayload = payload; _validatedCapacity = Capacity; return true;
        }
        catch (Exception ex) { Fail("Invalid saved inventory; load/save/delete blocked", ex); return false; }
    }

    internal bool ValidateForSave()
    {
        // Saving is allowed only from the ZDO owner, on a loaded pile that is not hydrating or
        // reloading. If Count then throws, the pile is faulted and the save is blocked.
        if (!Ready || Hydrating || Faulted || Container == null || Loading(Container) || !View.IsOwner()) return false;
        try { Count(); return true; }
        catch (Exception ex) { Fail("Invalid live inventory; save/delete blocked", ex); return false; }
    }

    internal void ObserveChange()
    {
        if (!Ready || Hydrating || Faulted || Loading(Container)) return;
        try
        {
            int count = Count();
            if (count != _lastCount) Plugin.Trace(Resource + " changed " + Id + ": " + _lastCount + " -> " + count);
            // Resetting _nextCheck makes Update run on the next frame instead of waiting up to
            // 0.25 seconds.
            _lastCount = count; _nextCheck = 0f;
        }
        catch (Exception ex) { Fail("Inventory change rejected", ex); }
    }

    private void Update()
    {
        if (Time.unscaledTime < _nextCheck || View == null || !View.IsValid()) return;
        // Throttles the pass to four times per second of unscaled time.
        _nextCheck = Time.unscaledTime + 0.25f;
        if (!Managed)
        {
            // If the mod data disappears, any attached Container is torn down and the piece falls
            // back to vanilla behaviour.
            if (Ready || Container != null) DetachContainer();
            if (!_loggedLegacy && Time.unscaledTime >= _legacyAfter) { Plugin.Trace("Legacy " + Definition.Prefab + " " + Id + ": no mod data; left vanilla, no resources granted."); _loggedLegacy = true; }
            return;
        }
        // Hydrates lazily. Nothing below runs until a load succeeds, and nothing runs once
        // destruction has begun.
        if (!EnsureReady() || Destroying) return;
        try
        {
            // The owner reloads from the ZDO on each pass, so its live inventory follows the
            // stored payload.
            if (View.IsOwner()) LoadMethod.Invoke(Container, null);
            if (Faulted) return;
            int count = Count();
            if (PileRules.CanDelete(Ready, View.IsOwner(), Loading(Container), Destroying, Faulted, count))
            {
                // Destroying is set and the window closed before the network destroy, so CanMutate
                // and later Update passes stop acting on the piece.
                Destroying = true; CloseLocalWindow();
                Plugin.Trace("Empty pile " + Id + ": ZNetView.Destroy, no resource refund.");
                View.Destroy();
            }
            else
            {
                // Collision changes are live feedback only. Save/reload/fault paths always restore it.
                if (PileCollisionRules.Supports(Definition))
                {
                    if (!Plugin.DynamicPileCollision.Value)
                    {
                        ClearCollision();
                        // Clearing the failure flag while the option is off lets collision be
                        // tried again once it is re-enabled.
                        _collisionFailed = false;
                    }
                    else if (!_collisionFailed)
                        try { (_collision ??= new PileCollision(transform, Definition)).Refresh(count, Capacity); }
                        catch (Exception ex) { ClearCollision(); _collisionFailed = true; Plugin.Error("Experimental pile collision failed for " + Id + "; native collision restored", ex); }
                }

                // Visuals are headless-safe; failure disables presentation only.
                if (!Application.isBatchMode && !_visualFailed)
                    try
                    {
                        // Picks a display once per component: the wood display for wood_stack, the
                        // coin display when the stored item is Coins, and the native display
                        // otherwise.
                        _display ??= Definition.Prefab == "wood_stack" ? new WoodPileDisplay(transform) : Definition.ItemPrefab == "Coins" ? new CoinPileDisplay(transform, Definition) : new NativePileDisplay(transform, Definition);
                        _display.Refresh(count, Capacity);
                    }
                    catch (Exception ex) { _display?.Dispose(); _display = null; _visualFailed = true; Plugin.Error("Visual failed for " + Id + "; vanilla rendering and storage retained", ex); }
            }
        }
        catch (Exception ex) { Fail("Pile update failed; original data retained", ex); }
    }

    internal bool PrepareDestruction()
    {
        // Only the owner with a valid live inventory may pass.
        if (!EnsureReady() || !View.IsOwner()) return false;
        // On any failure here the method returns false with Destroying still unset, so the piece
        // keeps working.
        if (!ValidateForSave()) return false;
        Destroying = true; CloseLocalWindow();
        // The trace reports _lastCount, the last observed count, not a fresh one.
        Plugin.Trace("Dismantle/destruction " + Id + ": drop remaining " + _lastCount + " " + Resource + " through Container.OnDestroyed; vanilla build refund suppressed.");
        return true;
    }

    private void CloseLocalWindow()
    {
        InventoryGui gui = InventoryGui.instance;
        // Reads InventoryGui's private current container and closes the window only when it shows
        // this pile's Container, leaving other open containers alone.
        if (gui != null && Traverse.Create(gui).Field<Container>("m_currentContainer").Value == Container)
            AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(gui, null);
    }

    /// <summary>
    /// Every caller wraps this in a try block and faults the pile on any exception.
    /// </summary>
    internal int Count() => PileData.Validate(Container.GetInventory(), Capacity, Resource);
    private void ClearCollision()
    {
        // The field is cleared before Dispose, so a cleanup that throws cannot leave a
        // half-disposed collision to be reused.
        PileCollision collision = _collision; _collision = null;
        try { collision?.Dispose(); }
        catch (Exception ex) { Plugin.Error("Pile collision cleanup failed for " + Id, ex); }
    }

    internal void DetachContainer()
    {
        CloseLocalWindow(); ClearCollision(); _display?.Dispose(); _display = null;
        if (Container != null)
        {
            if (_registeredInventory != null) Inventories.Remove(_registeredInventory);
            // CancelInvoke stops the Container's scheduled calls before it is destroyed.
            _registeredInventory = null; Container.CancelInvoke();
            WearNTear wear = GetComponent<WearNTear>();
            // Delegate removal matches by target and method, so a freshly created delegate for
            // Container.OnDestroyed removes a matching subscription.
            if (wear != null) Destroyed(wear) -= (Action)Delegate.CreateDelegate(typeof(Action), Container, DestroyMethod);
            foreach (string rpc in ContainerRpcs) View.Unregister(rpc);
            // Disabling comes first because Unity's Destroy only takes effect at the end of the
            // frame.
            Container.enabled = false; Destroy(Container); Container = null;
        }
        Ready = false;
    }

    internal void Fail(string message, Exception ex)
    {
        // Faulting disposes only the presentation, not the data or the Container, so the stored
        // items stay intact.
        Faulted = true; ClearCollision(); _display?.Dispose(); _display = null;
        Plugin.Error(message + " [" + Id + "]", ex);
    }

    /// <summary>
    /// Removing the map entry here stops a destroyed pile's inventory from still being looked up.
    /// </summary>
    private void OnDestroy() { ClearCollision(); if (_registeredInventory != null) Inventories.Remove(_registeredInventory); _display?.Dispose(); }
}
