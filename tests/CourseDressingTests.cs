// Tests of the scenery the course modules dress a built course with.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class CourseDressingTests : EngineTest
    {
        /// <summary>
        /// The harbour's yard lays each container stack once: no two stacks stand closer than a
        /// container's length, and no box is laid twice in one place.
        /// </summary>
        [Fact]
        public void HarbourYardLaysEachContainerStackOnce()
        {
            var builder = Built<DocksArea>(1);
            // Yard containers are the 2.6 x 2.6 x 6 boxes, standing upright.
            var crates = Boxes(builder, "Harbor", null)
                .Where(b => Mathf.Abs(b.Diagonal - 7.04f) < 0.05f && Mathf.Abs(b.Height - 2.6f) < 0.05f).ToList();

            Assert.NotEmpty(crates);
            for (int i = 0; i < crates.Count; i++)
                for (int j = i + 1; j < crates.Count; j++)
                {
                    var d = crates[i].Center - crates[j].Center;
                    float across = new Vector2(d.x, d.z).magnitude;
                    Assert.False(across < 4f && (across > 0.01f || Mathf.Abs(d.y) < 2.5f),
                        $"containers overlap at {crates[i].Center} and {crates[j].Center}");
                }
        }

        /// <summary>The rally stage puts a marker board beside some of its bends.</summary>
        [Fact]
        public void RallyStageHasMarkerBoardsAtItsBends()
        {
            var builder = Built<RallyModule>(1);

            Assert.NotEmpty(Boxes(builder, "Rally stage", new Color(1, 0.85f, 0.1f)));
        }

        /// <summary>The stadium's scoreboard panels sit on the board's face toward the oncoming course.</summary>
        [Fact]
        public void StadiumScoreboardPanelsFaceUpTheCourse()
        {
            var builder = Built<StadiumArea>(1);
            var c = builder.Course;
            var board = Assert.Single(Boxes(builder, "Stadium", new Color(0.08f, 0.09f, 0.12f))).Center;
            var panels = Boxes(builder, "Stadium", new Color(1f, 0.8f, 0.2f));
            var near = Enumerable.Range(0, c.Count).OrderBy(i => (c.Points[i] - board).sqrMagnitude).First();

            Assert.Equal(5, panels.Count);
            var offset = panels.Aggregate(Vector3.zero, (sum, p) => sum + p.Center) / panels.Count - board;
            Assert.True(Vector3.Dot(offset, c.Tangents[near]) < -0.5f, "panels sit behind the board");
        }

        /// <summary>
        /// The boxes (24 vertices each) among a module's props, of one colour or of any: centre,
        /// diagonal and height of each.
        /// </summary>
        static List<(Vector3 Center, float Diagonal, float Height)> Boxes(CourseBuilder builder, string module, Color? color)
        {
            var boxes = new List<(Vector3, float, float)>();
            foreach (var filter in builder.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.name != module + " props" || (color != null && !((Color32)color.Value).Equals(
                        (Color32)filter.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"))))
                    continue;
                var v = filter.sharedMesh.vertices;
                for (int i = 0; i + 24 <= v.Length; i += 24)
                {
                    var box = new Bounds(v[i], Vector3.zero);
                    for (int k = 1; k < 24; k++) box.Encapsulate(v[i + k]);
                    float diagonal = Enumerable.Range(i, 24).Max(k => Vector3.Distance(v[i], v[k]));
                    boxes.Add((box.center, diagonal, box.max.y - box.min.y));
                }
            }
            return boxes;
        }
    }
}
