// A plain stand-in for the third-party CraftFromContainers mod, written for this project (not that
// mod's code): a plug-in whose container index finds the containers near the local player that it
// may use, and counts and finds crafting resources in them.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("local.craftfromcontainers", "CraftFromContainers", "1.0.0")]
    public class CraftFromContainersPlugin : BaseUnityPlugin { }

    public static class ContainerIndex
    {
        private const float Range = 20f;

        /// <summary>Loads every nearby container's inventory from its saved data, before a craft reads them.</summary>
        public static void Prepare()
        {
            foreach (Container container in GetNearby()) container.Load();
        }

        /// <summary>Containers within range of the local player that are free and open to them.</summary>
        public static List<Container> GetNearby()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return new List<Container>();
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c.enabled && Vector3.Distance(c.transform.position, player.transform.position) <= Range && !c.IsInUse() && c.CheckAccess(player.GetPlayerID()))
                .ToList();
        }

        /// <summary>Nearby containers holding any of the named items.</summary>
        public static List<Container> GetSourcesFor(IEnumerable<string> names)
            => GetNearby().Where(c => names.Any(name => c.GetInventory().CountItems(name) > 0)).ToList();

        public static int Count(string name, int quality, bool matchWorldLevel)
            => GetSourcesFor(new[] { name }).Sum(c => c.GetInventory().CountItems(name, quality, matchWorldLevel));

        public static ItemDrop.ItemData Find(string name, int quality)
            => GetSourcesFor(new[] { name }).Select(c => c.GetInventory().GetItem(name, quality, false)).FirstOrDefault(i => i != null);
    }
}
