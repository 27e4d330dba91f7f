/*
 * Checks which deposits and hits may start a chain. Every case uses a four-chunk vein, so 3 pieces
 * left means only the player's chunk broke, and 0 means the chain took the rest. Settings are
 * changed before the vein is built and hit.
 */
using OreExcavation.Example;
using UnityEngine;
using Xunit;

namespace OreExcavation.Tests
{
    public class TargetRuleTests : PluginTest
    {
        /// <summary>
        /// Builds a four-chunk vein whose drop table holds just one item of the given name, with
        /// its teleportable flag and item type set. This lets the drop-based ore rules be tested on
        /// their own.
        /// </summary>
        private static Deposit VeinDropping(string itemName, bool teleportable = false, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            Deposit vein = Host.BuildVein(4);
            GameObject item = Host.ItemPrefab(itemName, 50);
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_teleportable = teleportable;
            shared.m_itemType = type;
            vein.Root.GetComponent<MineRock5>().m_dropItems = Host.Drops((item, 1));
            return vein;
        }

        /// <summary>
        /// Cases, in order. Blanks and empty entries in the list are ignored. Matching ignores
        /// case, and an exclusion beats the same name being allowed. An exclusion of "CopperVein"
        /// still holds for a vein renamed "CopperVein_frac(Clone)". Allowing another prefab leaves
        /// copper's own detection in place.
        /// </summary>
        [Theory]
        [InlineData(" , CopperVein ,,", "", 3)]
        [InlineData("copperVein", "CopperVein", 3)]
        [InlineData("CopperVein", "", 3, "CopperVein_frac(Clone)")]
        [InlineData("", "OtherVein", 0)]
        public void ExcludedPrefabs_WinOverExtraAllowedPrefabs(string excluded, string allowed, int left, string veinName = null)
        {
            OreExcavationPlugin.excludedPrefabs.Value = excluded;
            OreExcavationPlugin.extraAllowedPrefabs.Value = allowed;
            Deposit vein = Host.BuildVein(4);
            vein.Root.name = veinName ?? vein.Root.name;

            BreakNearest(vein);

            Assert.Equal(left, vein.PiecesLeft);
        }

        [Fact]
        public void ExtraAllowedPrefabs_AllowADepositWhateverItDrops()
        {
            OreExcavationPlugin.extraAllowedPrefabs.Value = "CopperVein";
            Deposit vein = VeinDropping("Wood", teleportable: true);

            BreakNearest(vein);

            Assert.Equal(0, vein.PiecesLeft);
        }

        [Theory]
        [InlineData(false, 3)]
        [InlineData(true, 0)]
        public void PlainStone_QualifiesOnlyWithAllowPlainStone(bool allow, int left)
        {
            OreExcavationPlugin.allowPlainStone.Value = allow;
            Deposit vein = VeinDropping("Stone");

            BreakNearest(vein);

            Assert.Equal(left, vein.PiecesLeft);
        }

        /// <summary>
        /// MythrilOre qualifies though teleportable, but only with detection on. Moonstone
        /// qualifies as a non-teleportable material, but not once it is teleportable.
        /// </summary>
        [Theory]
        [InlineData("MythrilOre", true, true, 0)]
        [InlineData("MythrilOre", true, false, 3)]
        [InlineData("Moonstone", false, true, 0)]
        [InlineData("Moonstone", true, true, 3)]
        public void ModdedOres_AreDetectedByNameOrAsNonTeleportableMaterial_OnlyWithAutoDetect(string item, bool teleportable, bool detect, int left)
        {
            OreExcavationPlugin.autoDetectModdedOres.Value = detect;
            Deposit vein = VeinDropping(item, teleportable);

            BreakNearest(vein);

            Assert.Equal(left, vein.PiecesLeft);
        }

        [Theory]
        [InlineData("structural hit")]
        [InlineData("another character")]
        [InlineData("mod disabled")]
        [InlineData("built piece")]
        public void OnlyTheLocalPlayersPickaxeHitOnANaturalDeposit_StartsAChain(string hitCase)
        {
            Deposit vein = Host.BuildVein(4);
            GameObject chunk = vein.Pieces[0];
            HitData hit = Host.PlayerHit(chunk.transform.position);
            if (hitCase == "structural hit")
                hit.m_hitType = HitData.HitType.Structural;
            else if (hitCase == "another character")
                hit.SetAttacker(new GameObject("Greydwarf").AddComponent<Character>());
            else if (hitCase == "mod disabled")
                OreExcavationPlugin.modEnabled.Value = false;
            else
                vein.Root.AddComponent<Piece>();

            // The test relies on two hits breaking the chunk, which the next assertion checks, so
            // the cases differ only in whether a chain follows.
            Host.Hit(chunk, hit);
            Host.Hit(chunk, hit);
            Host.RunUntilIdle();

            Assert.True(Deposit.IsBroken(chunk));
            Assert.Equal(3, vein.PiecesLeft);
        }
    }
}
