// Tests of what CourseBuilder, CourseRun and LobbyBuilder build and track: tunnel mouth walls,
// lava on a rebuilt course, and the lines of the lobby's ready bays.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class CourseAndLobbyTests : EngineTest
    {
        /// <summary>
        /// The grout behind a tunnel mouth's bricks runs to both ends of the wall, the right end as
        /// well as the left, on an ordinary road width.
        /// </summary>
        [Fact]
        public void TunnelMouthGroutRunsToBothEndsOfTheWall()
        {
            var builder = Built<CavesArea>(1);
            var c = builder.Course;
            int mouth = Enumerable.Range(0, c.Count).First(i => c.Tunnel[i] && !c.Tunnel[c.Wrap(i - 1)]);
            // The front mouth's wall faces back along the road, so its right is the road's left.
            var outward = -c.Tangents[mouth];
            var right = Quaternion.LookRotation(outward, Vector3.up) * Vector3.right;
            var grout = Surfaces.For(SurfaceKind.Concrete, new Color(0.72f, 0.7f, 0.66f));
            var across = builder.GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.sharedMaterial == grout)
                .SelectMany(r => r.GetComponent<MeshFilter>().sharedMesh.vertices)
                .Select(v => v - c.Points[mouth])
                .Where(d => Mathf.Abs(Vector3.Dot(d, outward) - 0.85f) < 0.5f)
                .Select(d => Vector3.Dot(d, right)).ToList();
            Assert.Equal(-across.Min(), across.Max(), 0.01f);
        }

        /// <summary>
        /// The white lines of the ready bays lie on the platform either side of the ready spots,
        /// in a lobby moved away from the origin too.
        /// </summary>
        [Fact]
        public void ReadyBayLinesLieOnThePadBesideTheSpots()
        {
            var lobby = new GameObject("Lobby").AddComponent<LobbyBuilder>();
            lobby.transform.position = new Vector3(40f, 2f, 10f);
            lobby.Build();
            var bays = lobby.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Ready bays");
            var lines = bays.sharedMesh.vertices.Select(bays.transform.TransformPoint).ToList();
            var corner = new Vector3(lines.Min(v => v.x), lines.Min(v => v.y), lines.Min(v => v.z));

            // Spot 4 is the first of the second row: the lowest x and z of all spots.
            Assert.True((corner - (lobby.ReadySpot(4) + new Vector3(-1.81f, 0f, -2.6f))).magnitude < 0.01f,
                corner + " against the spot " + lobby.ReadySpot(4));
        }

        /// <summary>
        /// A run parked on the grid again after its track was rebuilt as a course with a volcano
        /// sees that course's lava: a combat racer driven into it is eliminated.
        /// </summary>
        [Fact]
        public void RunBackOnTheGridOfARebuiltTrackSeesItsLava()
        {
            var track = Built<JungleTrailModule>(1);
            var car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            var run = new CourseRun(track, car, 0) { Combat = true };
            run.Begin();
            run.Update(0.02f);

            track.Build(2, 1, -1, new[] { Array.FindIndex(CourseModules.All, m => m is VolcanoModule) });
            run.ToGrid();
            run.Begin();
            var pool = track.GetComponentsInChildren<LavaPool>().Single();
            var inLava = pool.transform.TransformPoint(new Vector3(pool.Center.x, pool.RoadY[0] - 3f, pool.Center.y));
            car.Body.position += inLava - car.Body.worldCenterOfMass;
            run.Update(0.02f);

            Assert.True(run.Eliminated);
        }
    }
}
