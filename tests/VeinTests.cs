/*
 * Checks chains through an eight-chunk vein. It covers break order, what each chained chunk costs
 * the player and how the delay between chunks shrinks. It also covers pickaxe protection and the
 * chain stopping when the player walks away.
 */
using OreExcavation.Example;
using UnityEngine;
using Xunit;

namespace OreExcavation.Tests
{
    public class VeinTests : PluginTest
    {
        [Fact]
        public void BreakingOneChunk_BreaksTheRestOfTheVeinOutwardAndChargesEachChunk()
        {
            Deposit vein = Host.BuildVein(8);

            string order = BreakNearest(vein);

            // Pieces are listed in break order: the player's chunk 0, then outward from 1 to 7.
            Assert.Equal("01234567", order);
            Assert.True(vein.Root == null);
            Assert.Contains("[HUD TopLeft] Copper deposit: 7 (1.5s - Antler pickaxe)", Output.ToString());
            // Each of the seven chained chunks costs 0.15 durability and 0.2 stamina and gives
            // 0.12 skill. The time is 7 × 0.22s = 1.54s, shown as 1.5s.
            Assert.Equal(100f - 7 * 0.15f, Player.GetCurrentWeapon().m_durability, 3);
            Assert.Equal(100f - 7 * 0.2f, Player.m_stamina, 3);
            Assert.Equal(7 * 0.12f, Player.GetSkillLevel(Skills.SkillType.Pickaxes), 3);
            Assert.InRange(Time.time, 7 * 0.22f, 7 * 0.22f + 0.06f);
        }

        /// <summary>
        /// Doubling damage from 18 to 36 halves the delay. Tier 2 divides it by 1 + 2 × 0.35 = 1.7,
        /// and skill 50 divides it by 1 + 0.5 × 0.35 = 1.175. The last case would fall below
        /// MinChunkDelay and is held at 0.1.
        /// </summary>
        [Theory]
        [InlineData(18, 0, 0f, 0.22f)]
        [InlineData(36, 0, 0f, 0.11f)]
        [InlineData(18, 2, 0f, 0.22f / 1.7f)]
        [InlineData(18, 0, 50f, 0.22f / 1.175f)]
        [InlineData(1000, 5, 100f, 0.1f)]
        public void ChunkDelay_ShrinksWithDamageTierAndSkill_NeverBelowMinChunkDelay(int damage, int tier, float skill, float delay)
        {
            OreExcavationPlugin.minChunkDelay.Value = 0.1f;
            Player.GetCurrentWeapon().m_shared.m_damages.m_pickaxe = damage;
            Player.GetCurrentWeapon().m_shared.m_toolTier = tier;
            Player.m_skillLevels[Skills.SkillType.Pickaxes] = skill;
            Deposit vein = Host.BuildVein(8);

            BreakNearest(vein);

            Assert.Equal(0, vein.PiecesLeft);
            Assert.InRange(Time.time, 7 * delay, 7 * delay + 0.06f);
        }

        /// <summary>
        /// From 1.3, seven chunks at 0.15 would leave 0.25, so protection holds durability at 1 and
        /// the whole vein breaks. Unprotected, 0.3 runs out at 0 with six chunks standing.
        /// </summary>
        [Theory]
        [InlineData(true, 1.3f, 0, 1f)]
        [InlineData(false, 0.3f, 6, 0f)]
        public void PickaxeProtection_KeepsOneDurability_WithoutItTheChainStopsAtZero(bool protect, float durability, int left, float after)
        {
            OreExcavationPlugin.protectPickaxeFromBreaking.Value = protect;
            Player.GetCurrentWeapon().m_durability = durability;
            Deposit vein = Host.BuildVein(8);

            BreakNearest(vein);

            Assert.Equal(left, vein.PiecesLeft);
            Assert.Equal(after, Player.GetCurrentWeapon().m_durability, 3);
        }

        [Fact]
        public void WalkingAwayFromTheAnchor_StopsTheChain()
        {
            Deposit vein = Host.BuildVein(8);
            Host.HitUntilBroken(Host.NearestPiece(new[] { vein }));
            // This puts the player beyond the 25-unit MaxMaintainDistance, so no chained chunk
            // breaks.
            Player.transform.position = new Vector3(-40f, 0f, 0f);

            Host.RunUntilIdle();

            Assert.Equal(7, vein.PiecesLeft);
        }

        [Fact]
        public void FarthestFirst_BreaksFromTheFarEndInward()
        {
            OreExcavationPlugin.farthestFirst.Value = true;
            Deposit vein = Host.BuildVein(8);

            Assert.Equal("07654321", BreakNearest(vein));
        }
    }
}
