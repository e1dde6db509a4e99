// Tests of the rules decided by the calls mended to meet their callees: the heights that course modules'
// paths arrive at, what a bot's design paints, and rock paint spread without a surface change.
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class CallFormTests : EngineTest
    {
        /// <summary>
        /// Each slope module on the course reaches its own heights and is level again at both of
        /// its ends, so no lead-out has to snap the road back to the course. The test strip is
        /// used because it lays every module; planned courses seldom fit the spiral or the
        /// waterfall.
        /// </summary>
        [Fact]
        public void SlopeModulesReachTheirHeightsAndLevelOut()
        {
            var extremes = new Dictionary<Type, (float low, float high)>
            {
                { typeof(CrestsModule), (1.8f, 2.6f) },
                { typeof(DipModule), (-3.2f, -2.4f) },
                { typeof(WaterfallModule), (20f, 20f) },
                { typeof(VolcanoModule), (20f, 20f) },
                { typeof(SpiralModule), (-24f, -24f) },
            };

            CourseData course = CourseGenerator.GenerateStrip();

            var checkedModules = new List<Type>();
            foreach (var placement in course.Modules)
            {
                if (!extremes.TryGetValue(placement.Module.GetType(), out var expected)) continue;
                int span = course.Wrap(placement.To - placement.From) + 1;
                float peak = 0f;
                for (int k = 0; k < span; k++)
                {
                    float lift = course.Lift[course.Wrap(placement.From + k)];
                    if (Mathf.Abs(lift) > Mathf.Abs(peak)) peak = lift;
                    // The lead-in and lead-out are six samples or more at either end.
                    if (k < 6 || k >= span - 6) Assert.Equal(0f, lift, 3);
                }
                Assert.InRange(peak, expected.low - 0.01f, expected.high + 0.01f);
                checkedModules.Add(placement.Module.GetType());
            }
            Assert.Equal(extremes.Count, checkedModules.Count);
        }

        /// <summary>A bot's car takes the player's paint on its body blocks only.</summary>
        [Fact]
        public void BotDesignPaintsOnlyBoxAndWedgeBlocks()
        {
            var paint = new Color(0.1f, 0.8f, 0.3f);
            var starter = VehicleDesign.Starter();
            var design = LobbyBot.DesignFor(0, paint);

            for (int i = 0; i < design.blocks.Count; i++)
            {
                var block = design.blocks[i];
                bool body = block.type == BlockType.Box || block.type == BlockType.Wedge;
                Assert.Equal(body ? paint : starter.blocks[i].color, block.color);
            }
            Assert.Contains(design.blocks, b => b.type == BlockType.Wedge);
        }

        /// <summary>
        /// Spread rock paint varies over the rock, yet the ground under a wheel still reads as rock.
        /// </summary>
        [Fact]
        public void SpreadRockPaintKeepsItsSurface()
        {
            var at = new Vector3(30f, 0f, -20f);
            var site = new ModuleSite
            {
                Root = new GameObject("Course").transform,
                Placement = new CourseData.Placement { Module = CourseModules.All[0] },
            };
            var rock = new MeshBuild();
            Nature.Rock(rock, at, new Vector3(12f, 5f, 12f), 0f, 3f, Nature.RockPaint);

            var go = site.SpawnNature(rock, "rocks", hueSpread: true);

            Assert.Contains(go.GetComponent<MeshFilter>().sharedMesh.colors, c => c != Nature.RockPaint);
            for (float x = -4f; x <= 4f; x += 2f)
            {
                Assert.True(Physics.Raycast(at + new Vector3(x, 20f, x * 0.5f), Vector3.down, out RaycastHit hit, 40f));
                Assert.Equal(SurfaceType.Concrete, Surface.At(hit));
            }
        }
    }
}
