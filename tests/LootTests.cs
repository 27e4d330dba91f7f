/*
 * Checks where drops from chained chunks land. By default they are pooled into a few stacks at the
 * surface anchor. With SurfaceStackLoot off, each chunk drops at its own position.
 */
using System.Linq;
using OreExcavation.Example;
using UnityEngine;
using Xunit;

namespace OreExcavation.Tests
{
    public class LootTests : PluginTest
    {
        [Fact]
        public void ChainedDrops_ArePooledAtTheSurfaceAnchorInStacksNoLargerThanTheMax()
        {
            Deposit vein = Host.BuildVein(20);

            BreakNearest(vein);

            ItemDrop[] copper = Host.DropsOnGround().Where(d => d.m_itemData.m_shared.m_name == "CopperOre").ToArray();
            // Twenty chunks give 40 copper, split into stacks of 30 and 10, and 20 stone, split
            // into 15 and 5.
            Assert.Equal(new[] { 10, 30 }, copper.Select(d => d.m_itemData.m_stack).OrderBy(s => s));
            Assert.All(copper, d => Assert.True(d.transform.position.x < 0f));
            Assert.Equal(new[] { 5, 15 }, Host.DropsOnGround().Where(d => d.m_itemData.m_shared.m_name == "Stone").Select(d => d.m_itemData.m_stack).OrderBy(s => s));
        }

        [Fact]
        public void WithoutSurfaceStacking_EachPieceDropsWhereItStood()
        {
            OreExcavationPlugin.surfaceStackLoot.Value = false;
            Deposit vein = Host.BuildVein(8);
            Vector3[] chunks = vein.Pieces.Select(p => p.transform.position).ToArray();

            BreakNearest(vein);

            ItemDrop[] copper = Host.DropsOnGround().Where(d => d.m_itemData.m_shared.m_name == "CopperOre").ToArray();
            // Eight chunks give 16 separate copper drops. Each lies within 0.1 squared distance,
            // about 0.32 units, of some chunk's position.
            Assert.Equal(16, copper.Length);
            Assert.All(copper, d => Assert.Contains(chunks, c => (c - d.transform.position).sqrMagnitude < 0.1f));
        }
    }
}
