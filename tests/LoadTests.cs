/*
 * Checks what loading and unloading the plug-in does. After load, the settings file lists every
 * bound setting under four numbered sections, and four game methods carry patches owned by the
 * plug-in's GUID. After unload, no patches remain and breaking a chunk starts no chain.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using OreExcavation.Example;
using Xunit;
using Object = UnityEngine.Object;

namespace OreExcavation.Tests
{
    public class LoadTests : PluginTest
    {
        /// <summary>
        /// Passing the HitData parameter type makes AccessTools.Method pick that Destroy overload.
        /// </summary>
        private static readonly MethodBase[] PatchedMethods =
        {
            AccessTools.Method(typeof(MineRock5), "DamageArea"),
            AccessTools.Method(typeof(MineRock), "RPC_Hit"),
            AccessTools.Method(typeof(Destructible), "Destroy", new[] { typeof(HitData) }),
            AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed"),
        };

        [Fact]
        public void Load_WritesEveryBoundSettingAndPatchesTheFourGameMethods()
        {
            string[] lines = File.ReadAllLines(ConfigFile);
            // Save writes sections in ordinal order, so the numbered headers come out from 1 to 4.
            Assert.Equal(new[] { "[1 - General]", "[2 - Speed & Pickaxe Scaling]", "[3 - Targets]", "[4 - Balance & Loot]" },
                lines.Where(l => l.StartsWith("[")));
            string[] keys =
            {
                "Enabled = true", "IsOn = true", "ToggleKey = Y", "ShowNotifications = true", "ToggleMessage = Ore Excavation: {0}",
                "FarthestFirst = false", "AntlerBaseDelay = 0.22", "MinChunkDelay = 0.02", "SpeedMultiplier = 1",
                "TierSpeedBonus = 0.35", "SkillSpeedBonus = 0.35", "MaxMaintainDistance = 25", "AllowPlainStone = false",
                "AutoDetectModdedOres = true", "ClusterSearchRadius = 10", "ExtraAllowedPrefabs = ", "ExcludedPrefabs = ",
                "SurfaceStackLoot = true", "DurabilityPerChunk = 0.15", "ProtectPickaxeFromBreaking = true",
                "StaminaPerChunk = 0.2", "SkillXpPerChunk = 0.12",
            };
            // Both sides are sorted, so only the set of "Key = value" lines counts, not their
            // order. Empty strings keep a trailing space, e.g. "ExcludedPrefabs = ".
            Assert.Equal(keys.OrderBy(k => k), lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).OrderBy(k => k));
            foreach (MethodBase method in PatchedMethods)
                Assert.Contains(OreExcavationPlugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void Unload_RemovesThePatchesSoABrokenChunkStartsNoChain()
        {
            Deposit vein = Host.BuildVein(4);
            Object.Destroy(Plugin);

            BreakNearest(vein);

            // Only the chunk the player broke is gone: 4 − 1 = 3.
            Assert.Equal(3, vein.PiecesLeft);
            Assert.False(Harmony.HasAnyPatches(OreExcavationPlugin.PluginGuid));
            Assert.DoesNotContain("[HUD TopLeft]", Output.ToString());
        }
    }
}
