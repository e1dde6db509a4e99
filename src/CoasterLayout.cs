/*
 * Turns a Coaster Creator save (raw JSON, or a zip holding a .ccc file) into a chain of cubic
 * Bezier pieces with roll, expressed relative to the station and sampled into scene points. Build
 * lists knots in a fixed order: the two station ends, the forward anchors, then the backwards
 * anchors reversed. TangentLengths sets the control arms, Measure builds each piece's arc-length
 * table, and Untwisted carries a rotation-minimising frame along it. Only after every piece is
 * measured and untwisted does ApplyTwist run, because each roll rate reads both neighbouring
 * pieces. Playback (CurveAt, FrameAt) works in Creator units, while Points, Bounds and the station
 * ends are multiplied by Scale; loaded layouts are cached by asset name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace IxraTia
{
    /// A Coaster Creator save as scene geometry: the designer's spline rebuilt as cubic Bezier pieces
    /// with rotation-minimising frames and the authored roll, sampled into scene-space points, plus the
    /// train dimensions, colours and station ends for its ride type.
    public class CoasterLayout
    {
        /// Coaster Creator units → metres (1 block = 1 m in-game).
        public const float Scale = 16f;

        /// <summary>
        /// Positions and rotations are already relative to the station and have its heading
        /// removed, because addKnot converts them before storing.
        /// </summary>
        private struct Knot                          // a spline node in Creator's local frame
        {
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// The knot's local +Z. Build places control arms along it, and TangentLengths balances
            /// arm lengths along it.
            /// </summary>
            public Vector3 Forward => Rotation * Vector3.forward;
        }

        /// <summary>
        /// Twist is set by Untwisted and used by ApplyTwist to fill Ups. The untwisted frames have
        /// to exist before ApplyTwist runs.
        /// </summary>
        private class Curve                          // a cubic Bezier in Creator's local frame
        {
            public Vector3 P0, P1, P2, P3;
            public float Length;
            public float Twist;                      // radians, end normal relative to the untwisted one
            /// <summary>
            /// Lengths[i] is the summed chord length up to t = i / (LengthResolution - 1), so
            /// Lengths[0] is 0 and the last entry equals Length.
            /// </summary>
            public readonly float[] Lengths = new float[LengthResolution];
            /// <summary>
            /// Frame samples sit at t = i / (Normals - 1), which is 0, 1/15 and so on up to 1.
            /// </summary>
            public readonly Vector3[] Untwisted = new Vector3[Normals];
            public readonly Vector3[] Tangents = new Vector3[Normals];
            public readonly Vector3[] Ups = new Vector3[Normals];

            public Vector3 Position(float t)
            {
                float it = 1f - t;
                // This is the Bernstein form, so t = 0 yields P0 and t = 1 yields P3.
                return it * it * it * P0 + 3 * it * it * t * P1 + 3 * it * t * t * P2 + t * t * t * P3;
            }
            public Vector3 Tangent(float t)
            {
                float it = 1f - t;
                // The derivative is not unit length; at t = 0 it equals 3(P1 - P0), so its
                // magnitude follows the arm lengths.
                return 3 * it * it * (P1 - P0) + 6 * it * t * (P2 - P1) + 3 * t * t * (P3 - P2);
            }
            /// <summary>
            /// Inverts the arc-length table by linear interpolation. With 30 entries, a distance
            /// halfway between Lengths[4] and Lengths[5] returns (4 + 0.5) / 29 ≈ 0.155. Any
            /// distance past the last entry returns 1.
            /// </summary>
            public float TAt(float distance)
            {
                if (distance <= 0) return 0;
                for (int i = 1; i < LengthResolution; i++)
                    if (distance <= Lengths[i])
                    {
                        float f = Mathf.InverseLerp(Lengths[i - 1], Lengths[i], distance);
                        return (i - 1 + f) / (LengthResolution - 1);
                    }
                return 1;
            }
            public Vector3 UpAt(float t)
            {
                // The index is capped at Normals - 2 so that i + 1 stays in range. For t = 1, e =
                // 15 and i = 14 with a blend of 1, which gives Ups[15]. For t = 0.5, e = 7.5,
                // which slerps halfway between Ups[7] and Ups[8].
                float e = Mathf.Clamp01(t) * (Normals - 1);
                int i = Mathf.Min(Mathf.FloorToInt(e), Normals - 2);
                return Vector3.Slerp(Ups[i], Ups[i + 1], e - i);
            }
        }

        /// <summary>
        /// An orthonormal basis at a point on the track. Offset moves x along right and y along up
        /// from the centreline.
        /// </summary>
        public struct Frame
        {
            public Vector3 position, forward, right, up;
            public Vector3 Offset(float x, float y) => position + right * x + up * y;
        }

        private const float TangentScale = 0.33f;    // control-arm length as a fraction of the chord
        /// <summary>
        /// Floor for smoothed arms, as a fraction of the automatic arm, so balancing can shorten an
        /// arm to no less than 40% of it.
        /// </summary>
        private const float MinSmoothedLength = 0.4f;
        private const int SmoothPasses = 4;
        private const int Normals = 16;              // lateral frames per split segment
        /// <summary>
        /// Number of samples in each piece's arc-length table, which sets how finely TAt can map
        /// distance to t.
        /// </summary>
        private const int LengthResolution = 30;
        /// <summary>
        /// How far ahead of the saved station position, along its heading, the station's front knot
        /// sits (Creator units).
        /// </summary>
        private const float StationExitZ = 0.35f;
        private const float EndRoom = 0.02f;
        /// <summary>
        /// Vertical lift of the station's front knot for Hanging and Flying types (Creator units).
        /// </summary>
        private const float InvertedTrackHeight = 0.18f;

        /// <summary>
        /// The fourth column caps the station car count together with the limit of 8, so a Water
        /// train always has exactly one car.
        /// </summary>
        private static readonly Dictionary<string, float[]> Trains = new Dictionary<string, float[]>()
        {   // car pitch, nose, tail (Creator units), most cars
            { "Steel",   new float[] { 0.17f, 0.11f, 0.088f, 8 } },
            { "Wooden",  new float[] { 0.17f, 0.11f, 0.088f, 8 } },
            { "Hanging", new float[] { 0.115f, 0.072f, 0.058f, 8 } },
            { "Flying",  new float[] { 0.135f, 0.11f, 0.068f, 8 } },
            { "Hybrid",  new float[] { 0.17f, 0.125f, 0.088f, 8 } },
            { "Water",   new float[] { 0.36f, 0.215f, 0.14f, 1 } },
        };
        /// <summary>
        /// Slot 0 is a placeholder. Paint only reads indices 1 through 8.
        /// </summary>
        private static readonly Color[] Palette =
        {   // Creator's 8-colour swatch, 1-based
            Color.clear, new Color(0.80f, 0.10f, 0.12f), new Color(0.92f, 0.52f, 0.10f), new Color(0.95f, 0.85f, 0.15f),
            new Color(0.18f, 0.72f, 0.28f), new Color(0.15f, 0.45f, 0.92f), new Color(0.56f, 0.22f, 0.85f), new Color(0.93f, 0.93f, 0.93f),
            new Color(0.08f, 0.08f, 0.08f)
        };
        private static readonly Dictionary<string, string> TypeColors = new Dictionary<string, string>()
        {   // a track without its own colours falls back to its ride type's scheme
            { "Steel", "#c0392b" }, { "Wooden", "#8a5a32" }, { "Hanging", "#2c6fb0" },
            { "Flying", "#7a3fb0" }, { "Hybrid", "#4a4f57" }, { "Water", "#2961d1" }
        };

        // ---- Model -------------------------------------------------------------------------------

        public string Name, Code, Author;
        /// <summary>
        /// Always one of the Trains keys; a missing or unknown save type becomes "Steel".
        /// </summary>
        public string Type;
        /// <summary>
        /// Inverted is set for Hanging and Flying types. Loops is set only for a closed spline with
        /// no gap.
        /// </summary>
        public bool Inverted, Loops, Wooden;
        public Color TrackColor, SupportsColor, CartColor;
        /// <summary>
        /// Between 1 and the ride type's car limit; see Build.
        /// </summary>
        public int Cars;
        public float CarSpacing, NoseLength, TailLength;     // metres
        public Vector3 StationEntry, StationExit;            // scene-space (metres), for camera/orbit fallbacks
        public Bounds Bounds;                                // scene-space
        /// <summary>
        /// Piece i runs from knot i to knot i + 1, wrapping to knot 0 when the spline is closed.
        /// </summary>
        private Curve[] curves;
        private string[] curveTypes;                         // per split piece, matching curves
        /// <summary>
        /// Also set for open tracks that have backwards anchors; their unauthored piece is marked
        /// by gap instead.
        /// </summary>
        private bool splineClosed;
        public int CurveCount => curves.Length;
        public bool IsGap(int curve) => curve == gap;
        public bool SplineClosed => splineClosed;
        public float CurveLength(int curve) => curves[curve].Length;
        public string CurveType(int curve) => curveTypes[curve];
        /// <summary>
        /// Clamps the distance into the piece and maps it to t through the arc-length table.
        /// Forward falls back to +Z when the tangent vanishes. Right is up × forward, falling back
        /// to world up when the interpolated up is parallel to forward. Up is then rebuilt as
        /// forward × right so the three axes are orthonormal. The result is in station-relative
        /// Creator units and is not scaled.
        /// </summary>
        public Frame FrameOnCurve(int curve, float distance)
        {
            var c = curves[curve];
            float t = c.TAt(Mathf.Clamp(distance, 0, c.Length));
            Vector3 fwd = c.Tangent(t);
            fwd = fwd.sqrMagnitude > 1e-10f ? fwd.normalized : Vector3.forward;

            Vector3 right = Vector3.Cross(c.UpAt(t), fwd);
            right = right.sqrMagnitude > 1e-8f ? right.normalized : Vector3.Cross(Vector3.up, fwd).normalized;
            return new Frame { position = c.Position(t), forward = fwd, right = right, up = Vector3.Cross(fwd, right) };
        }

        // ---- Playback: the spline end to end, in Creator units; each split piece has its own arc ----

        private float[] curveStarts;
        private float totalLength;
        public bool SteelLift;
        public float Length => totalLength;
        public float CurveStart(int curve) => curveStarts[curve];
        public int CurveAt(float distance, out float curveDistance)
        {
            int n = curves.Length;
            // A closed spline wraps distance with Repeat; an open one clamps, so distances past
            // the end land at the end of the last piece.
            distance = splineClosed ? Mathf.Repeat(distance, totalLength) : Mathf.Clamp(distance, 0, totalLength);
            // Binary search for the last piece whose start is at or before the distance. Rounding
            // mid up keeps lo moving, so the loop ends. With starts {0, 2, 5} and distance 3, mid
            // 1 sets lo = 1 and mid 2 sets hi = 1, so the result is piece 1 at local distance 1.
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (curveStarts[mid] <= distance) lo = mid; else hi = mid - 1;
            }
            curveDistance = distance - curveStarts[lo];
            return lo;
        }
        public bool InGap(float distance) => gap >= 0 && CurveAt(distance, out _) == gap;
        /// <summary>
        /// Distance is measured along the whole spline in Creator units, with wrapping or clamping
        /// as in CurveAt.
        /// </summary>
        public Frame FrameAt(float distance)
        {
            int curve = CurveAt(distance, out float local);
            return FrameOnCurve(curve, local);
        }


        // The track mesh style for this ride type.
        public CoasterTrackMesh.Style Style => Type == "Wooden" ? CoasterTrackMesh.Style.Wooden
                                                      : Inverted ? CoasterTrackMesh.Style.InvertedBM
                                                      : Type == "Hybrid" ? CoasterTrackMesh.Style.IBox
                                                      : Type == "Water" ? CoasterTrackMesh.Style.MackTruss
                                                                        : CoasterTrackMesh.Style.BM;

        // ---- Loading -------------------------------------------------------------------------------

        public readonly List<Vector3> Points = new List<Vector3>();      // scene space, matching `up`s
        /// <summary>
        /// Points, Ups and Forwards are parallel lists filled together in Build. Only Points is
        /// multiplied by Scale; Ups and Forwards are unit directions.
        /// </summary>
        public readonly List<Vector3> Ups = new List<Vector3>();
        public readonly List<Vector3> Forwards = new List<Vector3>();
        private int gap = -1;                        // split piece where the spline isn't authored; -1 when none

        /// <summary>
        /// Drops the Credits table and sorts names ordinally, so the order does not depend on
        /// culture or load order.
        /// </summary>
        public static List<TextAsset> Available()
        {
            var all = new List<TextAsset>(Resources.LoadAll<TextAsset>("IxraTia/Coasters"));
            all.RemoveAll(t => t.name == "Credits");             // author names, not a track
            all.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return all;
        }

        // Who drew each track, from a tab-separated Credits resource; pack files don't say.
        private static Dictionary<string, string> credits;
        /// <summary>
        /// Parses the Credits resource once, on first use. Each trimmed line maps its first
        /// tab-separated column to its second, and a later duplicate overwrites an earlier one. If
        /// the resource is absent, every lookup returns an empty string.
        /// </summary>
        private static string AuthorOf(string code)
        {
            if (credits == null)
            {
                credits = new Dictionary<string, string>();
                var asset = Resources.Load<TextAsset>("IxraTia/Coasters/Credits");
                if (asset) foreach (var line in asset.text.Split('\n'))
                    {
                        var columns = line.Trim().Split('\t');
                        if (columns.Length >= 2) credits[columns[0]] = columns[1];
                    }
            }
            return credits.TryGetValue(code, out string author) ? author : "";
        }

        /// <summary>
        /// Keyed by asset name only, so a later Load with a different step returns the layout
        /// sampled on the first call.
        /// </summary>
        private static readonly Dictionary<string, CoasterLayout> cache = new Dictionary<string, CoasterLayout>();

        public static CoasterLayout Load(TextAsset file, float step = 1f)
        {
            if (!file) return null;
            // A name cached after a failure holds null and is returned without another attempt.
            if (cache.TryGetValue(file.name, out var cached)) return cached;

            CoasterLayout layout = null;
            try
            {
                string json = ReadCoasterJson(file.bytes);   // a .txt pack's, or the .ccc inside a .coaster
                if (json != null)
                    layout = Build(JsonUtility.FromJson<Save>(json), file.name, step);
            }
            catch (Exception e) { Debug.LogWarning($"Coaster {file.name} couldn't be read: {e.Message}"); }
            // The layout is cached even when it is null, whether reading threw or no .ccc entry
            // was found.
            cache[file.name] = layout;
            return layout;
        }
        // A .txt pack holds one .ccc save in Creator's own JSON; a .coaster download is a zip with
        // such a file inside.
        private static string ReadCoasterJson(byte[] bytes)
        {
            // A leading '{' means plain JSON. Anything else is opened as a zip and the first .ccc
            // entry is read; bytes that are neither make ZipArchive throw, and Load catches that.
            if (bytes.Length > 0 && bytes[0] == '{') return Encoding.UTF8.GetString(bytes);
            using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                foreach (var entry in archive.Entries)
                {
                    if (!entry.FullName.EndsWith(".ccc", StringComparison.OrdinalIgnoreCase)) continue;
                    using (var reader = new StreamReader(entry.Open())) return reader.ReadToEnd();
                }
            return null;
        }
        // Creator's 1-based 8-colour swatch, else the ride type's scheme
        private static Color Paint(int index, string type, Color? fallback)
        {
            // Swatch indices 1 to 8 come from Palette via .gamma. Zero or out-of-range indices use
            // the fallback, then the type's hex colour, then red if the hex is missing. For
            // example, trackColor 0 on a Wooden ride gives "#8a5a32".
            if (index > 0 && index < Palette.Length) return Palette[index].gamma;
            if (fallback.HasValue) return fallback.Value;
            TypeColors.TryGetValue(type, out string s);
            ColorUtility.TryParseHtmlString(s ?? "#c0392b", out Color c);
            return c;
        }

        private static CoasterLayout Build(Save save, string code, float step)
        {
            // The save's type is kept only if it is a Trains key, so the lookup on the next line
            // cannot miss.
            string type = save.coasterType != null && Trains.ContainsKey(save.coasterType) ? save.coasterType : "Steel";
            var train = Trains[type];
            // A car count of zero or less becomes 4, then is clamped to [1, min(8, limit)]. A
            // Steel save asking for 12 cars gets 8; any Water save gets 1.
            int stationCars = Mathf.Clamp(save.station.cars > 0 ? save.station.cars : 4, 1, Mathf.Min(8, (int)train[3]));

            var layout = new CoasterLayout
            {
                Name = string.IsNullOrEmpty(save.name) ? code : save.name, Code = code, Author = AuthorOf(code), Type = type,
                Inverted = type == "Hanging" || type == "Flying", Wooden = type == "Wooden", Cars = stationCars,
                CarSpacing = train[0] * Scale, NoseLength = train[1] * Scale, TailLength = train[2] * Scale,
                TrackColor = Paint(save.trackColor, type, null),
                SupportsColor = Paint(save.supportsColor, type, new Color(0.55f, 0.56f, 0.6f).gamma),
                CartColor = Paint(save.cartColor, type, new Color(0.85f, 0.85f, 0.85f).gamma)
            };

            // The station heading is a yaw in degrees about the vertical axis.
            var heading = Quaternion.Euler(0, save.station.heading, 0);
            // Train length in Creator units: pitch times gaps between cars, plus nose, tail and
            // 0.04. For 4 Steel cars that is 3·0.17 + 0.088 + 0.11 + 0.04 = 0.748.
            float spanned = (stationCars - 1) * train[0] + train[2] + train[1] + 0.04f;
            // inverted types lift the entry end by the track height
            var entryEnd = save.station.position + heading * new Vector3(0, layout.Inverted ? InvertedTrackHeight : 0, StationExitZ);
            // The other station knot sits one train length back along the heading, so the train
            // fits between the two.
            var exitEnd = entryEnd - heading * Vector3.forward * spanned;

            // Knots are stored relative to the station position with its heading undone. The two
            // station knots therefore run along local +Z, and their rotation becomes identity.
            var toLocal = Quaternion.Inverse(heading);
            var origin = save.station.position;
            var knots = new List<Knot>();
            var types = new List<string>();              // the segment type leaving each knot
            // Normalises each rotation before storing it and turns an empty segment type into
            // "Track".
            Action<Vector3, Quaternion, string> addKnot = (p, r, t) => { knots.Add(new Knot { Position = toLocal * (p - origin), Rotation = toLocal * Normalized(r) }); types.Add(string.IsNullOrEmpty(t) ? "Track" : t); };

            bool openBackwards = save.track.backwardsAnchors.Count > 0;
            // Knot 0's type is used by the wrap-around piece that ends at knot 0: the entry
            // segment for backwards runs, the closing segment for closed tracks, otherwise
            // "Track".
            addKnot(exitEnd, heading, openBackwards ? save.track.entrySegment.type : save.track.closed ? save.track.closingSegment.type : "Track");
            addKnot(entryEnd, heading, "Track");
            // Forward anchors follow the station in order. Backwards anchors are added last to
            // first, so the chain runs on from the far end back toward knot 0.
            foreach (var anchor in save.track.anchors)
                addKnot(anchor.position, anchor.rotation, anchor.segment.type);
            for (int i = save.track.backwardsAnchors.Count - 1; i >= 0; i--)
            {
                var anchor = save.track.backwardsAnchors[i];
                addKnot(anchor.position, anchor.rotation, anchor.segment.type);
            }

            bool closed = save.track.closed | openBackwards;      // open-backwards reads as closed from data
            // The piece from the last forward anchor to the first reversed backwards anchor. With
            // 3 anchors, knots 2 to 4 are anchors, so piece 4 (knot 4 to knot 5) is the gap and 1
            // + 3 = 4.
            int gapPiece = !save.track.closed && openBackwards ? 1 + save.track.anchors.Count : -1;
            var (armsToPrevious, armsToNext) = TangentLengths(knots, closed, save.smoothing);
            int n = knots.Count;
            // A closed spline gets one piece per knot, counting the wrap; an open one gets one
            // fewer; fewer than two knots gives none.
            int pieces = n < 2 ? 0 : closed ? n : n - 1;
            var curvesFor = new Curve[pieces];
            for (int i = 0; i < pieces; i++)
            {
                var a = knots[i];
                var b = knots[(i + 1) % n];
                // P1 extends knot a's forward by its arm toward the next knot, and P2 backs off
                // knot b's forward by its arm toward the previous knot.
                var curve = new Curve 
                { 
                    P0 = a.Position, 
                    P3 = b.Position,
                    P1 = a.Position + a.Forward * armsToNext[i],
                    P2 = b.Position - b.Forward * armsToPrevious[(i + 1) % n] 
                };
                // Measure runs first because it can replace a degenerate handle, and Untwisted
                // takes its starting direction from P1 - P0.
                Measure(curve);
                Untwisted(curve, a.Rotation * Vector3.up, b.Rotation * Vector3.up);
                curvesFor[i] = curve;
            }
            // measure first: a rate needs both neighbours' lengths
            for (int i = 0; i < pieces; i++)
                ApplyTwist(curvesFor[i], RollRate(curvesFor, i, closed, gapPiece), RollRate(curvesFor, i + 1, closed, gapPiece), save.smoothing);

            layout.curves = curvesFor;
            layout.curveStarts = new float[pieces];
            // Prefix sums of piece lengths. totalLength ends as the sum of all pieces and is what
            // CurveAt wraps or clamps against.
            for (int i = 0; i < pieces; i++)
            {
                layout.curveStarts[i] = layout.totalLength;
                layout.totalLength += curvesFor[i].Length;
            }

            layout.SteelLift = save.steelLift;
            layout.gap = gapPiece;
            layout.splineClosed = closed;
            layout.curveTypes = new string[pieces];
            // Piece i takes the type stored with knot i + 1; the last piece of a closed spline
            // takes knot 0's type.
            for (int i = 0; i < pieces; i++) layout.curveTypes[i] = types[(i + 1) % n];   // types[i] leaves knot i

            // Sample the drawn pieces, starting just after the gap
            int firstDrawn = gapPiece >= 0 ? gapPiece + 1 : 0;
            // Step is given in metres; dividing by Scale turns 1 m into 0.0625 Creator units.
            float stepScaled = step / Scale;
            for (int k = 0; k < pieces; k++)
            {
                // Starting just after the gap lets the samples run in one unbroken order from the
                // gap's far end around to its near end.
                int piece = (firstDrawn + k) % pieces;
                if (piece == gapPiece) continue;           // the interruption isn't track
                // At least one section per piece. A piece 0.5 units long with a 1 m step gets 0.5
                // / 0.0625 = 8 sections.
                int sections = Mathf.Max(1, Mathf.CeilToInt(curvesFor[piece].Length / stepScaled));
                // Normally a piece omits its end sample because the next piece's first sample
                // covers it. The final open piece and the piece before the gap add that end
                // sample, since nothing follows them.
                bool lastSegment = !closed && piece == pieces - 1 || gapPiece >= 0 && (piece + 1) % pieces == gapPiece;
                for (int i = 0; i < sections + (lastSegment ? 1 : 0); i++)
                {
                    var f = layout.FrameOnCurve(piece, curvesFor[piece].Length * i / sections);
                    // Only positions are scaled to metres; the directions stay unit vectors.
                    layout.Points.Add(f.position * Scale);
                    layout.Forwards.Add(f.forward);
                    layout.Ups.Add(f.up);
                }
            }

            layout.Loops = closed && gapPiece < 0;
            // Scene space is station-relative Creator space multiplied by Scale, so these are
            // knots 0 and 1 in metres.
            layout.StationEntry = knots[0].Position * Scale;
            layout.StationExit = knots[1].Position * Scale;
            // The box starts as a point at knot 1 and grows to hold every sampled point.
            layout.Bounds = new Bounds(layout.StationExit, Vector3.zero);
            foreach (var p in layout.Points) layout.Bounds.Encapsulate(p);
            return layout;
        }

        private static Quaternion Normalized(Quaternion q)      // Creator quaternions are serialised un-normalised
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // Divides by the four-component length; a near-zero quaternion becomes identity.
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // Control-arm lengths per knot: a share of the chord, and with smoothing on, the two arms of an
        // interior knot balanced against where its neighbours' arms reach.
        private static (float[] toPrevious, float[] toNext) TangentLengths(List<Knot> knots, bool closed, bool smooth)
        {
            // tOut is each knot's arm toward its previous neighbour and tIn its arm toward its
            // next; Build reads them as the backward and forward arms.
            int n = knots.Count;
            var tOut = new float[n];
            var tIn = new float[n];

            // Closed runs wrap indices. Open runs return -1 past either end, and a closed run of
            // one knot has no neighbour.
            int neighbour(int k, int side)
            {
                int j = k + side;
                if (closed) return n <= 1 ? -1 : (j + n) % n;
                return j < 0 || j >= n ? -1 : j;
            }
            // 0.33 of the distance to the neighbour on the given side. An end knot uses its other
            // side instead, and a lone knot gets 0.
            float tangentChord(int k, int side)
            {
                int m = neighbour(k, side);
                if (m < 0) m = neighbour(k, -side);                                 // end knots mirror out
                return m < 0 ? 0 : TangentScale * Vector3.Distance(knots[k].Position, knots[m].Position);
            }
            if (!smooth) {
                // Without smoothing both arms of a knot are equal, at 0.33 of the shorter adjacent
                // chord. Chords of 3 and 6 give 0.99 on each side.
                for (int i = 0; i < n; i++)
                {
                    int before = neighbour(i, -1), after = neighbour(i, 1);
                    float chord = before >= 0 && after >= 0    // end knots mirror out on an open run
                                       ? Mathf.Min(Vector3.Distance(knots[i].Position, knots[before].Position),
                                                   Vector3.Distance(knots[i].Position, knots[after].Position))
                                       : after >= 0 ? Vector3.Distance(knots[i].Position, knots[after].Position)
                                       : before >= 0 ? Vector3.Distance(knots[i].Position, knots[before].Position) : 0f;
                    tOut[i] = tIn[i] = TangentScale * chord;
                }
                return (tOut, tIn);
            }
            // Start from the automatic arms, each a share of its own side's chord.
            for (int i = 0; i < n; i++) { tOut[i] = tangentChord(i, -1); tIn[i] = tangentChord(i, 1); }
            // Balance each interior knot's two arms, a few Gauss-Seidel passes.
            for (int pass = 0; pass < SmoothPasses; pass++)
                for (int i = 0; i < n; i++)
                {
                    // Updates happen in place, so later knots in a pass read arms their neighbours
                    // have just changed. sOut and sIn are recomputed from chords on every pass, so
                    // change carries between knots only through neighbours.
                    int before = neighbour(i, -1), after = neighbour(i, 1);
                    if (before < 0 || after < 0) continue;                                        // end knots have no span to reach
                    var P = knots[i].Position;
                    var forward = knots[i].Forward;
                    float sOut = tangentChord(i, -1), sIn = tangentChord(i, 1);                   // the automatic control arms
                    // Each neighbour's control point is taken relative to this knot and projected
                    // off its forward axis. Only the sideways offsets are compared.
                    Vector3 fromBefore = knots[before].Position + knots[before].Forward * tIn[before] - P,      // where the knot behind would put a control arm here
                            fromAfter  = knots[after].Position - knots[after].Forward * tOut[after] - P;
                    Vector3 across  = Vector3.ProjectOnPlane(fromBefore, forward),   // across the fold
                            along   = Vector3.ProjectOnPlane(fromAfter, forward);    // along the fold
                    float A = across.magnitude, B = along.magnitude;
                    if (A < 1e-5f || B < 1e-5f || Vector3.Dot(across, along) <= 0)    // no plane fold-back to solve for
                    {
                        tOut[i] = sOut; tIn[i] = sIn;
                        continue;
                    }
                    // For A = 1 and B = 4, corner = 2. With sOut = 1 and sIn = 1.5, arm = min(1.5,
                    // 2) = 1.5, so tIn = max(1.5, 0.6) = 1.5 and tOut = max(0.75, 0.4) = 0.75.
                    float corner = Mathf.Sqrt(B / A);
                    float arm = Mathf.Min(sIn, corner * sOut);
                    tIn[i] = Mathf.Max(arm, sIn * MinSmoothedLength);
                    tOut[i] = Mathf.Max(arm / corner, sOut * MinSmoothedLength);
                }
            return (tOut, tIn);
        }

        /// <summary>
        /// Repairs handles and then fills the arc-length table by summing chords between 30
        /// samples. A chord sum never exceeds the true arc length, so Length can only come out
        /// slightly short.
        /// </summary>
        private static void Measure(Curve curve)
        {
            var pureChord = curve.P3 - curve.P0;

            // Creator lets tangent handles coincide with the points they belong to; a degenerate handle
            // has no direction of its own, so take the automatic one-third
            if ((curve.P1 - curve.P0).sqrMagnitude < 1e-12f) curve.P1 = curve.P0 + pureChord / 3f;
            if ((curve.P2 - curve.P3).sqrMagnitude < 1e-12f) curve.P2 = curve.P3 - pureChord / 3f;

            // Each entry adds the chord from the previous sample; the last entry becomes Length.
            curve.Lengths[0] = 0;
            var prev = curve.P0;
            for (int i = 1; i < LengthResolution; i++)
            {
                var p = curve.Position(i / (float)(LengthResolution - 1));
                curve.Lengths[i] = curve.Lengths[i - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            curve.Length = curve.Lengths[LengthResolution - 1];
        }

        // Rotation-minimising frames along the curve (double reflection), then the roll still needed
        // to reach the end knot's up
        private static void Untwisted(Curve curve, Vector3 startUp, Vector3 endUp)
        {
            // Starts from the first arm direction, which Measure guarantees is non-zero, and the
            // knot's up. swing is the sideways axis carried along the curve.
            var position = curve.P0;
            var forward = curve.P1 - curve.P0;
            var up = startUp;
            var swing = Vector3.Cross(forward, up);
            curve.Twist = 0;

            // In this fallback the ups are blended straight from start to end, and Twist stays 0
            // so ApplyTwist adds no roll.
            if (swing.sqrMagnitude < 1e-12f)     // forward along up at the start: no lateral direction to carry
            {
                for (int i = 0; i < Normals; i++)
                {
                    float t = i / (float)(Normals - 1);
                    curve.Untwisted[i] = Vector3.Lerp(startUp, endUp, t).normalized;
                    Vector3 tan = curve.Tangent(t);
                    curve.Tangents[i] = tan.sqrMagnitude > 1e-12f ? tan.normalized : Vector3.forward;
                }
                return;
            }

            swing.Normalize();
            curve.Untwisted[0] = up;
            curve.Tangents[0] = forward.normalized;

            for (int i = 1; i < Normals; i++)
            {
                float t = i / (float)(Normals - 1);
                var nextPosition = curve.Position(t);
                var nextForward = curve.Tangent(t);

                // reflect the previous frame across the planes between each pair of samples,
                // then rotate the lateral axis to follow the new forward direction
                var chord = nextPosition - position;
                float chordSqr = Vector3.Dot(chord, chord);
                // Reflects swing across the plane halfway between the two samples, using v -
                // 2(c·v)/(c·c)·c.
                var propagated = swing - chord * (2f / chordSqr) * Vector3.Dot(chord, swing);

                var reflectedForward = forward - chord * (2f / chordSqr) * Vector3.Dot(chord, forward);
                // Unit tangents, as Tangent's length varies along the piece: only between equal
                // lengths does this second reflection map the reflected tangent onto the new one.
                var correctedEdge = nextForward.normalized - reflectedForward.normalized;
                float correctedSqr = Vector3.Dot(correctedEdge, correctedEdge);
                swing = correctedSqr > 1e-12f
                      ? (propagated - correctedEdge * (2f / correctedSqr) * Vector3.Dot(correctedEdge, propagated)).normalized
                      : propagated.normalized;
                // The new up is rebuilt from the carried sideways axis and the new tangent, so it
                // stays perpendicular to the track.
                up = Vector3.Cross(swing, nextForward).normalized;

                position = nextPosition;
                forward = nextForward;
                curve.Untwisted[i] = up;
                curve.Tangents[i] = nextForward.normalized;
            }

            // the angle between the transported end normal and the authored one, signed about the end tangent
            var measured = curve.Untwisted[Normals - 1];
            // This unsigned angle alone cannot tell the direction. Trying both signs keeps
            // whichever rotation lands nearer the authored up; if +deficit lands on it, plus is
            // about 0 and Twist comes out positive.
            float deficit = Mathf.Acos(Mathf.Clamp(Vector3.Dot(measured, endUp), -1f, 1f));
            if (deficit == 0) return;
            var forwardEnd = curve.Tangents[Normals - 1];
            float plus = Mathf.Acos(Mathf.Clamp(Vector3.Dot(Quaternion.AngleAxis(deficit * Mathf.Rad2Deg, forwardEnd) * measured, endUp), -1f, 1f));
            float minus = Mathf.Acos(Mathf.Clamp(Vector3.Dot(Quaternion.AngleAxis(-deficit * Mathf.Rad2Deg, forwardEnd) * measured, endUp), -1f, 1f));
            curve.Twist = plus <= minus ? deficit : -deficit;
        }
        /// <summary>
        /// Roll per Creator unit of length.
        /// </summary>
        private static float Rate(Curve curve)                                                                                              // segment rate, or 0 when in doubt
        {
            if (curve.Length < 1e-6f || Mathf.Abs(curve.Twist) < 1e-4f) return 0;                                                           // no shaping (or no real length)
            return curve.Twist / curve.Length;
        }
        private static float RollRate(Curve[] curves, int knot, bool closed, int gap)         // harmonic mean of the two pieces' roll rates at a knot
        {
            // Knot k joins piece k - 1 to piece k. An open spline's end knots have only one piece,
            // so they get rate 0.
            int count = curves.Length, before = knot - 1, after = knot;
            if (closed) { before = (before + count) % count; after %= count; }                // the closing knot belongs to both of its pieces
            else if (before < 0 || after >= count) return 0;
            if (before == gap || after == gap) return 0;                                      // the gap interrupts the frame chain
            float r1 = Rate(curves[before]), r2 = Rate(curves[after]);
            if (r1 == 0 || r2 == 0 || Mathf.Sign(r1) != Mathf.Sign(r2)) return 0;             // opposite signs: no shared rate
            // Harmonic mean, which leans toward the slower rate: rates 1 and 3 give 2 / (1 + 1/3)
            // = 1.5.
            return 2f / (1f / r1 + 1f / r2);
        }

        /// <summary>
        /// With smoothing, the roll follows a cubic Hermite curve. It is 0 at t = 0 and Twist at t
        /// = 1, so ends match the knots' ups. End slopes are the knot rates times Length, turning
        /// roll per unit length into roll per unit t, so adjacent pieces roll at the same rate
        /// across a shared knot. Without smoothing the roll grows linearly with t.
        /// </summary>
        private static void ApplyTwist(Curve curve, float startRate, float endRate, bool smooth)
        {
            // The first frame keeps the start knot's up unchanged, since the roll at t = 0 is zero
            // either way.
            curve.Ups[0] = curve.Untwisted[0];
            for (int i = 1; i < Normals; i++)
            {
                float t = i / (float)(Normals - 1);
                float angle = smooth
                            ? (-2 * t * t * t + 3 * t * t) * curve.Twist + (t * t * t - 2 * t * t + t) * startRate * curve.Length + (t * t * t - t * t) * endRate * curve.Length
                            : curve.Twist * t;
                curve.Ups[i] = angle == 0 ? curve.Untwisted[i]
                             : Quaternion.AngleAxis(angle * Mathf.Rad2Deg, curve.Tangents[i]) * curve.Untwisted[i];
            }
        }

        // ---- Save format: Creator's .ccc JSON ------------------------------------------------------

        [Serializable]
        private class Save
        {
            /// <summary>
            /// JsonUtility matches these fields to the save's JSON keys by name.
            /// </summary>
            public string name;
            public string coasterType;
            public bool steelLift;
            public int trackColor;
            public int supportsColor;
            public int cartColor;
            /// <summary>
            /// Turns on both arm balancing in TangentLengths and Hermite roll in ApplyTwist.
            /// </summary>
            public bool smoothing = true;
            public StationData station = new StationData();
            public TrackData track = new TrackData();
        }

        [Serializable]
        private class StationData
        {
            public Vector3 position;
            /// <summary>
            /// Yaw in degrees, turned into the station's rotation in Build.
            /// </summary>
            public float heading;
            /// <summary>
            /// Values of zero or less are treated as 4 in Build.
            /// </summary>
            public int cars = 4;
        }

        [Serializable]
        private class TrackData
        {
            public bool closed;
            public List<AnchorData> anchors = new List<AnchorData>();
            /// <summary>
            /// Stored from the station outward; Build adds them in reverse.
            /// </summary>
            public List<AnchorData> backwardsAnchors = new List<AnchorData>();
            /// <summary>
            /// Type for the wrap-around piece into knot 0 when backwards anchors exist;
            /// closingSegment is used instead for a closed track without them.
            /// </summary>
            public SegmentData entrySegment = new SegmentData();
            public SegmentData closingSegment = new SegmentData();
        }

        [Serializable]
        private class AnchorData
        {
            public Vector3 position;
            /// <summary>
            /// Saved rotations need not be unit length; Build normalises them.
            /// </summary>
            public Quaternion rotation = Quaternion.identity;
            public SegmentData segment = new SegmentData();
        }

        [Serializable]
        private class SegmentData
        {
            /// <summary>
            /// The default for a missing segment type; Build also turns an empty type into "Track".
            /// </summary>
            public string type = "Track";
        }
    }
}
