/*
 * Gates the opening of managed piles on both the requesting client and the owner. Interaction and
 * owner-side requests need ready, valid storage, a granted response reloads the inventory before
 * vanilla shows it, and closing is only logged.
 */
using HarmonyLib;
using UnityEngine;
using static VanillaPilePlus.PileData;

namespace VanillaPilePlus;

/// <summary>
/// A missing storage or a failed EnsureReady makes Interact return false without vanilla running.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class InteractPatch{private static bool Prefix(Container __instance,ref bool __result){if(!IsManaged(__instance.gameObject))return true;if(__instance.GetComponent<PileStorage>()?.EnsureReady()??false)return true;__result=false;return false;}}
/// <summary>
/// __1 is the grant flag, and a denial passes through to vanilla; on a grant, Load is invoked by
/// reflection, and so through LoadPatch, to rehydrate the inventory before the UI opens, while
/// invalid data skips vanilla so nothing opens.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.RPC_OpenResponse))] internal static class OpenPatch{private static bool Prefix(Container __instance,bool __1){if(!IsManaged(__instance.gameObject))return true;if(!__1){Plugin.Trace("Network open denied (busy/access check): " +__instance.GetComponent<PileStorage>()?.Id);return true;}PileStorage s=__instance.GetComponent<PileStorage>();if(s==null||!s.EnsureReady()||!s.ValidateForLoad())return false;AccessTools.Method(typeof(Container),"Load").Invoke(__instance,null);Plugin.Trace($"Open {s.Id}: {s.Count()} {s.Resource}.");return true;}}
/// <summary>
/// Only the owner checks; on failure it answers requester __0 with a denial instead of running
/// vanilla.
/// </summary>
[HarmonyPatch(typeof(Container),nameof(Container.RPC_RequestOpen))] internal static class RequestOpenPatch{private static bool Prefix(Container __instance,long __0){if(!IsManaged(__instance.gameObject))return true;PileStorage s=__instance.GetComponent<PileStorage>();if(s==null||!s.View.IsOwner())return true;if(s.EnsureReady()&&s.ValidateForLoad())return true;Plugin.Error("Network open refused for invalid managed data: " +s.Id,null);s.View.InvokeRPC(__0,"RPC_OpenResponse",false);return false;}}
[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))] internal static class UsePatch{private static void Postfix(Container __instance,bool __0,bool ___m_inUse){if(!__0&&!___m_inUse&&IsManaged(__instance.gameObject))Plugin.Trace("Closed " +__instance.GetComponent<PileStorage>()?.Id);}}
