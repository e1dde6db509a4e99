using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Per-car course tracking against the CourseBuilder's Course data: where the car
    /// is on the centreline, lap counting, wrong-way and off-track detection, respawning.
    /// </summary>
    public class CourseRun
    {
        public readonly CourseBuilder Track;
        public readonly VehicleBody Car;
        public readonly int Slot;

        public int Lap { get; private set; }
        public bool Started { get; private set; }
        public bool Finished { get; private set; }
        public float Time { get; private set; }
        public float LapTime => Time - lapStart;
        public bool WrongWay { get; private set; }
        public int Sample => sample;
        public float Best => best;

        CourseData Course => Track.Course;

        /// <summary>Distance along the course, counting completed wraps.</summary>
        public float Progress => wraps * Course.Length + Course.Distance[sample];

        /// <summary>
        /// Finished is set once Lap reaches this.
        /// </summary>
        public int Laps = 3;
        public bool AutoReset = true;
        /// <summary>Number of checkpoints the next lap is on pace for; starts at 1 so a lap
        /// needs checkpoints 1..N-1 and then the start line.</summary>
        public int NextGate { get; private set; } = 1;

        /// <summary>Seconds of the car's last completed lap, -1 before the first.</summary>
        public float LastLap { get; private set; } = -1;
        /// <summary>Best lap seconds this run, -1 before the first.</summary>
        public float BestLap { get; private set; } = -1;

        int sample;             // nearest centreline sample index
        int wraps;              // laps of the course completed, signed
        float best;             // furthest progress reached this lap
        float lapStart;
        float offTrackFor, wrongFor;
        LavaPool[] lava;

        public CourseRun(CourseBuilder track, VehicleBody car, int slot)
        {
            Track = track; Car = car; Slot = slot;
            // Car resets, wherever they come from, go through ResetToTrack.
            car.ResetOverride = _ => ResetToTrack();
            ToGrid();
        }

        /// <summary>Park on the grid slot, mid-session for the next course variant.</summary>
        public void ToGrid()
        {
            sample = PlaceOnGrid();
            wraps = -1; // the grid sits behind the line, so the approach counts as the lap before the first
            // With wraps at -1 the grid's progress is negative. On a 1000m course, a slot 980m
            // along gives -20.
            best = Progress;
            Lap = 0;
            // A single-checkpoint course aims straight at the line. With N checkpoints, NextGate
            // cycles 1..N-1 and then 0.
            NextGate = Track.Course.Checkpoints.Length > 1 ? 1 : 0;
            Started = Finished = false;
            Time = 0; lapStart = 0;
            LastLap = -1;
            WrongWay = false;
            offTrackFor = wrongFor = 0;
            Eliminated = false;
            // The track may have been rebuilt, so its lava pools are looked up afresh.
            lava = null;
        }

        /// <summary>Start the clock (race GO / solo green).</summary>
        public void Begin() { Started = true; Time = 0; lapStart = 0; }

        int PlaceOnGrid()
        {
            CourseData c = Track.Course;
            (int sample, float lat) slot = CourseGenerator.GridSlot(c, Slot);
            Vector3 right = Track.transform.TransformDirection(c.Right(slot.sample));
            Car.PlaceOn(Track.WorldPoint(slot.sample) + right * slot.lat,
                        Track.WorldTangent(slot.sample), 0.05f);
            return slot.sample;
        }

        /// <summary>Drop back onto the track wherever the car's progress says it is, facing
        /// along the centreline. Walks back along the course until a lane is found that is
        /// clear of other colliders; otherwise falls back to the centreline.</summary>
        public void ResetToTrack()
        {
            offTrackFor = 0f;
            // Before the start the car returns to its grid slot instead.
            if (!Started) { PlaceOnGrid(); return; }
            for (int back = 0; back < 4; back++)
            {
                // RoundToInt(1/0.35) is 3, so the search steps back 0, 3, 6 and 9 samples.
                int s = Track.Course.Wrap(sample - back * Mathf.RoundToInt(1f / 0.35f));
                Vector3 right = Track.transform.TransformDirection(Track.Course.Right(s));
                // Lanes stay 2m inside the edge. On a 12m road half is 4, so lanes sit at 0, ±2
                // and ±3.4m.
                float half = Track.Course.Widths[s] * 0.5f - 2f;
                bool open = Track.Course.Has(s, ModuleFlags.Open);
                foreach (float lane in ResetLanes)
                {
                    // Open sections offset lanes from Line[s] in 6m steps (±3 and ±5.1m) instead
                    // of scaling to the width.
                    Vector3 p = open ? Track.WorldPoint(s) + right * (Track.Course.Line[s] + lane * 6f)
                                     : Track.WorldPoint(s) + right * (lane * half);
                    if (!Clear(p)) continue;
                    Car.PlaceOn(p + Vector3.up * 0.3f, Track.WorldTangent(s), 0.1f);
                    return;
                }
            }
            // This fallback is not checked for clearance.
            Car.PlaceOn(Track.WorldPoint(sample) + Vector3.up * 0.3f, Track.WorldTangent(sample), 0.1f);
        }

        bool Clear(Vector3 ground)
        {
            int n = Physics.OverlapSphereNonAlloc(ground + Vector3.up * 1.5f, 3f, overlaps,
                                                  VehicleBody.LayerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (overlaps[i].attachedRigidbody != Car.Body) return false;
            return true;
        }

        /// <summary>Per-frame tracking update.</summary>
        public void Update(float dt)
        {
            // Unity's overloaded check, so a destroyed car also stops tracking.
            if (!Car) return;
            Vector3 p = Car.Body.worldCenterOfMass;
            int n = Track.Nearest(p, sample, 30);
            int count = Track.Course.Count;
            // Signed session progress, wrap counted only across the start line.
            if (sample > count * 3 / 4 && n < count / 4) wraps++;
            else if (sample < count / 4 && n > count * 3 / 4) wraps--;
            // sample is replaced only after the wrap test, which compares the old index with the
            // new one.
            sample = n;
            float progress = Progress;

            if (Started && !Finished)
            {
                Time += dt;
                best = Mathf.Max(best, progress);
                // Gates are passed on the furthest-reached progress (best), not raw position,
                // so backing up doesn't undo them.
                float target = NextGate == 0 ? (Lap + 1) * Track.Course.Length
                                             : Lap * Track.Course.Length + Track.Course.Distance[Track.Course.Checkpoints[NextGate]];
                // Only one gate passes per frame, so if best jumps several targets the rest follow
                // on later frames. Example: with a length of 1000, Lap 1 and a checkpoint 600m in,
                // the target is 1600, and that lap's line gate is 2000.
                if (best >= target)
                {
                    if (NextGate == 0)
                    {
                        // LastLap must be read before lapStart moves to Time, or it would read
                        // zero.
                        LastLap = LapTime;
                        if (BestLap < 0 || LastLap < BestLap) BestLap = LastLap;
                        lapStart = Time;
                        // Setting Finished stops both the clock and the gate checks, which run
                        // only while not finished.
                        if (++Lap >= Laps) Finished = true;
                    }
                    NextGate = (NextGate + 1) % Track.Course.Checkpoints.Length;
                }
            }

            // Sitting well behind your own farthest-reached position for a moment means
            // driving back the way you came.
            wrongFor = Started && progress < best - 15f ? wrongFor + dt : 0f;
            // Set after more than 1s spent over 15m behind best.
            WrongWay = wrongFor > 1.0f;

            // Off track: too far sideways from the centreline, or well below it.
            Vector3 r = Track.transform.InverseTransformPoint(p);
            Vector3 g = Track.Course.Points[sample];
            // Measured in the track's local space. On a 12m road the limit is 10m sideways, or 6m
            // below the centreline.
            bool offTrack = new Vector2(r.x - g.x, r.z - g.z).magnitude > Track.Course.Widths[sample] * 0.5f + 4f ||
                        r.y < g.y - 6f;
            offTrackFor = offTrack ? offTrackFor + dt : 0f;
            // ResetToTrack zeroes offTrackFor, so this fires once per 1.5s spell off track.
            if (offTrackFor > 1.5f && AutoReset) ResetToTrack();

            // Ran through a lava pool: reset like off-track in casual play, eliminated in a
            // combat race.
            if (AutoReset && !Eliminated && Started && !Finished)
            {
                // Pools are looked up once per course and then reused; ToGrid drops them.
                if (lava == null) lava = Track.GetComponentsInChildren<LavaPool>();
                foreach (LavaPool pool in lava)
                {
                    // !pool skips pools destroyed since the lookup.
                    if (!pool || !pool.Contains(p)) continue;
                    if (Combat) Eliminated = true;
                    else ResetToTrack();
                    break;
                }
            }
        }

        public bool Eliminated { get; private set; }
        public bool Combat;

        static readonly float[] ResetLanes = { 0f, -0.5f, 0.5f, -0.85f, 0.85f };

        /// <summary>
        /// Shared by every run, and a query reports at most 16 overlaps.
        /// </summary>
        static readonly Collider[] overlaps = new Collider[16];

        /// <summary>Comparator for ranking: finishers by time, then runners by progress.</summary>
        public static int Compare(CourseRun a, CourseRun b)
        {
            // Eliminated cars rank last. Finishers rank ahead of runners and are ordered by time,
            // while runners are ordered by furthest progress.
            if (a.Eliminated != b.Eliminated) return a.Eliminated ? 1 : -1;
            if (a.Finished != b.Finished) return a.Finished ? -1 : 1;
            if (a.Finished) return a.Time.CompareTo(b.Time);
            // Descending, so more progress sorts first.
            return b.best.CompareTo(a.best);
        }

        public static string FormatTime(float t)
        {
            if (t < 0) return "--:--.--";
            int m = (int)(t / 60f);
            // Example: 75.5 gives "1:15.50". Negative times, such as an unset LastLap, show
            // dashes.
            return m + ":" + (t - m * 60f).ToString("00.00");
        }
    }
}
