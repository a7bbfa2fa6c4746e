/*
 * Governs removal of managed piles: removal needs ready storage and no current user, the vanilla
 * build-cost refund is suppressed, and destruction waits on the storage.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using static VanillaPilePlus.PileData;

namespace VanillaPilePlus;

/// <summary>
/// Vanilla's check is skipped entirely, so a pile can be removed even with contents.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.CanBeRemoved))] internal static class ContainerRemovePatch{private static bool Prefix(Container __instance,ref bool __result){if(!IsManaged(__instance.gameObject))return true;PileStorage s=__instance.GetComponent<PileStorage>();__result=s!=null&&s.EnsureReady()&&!__instance.IsInUse();return false;}}
[HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))] internal static class NoBuildRefundPatch{private static bool Prefix(Piece __instance){if(!IsManaged(__instance.gameObject))return true;Plugin.Trace("Suppressed vanilla full-cost refund: " +__instance.GetComponent<PileStorage>()?.Id);return false;}}
/// <summary>
/// Attach covers a piece whose storage is not yet attached; a null storage or a false
/// PrepareDestruction cancels the vanilla destroy.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
internal static class DestructionPatch { [HarmonyPriority(Priority.VeryHigh)] private static bool Prefix(WearNTear __instance) { if (!IsManaged(__instance.gameObject)) return true; PileStorage storage=PileStorage.Attach(__instance.GetComponent<Piece>()); return storage != null && storage.PrepareDestruction(); } }
