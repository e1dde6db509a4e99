using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// The module library and the weighted draw that strings modules into a course plan,
    /// in one place. A plan holds at most one area module, and no module repeats while
    /// another one can still be drawn.
    /// </summary>
    public static class CourseModules
    {
        /// <summary>
        /// Mask bits and plan entries are positions in this array, so reordering or inserting
        /// entries changes what saved masks and plans select. An int mask reaches only 32 entries.
        /// </summary>
        public static readonly CourseModule[] All = {
            new HairpinModule(), new ChicaneModule(), new BankedSweeperModule(), new CrestsModule(),
            new GlassTunnelModule(), new JungleTrailModule(), new MountainPassModule(), new CanyonModule(), new OverpassModule(),
            new ForestModule(), new FarmlandModule(), new AutumnModule(), new DunesArea(), new TundraArea(), new CavesArea(), new ThemeParkArea(),
            new EssesModule(), new DipModule(), new DoubleApexModule(), new CityArea(), new CoastalModule(),
            new DamModule(), new WaterfallModule(), new VolcanoModule(), new RallyModule(), new SpiralModule(), new DocksArea(), new SaltFlatsArea(), new StadiumArea(), new CrystalCaveArea()
        };
        /// <summary>
        /// Kept out of All, so Draw never picks it, but Find still resolves it by name.
        /// </summary>
        public static readonly StartModule Start = new StartModule();

        /// <summary>Bit mask selecting every module in All.</summary>
        public static int AllMask => All.Length < 32 ? (1 << All.Length) - 1 : -1;

        /// <summary>Modules whose bit is set in mask, falling back to the full deck if the
        /// mask empties them all out.</summary>
        public static List<CourseModule> InPool(int mask)
        {
            List<CourseModule> pool = new List<CourseModule>();
            for (int i = 0; i < All.Length; i++)
                if ((mask & (1 << i)) != 0) pool.Add(All[i]);
            // An empty selection yields the full deck, so callers never get an empty pool. CountIn
            // still reports 0 for such a mask.
            if (pool.Count == 0) pool.AddRange(All);
            return pool;
        }

        /// <summary>How many modules the mask picks, before the fallback.</summary>
        public static int CountIn(int mask)
        {
            int n = 0;
            for (int i = 0; i < All.Length; i++) if ((mask & (1 << i)) != 0) n++;
            return n;
        }

        /// <summary>A shuffled `count`-module run drawn with Draw, indices into All.
        /// keep= seeds the leading entries with an already-drawn prefix; its own
        /// constraints carry into the draws.</summary>
        public static List<int> MakePlan(System.Random rng, int mask, int count,
                                         List<int> keep = null)
        {
            List<int> plan = new List<int>();
            bool hasArea = false;
            if (keep != null)
                foreach (int i in keep)
                {
                    // A keep longer than count is cut to its first count usable entries.
                    if (plan.Count >= count) break;
                    // Keep entries that are out of range, masked off, or a second area are
                    // dropped. Duplicates stay.
                    if (i < 0 || i >= All.Length || (mask & (1 << i)) == 0) continue;
                    if (All[i].IsArea && hasArea) continue;
                    plan.Add(i);
                    hasArea |= All[i].IsArea;
                }
            // A zero mask, or one that leaves only areas once an area is placed, makes Draw return
            // -1, and the plan comes back shorter than count. Unlike InPool there is no full-deck
            // fallback. The guard caps the loop at 200 draws.
            for (int guard = 0; plan.Count < count && guard++ < 200;)
            {
                int i = Draw(rng, mask, plan, hasArea);
                if (i < 0) break;
                plan.Add(i);
                hasArea |= All[i].IsArea;
            }
            return plan;
        }

        /// <summary>Weighted draw: the first pass skips modules already in the plan, the
        /// second allows repeats; an area only on the first pass and only if the plan has
        /// none yet. Returns -1 if nothing can be drawn.</summary>
        public static int Draw(System.Random rng, int mask, List<int> plan, bool hasArea, int not = -1)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                List<int> cand = new List<int>();
                for (int i = 0; i < All.Length; i++)
                {
                    // not excludes one index on both passes, so a redraw can avoid the module it
                    // replaces.
                    if ((mask & (1 << i)) == 0 || i == not) continue;
                    // Areas are skipped on the repeat pass, so a plan never holds two areas or the
                    // same area twice.
                    if (All[i].IsArea && (hasArea || pass == 1)) continue;
                    if (pass == 0 && plan.Contains(i)) continue;
                    cand.Add(i);
                }
                if (cand.Count == 0) continue;
                float total = 0;
                foreach (int i in cand) total += All[i].Weight;
                float pick = (float)rng.NextDouble() * total;
                // Example: weights 1, 1.6 and 1 give a total of 3.6. A pick of 2.0 leaves 1.0
                // after the first and -0.6 after the second, so the second is chosen.
                foreach (int i in cand) { pick -= All[i].Weight; if (pick <= 0) return i; }
                // Float rounding can leave pick slightly above zero after the last subtraction,
                // and the last candidate takes that case.
                return cand[cand.Count - 1];
            }
            return -1;
        }

        /// <summary>Module by Name, the start module included, or null.</summary>
        public static CourseModule Find(string name)
        {
            // The first match wins, and modules in All are checked before Start.
            foreach (CourseModule m in All) if (m.Name == name) return m;
            return name == Start.Name ? Start : null;
        }
    }

    /// <summary>
    /// The start/finish straight: a 150-190m flat run at the heading.
    /// </summary>
    public class StartModule : CourseModule
    {
        public override string Name => "Start";
        public override float Valley => 55f;

        /// <summary>Start/finish line at this fraction along the straight.</summary>
        public const float LineAt = 0.6f;

        public override ModulePath Path(System.Random rng)
        {
            // With the line at LineAt, a 150m straight puts it 90m in and a 190m one 114m in.
            float total = Range(rng, 150f, 190f);
            return new PathBuilder(0).Straight(total).Build(12f, ModuleFlags.None);
        }
    }

    public class HairpinModule : CourseModule
    {
        public override string Name => "Hairpin";
        public override ModulePath Path(System.Random rng)
        {
            float c = Side(rng); // hairpins genuinely go either way
            float ra = Range(rng, 30f, 38f);
            // The same mid is used on both legs and ra on both quarter turns, so the hairpin is
            // symmetric. The turns of -90, +180 and -90 sum to zero, so it leaves on its entry
            // heading.
            float mid = Range(rng, 10f, 25f);
            // The 180 degree turn rises 4m.
            return new PathBuilder(0).Arc(ra, -90 * c).Straight(mid)
                .Arc(Range(rng, 20f, 22f), 180 * c, 4f).Straight(mid).Arc(ra, -90 * c)
                .Build(12f, ModuleFlags.None);
        }
    }

    public class ChicaneModule : CourseModule
    {
        public override string Name => "Chicane";
        public override ModulePath Path(System.Random rng)
        {
            float c = Side(rng);
            float a = Range(rng, 30f, 42f), rr = Range(rng, 26f, 34f);
            // Turns of a, -2a and a cancel, so the chicane exits on its entry heading.
            return new PathBuilder(0).Straight(20f, -4f).Arc(rr, a * c, -5f).Arc(rr, -2 * a * c, -5f)
                .Arc(rr, a * c, -5f).Straight(20f, -4f).Build(10f, ModuleFlags.None);
        }
    }

    /// <summary>
    /// A wide, banked sweeper between two short straights.
    /// </summary>
    public class BankedSweeperModule : CourseModule
    {
        public override string Name => "Banked sweeper";
        /// <summary>
        /// Drawn in proportion to this weight against the other candidates' weights.
        /// </summary>
        public override float Weight => 1.6f;
        public override ModulePath Path(System.Random rng)
        {
            // Sign and angle are both random, so the sweeper leaves 100 to 150 degrees off its
            // entry heading, either way.
            return new PathBuilder(0).Straight(15f).Arc(Range(rng, 38f, 55f), Range(rng, 100f, 150f) * Side(rng), 2f, 11f).Straight(15f)
                .Build(20f, ModuleFlags.None);
        }
    }

    public class CrestsModule : CourseModule
    {
        public override string Name => "Crests";
        public override ModulePath Path(System.Random rng)
        {
            float a = Range(rng, 1.8f, 2.4f), b = Range(rng, 1.9f, 2.6f);
            return new PathBuilder(0).Straight(10f).Rise(45f, a)
                .Rise(40f, 0.3f).Rise(45f, b).Rise(45f, 0f).Build(12f, ModuleFlags.None);
        }
    }

    /// <summary>
    /// Four banked arcs swinging side to side between two straights.
    /// </summary>
    public class EssesModule : CourseModule
    {
        public override string Name => "Esses";
        public override ModulePath Path(System.Random rng)
        {
            float c = Side(rng);
            float rr = Range(rng, 62f, 85f), a = Range(rng, 34f, 48f);
            // Angles of a, -2a, 2a and -a, times c, cancel, so the esses leave on the entry
            // heading.
            return new PathBuilder(0).Straight(15f).Arc(rr, c * a, 0f, 8f).Arc(rr, -2 * c * a, 0f, 8f)
                .Arc(rr, 2 * c * a, 0f, 8f).Arc(rr, -c * a, 0f, 8f).Straight(15f)
                .Build(18f, ModuleFlags.None);
        }
    }

    /// <summary>
    /// A dip: the road drops over two slopes and levels out again.
    /// </summary>
    public class DipModule : CourseModule
    {
        public override string Name => "Dip";
        public override ModulePath Path(System.Random rng)
        {
            // Negated once and reused, so both slopes take the same value.
            float a = -Range(rng, 2.4f, 3.2f);
            return new PathBuilder(0).Straight(10f).Rise(45f, a).Rise(30f, a).Rise(45f, 0f)
                .Build(12f, ModuleFlags.None);
        }
    }

    /// <summary>
    /// Double apex: a straight into a first banked bend, a short straight, a second,
    /// tighter bend turning the same way, and a straight out.
    /// </summary>
    public class DoubleApexModule : CourseModule
    {
        public override string Name => "Double apex";
        public override ModulePath Path(System.Random rng)
        {
            float a = Side(rng);
            // Both arcs use the sign a, so their angles add to 110 to 150 degrees of total turn.
            return new PathBuilder(0).Straight(15f).Arc(Range(rng, 55f, 70f), Range(rng, 40f, 55f) * a, 1f, 6f)
                .Straight(8f).Arc(Range(rng, 30f, 38f), Range(rng, 70f, 95f) * a, 3f, 10f).Straight(15f)
                .Build(16f, ModuleFlags.None);
        }
    }
}
