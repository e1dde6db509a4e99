using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    // Draws the path the way you'd trace it with a finger: go straight for so far,
    // turn this much, curve for so far. Segments with different bends are blended
    // so heading can't jump.
    public class PathBuilder
    {
        readonly List<Segment> segments = new List<Segment>();
        readonly float noiseSeed;
        float lift;
        float bumps;
        float bumpLength = 10f;
        float line;
        ModuleFlags flags;

        /// <summary>
        /// With seed 1234 the offset is 234 × 0.731 ≈ 171. A negative seed gives a negative offset,
        /// which the noise accepts just as well.
        /// </summary>
        public PathBuilder(int seed = 0)
        {
            // Different roads bump differently; the same one shouldn't.
            noiseSeed = (seed % 1000) * 0.731f;
        }
        struct Segment
        {
            public float Length;
            public float Curvature;   // radians per metre; 0 = straight
            public float Width;
            public float Bank;
            public float LiftTo;      // altitude to arrive at
            public float Bumps;
            public float Line;
            public ModuleFlags Flags;
        }

        /// <summary>
        /// Lift, flags, bumps and line are sticky: every later segment copies them until they are
        /// changed. Width, bank and curvature belong to a single segment.
        /// </summary>
        Segment Next(float length) => new Segment
        {
            Length = length, LiftTo = lift, Flags = flags, Bumps = bumps, Line = line
        };

        // What this part of the road is made of. Unlike widths and banking these
        // aren't blended between segments - a piece of mud ends where the road does.
        public PathBuilder With(ModuleFlags f) { flags = f; return this; }

        // From here on the road is bumpy, by about this much, over bumps this long.
        public PathBuilder Bumpy(float amplitude, float wavelength = 10f)
        {
            bumps = amplitude;
            bumpLength = wavelength;
            return this;
        }

        // From here on the road runs this far to the side of the course
        // (negative: the other way). Zero straightens back to the course.
        public PathBuilder Toward(float offset) { line = offset; return this; }

        public PathBuilder Straight(float length, float width = 0f, float bank = 0f)
        {
            var s = Next(length);
            s.Width = width; s.Bank = bank;
            segments.Add(s);
            return this;
        }

        // Negative degrees bend the other way.
        public PathBuilder Arc(float radius, float degrees, float width = 0f, float bank = 0f)
        {
            // The length is the arc length. For example, radius 30 at 90° gives 47.1 m, which
            // becomes 24 samples.
            var s = Next(Mathf.Abs(degrees) * Mathf.Deg2Rad * radius);
            s.Curvature = Mathf.Sign(degrees) / radius;
            s.Width = width; s.Bank = bank;
            segments.Add(s);
            return this;
        }

        // A straight bit of road that gains (or, with a negative height, drops)
        // altitude as it goes, eased in and out.
        public PathBuilder Rise(float length, float height, float width = 0f)
        {
            // The height is the altitude to arrive at, not a gain. Later segments hold it until
            // another Rise sets a new one, and the lead-out brings it back to zero.
            lift = height;
            var s = Next(length);
            s.Width = width;
            segments.Add(s);
            return this;
        }

        // Bend and climb together.
        public PathBuilder ArcRise(float radius, float degrees, float height,
                                   float width = 0f, float bank = 0f)
        {
            lift = height;
            return Arc(radius, degrees, width, bank);
        }

        // A run of alternating bends, drawn at random from the caller's sequence.
        // Turns are over 25 degrees so they're made with the wheel, not read as a
        // straight with a slight bend.
        public PathBuilder Wiggle(System.Random rng, float length,
                                  float minRadius = 30f, float maxRadius = 75f, float width = 0f)
        {
            float turned = 0f;
            float done = 0f;
            float sign = rng.NextDouble() < 0.5 ? -1f : 1f;

            while (done < length)
            {
                float radius = Mathf.Lerp(minRadius, maxRadius, (float)rng.NextDouble());
                float bend = Mathf.Lerp(25f, 75f, (float)rng.NextDouble()) * sign;

                // Never turn more than 80 degrees from heading forward.
                if (Mathf.Abs(turned + bend) > 80f) bend = -bend;

                Arc(radius, bend, width);
                turned += bend;
                done += Mathf.Abs(bend) * Mathf.Deg2Rad * radius;
                sign = -sign;

                // Sometimes a straight bit between turns.
                if (rng.NextDouble() < 0.35)
                {
                    float straight = Mathf.Lerp(8f, 25f, (float)rng.NextDouble());
                    Straight(straight, width);
                    done += straight;
                }
            }

            // Head back the way the module runs so the next one fits.
            if (Mathf.Abs(turned) > 2f) Arc(Mathf.Max(minRadius, 45f), -turned, width);
            return this;
        }
        public ModulePath Build(float smoothing = 12f, ModuleFlags everywhere = ModuleFlags.None)
        {
            // A plain lead-in and lead-out of `smoothing` metres, so the road
            // eases into and out of its shape at both ends.
            var withEnds = new List<Segment>();
            // The lead-in and lead-out have zero curvature, width, bank, lift, bumps and flags.
            // Smooth counts samples past the ends as zero, and the lead-in and lead-out are never
            // shorter than the curvature window's half. So smoothing keeps the total turn exactly.
            withEnds.Add(new Segment { Length = smoothing });
            withEnds.AddRange(segments);
            withEnds.Add(new Segment { Length = smoothing, LiftTo = 0f });

            // Expand to per-sample parameters first...
            var curveAt = new List<float>();
            var widthAt = new List<float>();
            var bankAt = new List<float>();
            var liftAt = new List<float>();
            var bumpsAt = new List<float>();
            var lineAt = new List<float>();
            var flagsAt = new List<ModuleFlags>();
            float fromLift = 0f;

            foreach (var seg in withEnds)
            {
                // A segment always gets at least one sample, so lengths round to whole 2 m steps.
                // A 3 m straight becomes 4 m. An arc's curvature is scaled to its rounded length,
                // so it still turns by its full angle.
                int steps = Mathf.Max(1, Mathf.RoundToInt(seg.Length / 2f)); // 2 m per sample
                for (int k = 0; k < steps; k++)
                {
                    curveAt.Add(seg.Curvature * seg.Length / (steps * 2f));
                    widthAt.Add(seg.Width);
                    bankAt.Add(seg.Bank);
                    // t runs from 1/steps up to 1, so the last sample of each segment lands
                    // exactly on LiftTo. The next segment eases on from there through fromLift.
                    float t = (k + 1f) / steps;
                    liftAt.Add(Mathf.Lerp(fromLift, seg.LiftTo, t * t * (3f - 2f * t)));
                    bumpsAt.Add(seg.Bumps);
                    lineAt.Add(seg.Line);
                    flagsAt.Add(seg.Flags);
                }
                fromLift = seg.LiftTo;
            }

            // ...then blend width/bank WIDER than the curvature, so the surface
            // has eased into its new shape before you get there — not just its
            // direction.
            int half = Mathf.Max(1, Mathf.RoundToInt(smoothing / 2f));
            curveAt = Smooth(curveAt, half);
            widthAt = Smooth(widthAt, half + half / 2);
            bankAt = Smooth(bankAt, half + half / 2);
            // Bumps fade in and out rather than starting at once.
            bumpsAt = Smooth(bumpsAt, half * 2);
            // Rejoins the course gently, not by snapping sideways.
            lineAt = Smooth(lineAt, half * 2);

            // ...finally walk the heading forward, turning half of each piece's
            // bend before moving along it and half after.
            var module = new ModulePath();
            Vector2 pos = Vector2.zero;
            float heading = 0f;

            // This extra point makes Points one longer than the per-sample lists, which is why
            // sample i writes point i + 1.
            module.Points.Add(pos);
            module.WidthDelta.Add(0f);
            module.Bank.Add(0f);
            module.Lift.Add(0f);
            module.Line.Add(0f);
            module.Flags.Add(everywhere);

            for (int i = 0; i < curveAt.Count; i++)
            {
                // Turning half before and half after moves each 2 m step along the mean heading of
                // its piece. Heading 0 is +Z, and positive curvature turns toward +X.
                heading += curveAt[i] * 2f * 0.5f;                       // turn within this 2 m piece
                pos += new Vector2(Mathf.Sin(heading), Mathf.Cos(heading)) * 2f;
                heading += curveAt[i] * 2f * 0.5f;                       // second half of this piece

                module.Points.Add(pos);
                // The last sample carries no width, camber, lift or offset of its
                // own, so the road ends on the course.
                bool end = i == curveAt.Count - 1;
                // i × 2 is the distance in metres, so bumpLength is a wavelength in metres. The
                // main octave swings ±bumps and the detail swings ±0.3 × bumps. Only the last
                // wavelength passed to Bumpy applies, over the whole road.
                float bump = (bumpsAt[i] > 0f)
                    ? (Mathf.PerlinNoise(i * 2f / bumpLength, noiseSeed) - 0.5f) * 2f * bumpsAt[i]
                      + (Mathf.PerlinNoise(i * 2f / (bumpLength * 0.37f), noiseSeed + 17f) - 0.5f) * bumpsAt[i] * 0.6f
                    : 0f;
                module.WidthDelta.Add(end ? 0f : widthAt[i]);
                module.Bank.Add(end ? 0f : bankAt[i]);
                module.Lift.Add(end ? 0f : liftAt[i] + bump);
                module.Line.Add(end ? 0f : lineAt[i]);
                // Flags are never smoothed. Each sample keeps its segment's flags, plus the
                // everywhere flags.
                module.Flags.Add(flagsAt[i] | everywhere);
            }
            return module;
        }

        // Mean over a window; samples beyond either end count as zero.
        static List<float> Smooth(List<float> values, int window)
        {
            var result = new List<float>(values.Count);
            // An even window rounds down to an odd span: 6 and 7 both average 7 samples. Dividing
            // by the full span even at the ends makes values taper toward zero there. An empty
            // list gives an empty result.
            int half = window / 2;
            for (int i = 0; i < values.Count; i++)
            {
                float sum = 0f;
                for (int k = -half; k <= half; k++)
                {
                    int j = i + k;
                    if (j >= 0 && j < values.Count) sum += values[j];
                }
                result.Add(sum / (2 * half + 1));
            }
            return result;
        }
    }
}
