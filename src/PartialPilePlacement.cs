/*
 * Lets the local player turn one chosen inventory stack into a placed pile that holds exactly that
 * stack. Arm checks the stack, recipe, workbench and hammer, equips the hammer, selects the pile
 * piece and stores one Request without touching the inventory. The methods depend on each other's
 * state in this order: BeginFrame, BeforeTryPlace, Instantiate, Consume, FinishTryPlace, then
 * EndFrame, sharing the static _request and _frame. Instantiate pays the stack, spawns the pile
 * and writes its contents through a transaction, and Consume then skips the normal cost. A
 * committed placement closes the request and arms a guard that swallows the still-held attack
 * input.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus
{
internal static class PartialPilePlacement
{
    /// <summary>
    /// Placement is offered only while all three flags are true (see Available); otherwise Arm
    /// reports vpp_unavailable.
    /// </summary>
    internal static bool RequirementsHook;
    internal static bool SpawnHook;
    internal static bool ConsumptionHook;

    /// <summary>
    /// One armed placement: the exact stack object and amount to store, the inventory and hammer it
    /// was checked against, the hand item to restore on stow, and the ghost preview. Capacity and
    /// Resource read through to the chosen definition.
    /// </summary>
    internal sealed class Request
    {
        internal Player Player;
        internal Inventory Inventory;
        internal ItemDrop.ItemData Source;
        internal ItemDrop.ItemData Hammer, Previous;
        internal Piece Piece; internal Piece.Requirement Requirement;
        internal PileDefinition Definition;
        internal int Amount;
        /// <summary>
        /// Frame count at arming; BeforeTryPlace refuses placement until two frames later.
        /// </summary>
        internal int ArmedFrame;
        internal GameObject Ghost;
        internal IPileDisplay Display;
        internal int Capacity => Definition.VanillaCost;
        internal string Resource => Definition.ItemPrefab;
    }
    /// <summary>
    /// Per-update state. BeginFrame creates it for the request's player, BeforeTryPlace gives it a
    /// Transaction, Instantiate fills Spawn, FinishTryPlace may set Stop, and EndFrame clears it.
    /// </summary>
    internal sealed class Frame { internal Player Player; internal Request Request; internal PartialPlacementTransaction Transaction; internal GameObject Spawn; internal bool Stop; }
    /// <summary>
    /// Marks failures inside the partial spawn so FinishTryPlace can recognise one, swallow it and
    /// report vpp_failed instead of letting it escape placement.
    /// </summary>
    private sealed class PlacementFailed : Exception
    { internal PlacementFailed(Exception inner) : base("Partial pile placement failed.", inner) {} }
    /// <summary>
    /// Handles to the game's private members, resolved once by name through AccessTools: the
    /// right-hand item, the placement status and ghost-validity setter, and the attack flags and
    /// queued-attack timers that the attack guard clears.
    /// </summary>
    private static class Native
    {
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatus = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        internal static readonly MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        internal static readonly AccessTools.FieldRef<Character, bool> Attack = AccessTools.FieldRefAccess<Character, bool>("m_attack");
        internal static readonly AccessTools.FieldRef<Character, bool> AttackHold = AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
        internal static readonly AccessTools.FieldRef<Character, bool> SecondaryAttack = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttack");
        internal static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        internal static readonly AccessTools.FieldRef<Player, float> QueuedAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
        internal static readonly AccessTools.FieldRef<Player, float> QueuedSecondaryAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
    }
    /// <summary>
    /// _request lives from Arm until Cancel; _frame exists only between BeginFrame and EndFrame.
    /// </summary>
    private static Request _request;
    private static Frame _frame;
    /// <summary>
    /// Player whose attack input is held back after a committed placement; Tick and
    /// SuppressAttackInput release it.
    /// </summary>
    private static Player _attackGuardPlayer;
    private static readonly PlacementAttackGuard AttackGuard = new PlacementAttackGuard();
    internal static bool Available => RequirementsHook && SpawnHook && ConsumptionHook;
    internal static bool IsSupported(ItemDrop.ItemData item) => item != null && PartialPileRules.Supports(PileData.ItemName(item));
    /// <summary>
    /// True only for the armed local player building the armed piece; every substitution below
    /// depends on this.
    /// </summary>
    private static bool Matches(Player player, Piece piece) => _request != null && _request.Player == player && piece == _request.Piece && player == Player.m_localPlayer;
    /// <summary>
    /// Checks that the player still has the same inventory, that the source item is still in it
    /// with the armed amount as judged by PartialPileRules.Unchanged, and that its prefab name
    /// still equals the definition's resource.
    /// </summary>
    private static bool SourceUnchanged(Request request) => request.Player != null && request.Player.GetInventory() == request.Inventory && PartialPileRules.Unchanged(request.Definition, request.Amount, request.Source.m_stack, request.Inventory.ContainsItem(request.Source)) && PileData.ItemName(request.Source) == request.Resource;
    /// <summary>
    /// The piece must still have exactly one requirement, the same Requirement object captured at
    /// arming, and a build cost equal to the capacity.
    /// </summary>
    private static bool RecipeMatches(Request request) => request.Piece != null && request.Piece.m_resources != null && request.Piece.m_resources.Length == 1 && request.Piece.m_resources[0] == request.Requirement && PileData.BuildCost(request.Piece) == request.Capacity;
    private static bool HammerUsable(Request request) => request.Inventory.ContainsItem(request.Hammer) && Native.RightItem(request.Player) == request.Hammer && IsHammer(request.Hammer);
    /// <summary>
    /// A hammer counts only with build pieces and, if it uses durability, durability above zero.
    /// </summary>
    private static bool IsHammer(ItemDrop.ItemData item) => PileData.ItemName(item) == "Hammer" && item.m_shared.m_buildPieces != null && (!item.m_shared.m_useDurability || item.m_durability > 0f);
    private static bool NearWorkbench(Player player)
    {
        // Uses the workbench prefab's station name; false if the scene or prefab is missing.
        GameObject go = ZNetScene.instance?.GetPrefab("piece_workbench");
        CraftingStation station = go != null ? go.GetComponent<CraftingStation>() : null;
        return station != null && CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) != null;
    }
    /// <summary>
    /// The cast makes this a plain reference null check, bypassing Unity's destroyed-object
    /// comparison.
    /// </summary>
    private static void Message(Player player, string key, params object[] args)
    { if ((object)player != null) player.Message(MessageHud.MessageType.Center, PileInteraction.Text(key, args)); }

    internal static void Arm(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData source)
    {
        // Arming is only for the local, living, non-teleporting player's own inventory grid; any
        // other case returns silently.
        Player player = Player.m_localPlayer; if (player == null || player.IsDead() || player.IsTeleporting() || grid.GetInventory() != player.GetInventory()) return;
        if (!Available || !Plugin.EnablePileStorage.Value) { Message(player, "vpp_unavailable"); return; }
        string resource = PileData.ItemName(source);
        // A null definition means the stack exceeds every supported pile; the message quotes
        // Limit.
        PileDefinition definition = PartialPileRules.Select(resource, source.m_stack);
        if (definition == null) { Message(player, "vpp_too_large", PartialPileRules.Limit(resource)); return; }
        Piece piece = ZNetScene.instance?.GetPrefab(definition.Prefab)?.GetComponent<Piece>();
        // The piece must be enabled, cost exactly the definition's capacity through one
        // requirement, and carry no Container.
        if (piece == null || !piece.m_enabled || PileData.BuildCost(piece) != definition.VanillaCost || piece.m_resources.Length != 1 || piece.GetComponent<Container>() != null) { Message(player, "vpp_recipe"); return; }
        if (!NearWorkbench(player)) { Message(player, "vpp_workbench"); return; }
        Inventory inventory = player.GetInventory();
        // Prefers the hammer already in hand, else the first usable hammer in the inventory; the
        // hand item is kept as Previous so Cancel can re-equip it.
        ItemDrop.ItemData currentHammer = Native.RightItem(player), hammer = IsHammer(currentHammer) ? currentHammer : inventory.GetAllItems().FirstOrDefault(IsHammer);
        if (hammer == null) { Message(player, "vpp_hammer"); return; }
        // Drops any earlier request, without stowing, before building the new one.
        Cancel(false);
        Request request = new Request { Player = player, Inventory = inventory, Source = source, Hammer = hammer, Previous = currentHammer, Piece = piece, Definition = definition, Requirement = piece.m_resources[0], Amount = source.m_stack, ArmedFrame = Time.frameCount };
        // Equips only if needed, then rechecks the right hand; on failure _request stays null, so
        // no half-armed request remains.
        if ((Native.RightItem(player) != hammer && !player.EquipItem(hammer, false)) || Native.RightItem(player) != hammer || !player.SetSelectedPiece(piece)) { Message(player, "vpp_select_failed"); return; }
        _request = request;
        gui.Hide();
        Hud.HidePieceSelection();
        // Together with the ArmedFrame check in BeforeTryPlace, this keeps the arming click from
        // also placing.
        ZInput.IgnoreMouseInputForFrames(2);
        Message(player, "vpp_preview", Localization.instance.Localize(source.m_shared.m_name), request.Amount, Localization.instance.Localize("$KEY_Attack"), ZInput.KeyCodeToDisplayName(KeyCode.Mouse1));
        Plugin.Trace("Armed partial " + resource + "=" + request.Amount + ", " + definition.Prefab + "; inventory unchanged.");
    }

    /// <summary>
    /// Only for the matching player and piece, the single requirement's count becomes the armed
    /// amount: a 30-item stack armed for a pile whose recipe needs 50 asks for 30. DisplayAmount
    /// substitutes whenever any request exists.
    /// </summary>
    internal static int RequirementAmount(Piece.Requirement requirement, Player player, Piece piece) => Matches(player, piece) && requirement == _request.Requirement ? _request.Amount : requirement.m_amount;
    internal static int DisplayAmount(Piece.Requirement requirement, int original) => _request != null && requirement == _request.Requirement ? _request.Amount : original;

    /// <summary>
    /// True when no request applies; otherwise every live check must pass, including workbench
    /// range, which BeginFrame does not test.
    /// </summary>
    internal static bool ExtraRequirements(Player player, Piece piece) => !Matches(player, piece) || (SourceUnchanged(_request) && RecipeMatches(_request) && HammerUsable(_request) && NearWorkbench(player));

    internal static Frame BeginFrame(Player player)
    {
        // Null means no frame for this update, and placement stays refused by BeforeTryPlace while
        // a request exists.
        if (_request == null || _request.Player != player) return null;
        // Changed state cancels and stows the hammer, as does right mouse or Escape below;
        // choosing another piece cancels but leaves the hammer equipped.
        if (!Plugin.EnablePileStorage.Value || !Available || player.IsDead() || player.IsTeleporting() || !SourceUnchanged(_request) || !RecipeMatches(_request) || !HammerUsable(_request)) { Message(player, "vpp_changed"); Cancel(true); return null; }
        if (ZInput.GetMouseButtonDown(1) || ZInput.GetKeyDown(KeyCode.Escape)) { Cancel(true); return null; }
        if (player.GetSelectedPiece() != _request.Piece) { Cancel(false); return null; }
        _frame = new Frame { Player = player, Request = _request };
        return _frame;
    }
    /// <summary>
    /// The result decides whether native placement runs. Players without a request pass through,
    /// and a mismatched piece cancels the request and builds normally.
    /// </summary>
    internal static bool BeforeTryPlace(Player player, Piece piece)
    {
        // A frame already holding a transaction refuses any further attempt in the same update.
        if (_frame?.Player == player && _frame.Transaction != null) return false;
        if (_request == null || _request.Player != player) return true;
        if (!Matches(player, piece)) { Cancel(false); return true; }
        // Armed at frame 100, placement is refused in frames 100 and 101 and first allowed at 102.
        if (Time.frameCount <= _request.ArmedFrame + 1) return false;
        if (_frame == null || _frame.Player != player || _frame.Transaction != null) return false;
        if (!ExtraRequirements(player, piece)) { Message(player, "vpp_requirements"); return false; }
        if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return false;
        // The fresh transaction is the single-use ticket Instantiate claims.
        _frame.Transaction = new PartialPlacementTransaction();
        return true;
    }

    /// <summary>
    /// Replaces Object.Instantiate during placement; with no ticket for this builder it is a plain
    /// instantiate.
    /// </summary>
    internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation, Player builder)
    {
        Frame frame = _frame;
        if (frame?.Transaction == null || frame.Player != builder) return UnityEngine.Object.Instantiate(prefab, position, rotation);
        Request request = frame.Request;
        // Any drift since BeforeTryPlace aborts before anything is paid: a cancelled or replaced
        // request, another prefab, a claimed ticket, or failing requirements.
        if (!ReferenceEquals(_request, request) || prefab != request.Piece.gameObject) throw new PlacementFailed(new InvalidOperationException("Partial placement was cancelled before spawning."));
        if (frame.Transaction.Claimed) throw new PlacementFailed(new InvalidOperationException("Placement ticket already used."));
        if (!ExtraRequirements(request.Player, request.Piece)) throw new PlacementFailed(new InvalidOperationException("Placement requirements changed."));

        // The contents are a clone of the source with the armed amount in slot 0,0 of a 1x1
        // inventory; validating and serializing it first fixes the exact bytes the spawned pile
        // must hold.
        ItemDrop.ItemData contents = request.Source.Clone(); contents.m_stack = request.Amount; contents.m_gridPos = new Vector2i(0, 0);
        Inventory serialized = new Inventory(request.Piece.m_name, null, 1, 1); serialized.GetAllItems().Add(contents);
        PileData.Validate(serialized, request.Capacity, request.Resource);
        byte[] expected = PileData.Serialize(serialized);
        // Callbacks, in order: pay by removing exactly Amount from the still-unchanged source;
        // confirm payment by the source object being gone; spawn and write contents, capacity and
        // schema while locally owned; confirm the ZDO's capacity and byte-for-byte contents;
        // destroy an uncommitted spawn only if still owned; refund. A false result raises
        // PlacementFailed carrying the transaction's failure.
        if (!frame.Transaction.Execute(
            () => { if (!SourceUnchanged(request) || !request.Inventory.RemoveItem(request.Source, request.Amount)) throw new InvalidOperationException("Selected " + request.Resource + " stack changed before payment."); },
            () => !request.Inventory.ContainsItem(request.Source),
            () =>
            {
                frame.Spawn = UnityEngine.Object.Instantiate(prefab, position, rotation);
                ZNetView view = frame.Spawn.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner() || !PileData.IsPile(frame.Spawn)) throw new InvalidOperationException("Partial pile has no valid local network owner.");
                ZDO zdo = view.GetZDO(); zdo.Set(PileData.ItemsKey, expected); zdo.Set(PileData.CapacityKey, request.Capacity); zdo.Set(PileData.VersionKey, PileRules.Schema);
            },
            () => { if (frame.Spawn == null || !PileData.IsManaged(frame.Spawn) || frame.Spawn.GetComponent<ZNetView>().GetZDO().GetInt(PileData.CapacityKey, 0) != request.Capacity) return false; byte[] actual = frame.Spawn.GetComponent<ZNetView>().GetZDO().GetByteArray(PileData.ItemsKey); return actual != null && actual.SequenceEqual(expected); },
            () => { if (frame.Spawn == null) return; ZNetView view = frame.Spawn.GetComponent<ZNetView>(); if (view == null || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Cannot discard uncommitted pile; refund blocked."); view.Destroy(); frame.Spawn = null; },
            () => Refund(request, contents)))
            throw new PlacementFailed(frame.Transaction.Failure);
        // A commit with a recorded error is kept: the pile exists and the stack is paid, so it is
        // only logged, never refunded.
        if (frame.Transaction.Failure != null) Plugin.Error("Partial pile committed despite callback error; no refund", frame.Transaction.Failure);
        BlockPlacedAttack(frame);
        frame.Spawn.GetComponent<PileStorage>()?.EnsureReady();
        Plugin.Trace("Placed partial " + request.Resource + "=" + request.Amount + "/" + request.Capacity + ", " + request.Definition.Prefab + "; exact selected stack paid once.");
        return frame.Spawn;
    }
    internal static void Consume(Player player, Piece.Requirement[] requirements, int quality, int itemQuality, int multiplier, Piece piece)
    {
        // The stack was already paid inside Instantiate, so the native charge for this piece's
        // resource array is skipped; every other call charges normally inside a PileBuildAccess
        // scope.
        if (_frame?.Player == player && _frame.Transaction?.Committed == true && requirements == _frame.Request.Piece.m_resources) return;
        using (PileBuildAccess.Begin(piece)) player.ConsumeResources(requirements, quality, itemQuality, multiplier);
    }

    /// <summary>
    /// Returns Amount in chunks sized by StockChunk against the vanilla max stack. Each chunk's
    /// real gain is the resource count after AddItem minus before, clamped to 0..chunk. The
    /// shortfall is dropped just above the player, and only a failed drop throws, carrying any
    /// AddItem error. Copies use vanilla shared data.
    /// </summary>
    private static void Refund(Request request, ItemDrop.ItemData contents)
    {
        int remaining = request.Amount, max = PileData.NativeTemplate(request.Resource).m_shared.m_maxStackSize;
        while (remaining > 0)
        {
            int chunk = PileRules.StockChunk(remaining, max), before = PileTransfers.Count(request.Inventory, request.Resource); Exception error = null;
            try { request.Inventory.AddItem(PileData.VanillaCopy(contents, chunk)); } catch (Exception ex) { error = ex; }
            int got = Math.Max(0, Math.Min(chunk, PileTransfers.Count(request.Inventory, request.Resource) - before));
            if (got < chunk && ItemDrop.DropItem(PileData.VanillaCopy(contents, chunk - got), 0, request.Player.transform.position + Vector3.up, Quaternion.identity) == null) throw new InvalidOperationException("Cannot refund partial " + request.Resource + " transfer.", error);
            remaining -= chunk;
        }
    }
    /// <summary>
    /// Returns the exception that should escape. A successful native result with no committed
    /// transfer becomes a failure, and an unclaimed ticket is cleared. PlacementFailed is swallowed
    /// and reported, forcing the result false. Stop makes EndFrame close the request.
    /// </summary>
    internal static Exception FinishTryPlace(Player player, Piece piece, ref bool result, Exception exception)
    {
        if (_frame?.Player != player || _frame.Request.Piece != piece) return exception;
        if (exception == null && result && _frame.Transaction?.Committed != true) { result = false; _frame.Stop = true; Plugin.Error("Partial pile stopped: native placement returned without a committed transfer.", null); }
        if (_frame.Transaction?.Claimed != true) _frame.Transaction = null;
        if (exception is PlacementFailed) { result = false; _frame.Stop = true; Plugin.Error("Partial pile placement stopped", exception.InnerException ?? exception); Message(player, "vpp_failed"); return null; }
        return exception;
    }
    /// <summary>
    /// Ignores stale frames. A claimed ticket or Stop closes the request with stowing, so each
    /// request yields at most one claimed placement.
    /// </summary>
    internal static void EndFrame(Frame frame) { if (frame == null || !ReferenceEquals(_frame, frame)) return; _frame = null; if (frame.Stop || frame.Transaction?.Claimed == true) Cancel(true); }

    internal static void RefreshGhost(Player player, GameObject ghost)
    {
        // Acts only while the armed piece is still selected for this player's ghost.
        if (_request == null || _request.Player != player || ghost == null || player.GetSelectedPiece() != _request.Piece) return;
        try
        {
            // The display is rebuilt only when the ghost object changes, disposing the old one;
            // wood_stack gets the wood display and other piles the native one.
            if (_request.Ghost != ghost)
            { _request.Display?.Dispose(); _request.Ghost = ghost; _request.Display = _request.Definition.Prefab == "wood_stack" ? new WoodPileDisplay(ghost.transform) : new NativePileDisplay(ghost.transform, _request.Definition); }
            _request.Display.Refresh(_request.Amount, _request.Capacity);
            // A failed live check forces the placement status and the ghost to invalid.
            if (!ExtraRequirements(player, _request.Piece)) { Native.PlacementStatus(player) = Player.PlacementStatus.Invalid; Native.SetGhostValid.Invoke(player, new object[] { false }); }
        }
        catch (Exception ex) { Plugin.Error("Partial pile preview failed; placement cancelled", ex); Cancel(true); }
    }
    /// <summary>
    /// Drops a request whose player is gone or no longer local, but never mid-frame.
    /// </summary>
    internal static void Tick()
    {
        if (_request != null && _frame == null && (_request.Player == null || _request.Player != Player.m_localPlayer)) Cancel(false);
        // The reference test skips an unarmed guard; Unity's == then also resets it for a
        // destroyed player.
        if (!ReferenceEquals(_attackGuardPlayer, null) && (_attackGuardPlayer == null || _attackGuardPlayer != Player.m_localPlayer || _attackGuardPlayer.IsDead())) { _attackGuardPlayer = null; AttackGuard.Reset(); }
    }

    /// <summary>
    /// Runs only after a local commit. EndFrame then stows the hammer and may re-equip Previous, so
    /// the button still held from the placing click is reset, and the attack flags and queued
    /// timers are cleared until release.
    /// </summary>
    private static void BlockPlacedAttack(Frame frame)
    {
        if (frame.Player != Player.m_localPlayer || frame.Transaction?.Committed != true) return;
        _attackGuardPlayer = frame.Player;
        AttackGuard.Arm(frame.Transaction.Committed);
        ZInput.ResetButtonStatus("Attack"); ZInput.ResetButtonStatus("JoyAttack"); ZInput.ResetButtonStatus("JoyPlace");
        FilterAttackInput(frame.Player, true);
        Plugin.Trace("Committed inventory pile: placement attack input consumed.");
    }
    internal static bool IsAttackBlocked(Player player) => player != null && ReferenceEquals(player, _attackGuardPlayer) && player == Player.m_localPlayer && AttackGuard.WaitingForRelease;
    /// <summary>
    /// While the guard waits for release, filters the attack state using the current held status;
    /// once released, the player leaves the guard. Returns whether input was suppressed.
    /// </summary>
    internal static bool SuppressAttackInput(Player player)
    {
        if (!IsAttackBlocked(player)) return false;
        bool held = ZInput.GetMouseButton(0) || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") || ZInput.GetButton("JoyPlace");
        bool suppressed = FilterAttackInput(player, held);
        if (!AttackGuard.WaitingForRelease) _attackGuardPlayer = null;
        return suppressed;
    }
    private static bool FilterAttackInput(Player player, bool held) =>
        AttackGuard.Filter(held, ref Native.Attack(player), ref Native.AttackHold(player), ref Native.SecondaryAttack(player), ref Native.SecondaryAttackHold(player), ref Native.QueuedAttack(player), ref Native.QueuedSecondaryAttack(player));

    /// <summary>
    /// Clears _request first, so calls made during cleanup see no request. Stowing unequips the
    /// hammer only while it is still in hand, and re-equips Previous only when it differs from the
    /// hammer and remains in the inventory.
    /// </summary>
    private static void Cancel(bool stow)
    {
        Request request = _request;
        _request = null;
        if (request == null) return;
        request.Display?.Dispose();
        if (stow && request.Player != null && Native.RightItem(request.Player) == request.Hammer)
        {
            request.Player.UnequipItem(request.Hammer, false);
            if (request.Previous != null && request.Previous != request.Hammer && request.Inventory.ContainsItem(request.Previous)) request.Player.EquipItem(request.Previous, false);
        }
        Plugin.Trace("Partial pile placement closed; no reusable placement ticket remains.");
    }
}
}
