/*
 * Lets the local player build a pile from one selected inventory stack that is smaller than the
 * full recipe, and stores exactly that stack inside the new pile. Arm records the choice in a
 * Request, equips a hammer and selects the pile piece, but leaves the inventory untouched.
 * BeginFrame opens a Frame for one update, and BeforeTryPlace issues that frame a placement
 * ticket. Instantiate then pays the stack, spawns the pile and writes its contents through a
 * transaction that can refund. Consume skips the native cost once that transaction has committed,
 * and FinishTryPlace and EndFrame close the frame. A change to the stack, hammer, recipe or
 * workbench cancels the request.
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
        /// Set elsewhere. Available needs all three flags, so the mode works only when every hook
        /// is in place.
        /// </summary>
        internal static bool RequirementsHook;
        internal static bool SpawnHook;
        internal static bool ConsumptionHook;
        /// <summary>
        /// The armed selection. It lasts across frames until Cancel clears it.
        /// </summary>
        private static Request _request;
        /// <summary>
        /// Exists only between BeginFrame and EndFrame of one update, and holds the placement
        /// ticket for that update.
        /// </summary>
        private static Frame _frame;

        internal static bool Available
        {
            get { return RequirementsHook && SpawnHook && ConsumptionHook; }
        }

        internal static bool IsSupported(ItemDrop.ItemData item)
        {
            return item != null && PartialPileRules.Supports(PileData.ItemName(item));
        }

        private static bool Matches(Player player, Piece piece)
        {
            // Also requires the local player, so a request never applies to another Player
            // instance.
            return _request != null && _request.Player == player && piece == _request.Piece &&
                player == Player.m_localPlayer;
        }

        private static bool SourceUnchanged(Request request)
        {
            // The player must still hold the same Inventory object, and the selected item must
            // still be present with its recorded stack and its original drop-prefab name.
            return request.Player != null && request.Player.GetInventory() == request.Inventory &&
                PartialPileRules.Unchanged(
                    request.Definition,
                    request.Amount,
                    request.Source.m_stack,
                    request.Inventory.ContainsItem(request.Source)) &&
                PileData.ItemName(request.Source) == request.Resource;
        }

        private static bool RecipeMatches(Request request)
        {
            // The piece must still have exactly one requirement, the very Requirement object
            // captured at arming, and its build cost must still equal the capacity.
            return request.Piece != null &&
                request.Piece.m_resources != null &&
                request.Piece.m_resources.Length == 1 &&
                request.Piece.m_resources[0] == request.Requirement &&
                PileData.BuildCost(request.Piece) == request.Capacity;
        }

        private static bool HammerUsable(Request request)
        {
            // The hammer must still be in the inventory and still in the right hand, not merely
            // owned.
            return request.Inventory.ContainsItem(request.Hammer) &&
                Native.RightItem(request.Player) == request.Hammer &&
                IsHammer(request.Hammer);
        }

        private static bool IsHammer(ItemDrop.ItemData item)
        {
            // A hammer with zero durability counts only when the item does not use durability.
            return PileData.ItemName(item) == "Hammer" && item.m_shared.m_buildPieces != null &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        private static bool NearWorkbench(Player player)
        {
            // Uses the workbench prefab only to read its station name, then asks whether such a
            // station is in build range of the player.
            GameObject definition = ZNetScene.instance?.GetPrefab("piece_workbench");
            CraftingStation station = definition != null ? definition.GetComponent<CraftingStation>() : null;
            return station != null && CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) != null;
        }

        private static void Message(Player player, string text)
        {
            // Checks only the managed reference, not Unity's destroyed-object equality.
            if (!ReferenceEquals(player, null)) player.Message(MessageHud.MessageType.Center, text);
        }

        internal static void Arm(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData source)
        {
            Player player = Player.m_localPlayer;
            // Only stacks dragged within the local player's own inventory grid can arm the mode.
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                grid.GetInventory() != player.GetInventory()) return;
            if (!Available || !Plugin.EnablePileStorage.Value)
            { Message(player, "Установка неполной стопки недоступна."); return; }
            string resource = PileData.ItemName(source);
            // Chooses the pile definition for this resource and stack size. A null result means
            // the stack is too big for any supported pile, and the message reports the limit.
            PileDefinition definition = PartialPileRules.Select(resource, source.m_stack);
            if (definition == null)
            {
                Message(player, "Стак не помещается в pile. Разделите его: максимум " + PartialPileRules.Limit(resource) + " шт.");
                return;
            }
            Piece piece = ZNetScene.instance?.GetPrefab(definition.Prefab)?.GetComponent<Piece>();
            // The recipe must match the definition's vanilla cost with one resource, and the piece
            // must not already be a Container, because contents are written straight into the
            // pile's ZDO.
            if (piece == null || !piece.m_enabled || PileData.BuildCost(piece) != definition.VanillaCost ||
                piece.m_resources.Length != 1 || piece.GetComponent<Container>() != null)
            { Message(player, "Рецепт выбранного pile несовместим с этим режимом."); return; }
            if (!NearWorkbench(player)) { Message(player, "Нужен верстак поблизости."); return; }
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData priorHammer = Native.RightItem(player);
            // Prefers the hammer already in hand. Otherwise it takes the first usable hammer in
            // the inventory, and priorHammer is kept so Cancel can re-equip it.
            ItemDrop.ItemData hammer = IsHammer(priorHammer)
                ? priorHammer : inventory.GetAllItems().FirstOrDefault(IsHammer);
            if (hammer == null) { Message(player, "Нужен исправный молот в инвентаре."); return; }
            // Drops any earlier request without unequipping, since the hammer may be reused right
            // away.
            Cancel(false);
            var request = new Request {
                Player = player, Inventory = inventory, Source = source, Hammer = hammer,
                Previous = priorHammer, Piece = piece, Definition = definition,
                Requirement = piece.m_resources[0], Amount = source.m_stack,
                ArmedFrame = Time.frameCount
            };
            // Equips only when the hammer is not already held, then checks the right hand again
            // because EquipItem may succeed without that item ending up there. _request is set
            // only after the piece is selected.
            if (Native.RightItem(player) != hammer && !player.EquipItem(hammer, false) ||
                Native.RightItem(player) != hammer || !player.SetSelectedPiece(piece))
            { Message(player, "Не удалось выбрать этот pile молотом."); return; }
            _request = request; gui.Hide(); Hud.HidePieceSelection();
            // Ignoring the mouse for two frames keeps the click that armed the mode from placing
            // at once. BeforeTryPlace also blocks for one frame after ArmedFrame.
            ZInput.IgnoreMouseInputForFrames(2);
            Message(player, Localization.instance.Localize(source.m_shared.m_name) +
                ": " + request.Amount + " шт. ЛКМ: поставить, ПКМ / Esc: отмена.");
            Plugin.Trace("Armed partial " + resource + "=" + request.Amount +
                ", " + definition.Prefab + "; inventory unchanged.");
        }

        internal static int RequirementAmount(Piece.Requirement requirement, Player player, Piece piece)
        {
            // Substitutes the selected amount for the recipe amount. For example, a 50-wood recipe
            // armed with a 17-wood stack is checked as 17.
            return Matches(player, piece) && requirement == _request.Requirement
                ? _request.Amount : requirement.m_amount;
        }

        internal static int DisplayAmount(Piece.Requirement requirement, int original)
        {
            // Unlike RequirementAmount, this matches only the Requirement object, so any display
            // of that requirement shows the armed amount while a request exists.
            return _request != null && requirement == _request.Requirement
                ? _request.Amount : original;
        }

        internal static bool ExtraRequirements(Player player, Piece piece)
        {
            // Placements that do not belong to the armed request pass unchanged.
            return !Matches(player, piece) ||
                (SourceUnchanged(_request) && RecipeMatches(_request) &&
                HammerUsable(_request) && NearWorkbench(player));
        }

        internal static Frame BeginFrame(Player player)
        {
            if (_request == null || _request.Player != player) return null;
            // Any drift cancels and stows the hammer, so a stale request never reaches placement.
            if (!Plugin.EnablePileStorage.Value || !Available || player.IsDead() ||
                player.IsTeleporting() || !SourceUnchanged(_request) || !RecipeMatches(_request) ||
                !HammerUsable(_request))
            { Message(player, "Установка отменена: выбранный стак или молот изменился."); Cancel(true); return null; }
            // Right mouse or Escape cancels and stows the hammer.
            if (ZInput.GetMouseButtonDown(1) || ZInput.GetKeyDown(KeyCode.Escape, true))
            { Cancel(true); return null; }
            // If the player picked another piece, the request ends but the hammer stays equipped.
            if (player.GetSelectedPiece() != _request.Piece) { Cancel(false); return null; }
            _frame = new Frame { Player = player, Request = _request };
            return _frame;
        }

        internal static bool BeforeTryPlace(Player player, Piece piece)
        {
            // Returning false blocks native placement. A frame that already holds a ticket cannot
            // try again.
            if (_frame?.Player == player && _frame.Transaction != null) return false;
            if (_request == null || _request.Player != player) return true;
            // A different piece means the player moved on, so the request is dropped and native
            // placement runs normally.
            if (!Matches(player, piece)) { Cancel(false); return true; }
            // Blocks the arming frame and the one after it, matching the two ignored mouse frames.
            if (Time.frameCount <= _request.ArmedFrame + 1) return false;
            if (_frame == null || _frame.Player != player || _frame.Transaction != null) return false;
            if (!ExtraRequirements(player, piece))
            { Message(player, "Нужны выбранный стак, исправный молот и верстак поблизости."); return false; }
            // The native requirement check. With the requirement hook active, it checks the armed
            // amount rather than the full recipe.
            if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return false;
            // The ticket that lets Instantiate take the partial-placement path for this frame
            // only.
            _frame.Transaction = new PartialPlacementTransaction();
            return true;
        }

        internal static GameObject Instantiate(
            GameObject prefab, Vector3 position, Quaternion rotation, Player builder)
        {
            Frame frame = _frame;
            // Spawns not made by this builder in a ticketed frame go through plain Unity
            // instantiation.
            if (frame?.Transaction == null || frame.Player != builder)
                return UnityEngine.Object.Instantiate(prefab, position, rotation);
            Request request = frame.Request;
            // A PlacementFailed is caught by FinishTryPlace, which logs it and stops placement
            // instead of letting it propagate.
            if (_request != request || prefab != request.Piece.gameObject)
                throw new PlacementFailed(new InvalidOperationException(
                    "Partial placement was cancelled before spawning."));
            if (frame.Transaction.Claimed)
                throw new PlacementFailed(new InvalidOperationException("Placement ticket already used."));
            if (!ExtraRequirements(request.Player, request.Piece))
                throw new PlacementFailed(new InvalidOperationException("Placement requirements changed."));
            // The contents are built and serialized before any payment, so a validation failure
            // costs the player nothing. The clone sits alone in slot 0,0, as Validate requires.
            ItemDrop.ItemData contents = request.Source.Clone();
            contents.m_stack = request.Amount;
            contents.m_gridPos = new Vector2i(0, 0);
            Inventory content = new Inventory(request.Piece.m_name, null, 1, 1);
            content.GetAllItems().Add(contents);
            PileData.Validate(content, request.Capacity, request.Resource);
            byte[] payload = PileData.Serialize(content);
            // The callbacks, in argument order, are: pay, check the payment, spawn and write the
            // ZDO, check the spawn, discard the spawn, and refund. When and whether each one runs
            // is decided by PartialPlacementTransaction.Execute.
            bool claimed = frame.Transaction.Execute(
                () => {
                    // Exactly the selected stack and amount, checked right before payment.
                    if (!SourceUnchanged(request) ||
                        !request.Inventory.RemoveItem(request.Source, request.Amount))
                        throw new InvalidOperationException(
                            "Selected " + request.Resource + " stack changed before payment.");
                },
                () => !request.Inventory.ContainsItem(request.Source),
                () => {
                    frame.Spawn = UnityEngine.Object.Instantiate(prefab, position, rotation);
                    ZNetView view = frame.Spawn.GetComponent<ZNetView>();
                    // Contents are written to the ZDO only by its local owner, and only once the
                    // object is recognised as a pile.
                    if (view == null || !view.IsValid() || !view.IsOwner() || !PileData.IsPile(frame.Spawn))
                        throw new InvalidOperationException(
                            "Partial pile has no valid local network owner.");
                    ZDO zdo = view.GetZDO();
                    zdo.Set(PileData.ItemsKey, payload);
                    zdo.Set(PileData.CapacityKey, request.Capacity);
                    // Version 1 marks the pile as managed, and it is the only schema ReadInventory
                    // accepts.
                    zdo.Set(PileData.VersionKey, 1);
                },
                () => frame.Spawn != null && PileData.IsManaged(frame.Spawn) &&
                    frame.Spawn.GetComponent<ZNetView>().GetZDO().GetInt(PileData.CapacityKey, 0) == request.Capacity &&
                    frame.Spawn.GetComponent<ZNetView>().GetZDO().GetByteArray(PileData.ItemsKey) is byte[] stored &&
                    stored.SequenceEqual(payload),
                () => {
                    if (frame.Spawn == null) return;
                    ZNetView view = frame.Spawn.GetComponent<ZNetView>();
                    // Without ownership the pile cannot be destroyed. Throwing here blocks the
                    // refund, so resources are never both refunded and kept in a pile.
                    if (view == null || !view.IsValid() || !view.IsOwner())
                        throw new InvalidOperationException(
                            "Cannot discard uncommitted pile; refund blocked.");
                    view.Destroy();
                    frame.Spawn = null;
                },
                () => Refund(request, contents));
            if (!claimed)
                throw new PlacementFailed(frame.Transaction.Failure);
            // The pile was claimed, so the paid resources now live in it and no refund is given.
            // The error is only logged.
            if (frame.Transaction.Failure != null)
                Plugin.Error(
                    "Partial pile committed despite callback error; no refund",
                    frame.Transaction.Failure);
            frame.Spawn.GetComponent<PileStorage>()?.EnsureReady();
            Plugin.Trace("Placed partial " + request.Resource + "=" + request.Amount +
                "/" + request.Capacity + ", " + request.Definition.Prefab +
                "; exact selected stack paid once.");
            return frame.Spawn;
        }

        internal static void Consume(
            Player player, Piece.Requirement[] requirements, int quality, int itemQuality,
            int multiplier, Piece piece)
        {
            // Once the transaction has committed, the stack was already paid in Instantiate, so
            // the native charge for this piece's resources is skipped.
            if (_frame?.Player == player && (_frame.Transaction?.Committed ?? false) &&
                requirements == _frame.Request.Piece.m_resources)
                return;
            // Any other consumption runs inside a PileBuildAccess scope for the piece.
            using (PileBuildAccess.Begin(piece))
                player.ConsumeResources(requirements, quality, itemQuality, multiplier);
        }

        private static void Refund(Request request, ItemDrop.ItemData contents)
        {
            int total = request.Amount;
            // Refunds go back as the resource's native item type, split into chunks no larger than
            // PileRules.StockChunk allows for the native maximum stack.
            int stack = PileData.NativeTemplate(request.Resource).m_shared.m_maxStackSize;
            while (total > 0)
            {
                int next = PileRules.StockChunk(total, stack);
                // Delivery is measured by counting the resource before and after AddItem, so a
                // partial add or a throw still counts what arrived. For example, before 3 and
                // after 13 with next 17 means 10 were delivered and 7 are dropped.
                int before = PileTransfers.Count(request.Inventory, request.Resource);
                Exception failure = null;
                try { request.Inventory.AddItem(PileData.VanillaCopy(contents, next)); }
                catch (Exception error) { failure = error; }
                int delivered = Math.Max(
                    0, Math.Min(next, PileTransfers.Count(request.Inventory, request.Resource) - before));
                // The shortfall is dropped just above the player. Only a failed drop throws,
                // carrying any AddItem error as the inner exception.
                if (delivered < next && ItemDrop.DropItem(
                    PileData.VanillaCopy(contents, next - delivered), 0,
                    request.Player.transform.position + Vector3.up,
                    Quaternion.identity) == null)
                    throw new InvalidOperationException(
                        "Cannot refund partial " + request.Resource + " transfer.", failure);
                total -= next;
            }
        }

        internal static Exception FinishTryPlace(
            Player player, Piece piece, ref bool result, Exception exception)
        {
            // Calls that do not belong to the active frame's piece keep their original exception
            // and result.
            if (_frame?.Player != player || _frame.Request.Piece != piece) return exception;
            // Native placement succeeded without the transfer committing, so the success is
            // reported as a failure to keep the pile from standing unpaid.
            if (exception == null && result && _frame.Transaction?.Committed != true)
            {
                result = false;
                _frame.Stop = true;
                Plugin.Error(
                    "Partial pile stopped: native placement returned without a committed transfer.", null);
            }
            // An unclaimed ticket is cleared so it cannot be mistaken later for a used one.
            if (_frame.Transaction?.Claimed != true) _frame.Transaction = null;
            // PlacementFailed is handled here: it is logged and messaged, then suppressed by
            // returning null. Any other exception is passed on.
            if (exception is PlacementFailed)
            { result = false; _frame.Stop = true; Plugin.Error("Partial pile placement stopped",
                exception.InnerException ?? exception);
              Message(player, "Не удалось установить pile. Подробности в логе."); return null; }
            return exception;
        }

        internal static void EndFrame(Frame frame)
        {
            if (frame == null || _frame != frame) return;
            _frame = null;
            // A claimed ticket ends the request, so one arming places at most one pile.
            if (frame.Stop || frame.Transaction?.Claimed == true) Cancel(true);
        }

        internal static void RefreshGhost(Player player, GameObject ghost)
        {
            if (_request == null || _request.Player != player || ghost == null ||
                player.GetSelectedPiece() != _request.Piece) return;
            try
            {
                // Builds a new display only when the ghost object changes, disposing the one
                // attached to the old ghost.
                if (_request.Ghost != ghost)
                {
                    _request.Display?.Dispose();
                    _request.Ghost = ghost;
                    _request.Display = _request.Definition.Prefab == "wood_stack"
                        ? (IPileDisplay)new WoodPileDisplay(ghost.transform)
                        : new NativePileDisplay(ghost.transform, _request.Definition);
                }
                _request.Display.Refresh(_request.Amount, _request.Capacity);
                if (!ExtraRequirements(player, _request.Piece))
                {
                    // Forces the ghost to show as invalid by writing the private status field and
                    // calling the private validity setter through reflection.
                    Native.PlacementStatus(player) = Player.PlacementStatus.Invalid;
                    Native.SetGhostValid.Invoke(player, new object[] { false });
                }
            }
            catch (Exception error)
            { Plugin.Error("Partial pile preview failed; placement cancelled", error); Cancel(true); }
        }

        internal static void Tick()
        {
            // Only cancels outside a frame, when the local player has changed or gone.
            if (_request != null && _frame == null &&
                (_request.Player == null || _request.Player != Player.m_localPlayer)) Cancel(false);
        }

        private static void Cancel(bool stow)
        {
            // _request is cleared first, so anything running during cleanup already sees no active
            // request.
            Request request = _request; _request = null;
            if (request == null) return;
            request.Display?.Dispose();
            // Unequips only when the hammer is still in the right hand. The earlier item comes
            // back only if it differs from the hammer and is still in the inventory.
            if (stow && request.Player != null && Native.RightItem(request.Player) == request.Hammer)
            {
                request.Player.UnequipItem(request.Hammer, false);
                if (request.Previous != null && request.Previous != request.Hammer &&
                    request.Inventory.ContainsItem(request.Previous))
                    request.Player.EquipItem(request.Previous, false);
            }
            Plugin.Trace("Partial pile placement closed; no reusable placement ticket remains.");
        }

        internal sealed class Request
        {
            internal Player Player;
            internal Inventory Inventory;
            internal ItemDrop.ItemData Source, Hammer, Previous;
            internal Piece Piece;
            internal Piece.Requirement Requirement;
            internal PileDefinition Definition;
            internal int Amount;
            internal int ArmedFrame;
            internal GameObject Ghost;
            internal IPileDisplay Display;
            /// <summary>
            /// Capacity is the recipe's full vanilla cost, not the armed Amount.
            /// </summary>
            internal int Capacity { get { return Definition.VanillaCost; } }
            internal string Resource { get { return Definition.ItemPrefab; } }
        }

        /// <summary>
        /// State for one update: its ticket, the spawned pile, and whether the request must end at
        /// EndFrame.
        /// </summary>
        internal sealed class Frame
        {
            internal Player Player;
            internal Request Request;
            internal PartialPlacementTransaction Transaction;
            internal GameObject Spawn;
            internal bool Stop;
        }

        private sealed class PlacementFailed : Exception
        {
            internal PlacementFailed(Exception inner)
                : base("Partial pile placement failed.", inner) { }
        }

        private static class Native
        {
            /// <summary>
            /// Harmony accessors for private game members: the right-hand item, the placement
            /// status, and the ghost-validity setter.
            /// </summary>
            internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
                AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
            internal static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatus =
                AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
            internal static readonly MethodInfo SetGhostValid =
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        }
    }
}
