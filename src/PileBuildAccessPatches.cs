/*
 * Keeps piles out of reach while pile access is blocked: access checks fail for unavailable piles,
 * and container loads run inside a scope excluding piles.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using static VanillaPilePlus.PileData;

namespace VanillaPilePlus;

[HarmonyPatch(typeof(Container), nameof(Container.CheckAccess), typeof(long))]
internal static class PileBuildAccessPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Container __instance, ref bool __result)
    {
        if (PileBuildAccess.IsUnavailable(__instance))
            __result = false;
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.Load))]
internal static class PileBuildLoadScopePatch
{
    /// <summary>
    /// VeryHigh priority opens the scope before other Load prefixes such as LoadPatch; the Last
    /// finalizer closes it after them, even when Load throws.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(out PileResourceScope __state) =>
        __state = PileResourceScope.BlockPileAccess ? new PileResourceScope(PileResourceScope.ExcludePiles, false) : null;

    [HarmonyFinalizer, HarmonyPriority(Priority.Last)] private static void Finalizer(PileResourceScope __state) =>
        __state?.Dispose();
}
