/*
 * Ties the pile component into the piece and container lifecycle. Pieces get PileStorage attached
 * on Awake and on placement. Managed containers are reshaped before Container.Awake, bound to
 * their storage afterwards and given no default items. They are saved or loaded only when the
 * storage's validation passes, and a permitted Load runs inside a PileHydration scope that the
 * AddItem patches look up.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using static VanillaPilePlus.PileData;

namespace VanillaPilePlus;

[HarmonyPatch(typeof(Piece),nameof(Piece.Awake))] internal static class PieceAwakePatch{private static void Postfix(Piece __instance){PileStorage.Attach(__instance);}}
[HarmonyPatch(typeof(Piece), nameof(Piece.OnPlaced))] internal static class PlacementPatch{private static void Postfix(Piece __instance){PileStorage.Attach(__instance)?.OnPlaced();}}
/// <summary>
/// Runs before vanilla Awake builds the inventory, so a managed pile becomes a single 1x1 public
/// slot named after its piece, with no defaults or loot prefab; the wooden chest's background is
/// copied only when the scene and that prefab exist.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.Awake))] internal static class ContainerAwakePatch{private static void Prefix(Container __instance){if(!IsManaged(__instance.gameObject))return;__instance.m_width=1;__instance.m_height=1;__instance.m_name=__instance.GetComponent<Piece>().m_name;__instance.m_autoDestroyEmpty=false;__instance.m_checkGuardStone=true;__instance.m_privacy=Container.PrivacySetting.Public;__instance.m_defaultItems=new DropTable();__instance.m_destroyedLootPrefab=null;GameObject chest=ZNetScene.instance?.GetPrefab("piece_chest_wood");Container chestContainer=chest?chest.GetComponent<Container>():null;if(chestContainer!=null)__instance.m_bkg=chestContainer.m_bkg;}private static void Postfix(Container __instance){if(IsManaged(__instance.gameObject))__instance.GetComponent<PileStorage>()?.Bind(__instance);}}
[HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]internal static class NoDefaultItemsPatch{private static bool Prefix(Container __instance)=>!IsManaged(__instance.gameObject);}
/// <summary>
/// A managed container without PileStorage is never saved; Harmony runs the postfix even when the
/// prefix skips Save, so ObserveChange follows every call.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.Save))] internal static class SavePatch{private static bool Prefix(Container __instance)=>!IsManaged(__instance.gameObject)||(__instance.GetComponent<PileStorage>()?.ValidateForSave()??false);private static void Postfix(Container __instance)=>__instance.GetComponent<PileStorage>()?.ObserveChange();}
/// <summary>
/// Load proceeds only for a non-faulted storage that is in use or passes ValidateForLoad, otherwise
/// it returns false without reading data; the finalizer still disposes the hydration scope when
/// Load throws.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.Load))] internal static class LoadPatch{private static bool Prefix(Container __instance,ref bool __result,out PileHydration __state){__state=null;if(!IsManaged(__instance.gameObject))return true;PileStorage s=__instance.GetComponent<PileStorage>();if(s!=null&&!s.Faulted&&(__instance.IsInUse()||s.ValidateForLoad())){__state=PileHydration.Begin(__instance.GetInventory(),s.Definition,s.Capacity);return true;}__result=false;return false;}private static void Postfix(Container __instance,PileHydration __state){__state?.Dispose();__instance.GetComponent<PileStorage>()?.ObserveChange();}[HarmonyFinalizer]private static Exception Finalizer(Exception __exception,PileHydration __state){__state?.Dispose();return __exception;}}
