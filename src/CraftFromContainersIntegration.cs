/*
 * When the CraftFromContainers plugin is loaded, Install looks up five static methods on its
 * ContainerIndex type by exact parameter list and return type. It patches them and keeps a
 * delegate to GetSourcesFor. The Prepare prefix opens a PileResourceScope only while pile access
 * is blocked, and the finalizer disposes it. The source, Count and Find postfixes act only while
 * PileResourceScope.ExcludePiles is set. Count and Find then drop the original answer and rebuild
 * it from GetSourcesFor with pile containers filtered out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VanillaPilePlus
{
    // Filters managed piles out of CraftFromContainers' source lookups while pile building
    // excludes them.  If any expected method is missing, every patch installed here is removed.
    internal static class CraftFromContainersIntegration
    {
        /// <summary>
        /// Bound to the resolved GetSourcesFor and used by the Count and Find postfixes; it stays
        /// null when the plugin is absent and is reset to null when installation fails.
        /// </summary>
        private static Func<IEnumerable<string>, List<Container>> _getSources;
        internal static void Install(Harmony harmony)
        {
            // Looks up handlers on this class by name, including private ones, so each patch
            // target can name its handler as a string.
            MethodInfo Handler(string name) =>
                typeof(CraftFromContainersIntegration).GetMethod(name,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            PluginInfo plugin;
            // Without this plugin GUID nothing is patched and the delegate stays null.
            if (!Chainloader.PluginInfos.TryGetValue("local.craftfromcontainers", out plugin))
            {
                return;
            }

            // A pair is added only after its Patch call returns, so the rollback below removes
            // exactly the patches that were applied.
            List<Tuple<MethodBase, MethodInfo>> installed = new List<Tuple<MethodBase, MethodInfo>>();
            void Postfix(MethodInfo target, string name)
            {
                MethodInfo handler = Handler(name);
                harmony.Patch(target, postfix: new HarmonyMethod(handler) { priority = Priority.Last });
                installed.Add(Tuple.Create<MethodBase, MethodInfo>(target, handler));
            }
            try
            {
                // Passing true makes a missing type throw, which sends control to the rollback
                // path.
                Type index = plugin.Instance.GetType().Assembly.GetType("CraftFromContainers.ContainerIndex", true);
                MethodInfo Resolve(string name, Type result, Type[] arguments)
                {
                    MethodInfo method = index.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, arguments, null);
                    // Both the parameter list and the return type must match, so a same-named
                    // method with a different shape is rejected instead of patched with a
                    // mismatched __result.
                    if (method == null || method.ReturnType != result)
                    {
                        throw new MissingMethodException(index.FullName, name);
                    }
                    return method;
                }
                MethodInfo getSourcesFor = Resolve("GetSourcesFor", typeof(List<Container>), new[] { typeof(IEnumerable<string>) });
                MethodInfo getNearby = Resolve("GetNearby", typeof(List<Container>), Type.EmptyTypes);
                MethodInfo count = Resolve("Count", typeof(int), new[] { typeof(string), typeof(int), typeof(bool) });
                MethodInfo find = Resolve("Find", typeof(ItemDrop.ItemData), new[] { typeof(string), typeof(int) });
                MethodInfo prepare = Resolve("Prepare", typeof(void), Type.EmptyTypes);

                _getSources = (Func<IEnumerable<string>, List<Container>>)Delegate.CreateDelegate(
                    typeof(Func<IEnumerable<string>, List<Container>>), getSourcesFor);
                // GetSourcesFor and GetNearby share one postfix because both return
                // List<Container>.
                Postfix(getSourcesFor, "SourcesPostfix");
                Postfix(getNearby, "SourcesPostfix");
                Postfix(count, "CountPostfix");
                Postfix(find, "FindPostfix");
                MethodInfo prepareHandler = Handler("PreparePrefix");
                MethodInfo finalizer = Handler("PrepareFinalizer");
                // The prefix runs first so the scope is open before other prefixes, and the
                // finalizer runs last and still runs when Prepare throws, so the scope is always
                // closed.
                harmony.Patch(prepare, prefix: new HarmonyMethod(prepareHandler) { priority = Priority.First }, finalizer: new HarmonyMethod(finalizer) { priority = Priority.Last });
                // The prefix and finalizer are recorded as separate pairs because Unpatch removes
                // one handler at a time.
                installed.Add(Tuple.Create<MethodBase, MethodInfo>(prepare, prepareHandler));
                installed.Add(Tuple.Create<MethodBase, MethodInfo>(prepare, finalizer));
                Plugin.Log.LogInfo("CraftFromContainers " +
                    plugin.Metadata.Version?.ToString() +
                    ": pile-building source protection available.");
            }
            catch (Exception exception)
            {
                foreach (Tuple<MethodBase, MethodInfo> patch in installed)
                {
                    harmony.Unpatch(patch.Item1, patch.Item2);
                }
                _getSources = null;
                Plugin.Log.LogWarning("CraftFromContainers pile-building protection unavailable: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the finalizer. It is null when
        /// BlockPileAccess is off, which leaves the finalizer nothing to dispose. Otherwise the new
        /// scope keeps the current ExcludePiles value and passes false for the block flag.
        /// </summary>
        private static void PreparePrefix(out PileResourceScope __state)
        {
            __state = PileResourceScope.BlockPileAccess
                ? new PileResourceScope(PileResourceScope.ExcludePiles, false)
                : null;
        }

        private static void PrepareFinalizer(PileResourceScope __state)
        {
            if (__state != null)
            {
                __state.Dispose();
            }
        }

        /// <summary>
        /// Returns a new list that keeps source order. A null input becomes an empty list rather
        /// than null, so callers can enumerate the result directly.
        /// </summary>
        private static List<Container> WithoutPiles(List<Container> sources)
        {
            if (sources == null) return new List<Container>();
            List<Container> result = new List<Container>(sources.Count);
            foreach (Container source in sources)
            {
                if (!PileInventoryRegistry.IsPileContainer(source))
                {
                    result.Add(source);
                }
            }
            return result;
        }

        private static void SourcesPostfix(ref List<Container> __result)
        {
            if (PileResourceScope.ExcludePiles)
            {
                __result = WithoutPiles(__result);
            }
        }

        /// <summary>
        /// __0, __1 and __2 are the item name, quality and flag, forwarded unchanged to
        /// Inventory.CountItems. The original count is replaced by a sum over non-pile sources. For
        /// example, chests holding 20 and 15 Wood next to a pile of 50 give 35. With checked, an
        /// overflow throws instead of wrapping.
        /// </summary>
        private static void CountPostfix(string __0, int __1, bool __2, ref int __result)
        {
            if (!PileResourceScope.ExcludePiles)
            {
                return;
            }
            int total = 0;
            foreach (Container source in WithoutPiles(_getSources(new[] { __0 })))
            {
                Inventory inventory = source == null ? null : source.GetInventory();
                if (inventory != null) total = checked(total + inventory.CountItems(__0, __1, __2));
            }
            __result = total;
        }

        /// <summary>
        /// Returns the first matching item in source order, or null when no non-pile container has
        /// one.
        /// </summary>
        private static void FindPostfix(string __0, int __1, ref ItemDrop.ItemData __result)
        {
            if (!PileResourceScope.ExcludePiles)
            {
                return;
            }
            __result = null;
            foreach (Container source in WithoutPiles(_getSources(new[] { __0 })))
            {
                ItemDrop.ItemData item = source == null || source.GetInventory() == null ? null : source.GetInventory().GetItem(__0, __1, false);
                if (item != null)
                {
                    __result = item;
                    return;
                }
            }
        }
    }
}
