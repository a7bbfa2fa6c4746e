/*
 * Wraps build requirement checks, piece placement and the HUD's piece info in a PileResourceScope
 * from PileBuildAccess.Begin, and makes unavailable piles report as busy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static VanillaPilePlus.PileData;

namespace VanillaPilePlus;

/// <summary>
/// __0 is the piece in all three targets; the Last-priority finalizer disposes the scope,
/// tolerating null, even when the method throws.
/// </summary>
[HarmonyPatch] internal static class PileBuildResourceScopePatch{private static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Player),nameof(Player.HaveRequirements),new[]{typeof(Piece),typeof(Player.RequirementMode)});yield return AccessTools.Method(typeof(Player),nameof(Player.TryPlacePiece),new[]{typeof(Piece)});yield return AccessTools.Method(typeof(Hud),nameof(Hud.SetupPieceInfo),new[]{typeof(Piece)});}[HarmonyPrefix,HarmonyPriority(Priority.VeryHigh)]private static void Prefix(Piece __0,out PileResourceScope __state)=>__state=PileBuildAccess.Begin(__0);[HarmonyFinalizer,HarmonyPriority(Priority.Last)]private static void Finalizer(PileResourceScope __state)=>__state?.Dispose();}
[HarmonyPatch(typeof(Container),nameof(Container.IsInUse))]
internal static class PileBuildBusyPatch { [HarmonyPriority(Priority.Last)] private static void Postfix(Container __instance,ref bool __result){ if(PileBuildAccess.IsUnavailable(__instance))__result=true;} }
