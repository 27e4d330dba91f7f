/*
 * Checks chains over destructible nodes. One destroyed node takes down its like neighbours, one
 * per delay. Neighbours above the pickaxe's tier, neighbours that spawn something when destroyed
 * and built pieces are skipped. Destroys done by the chain itself do not start new chains.
 */
using System.Collections.Generic;
using System.Linq;
using OreExcavation.Example;
using UnityEngine;
using Xunit;

namespace OreExcavation.Tests
{
    public class NodeTests : PluginTest
    {
        [Fact]
        public void DestroyingOneNode_DestroysItsLikeNeighboursOneByOne()
        {
            Deposit[] nodes = Host.BuildNodes(5).ToArray();

            BreakNearest(nodes);

            Assert.Equal(0, PiecesLeft(nodes));
            // 4 counts the chained nodes beyond the one the player broke, and 1.3s is about 4 ×
            // 0.33s.
            Assert.Contains("[HUD TopLeft] Tin: 4 (1.3s - Antler pickaxe)", Output.ToString());
            // The 4 chained drops are pooled at the anchor, where the origin's own drop merges into them.
            Assert.Equal(new[] { 5 }, Host.DropsOnGround().Where(d => d.m_itemData.m_shared.m_name == "TinOre").Select(d => d.m_itemData.m_stack));
            // Each node waits 1.75 times the delay of a 30-health chunk: 0.22 × 30/35 × 1.75 = 0.33s.
            Assert.InRange(Time.time, 4 * 0.33f, 4 * 0.33f + 0.1f);
        }

        [Theory]
        [InlineData("higher tier")]
        [InlineData("spawns when destroyed")]
        [InlineData("built piece")]
        public void NeighboursAboveTheTier_ThatSpawnSomething_OrBuilt_AreLeftStanding(string neighbourCase)
        {
            List<Deposit> nodes = Host.BuildNodes(3);
            GameObject neighbour = nodes[1].Root;
            if (neighbourCase == "higher tier")
                neighbour.GetComponent<Destructible>().m_minToolTier = 1;
            else if (neighbourCase == "spawns when destroyed")
                neighbour.GetComponent<Destructible>().m_spawnWhenDestroyed = new GameObject("Rubble");
            else
                neighbour.AddComponent<Piece>();

            BreakNearest(nodes.ToArray());

            // The skipped middle node stands while the node beyond it still falls, so a skipped
            // neighbour does not end the chain.
            Assert.Equal(1, nodes[1].PiecesLeft);
            Assert.Equal(0, nodes[2].PiecesLeft);
        }

        [Fact]
        public void TheChainsOwnDestroys_StartNoSecondChain()
        {
            OreExcavationPlugin.clusterSearchRadius.Value = 2f;
            Deposit[] nodes = Host.BuildNodes(4).ToArray();

            BreakNearest(nodes);

            // The expected 0, 0, 1, 1 depends on the second node's destroy, done by the chain, not
            // searching again from its own position within the 2-unit radius.
            Assert.Equal(new[] { 0, 0, 1, 1 }, nodes.Select(n => n.PiecesLeft));
        }
    }
}
