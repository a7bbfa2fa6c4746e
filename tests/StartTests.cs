/*
 * Checks startup after World.Fresh. Every plugin class marked [HarmonyPatch] must own an applied
 * patch under Plugin.Guid. The three placement hooks must be active, and both console commands
 * must be registered.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace VanillaPilePlus.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchAndTheThreePlacementHooks()
        {
            World.Fresh();
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == Plugin.Guid).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.NotEmpty(classes);
            Assert.All(classes, type => Assert.Contains(type, applied));
            Assert.True(PartialPilePlacement.RequirementsHook && PartialPilePlacement.SpawnHook && PartialPilePlacement.ConsumptionHook);
            // The conversion command is looked up in lower case, the form its key takes in
            // Terminal.commands.
            Assert.True(Terminal.commands.ContainsKey("vpp_status") && Terminal.commands.ContainsKey("convertmanagedpilesbacktovanilla"));
        }
    }
}
