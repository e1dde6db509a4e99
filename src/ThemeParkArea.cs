/*
 * Builds a theme-park stretch of course and fills it with rides and scenery. Shape lays a
 * straight, a bend one way, a longer straight, a bend back and a closing straight. FloorHeight
 * adds gentle noise to the ground, and PaintAt marks a band near the line and periodic cross
 * stripes. Props places the coaster first and sets the Ferris wheel and carousel on opposite
 * sides, depending on whether the coaster found a lot. PlaceCoaster scores candidate lots and
 * hands the winner to BuildCoaster; RideSpot picks lots for the other two rides, which both turn
 * through Spin components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// A theme park: a wide, sweeping circuit past stalls, lamp posts and trees, with a
    /// roller coaster set beside the route, a Ferris wheel and a carousel.
    /// </summary>
    public class ThemeParkArea : AreaModule
    {
        public override string Name => "Theme park";

        protected override float Widen => 90f;
        protected override float BoundaryHeight => 0f;

        protected override void Shape(PathBuilder path, System.Random rng, float width)
        {
            // The sign from Side multiplies both bends' second arguments, so the whole route can
            // come out mirrored.
            float side = Side(rng);
            // The two bends take opposite signs but draw their second arguments separately from
            // 45–60, so they only partly cancel: drawing 50 and then 55 leaves a net of -5 times
            // side.
            path.Straight(30f, width).Arc(Range(rng, 170f, 220f), Range(rng, 45f, 60f) * side, width)
                .Straight(60f, width).Arc(Range(rng, 170f, 220f), -Range(rng, 45f, 60f) * side, width)
                .Straight(20f, width);
        }

        protected override float FloorHeight(CourseData c, GroundQuery q)
        {
            // PerlinNoise gives roughly 0–1, so subtracting 0.5 and doubling yields about -1 to 1.
            // The 0.03 scale makes bumps around 33 units across, and the +1 offsets the sample
            // away from the noise origin.
            return (Mathf.PerlinNoise(q.Point.x * 0.03f + 1f, q.Point.y * 0.03f) - 0.5f) * 2f;
        }

        public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q)
        {
            // Points where Edge is zero or more get no colour from this area.
            if (q.Edge >= 0f) return null;
            // Distance across from the course line stored for this sample.
            float across = Mathf.Abs(q.Across - c.Line[q.Sample]);
            // Triangle wave over Step with a period of 35: along is 0 at Step 17.5, and 3 at Step
            // 16 or 19, so each stripe spans just under 3 steps.
            float along = Mathf.Abs(Mathf.Repeat(q.Step * 2f, 70f) - 35f);
            // Points near the line or inside a stripe get the first colour; everything else gets
            // the all-zero colour.
            return across < 4f || along < 3f
                ? new Color(0.9f, 0.1f, 0f, 0f)
                : new Color(0f, 0f, 0f, 0f);
        }

        protected override void Props(ModuleSite site, PropBuilder props, MeshBuild rocks)
        {
            float side = Side(site.Random);
            // The coaster goes first so that the smaller rides can be put on the side it left
            // free.
            bool coasterPlaced = PlaceCoaster(site, side);
            float rideSide = coasterPlaced ? -side : side;
            int count = site.SampleCount;

            // Wheel at 40% of the samples, carousel at 62% on the other side; with SampleCount 100
            // these are samples 40 and 62.
            FerrisWheel(site, (int)(count * 0.4f), rideSide);
            Carousel(site, (int)(count * 0.62f), -rideSide);

            // Tents (food stalls) scattered at the sides.
            foreach (Vector3 p in Spots(site, 40, 9f, 6f))
            {
                // Each tent gets a random heading, shared by its body and roof.
                float yaw = site.Range(0f, 360f);
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                Color bright = Bright[site.Random.Next(Bright.Length)];
                // The body box is 2.4 tall and centred at 1.2, so its base sits at the spot's
                // height.
                props.Box(p + Vector3.up * 1.2f, rot, new Vector3(3f, 2.4f, 4f), new Color(0.95f, 0.92f, 0.85f));
                // The roof is slightly larger than the body and tilted 10 degrees about its own z
                // axis, so it slopes.
                props.Box(p + Vector3.up * 2.7f, rot * Quaternion.Euler(0f, 0f, 10f),
                    new Vector3(3.8f, 0.3f, 4.6f), bright, false);
            }

            // Lamp posts.
            foreach (Vector3 p in Spots(site, 40, 6f, 4f))
            {
                props.Prism(p, 4.5f, 0.12f, new Color(0.15f, 0.15f, 0.18f), 6);
                // The lamp head is centred just above the 4.5 post.
                props.Box(p + Vector3.up * 4.6f, Quaternion.identity, new Vector3(0.6f, 0.4f, 0.6f),
                    new Color(1f, 0.95f, 0.7f), false);
            }

            // Trees.
            foreach (Vector3 p in Spots(site, 60, 8f, 3f))
                Scenery.Leafy(props, p, site.Range(5f, 8f), site.Random, Scenery.LeafGreen);

            // More trees beside the road.
            ModuleScatter.Beside(site, 10f, 10f, 60f, (p, s) =>
                Scenery.Leafy(props, p, site.Range(6f, 10f), site.Random, Scenery.LeafGreen), 2f);
        }

        /// <summary>
        /// Tries candidate lots on both sides of the route and builds the coaster on the
        /// best one. Returns false if no layout loads or no lot keeps the station clear.
        /// </summary>
        private bool PlaceCoaster(ModuleSite site, float preferredSide)
        {
            List<TextAsset> layouts = CoasterLayout.Available();
            // With no layouts there is nothing to build, and the rides keep the preferred side.
            if (layouts.Count == 0) return false;

            // The first layout that loads, starting from a random one drawn once, so that each
            // layout is tried once.
            CoasterLayout layout = null;
            // Starting from a random index and wrapping by modulo tries each layout once; with 3
            // layouts and first 2, the order is 2, 0, 1.
            int first = site.Random.Next(layouts.Count);
            for (int i = 0; i < layouts.Count && layout == null; i++)
                layout = CoasterLayout.Load(layouts[(first + i) % layouts.Count], 1f);
            // At least two points are needed for a usable track.
            if (layout == null || layout.Points.Count < 2) return false;

            Bounds b = layout.Bounds;
            float best = float.MaxValue;
            Vector3 bestOrigin = Vector3.zero;
            Quaternion bestRot = Quaternion.identity;
            CourseData course = site.Course;

            // Two sides, three positions and eight headings give 48 candidates, all scored the
            // same way.
            foreach (float trySide in new[] { preferredSide, -preferredSide })
            {
                foreach (float along in new[] { 0.5f, 0.35f, 0.65f })
                {
                    // Eight headings, 45 degrees apart.
                    for (int turn = 0; turn < 8; turn++)
                    {
                        // Position as a sample index; with SampleCount 101, along 0.35 gives
                        // sample 35.
                        int sample = Mathf.RoundToInt(along * (site.SampleCount - 1));
                        float yaw = turn * 45f;
                        // Heading is relative to the route's facing at that sample, not to world
                        // north.
                        Quaternion rot = Quaternion.Euler(0f, yaw, 0f) * site.Facing(sample);

                        // How far out the layout needs to be so none of its bounds pokes
                        // back towards the route.
                        Vector3 outward = course.Right(site.At(sample)) * trySide;
                        // Only bits 0 and 1 of corner are read, so the loop visits the four
                        // footprint corners twice each. Clearance is the furthest any corner
                        // reaches back against the outward direction, centred on the bounds.
                        float clearance = 0f;
                        for (int corner = 0; corner < 8; corner++)
                        {
                            Vector3 l = new Vector3((corner & 1) == 0 ? b.min.x : b.max.x, 0f,
                                (corner & 2) == 0 ? b.min.z : b.max.z)
                                - new Vector3(b.center.x, 0f, b.center.z);
                            clearance = Mathf.Max(clearance, -Vector3.Dot(rot * l, outward));
                        }

                        // Steps out from the route by half-width, plus a 4.5 margin, plus the
                        // clearance, then subtracts the rotated centre so that the centre of the
                        // bounds lands on that point.
                        Vector3 origin = site.Beside(sample, trySide * (site.Half(sample) + 0.5f + 4f + clearance))
                            - rot * new Vector3(b.center.x, 0f, b.center.z);
                        // NaN is passed as GroundY's second argument.
                        origin.y = site.GroundY(origin, float.NaN);

                        // Hard failures add 1000; soft penalties add small amounts, so any lot
                        // without a hard failure normally beats one with a hard failure.
                        float score = 0f;
                        // The station's entrance and exit must stay clear of the road.
                        if (site.NearAnyRoad(origin + rot * layout.StationExit, 6f)
                            || site.NearAnyRoad(origin + rot * layout.StationEntry, 6f)) score += 1000f;
                        if (!site.HasGround(origin)) score += 1000f;
                        // Every fourth point is sampled: 5 if no ground lies beneath it, 0.5 if it
                        // sits more than 1 below ground, and 1 if it is near a road while lower
                        // than 7.5 above ground.
                        for (int i = 0; i < layout.Points.Count; i += 4)
                        {
                            Vector3 p = origin + rot * layout.Points[i];
                            if (!site.HasGround(p)) { score += 5f; continue; }
                            float ground = site.GroundY(p, float.NaN);
                            if (p.y - ground < -1f) score += 0.5f;
                            if (site.NearAnyRoad(p, 2f) && p.y - ground < 7.5f) score += 1f;
                        }
                        // A little jitter, and a lean towards the preferred side.
                        score += site.Range(0f, 0.5f) + (trySide == preferredSide ? 0f : 0.3f);

                        // Strict less-than keeps the earliest candidate on an exact tie.
                        if (score < best) { best = score; bestOrigin = origin; bestRot = rot; }
                    }
                }
            }

            // A best score of 1000 or more means every lot failed a hard check or piled up as much
            // in soft penalties.
            if (best >= 1000f) return false;
            BuildCoaster(site, layout, bestOrigin, bestRot);
            return true;
        }

        private void BuildCoaster(ModuleSite site, CoasterLayout layout, Vector3 origin, Quaternion rotation)
        {
            // The object name carries the layout name and, when present, its author.
            GameObject root = new GameObject("Coaster: " + layout.Name
                + (string.IsNullOrEmpty(layout.Author) ? "" : " by " + layout.Author));
            root.transform.SetParent(site.Root, false);
            root.transform.localPosition = origin;
            root.transform.localRotation = rotation;

            // The track, in the layout's own metres scaled up to the park.
            GameObject track = new GameObject("Track");
            track.transform.SetParent(root.transform, false);
            // The track mesh is in layout units, and the child's scale brings it to park size.
            track.transform.localScale = Vector3.one * CoasterLayout.Scale;
            track.AddComponent<MeshFilter>().sharedMesh = CoasterTrackMesh.Build(layout);
            Color[] colors = CoasterTrackMesh.SlotColors(layout);
            Material[] mats = new Material[colors.Length];
            // One material per colour that SlotColors returns for the layout.
            for (int i = 0; i < colors.Length; i++) mats[i] = Surfaces.For(colors[i]);
            track.AddComponent<MeshRenderer>().sharedMaterials = mats;

            float scale = CoasterLayout.Scale;

            // Its supports, reaching down to the ground and checked against the road.
            Func<Vector3, float> groundAt = p =>
                (site.GroundY(origin + rotation * (p * scale), origin.y) - origin.y) / scale;
            // Applies the same mapping as groundAt, then returns NearAnyRoad's answer within 1.5.
            Func<Vector3, bool> offRoad = p => site.NearAnyRoad(origin + rotation * (p * scale), 1.5f);
            GameObject supports = new GameObject("Supports");
            supports.transform.SetParent(root.transform, false);
            supports.transform.localScale = Vector3.one * scale;
            supports.AddComponent<MeshFilter>().sharedMesh =
                CoasterSupports.Build(layout, groundAt, offRoad, 250000);
            // Three materials: the main supports (wood or galvanized by the layout), concrete, and
            // wood, which takes the support colour for wooden or Hybrid layouts and Scenery.Wood
            // otherwise.
            supports.AddComponent<MeshRenderer>().sharedMaterials = new[]
            {
                Surfaces.For(layout.Wooden ? SurfaceKind.Wood : SurfaceKind.Galvanized, layout.SupportsColor),
                Surfaces.For(SurfaceKind.Concrete, new Color(0.62f, 0.62f, 0.6f)),
                Surfaces.For(SurfaceKind.Wood, layout.Wooden || layout.Type == "Hybrid" ? layout.SupportsColor : Scenery.Wood)
            };

            // The station, between the entrance and the exit.
            PropBuilder p = new PropBuilder();
            Vector3 enter = layout.StationEntry, exit = layout.StationExit;
            // Only the horizontal direction from entry to exit orients the station.
            Vector3 along = exit - enter;
            along.y = 0f;
            // Entry and exit nearly on top of each other would give no usable direction; a 10-unit
            // forward run stands in, making the deck 14 long.
            if (along.sqrMagnitude < 1f) along = Vector3.forward * 10f;
            Quaternion stationRot = Quaternion.LookRotation(along.normalized);
            float deckLength = along.magnitude + 4f;
            Vector3 mid = (enter + exit) * 0.5f;
            // Inverted layouts get their deck lower.
            float deckY = layout.Inverted ? -4.5f : -1.2f;
            // Two platforms, one on each side of the track centre line.
            foreach (float ox in new[] { -1f, 1f })
                p.Box(mid + stationRot * new Vector3(ox * 3.2f, deckY - 0.5f, 0f),
                    stationRot, new Vector3(3f, 1f, deckLength), new Color(0.7f, 0.68f, 0.65f));
            // Four posts: bit 0 picks the side at ±4.4, and bit 1 picks the end at ±half of
            // deckLength minus 1.
            for (int i = 0; i < 4; i++)
            {
                Vector3 s = mid + stationRot * new Vector3((i & 1) == 0 ? -4.4f : 4.4f, deckY,
                    ((i & 2) == 0 ? -0.5f : 0.5f) * (deckLength - 1f));
                p.Prism(s, 6.5f, 0.25f, layout.SupportsColor, 6);
            }
            // The roof.
            p.Box(mid + stationRot * new Vector3(0f, deckY + 6.7f, 0f),
                stationRot, new Vector3(10f, 0.4f, deckLength + 1f), layout.TrackColor);
            p.Spawn(root.transform, "Station");

            CoasterRide.Attach(root, layout);
        }

        private Vector3? RideSpot(ModuleSite site, int k, float side, float radius)
        {
            CourseData c = site.Course;
            // Keeps the ride's far edge 6 inside the half-width: half 45 and radius 7 put its
            // centre 32 from the centre line.
            float across = side * (site.Half(k) - radius - 6f);
            // Not in anyone's lane.
            if (Mathf.Abs(across - c.Line[site.At(k)]) < radius + 8f) return null;
            // The point at sample k and that offset, dropped onto the ground.
            Vector3 spot = site.OnGround(site.Point(k, across));
            // A lot within the ride's radius of another road is rejected.
            return site.NearOtherRoad(spot, radius) ? null : spot;
        }

        private void FerrisWheel(ModuleSite site, int k, float side)
        {
            Vector3? lot = RideSpot(site, k, side, 7f);
            if (lot == null) return;
            Vector3 at = lot.Value;
            Quaternion rot = site.Facing(k);

            PropBuilder p = new PropBuilder();
            const float axle = 16f;
            // Two A-frames at x ±2, each with legs from z -5 and z 5 on the ground meeting at the
            // axle height of 16.
            foreach (float ox in new[] { -1f, 1f })
            {
                Scenery.Beam(p, at + rot * new Vector3(ox * 2f, 0f, -5f), at + rot * new Vector3(ox * 2f, axle, 0f), 0.6f, Scenery.Steel);
                Scenery.Beam(p, at + rot * new Vector3(ox * 2f, 0f, 5f), at + rot * new Vector3(ox * 2f, axle, 0f), 0.6f, Scenery.Steel);
            }
            p.Box(at + rot * new Vector3(0f, axle, 0f), rot, new Vector3(4.6f, 0.8f, 0.8f), Scenery.Steel, false);
            p.Spawn(site.Root, "Ferris wheel stand");

            // The wheel is a separate object centred on the axle, so Spin turns it about the axle,
            // not about the ground spot.
            GameObject wheel = new GameObject("Ferris wheel");
            wheel.transform.SetParent(site.Root, false);
            wheel.transform.localPosition = at + Vector3.up * axle;
            wheel.transform.localRotation = rot;
            PropBuilder frame = new PropBuilder();
            const int spokes = 16;
            // Sixteen segments form two rims of radius 13 in the y-z plane at x ±1.2, each with
            // spokes from the hub; with the axle at 16, the rim's lowest point is 3 above the
            // spot.
            for (int i = 0; i < spokes; i++)
            {
                float a0 = i * Mathf.PI * 2f / spokes, a1 = (i + 1) * Mathf.PI * 2f / spokes;
                foreach (float ox in new[] { -1.2f, 1.2f })
                {
                    Vector3 a = new Vector3(ox, Mathf.Sin(a0) * 13f, Mathf.Cos(a0) * 13f);
                    Vector3 b = new Vector3(ox, Mathf.Sin(a1) * 13f, Mathf.Cos(a1) * 13f);
                    Scenery.Beam(frame, a, b, 0.35f, Color.white, false);
                    Scenery.Beam(frame, new Vector3(ox, 0f, 0f), a, 0.2f, Color.white, false);
                }
            }
            frame.Spawn(wheel.transform, "Ferris wheel frame");
            // Stepping by 2 puts a gondola on every other spoke, 8 in all; i/2 cycles them through
            // the five bright colours.
            for (int i = 0; i < spokes; i += 2)
            {
                float a = i * Mathf.PI * 2f / spokes;
                GameObject gondola = new GameObject("Gondola");
                gondola.transform.SetParent(wheel.transform, false);
                gondola.transform.localPosition = new Vector3(0f, Mathf.Sin(a) * 13f, Mathf.Cos(a) * 13f);
                PropBuilder g = new PropBuilder();
                g.Box(new Vector3(0f, -1.4f, 0f), new Vector3(2f, 1.6f, 1.6f), Bright[(i / 2) % Bright.Length], false);
                g.Box(new Vector3(0f, -0.3f, 0f), new Vector3(2.1f, 0.2f, 1.8f), Color.white, false);
                g.Spawn(gondola.transform, "Gondola");
                // Stay level as the wheel turns, like real gondolas.
                KeepUpright upright = gondola.AddComponent<KeepUpright>();
                // The site root is the frame that KeepUpright is given.
                upright.Reference = site.Root;
            }
            Spin spin = wheel.AddComponent<Spin>();
            // Spinning about local x matches the rims lying in the y-z plane.
            spin.Axis = Vector3.right;
            spin.DegreesPerSecond = 6f;
        }

        private void Carousel(ModuleSite site, int k, float side)
        {
            Vector3? lot = RideSpot(site, k, side, 9f);
            if (lot == null) return;
            Vector3 at = lot.Value;

            PropBuilder p = new PropBuilder();
            p.Prism(at + Vector3.down * 1f, 1.5f, 8f, new Color(0.85f, 0.8f, 0.7f), 16);
            p.Spawn(site.Root, "Carousel base");

            // Only this disc spins; the base spawned above stays still.
            GameObject disc = new GameObject("Carousel");
            disc.transform.SetParent(site.Root, false);
            disc.transform.localPosition = at + Vector3.up * 0.5f;
            PropBuilder d = new PropBuilder();
            d.Prism(Vector3.zero, 0.3f, 7f, new Color(0.95f, 0.9f, 0.8f), 16, -1f, false);
            d.Prism(Vector3.zero, 5.5f, 0.6f, new Color(0.9f, 0.75f, 0.2f), 8, -1f, false);
            // The roof.
            d.Prism(Vector3.up * 5.5f, 2.5f, 7.6f, new Color(0.9f, 0.2f, 0.25f), 16, 0.4f, false);
            const int horses = 12;
            // Twelve horses 30 degrees apart fill the full circle at radius 5.2.
            for (int i = 0; i < horses; i++)
            {
                Quaternion q = Quaternion.Euler(0f, i * 30f, 0f);
                Vector3 offset = q * new Vector3(0f, 0f, 5.2f);
                d.Prism(offset, 5.5f, 0.07f, new Color(0.9f, 0.75f, 0.2f), 6, -1f, false);
                Color hc = Bright[i % Bright.Length];
                // Alternating heights.
                float bob = (i % 2) * 0.5f;
                d.Box(offset + Vector3.up * (1.6f + bob), q * Quaternion.Euler(0f, 90f, 0f), new Vector3(0.5f, 0.7f, 1.6f), hc, false);
                d.Box(offset + Vector3.up * (2.2f + bob) + q * new Vector3(0.75f, 0f, 0f),
                    q * Quaternion.Euler(0f, 90f, -30f), new Vector3(0.35f, 0.9f, 0.4f), hc, false);
            }
            d.Spawn(disc.transform, "Carousel");
            // No axis is set, so Spin's own default is used.
            disc.AddComponent<Spin>().DegreesPerSecond = 25f;
        }

        /// <summary>
        /// Five colours shared by tent roofs, gondolas and horses, chosen by random draw or by
        /// index modulo their count.
        /// </summary>
        private static readonly Color[] Bright = {
            new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.45f, 0.9f), new Color(0.95f, 0.8f, 0.15f),
            new Color(0.3f, 0.75f, 0.35f), new Color(0.85f, 0.4f, 0.85f) };
    }
}
