/*
 * Gates every way items enter or leave a managed pile inventory, and hooks the building path for
 * partial piles. Prefixes on Inventory's add methods, grid drops and moves look up the pile in
 * PileStorage.Inventories and ask PileRules whether the resource and amount fit. Inventories that
 * are not piles pass through unchanged. These checks refuse any item aimed at a pile slot other
 * than (0,0). The placement patches either rewrite game IL to call into PartialPilePlacement or
 * wrap placement calls with its begin and finish methods. Each transpiler sets a hook flag that
 * stays false, leaving the method untouched, when the expected IL shape is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus;

internal static class InventoryAdmission
{
    /// <summary>
    /// Decides whether an add on inventory may run. It reads the patched method's own arguments, so
    /// one routine serves every AddItem and CanAddItem overload. Inventories that are not piles
    /// always pass.
    /// </summary>
    internal static bool Allows(Inventory inventory,MethodBase method,object[] args)
    {
        if(!PileStorage.Inventories.TryGetValue(inventory,out var pile))return true;
        // Adds made while the pile is hydrating or its container is loading skip every check
        // below.
        if(pile.Hydrating||pile.Container!=null&&PileStorage.Loading(pile.Container))return true;
        if(!pile.CanMutate)return false;
        // amount stays -1 until an int parameter named amount or stack is seen; prefab comes from
        // whichever argument names the item.
        ItemDrop.ItemData item=null;string prefab=null;int amount=-1;
        var parameters=method.GetParameters();
        // Arguments are sorted by runtime type, and parameter names tell which int is which. An
        // ItemData gives item and prefab, a GameObject gives its prefab name, and a leading string
        // is the prefab itself. Any nonzero x, y or Vector2i position refuses the add.
        for(int i=0;i<args.Length;i++)
        {
            string name=parameters[i].Name;
            if(args[i] is ItemDrop.ItemData stack){item=stack;prefab=PileData.ItemName(stack);}
            else if(args[i] is GameObject g)prefab=Utils.GetPrefabName(g.name);
            else if(args[i] is string text&&i==0)prefab=text;
            else if(args[i] is int number){if(name=="amount"||name=="stack")amount=number;if((name=="x"||name=="y")&&number!=0)return false;}
            else if(args[i] is Vector2i position&&(position.x!=0||position.y!=0))return false;
        }
        // With no amount argument, or a zero or negative one, the whole item stack is checked, or
        // 1 when only a name or prefab was given; AddItem with a stack of 20 checks 20.
        if(amount<=0)amount=item!=null?item.m_stack:1;
        // Validate yields the stored count of the resource, which CanInsert weighs against
        // capacity with the incoming prefab and amount. A refusal is traced with those numbers,
        // and any exception marks the pile failed and refuses the add.
        try{int current=PileData.Validate(inventory,pile.Capacity,pile.Resource);bool admitted=PileRules.CanInsert(pile.Resource,prefab,current,amount,pile.Capacity);if(!admitted)Plugin.Trace("Rejected insert into "+pile.Id+": "+prefab+" x"+amount+", stored="+current+"/"+pile.Capacity);return admitted;}
        catch(Exception error){pile.Fail("Admission check failed",error);return false;}
    }
    /// <summary>
    /// A pile that cannot mutate may not be taken from. Moves into a non-pile or within one
    /// inventory are allowed. A move into another pile needs the item present in source and at
    /// least one unit to fit.
    /// </summary>
    internal static bool AllowsMove(Inventory destination,Inventory source,ItemDrop.ItemData item,int amount)
    {
        if(source==null||destination==null||item==null)return false;
        if(PileStorage.Inventories.TryGetValue(source,out var sourcePile)&&!sourcePile.CanMutate)return false;
        if(!PileStorage.Inventories.ContainsKey(destination))return true;
        if(source==destination)return true;
        return source.ContainsItem(item)&&FittingAmount(destination,item,amount)>0;
    }
    /// <summary>
    /// Returns how much of amount may enter destination: all of it for non-pile inventories, 0 for
    /// a null item or a pile that cannot mutate. Otherwise InsertAmount is asked about the lesser
    /// of amount and the stack, so asking 50 from a 30 stack checks 30.
    /// </summary>
    internal static int FittingAmount(Inventory destination,ItemDrop.ItemData item,int amount)
    {
        if(!PileStorage.Inventories.TryGetValue(destination,out var pile))return amount;
        if(item==null||!pile.CanMutate)return 0;
        try{return PileRules.InsertAmount(pile.Resource,PileData.ItemName(item),PileData.Validate(destination,pile.Capacity,pile.Resource),Math.Min(amount,item.m_stack),pile.Capacity);}
        catch(Exception error){pile.Fail("Move admission check failed",error);return 0;}
    }
}
[HarmonyPatch]
internal static class BooleanAdmissionPatch
{
    /// <summary>
    /// Patches every declared AddItem and CanAddItem overload returning bool, whatever its
    /// parameters, since Allows reads arguments generically.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>(m.Name=="AddItem"||m.Name=="CanAddItem")&&m.ReturnType==typeof(bool));
    /// <summary>
    /// A refusal sets the result to false and skips the game method.
    /// </summary>
    [HarmonyPrefix]static bool Prefix(Inventory __instance,MethodBase __originalMethod,object[] __args,ref bool __result){if(InventoryAdmission.Allows(__instance,__originalMethod,__args))return true;__result=false;return false;}
}
[HarmonyPatch]
internal static class ItemAdmissionPatch
{
    /// <summary>
    /// Covers AddItem overloads that return the added item; a refusal returns null, as if nothing
    /// was added.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()=>AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m=>m.Name=="AddItem"&&m.ReturnType==typeof(ItemDrop.ItemData));
    [HarmonyPrefix]static bool Prefix(Inventory __instance,MethodBase __originalMethod,object[] __args,ref ItemDrop.ItemData __result){if(InventoryAdmission.Allows(__instance,__originalMethod,__args))return true;__result=null;return false;}
}
[HarmonyPatch(typeof(InventoryGrid),"DropItem")]
internal static class GridDropPatch
{
    /// <summary>
    /// Parameters are positional: source inventory, dragged item, amount and target grid position.
    /// ___m_inventory is the grid's own inventory, the destination.
    /// </summary>
    [HarmonyPrefix]static bool Prefix(Inventory ___m_inventory,Inventory __0,ItemDrop.ItemData __1,int __2,Vector2i __3,ref bool __result)
    {
        bool destinationIsPile=PileStorage.Inventories.ContainsKey(___m_inventory),sourceIsPile=PileStorage.Inventories.ContainsKey(__0);
        // Drops between two ordinary inventories stay vanilla.
        if(!destinationIsPile&&!sourceIsPile)return true;
        if(__1==null||!InventoryAdmission.AllowsMove(___m_inventory,__0,__1,__2))
        {
            __result=false;
            return false;
        }
        var existing=___m_inventory.GetItemAt(__3.x,__3.y);
        // Dropping onto a slot holding a different kind of item is refused, and a pile takes drops
        // only at (0,0).
        if(existing!=__1&&existing!=null&&!existing.IsSameType(__1)){__result=false;return false;}
        if(destinationIsPile&&(__3.x!=0||__3.y!=0)){__result=false;return false;}
        return true;
    }
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.MoveItemToThis),new[]{typeof(Inventory),typeof(ItemDrop.ItemData)})]
internal static class MoveWholePatch
{
    // The whole-stack overload has no result to set, so a refusal just skips it.
    [HarmonyPrefix]static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1)
    {
        if(__1==null||!InventoryAdmission.AllowsMove(__instance,__0,__1,__1.m_stack))return false;
        if(PileStorage.Inventories.ContainsKey(__instance))
        {
            // A move into a pile is redone through the amount overload at (0,0), where
            // MoveAmountPatch trims it to what fits.
            __instance.MoveItemToThis(__0,__1,__1.m_stack,0,0);
            return false;
        }
        // When TryWithdraw reports it handled the move, the game method is skipped; otherwise it
        // runs.
        return !PileTransfers.TryWithdraw(__instance,__0,__1,__1.m_stack,out _);
    }
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.MoveItemToThis),new[]{typeof(Inventory),typeof(ItemDrop.ItemData),typeof(int),typeof(int),typeof(int)})]
internal static class MoveAmountPatch
{
    // __2 is the requested amount and is rewritten to what fits; __state tells the postfix whether
    // that trimmed it.
    [HarmonyPrefix]static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1,ref int __2,int __3,int __4,ref bool __result,out bool __state)
    {
        __state=false;
        if(__1==null||!InventoryAdmission.AllowsMove(__instance,__0,__1,__2)){__result=false;return false;}
        if(PileStorage.Inventories.ContainsKey(__instance))
        {
            if(__3!=0||__4!=0){__result=false;return false;}
            // Asking 40 from a 40 stack when only 25 fit sets __2 to 25 and __state to true.
            int requested=Math.Min(__2,__1.m_stack),fitting=InventoryAdmission.FittingAmount(__instance,__1,__2);
            if(fitting<=0){__result=false;return false;}
            __state=fitting<requested;__2=fitting;
        }
        // TryWithdraw gets the possibly trimmed amount; if it handles the move, its result is
        // returned and the game method skipped.
        if(PileTransfers.TryWithdraw(__instance,__0,__1,__2,out var moved,__3,__4)){__result=moved;return false;}
        return true;
    }
    // A trimmed move reports false even if the units that fit moved. Harmony runs postfixes after
    // a skipping prefix too, so this also overrides TryWithdraw's result.
    [HarmonyPostfix]static void Postfix(bool __state,ref bool __result){if(__state)__result=false;}
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.StackAll))]
internal static class StackAllPatch
{
    /// <summary>
    /// StackAll into a pile moves nothing and reports 0.
    /// </summary>
    [HarmonyPrefix]static bool Prefix(Inventory __instance,ref int __result){if(!PileStorage.Inventories.ContainsKey(__instance))return true;__result=0;return false;}
}
[HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")]
internal static class PartialPileInventoryShortcutPatch
{
    [HarmonyPrefix][HarmonyPriority(Priority.First)]
    static bool Prefix(InventoryGui __instance,InventoryGrid __0,ItemDrop.ItemData __1,InventoryGrid.Modifier __3,ItemDrop.ItemData ___m_dragItem)
    {
        // Only the placement shortcut with the left mouse button as its main key, on an item in
        // the local player's own inventory with nothing being dragged, arms partial placement.
        // Every other case runs the usual handler.
        if(__3!=InventoryGrid.Modifier.Select||___m_dragItem!=null||!PartialPilePlacement.IsSupported(__1)||Plugin.PlacementShortcut.Value.MainKey!=KeyCode.Mouse0||!PileInteraction.ShortcutHeld()||Player.m_localPlayer==null||__0.GetInventory()!=Player.m_localPlayer.GetInventory())return true;
        PartialPilePlacement.Arm(__instance,__0,__1);
        return false;
    }
}
[HarmonyPatch(typeof(InventoryGrid),"CreateItemTooltip",new[]{typeof(ItemDrop.ItemData),typeof(UITooltip)})]
internal static class PartialPileInventoryHintPatch
{
    // Adds the pile hint after the game has built an item tooltip.
    [HarmonyPostfix]static void Postfix(InventoryGrid __instance,ItemDrop.ItemData __0,UITooltip __1)=>PileInteraction.AddInventoryHint(__instance,__0,__1);
}
/// <summary>
/// The player's controls are read every frame; after a placement the attack input is cleared until
/// the button is released.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.SetControls))]
internal static class PartialPileAttackInputPatch
{
    [HarmonyPostfix]static void Postfix(Player __instance)=>PartialPilePlacement.SuppressAttackInput(__instance);
}
[HarmonyPatch(typeof(Player),nameof(Player.HaveRequirements),new[]{typeof(Piece),typeof(Player.RequirementMode)})]
internal static class PartialPileRequirementsPatch
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Exactly two loads of Requirement.m_amount are expected; any other count disables partial
        // piles and returns the method unchanged.
        var sourceList=instructions.ToList();
        var amountField=typeof(Piece.Requirement).GetField("m_amount");
        PartialPilePlacement.RequirementsHook=sourceList.Count(i=>i.LoadsField(amountField))==2;
        if(!PartialPilePlacement.RequirementsHook){Plugin.Error("Partial piles disabled: requirement API changed.",null);return sourceList;}
        var copy=new List<CodeInstruction>();
        foreach(var instruction in sourceList)
        {
            if(!instruction.LoadsField(amountField))copy.Add(instruction);
            else{
                // Each m_amount load becomes a call to RequirementAmount with the Requirement
                // already on the stack, the player and the piece. The game then checks the amount
                // that call returns. Labels and exception blocks move to the first new instruction
                // so branches into the old load still land.
                copy.Add(new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction));
                copy.Add(new CodeInstruction(OpCodes.Ldarg_1));
                copy.Add(new CodeInstruction(OpCodes.Call,typeof(PartialPilePlacement).GetMethod("RequirementAmount",BindingFlags.Static|BindingFlags.NonPublic)));
            }
        }
        return copy;
    }
    [HarmonyPostfix]
    static void Postfix(Player __instance,Piece __0,ref bool __result)=>__result&=PartialPilePlacement.ExtraRequirements(__instance,__0);
}
[HarmonyPatch(typeof(Piece.Requirement),nameof(Piece.Requirement.GetAmount))]
internal static class PartialPileRequirementDisplayPatch
{
    [HarmonyPostfix]
    static void Postfix(Piece.Requirement __instance,ref int __result)=>__result=PartialPilePlacement.DisplayAmount(__instance,__result);
}
[HarmonyPatch(typeof(Player),"UpdatePlacement")]
internal static class PartialPilePlacementFramePatch
{
    [HarmonyPrefix][HarmonyPriority(Priority.First)]
    static void Prefix(Player __instance,out PartialPilePlacement.Frame __state)=>__state=PartialPilePlacement.BeginFrame(__instance);
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception,PartialPilePlacement.Frame __state){PartialPilePlacement.EndFrame(__state);return __exception;}
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var copy=instructions.ToList();var consume=typeof(Player).GetMethod("ConsumeResources");
        PartialPilePlacement.ConsumptionHook=copy.Count(i=>i.Calls(consume))==1;
        // FindIndex finds that single ConsumeResources call, and the piece load is expected five
        // instructions before it.
        int targetIndex=copy.FindIndex(i=>i.Calls(consume));
        var field=typeof(Piece).GetField("m_resources");int pieceIndex=targetIndex-5;
        // The call must follow an ldloc of the piece local, its m_resources field and three
        // integer constants, filling pieceIndex through pieceIndex+4. Any mismatch disables the
        // hook and leaves the method as is.
        PartialPilePlacement.ConsumptionHook&=pieceIndex>=0&&copy[pieceIndex+1].LoadsField(field)&&(copy[pieceIndex].opcode==OpCodes.Ldloc||copy[pieceIndex].opcode==OpCodes.Ldloc_S||copy[pieceIndex].opcode==OpCodes.Ldloc_0||copy[pieceIndex].opcode==OpCodes.Ldloc_1||copy[pieceIndex].opcode==OpCodes.Ldloc_2||copy[pieceIndex].opcode==OpCodes.Ldloc_3)&&copy.Skip(pieceIndex+2).Take(3).All(i=>i.opcode.Name.StartsWith("ldc.i4",StringComparison.Ordinal));
        if(!PartialPilePlacement.ConsumptionHook){Plugin.Error("Partial piles disabled: placement consumption API changed.",null);return copy;}
        // A fresh load of the same local goes just before the call and takes over its labels and
        // blocks. The call is redirected to Consume, which receives the original arguments
        // followed by the piece.
        var loadPiece=new CodeInstruction(copy[pieceIndex].opcode,copy[pieceIndex].operand).MoveLabelsFrom(copy[targetIndex]).MoveBlocksFrom(copy[targetIndex]);
        copy[targetIndex].opcode=OpCodes.Call;copy[targetIndex].operand=typeof(PartialPilePlacement).GetMethod("Consume",BindingFlags.Static|BindingFlags.NonPublic);
        copy.Insert(targetIndex,loadPiece);
        return copy;
    }
}
[HarmonyPatch(typeof(Player),"TryPlacePiece")]
internal static class PartialPileTryPlacePatch
{
    [HarmonyPrefix][HarmonyPriority(Priority.First)]
    static bool Prefix(Player __instance,Piece __0,ref bool __result){if(PartialPilePlacement.BeforeTryPlace(__instance,__0))return true;__result=false;return false;}
    [HarmonyFinalizer]
    static Exception Finalizer(Player __instance,Piece __0,ref bool __result,Exception __exception)=>PartialPilePlacement.FinishTryPlace(__instance,__0,ref __result,__exception);
}
[HarmonyPatch(typeof(Player),"PlacePiece")]
internal static class PartialPileSpawnPatch
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source=instructions.ToList();
        // Picks the generic Instantiate(T, Vector3, Quaternion) closed over GameObject; exactly
        // one such call must appear in PlacePiece.
        var instantiate=typeof(UnityEngine.Object).GetMethods().Single(m=>m.Name==nameof(UnityEngine.Object.Instantiate)&&m.IsGenericMethodDefinition&&m.GetParameters().Length==3&&m.GetParameters()[1].ParameterType==typeof(Vector3)&&m.GetParameters()[2].ParameterType==typeof(Quaternion)).MakeGenericMethod(typeof(GameObject));
        PartialPilePlacement.SpawnHook=source.Count(i=>i.Calls(instantiate))==1;
        if(!PartialPilePlacement.SpawnHook){Plugin.Error("Partial piles disabled: native spawn API changed.",null);return source;}
        var copy=new List<CodeInstruction>();
        foreach(var instruction in source)
        {
            if(!instruction.Calls(instantiate))copy.Add(instruction);
            else{
                // The player is pushed after prefab, position and rotation, so
                // PartialPilePlacement.Instantiate receives all four and its return stands in for
                // the spawned object.
                copy.Add(new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction));
                copy.Add(new CodeInstruction(OpCodes.Call,typeof(PartialPilePlacement).GetMethod("Instantiate",BindingFlags.Static|BindingFlags.NonPublic)));
            }
        }
        return copy;
    }
}
[HarmonyPatch(typeof(Player),"UpdatePlacementGhost")]
internal static class PartialPileGhostPatch
{
    [HarmonyPostfix]
    static void Postfix(Player __instance,GameObject ___m_placementGhost)=>PartialPilePlacement.RefreshGhost(__instance,___m_placementGhost);
}
