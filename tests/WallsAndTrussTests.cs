// Tests of the walls CourseBuilder builds along a course's road, and the steel truss
// CoasterSupports stands a coaster's steel lift on.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class WallsAndTrussTests : EngineTest
    {
        /// <summary>
        /// A built course has walls at the edges of its plain road and of the overpass's bridge,
        /// none along the jungle trail (NoWalls), and none where the overpass's bridge crosses
        /// the road below (NoBarrier).
        /// </summary>
        [Fact]
        public void WallsStandWhereTheModulesAllowThem()
        {
            var builder = new GameObject("Course").AddComponent<CourseBuilder>();
            builder.Build(1, 1, -1, new[]
            {
                Array.FindIndex(CourseModules.All, m => m is JungleTrailModule),
                Array.FindIndex(CourseModules.All, m => m is OverpassModule),
            });
            var c = builder.Course;
            int Level(Func<int, bool> where) =>
                Enumerable.Range(0, c.Count).First(i => c.Bank[i] == 0f && where(i));
            int Owned<T>(ModuleFlags flags) where T : CourseModule =>
                Level(i => c.ModuleOf(i) is T && c.Flags[i] == flags);

            Assert.True(Walled(builder, Level(i => c.ModuleAt[i] < 0)));
            Assert.True(Walled(builder, Owned<OverpassModule>(ModuleFlags.Bridge)));
            Assert.False(Walled(builder, Owned<JungleTrailModule>(ModuleFlags.NoWalls | ModuleFlags.Dirt)));
            Assert.False(Walled(builder, Owned<OverpassModule>(ModuleFlags.Bridge | ModuleFlags.NoBarrier)));
        }

        /// <summary>Whether a ray across the road at sample i, either way, meets a wall at the road's edge.</summary>
        private static bool Walled(CourseBuilder builder, int i)
        {
            var c = builder.Course;
            var from = builder.WorldPoint(i) + Vector3.up * 0.3f;
            var right = builder.transform.TransformDirection(c.Right(i));
            float reach = c.Widths[i] * 0.5f + CourseGenerator.WallThickness;
            return new[] { right, -right }.All(way => Physics.RaycastAll(new Ray(from, way), reach)
                .Any(hit => hit.collider.name.StartsWith("Walls")));
        }

        /// <summary>
        /// A wooden coaster with a steel chain lift stands the lift on steel whose legs reach the
        /// ground under the track, and the rest of the coaster has no steel.
        /// </summary>
        [Fact]
        public void SteelLiftStandsOnTrussToTheGround()
        {
            const string save = "{\"name\":\"Truss\",\"coasterType\":\"Wooden\",\"steelLift\":true,"
                + "\"station\":{\"position\":{\"x\":0,\"y\":0,\"z\":0}},\"track\":{\"anchors\":["
                + "{\"position\":{\"x\":0,\"y\":1,\"z\":1.8},\"segment\":{\"type\":\"ChainLift\"}},"
                + "{\"position\":{\"x\":0,\"y\":1,\"z\":2.6}},"
                + "{\"position\":{\"x\":0,\"y\":0.3,\"z\":4}}]}}";
            var layout = CoasterLayout.Load(new TextAsset(save) { name = "Truss test" });
            var mesh = CoasterSupports.Build(layout, p => -0.1f, null);
            var vertices = mesh.vertices;
            var steel = mesh.GetTriangles(CoasterSupports.SteelSlot).Select(t => vertices[t]).ToList();
            var feet = steel.Where(v => v.y < -0.099f).ToList();

            // The lift and the curve after it run along x 0 from the station's end to z 2.6.
            Assert.NotEmpty(feet);
            Assert.All(feet, v => Assert.True(Mathf.Abs(v.x) < 0.3f && v.z > 0.2f));
            Assert.Contains(steel, v => v.y > 0.9f);
            Assert.All(steel, v => Assert.True(v.z < 2.7f));
        }
    }
}
