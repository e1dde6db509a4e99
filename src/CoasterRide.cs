/*
 * Copies a layout's centreline points and up vectors, stores the running arc length at each point,
 * and builds cars that all share one hull mesh and one seat mesh. One distance value tracks the
 * front car, and every other car is placed a fixed spacing behind it. The speed comes from how far
 * the front car sits below a height just over the highest point. When the last car finishes a lap,
 * the train snaps back to the start and waits again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Runs a train of cars along a layout's curve and holds it at the station after each lap.
    /// </summary>
    public class CoasterRide : MonoBehaviour
    {
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<Vector3> ups = new List<Vector3>();
        /// <summary>
        /// distances[i] is the path length from points[0] to points[i]. The list never decreases,
        /// and its last entry is the loop length. Sample reads ups at the same indices, so ups
        /// needs at least as many entries as points.
        /// </summary>
        private readonly List<float> distances = new List<float>();
        private readonly List<Transform> cars = new List<Transform>();
        private float spacing;
        private float top;
        private float distance;
        private float wait;

        private const float Gravity = 9.81f;
        private const float Crawl = 4.5f;
        private const float StationWait = 5f;

        public static CoasterRide Attach(GameObject root, CoasterLayout layout)
        {
            CoasterRide ride = root.AddComponent<CoasterRide>();
            ride.points.AddRange(layout.Points);
            ride.ups.AddRange(layout.Ups);
            float travelled = 0f;
            ride.top = float.MinValue;
            for (int i = 0; i < ride.points.Count; i++)
            {
                if (i > 0)
                {
                    travelled += Vector3.Distance(ride.points[i - 1], ride.points[i]);
                }
                ride.distances.Add(travelled);
                ride.top = Mathf.Max(ride.top, ride.points[i].y);
            }
            // The extra 1.5 units keep the speed above zero at the highest point: sqrt(2 * 9.81 *
            // 1.5) * 0.9 is about 4.88, which is just above Crawl.
            ride.top += 1.5f;
            ride.spacing = Mathf.Max(1.5f, layout.CarSpacing);
            ride.BuildCars(layout);
            // Starting the front car at (cars - 1) * spacing puts the last car at distance 0. For
            // example, 4 cars at spacing 3 start the front car at 9.
            ride.distance = (Mathf.Max(1, layout.Cars) - 1) * ride.spacing;
            ride.wait = StationWait;
            // Sampling needs two points, as in Update; with fewer the cars stay where they were made.
            if (ride.points.Count >= 2) ride.Place();
            return ride;
        }

        private void BuildCars(CoasterLayout layout)
        {
            float carLength = Mathf.Max(1.5f, spacing * 0.85f);
            // An inverted layout flips the hull and seat offsets to the other side of the track.
            float down = layout.Inverted ? -1f : 1f;
            MeshBuild hull = new MeshBuild();
            hull.Box(new Vector3(0f, down * 0.75f, 0f), Quaternion.identity, new Vector3(1.9f, 0.9f, carLength));
            MeshBuild seats = new MeshBuild();
            for (int seat = 0; seat < 2; seat++)
            {
                // With carLength 3, the two seats sit at z = -1.5 + 3 * 0.35 = -0.45 and z = -1.5
                // + 3 * 0.8 = 0.9.
                seats.Box(new Vector3(0f, down * 1.45f, -carLength * 0.5f + carLength * (0.35f + seat * 0.45f)),
                    Quaternion.identity, new Vector3(1.7f, 0.9f, 0.25f));
            }
            Mesh hullMesh = hull.ToMesh("Coaster car", true);
            Mesh seatMesh = seats.ToMesh("Coaster seats", true);
            Material shell = Surfaces.For(layout.CartColor);
            Material cushion = Surfaces.For(Color.Lerp(layout.CartColor, Color.black, 0.5f));
            int count = Mathf.Max(1, layout.Cars);
            for (int i = 0; i < count; i++)
            {
                GameObject car = new GameObject("Car " + (i + 1));
                car.transform.SetParent(transform, false);
                car.AddComponent<MeshFilter>().sharedMesh = hullMesh;
                car.AddComponent<MeshRenderer>().sharedMaterial = shell;
                GameObject bench = new GameObject("Seats");
                bench.transform.SetParent(car.transform, false);
                bench.AddComponent<MeshFilter>().sharedMesh = seatMesh;
                bench.AddComponent<MeshRenderer>().sharedMaterial = cushion;
                cars.Add(car.transform);
            }
        }

        private float Length
        {
            get { return distances[distances.Count - 1]; }
        }

        /// <summary>Position and banked orientation at any distance, looping past either end.</summary>
        private void Sample(float d, out Vector3 position, out Vector3 up, out Vector3 forward)
        {
            float length = Length;
            // The double modulo maps negative distances into the loop. With length 100, a distance
            // of -10 gives -10 % 100 = -10, then (-10 + 100) % 100 = 90.
            d = ((d % length) + length) % length;
            int segment = 0;
            int high = distances.Count - 1;
            // The search keeps distances[segment] <= d and narrows the range until segment and
            // high are neighbouring points that bracket d.
            while (high - segment > 1)
            {
                int mid = (segment + high) / 2;
                if (distances[mid] <= d)
                {
                    segment = mid;
                }
                else
                {
                    high = mid;
                }
            }
            float along = Mathf.InverseLerp(distances[segment], distances[high], d);
            position = Vector3.Lerp(points[segment], points[high], along);
            up = Vector3.Slerp(ups[segment], ups[high], along);
            forward = points[high] - points[segment];
            // Coincident points would give a zero forward vector, which LookRotation cannot use,
            // so a fixed axis stands in.
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = Vector3.forward;
            }
        }

        private void Place()
        {
            for (int i = 0; i < cars.Count; i++)
            {
                Vector3 position;
                Vector3 up;
                Vector3 forward;
                // Car i trails the front car by i * spacing; Sample wraps any negative result to
                // the end of the loop.
                Sample(distance - i * spacing, out position, out up, out forward);
                cars[i].localPosition = position;
                cars[i].localRotation = Quaternion.LookRotation(forward, up);
            }
        }

        private void Update()
        {
            if (points.Count < 2)
            {
                return;
            }
            // During the station wait the distance is frozen, and the cars keep their last
            // placement.
            if (wait > 0f)
            {
                wait -= Time.deltaTime;
                return;
            }

            Vector3 position;
            Vector3 up;
            Vector3 forward;
            Sample(distance, out position, out up, out forward);
            // The speed follows energy conservation, scaled by 0.9 and floored at Crawl. At 20
            // units below top, sqrt(2 * 9.81 * 20) * 0.9 is about 17.8.
            float speed = Mathf.Max(Crawl, Mathf.Sqrt(Mathf.Max(0f, 2f * Gravity * (top - position.y))) * 0.9f);

            float before = distance;
            distance += speed * Time.deltaTime;
            float lead = (cars.Count - 1) * spacing;
            // A lap ends when the last car, not the front one, crosses a multiple of Length. The
            // snap then puts the last car exactly at the start, matching the opening placement;
            // Sample folds any distance into the loop, so no lap count is kept.
            if (Mathf.Floor((before - lead) / Length) != Mathf.Floor((distance - lead) / Length))
            {
                // The train completed a lap, so it stops at the station.
                distance = lead;
                wait = StationWait;
            }
            Place();
        }
    }
}
