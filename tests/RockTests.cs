/*
 * Checks chains over multi-area rocks. The hit that breaks a rock's last area also breaks like
 * rocks nearby. Rocks of another prefab or a higher tier, leviathan rocks and rocks owned by
 * another client are left as they are.
 */
using System.Collections.Generic;
using System.Linq;
using OreExcavation.Example;
using Xunit;

namespace OreExcavation.Tests
{
    public class RockTests : PluginTest
    {
        [Fact]
        public void TheLastHitOnAnArea_BreaksTheRockAndItsLikeNeighbours()
        {
            Deposit[] rocks = Host.BuildRocks(3).ToArray();
            Host.Hit(rocks[0].Pieces[0], Host.PlayerHit(rocks[0].Pieces[0].transform.position));
            Host.RunUntilIdle();
            Assert.Equal(9, PiecesLeft(rocks));

            BreakNearest(rocks);

            Assert.Equal(0, PiecesLeft(rocks));
            Assert.True(rocks.All(r => r.Root == null));
            // 8 is the number of areas broken by the chain: the 9 left after the first hit minus
            // the one area the player broke.
            Assert.Contains("[HUD TopLeft] Copper rock: 8", Output.ToString());
        }

        [Theory]
        [InlineData("other prefab")]
        [InlineData("higher tier")]
        [InlineData("leviathan")]
        public void NeighboursOfAnotherPrefabOrHigherTier_OrOfALeviathan_AreLeftAlone(string neighbourCase)
        {
            List<Deposit> rocks = Host.BuildRocks(2);
            if (neighbourCase == "other prefab")
                rocks[1].Root.name = "TinRock(Clone)";
            else if (neighbourCase == "higher tier")
                rocks[1].Root.GetComponent<MineRock>().m_minToolTier = 1;
            else
                rocks[0].Root.AddComponent<Leviathan>();

            BreakNearest(rocks.ToArray());

            Assert.Equal(0, rocks[0].PiecesLeft);
            Assert.Equal(3, rocks[1].PiecesLeft);
        }

        [Fact]
        public void AHitOnARockThisClientDoesNotOwn_StartsNothing()
        {
            Deposit[] rocks = Host.BuildRocks(2).ToArray();
            // Owner 2 makes the first rock's ZDO belong to another peer. The test then expects all
            // 5 areas of both rocks to stand.
            rocks[0].Root.GetComponent<ZNetView>().GetZDO().m_owner = 2;

            BreakNearest(rocks);

            Assert.Equal(5, PiecesLeft(rocks));
        }
    }
}
