/*
 * When ZenHoverItem is loaded, Install finds the parameterless instance GetHoverText on its
 * StaticHover MonoBehaviour and adds a first-priority prefix to it. Before patching, the type and
 * method are checked for the expected shape. A failed check or patch is logged as a warning, and
 * any prefix that may have been added is removed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus
{
    // For objects backed by registered pile inventories, ZenHoverItem's hover text is replaced
    // by the container's own live hover text; all other objects keep ZenHoverItem's behaviour.
    internal static class ZenHoverItemIntegration
    {
        private const string PluginGuid = "ZenDragon.ZenHoverItem";

        internal static void Install(Harmony harmony)
        {
            PluginInfo plugin;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out plugin)) return;
            MethodInfo original = null;
            // The handler is resolved outside the try block so the rollback can name it when
            // unpatching.
            MethodInfo handler = AccessTools.Method(typeof(ZenHoverItemIntegration), nameof(HoverTextPrefix));
            try
            {
                original = ResolveHoverText(plugin.Instance.GetType().Assembly);
                harmony.Patch(original, prefix: new HarmonyMethod(handler) { priority = Priority.First });
                Plugin.Log?.LogInfo("ZenHoverItem " + plugin.Metadata.Version?.ToString() +
                    ": managed piles use container hover text and live inventory icons.");
            }
            catch (Exception ex)
            {
                // original is set only after resolution succeeds, so unpatching is tried only when
                // Patch may have run. A rollback failure gets its own warning.
                if (original != null)
                {
                    try { harmony.Unpatch(original, handler); }
                    catch (Exception rollback) { Plugin.Log?.LogWarning("ZenHoverItem compatibility rollback failed: " + rollback.Message); }
                }
                Plugin.Log?.LogWarning("ZenHoverItem pile hover compatibility unavailable: " + ex.Message);
            }
        }

        private static MethodInfo ResolveHoverText(Assembly assembly)
        {
            Type behavior = assembly.GetType("ZenHoverItem.HoverText.StaticHover", true);
            if (!typeof(MonoBehaviour).IsAssignableFrom(behavior))
            {
                throw new InvalidOperationException("ZenHoverItem StaticHover is not a MonoBehaviour.");
            }
            // DeclaredOnly ignores inherited methods. The method must take no parameters, return
            // string, and be neither abstract nor generic.
            const BindingFlags exact = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodInfo method = behavior.GetMethod("GetHoverText", exact, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType != typeof(string) || method.IsAbstract || method.ContainsGenericParameters)
            {
                throw new MissingMethodException(behavior.FullName, "string GetHoverText()");
            }
            return method;
        }

        /// <summary>
        /// __instance can be typed as Component because the patched type was checked to be a
        /// MonoBehaviour. Returning false skips ZenHoverItem's method and uses the container's own
        /// hover text.
        /// </summary>
        private static bool HoverTextPrefix(Component __instance, ref string __result)
        {
            Container container = __instance.GetComponent<Container>();
            if (!PileInventoryRegistry.IsPileContainer(container)) return true;
            __result = container.GetHoverText();
            return false;
        }
    }
}
