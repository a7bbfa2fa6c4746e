/*
 * Restores pile stacks above the item's native maximum while a PileHydration is active, and moves
 * or drops pile contents through PileTransfers when a native transfer is needed. Both AddItem
 * overloads funnel into one validating prefix, and outside hydration they leave vanilla alone.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using static VanillaPilePlus.PileData;
using ItemData = ItemDrop.ItemData;

namespace VanillaPilePlus;

/// <summary>
/// During hydration the empty inventory must receive one stack of the defined prefab at slot zero,
/// sized 1 to Capacity, or this throws. If Capacity fits the native limit vanilla adds it;
/// otherwise, e.g. Capacity 500 over a limit of 50, the item takes the template's shared data and
/// is appended directly, bypassing that limit.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(int), typeof(ItemData), typeof(bool))]
internal static class RestoreExtendedStackPatch{[HarmonyPriority(Priority.VeryHigh)]internal static bool Prefix(Inventory __instance,int __0,ItemData __1,ref bool __result){PileHydration h=PileHydration.Find(__instance);if(h is null)return true;ItemData t=NativeTemplate(h.Definition.ItemPrefab);if(__0!=h.Definition.ItemPrefab.GetStableHashCode()||__1 is null||__1.m_stack<=0||__1.m_stack>h.Capacity||__1.m_gridPos!=Vector2i.zero||__instance.GetAllItems().Count!=0)throw new InvalidDataException("Invalid extended pile stack; original payload retained.");if(h.Capacity<=t.m_shared.m_maxStackSize)return true;__1.m_dropPrefab=ObjectDB.instance.GetItemPrefab(h.Definition.ItemPrefab);__1.m_shared=t.m_shared;NormalizeStoredItem(__1,h.Capacity);__instance.GetAllItems().Add(__1);__result=true;return false;}}
/// <summary>
/// Builds the item from a clone of the native template with each passed field, turning null custom
/// data into an empty dictionary, then applies the same checks.
/// </summary>
[HarmonyPatch(typeof(Inventory),nameof(Inventory.AddItem),typeof(int),typeof(int),typeof(float),typeof(Vector2i),typeof(bool),typeof(int),typeof(int),typeof(long),typeof(string),typeof(Dictionary<string,string>),typeof(int),typeof(bool),typeof(bool),typeof(bool))]
internal static class RestoreExtendedLegacyStackPatch{[HarmonyPriority(Priority.VeryHigh)]private static bool Prefix(Inventory __instance,int __0,int __1,float __2,Vector2i __3,bool __4,int __5,int __6,long __7,string __8,Dictionary<string,string> __9,int __10,bool __11,bool __12,ref bool __result){PileHydration h=PileHydration.Find(__instance);if(h is null)return true;ItemData t=NativeTemplate(h.Definition.ItemPrefab).Clone();t.m_stack=__1;t.m_durability=__2;t.m_gridPos=__3;t.m_equipped=__4;t.m_quality=__5;t.m_variant=__6;t.m_crafterID=__7;t.m_crafterName=__8;t.m_customData=__9??new Dictionary<string,string>();t.m_worldLevel=__10;t.m_pickedUp=__11;t.m_cheated=__12;return RestoreExtendedStackPatch.Prefix(__instance,__0,t,ref __result);}}
/// <summary>
/// __0 is the source; the snapshot lets withdrawals change its list mid-loop, and moves into
/// another pile inventory stay vanilla.
/// </summary>
[HarmonyPatch(typeof(Inventory),nameof(Inventory.MoveAll))] internal static class MoveExtendedPileAllPatch{private static bool Prefix(Inventory __instance,Inventory __0){if(!PileTransfers.NeedsNativeTransfer(__0)||PileStorage.Inventories.ContainsKey(__instance))return true;foreach(ItemData item in __0.GetAllItems().ToArray())PileTransfers.TryWithdraw(__instance,__0,item,item.m_stack,out _);return false;}}
/// <summary>
/// Vanilla dropping is skipped for such piles; only a ready, non-faulted owner drops the contents.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.OnDestroyed))] internal static class DropExtendedPilePatch{private static bool Prefix(Container __instance){if(!IsManaged(__instance.gameObject)||!PileTransfers.NeedsNativeTransfer(__instance.GetInventory()))return true;PileStorage s=__instance.GetComponent<PileStorage>();if(s!=null&&s.Ready&&!s.Faulted&&s.View.IsOwner())PileTransfers.DropContents(__instance.GetInventory(),__instance.transform.position,null);return false;}}
