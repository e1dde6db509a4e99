// The first jobs the game rests on: generating a course, keeping room settings, and the starter car's design.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    /// <summary>
    /// Each test inherits the reset engine and a fresh data folder from EngineTest, so nothing one
    /// test saves is there for the next.
    /// </summary>
    public class FoundationTests : EngineTest
    {
        [Fact]
        public void GeneratedCourseIsAClosedLoopSampledAlongItsLengthAndRepeatsForTheSameSeed()
        {
            // The plan holds indices into CourseModules.All, as the dam test below gets with
            // FindIndex. Both courses use the same seed and plan so that they can be compared.
            var plan = new List<int> { 1, 2 };
            CourseData course = CourseGenerator.Generate(1234, 1, -1, plan);
            CourseData again = CourseGenerator.Generate(1234, 1, -1, plan);

            Assert.True(course.Count > 100);
            // Samples are about Spacing apart all the way round, the last one included back to the first.
            for (int i = 0; i < course.Count; i++)
            {
                // The modulo wraps the last index back to 0, so the closing gap is checked too:
                // with 150 samples, i = 149 measures Points[149] to Points[0].
                float gap = Vector3.Distance(course.Points[i], course.Points[(i + 1) % course.Count]);
                // The 0.2 to 3 times Spacing band allows uneven sampling but still catches a
                // doubled point or a hole in the loop.
                Assert.InRange(gap, 0.2f * CourseGenerator.Spacing, 3f * CourseGenerator.Spacing);
                // Distance must rise strictly, like a running length along the samples.
                if (i > 0) Assert.True(course.Distance[i] > course.Distance[i - 1]);
            }
            // Length includes the closing gap, so it lies between the last running distance and
            // that distance plus one more gap of up to 3 Spacing.
            Assert.InRange(course.Length, course.Distance[course.Count - 1], course.Distance[course.Count - 1] + 3f * CourseGenerator.Spacing);

            Assert.Equal(course.Count, again.Count);
            // Zip pairs the points by index. With the counts already equal, this means the same
            // seed repeats the course point for point.
            Assert.True(course.Points.Zip(again.Points, (a, b) => a == b).All(same => same));
        }

        [Fact]
        public void PlannedDamIsPlacedOnTheCourse()
        {
            int dam = System.Array.FindIndex(CourseModules.All, m => m is DamModule);

            CourseData course = CourseGenerator.Generate(3, 1, -1, new List<int> { dam });

            Assert.Contains(course.Modules, p => p.Module is DamModule);
        }

        [Fact]
        public void RoomSettingsSurviveSaveAndLoadWithOutOfRangeValuesClamped()
        {
            // Laps 2 is in range and must come back unchanged. Every other value is out of range.
            var settings = new RoomSettings { Bots = 12, DirtLevel = -3, PowerCores = 0, BuildMinutes = 60, Laps = 2, ModuleCount = 0, Modules = 1 << 30 };
            settings.Save();

            RoomSettings loaded = RoomSettings.Load();

            // Expected results: 12 bots gives 7, dirt -3 gives 0, 0 cores gives 1, 60 minutes
            // gives 10, a module count of 0 gives 4, and a mask bit beyond every module gives
            // AllMask.
            Assert.Equal(7, loaded.Bots);
            Assert.Equal(0, loaded.DirtLevel);
            Assert.Equal(1, loaded.PowerCores);
            Assert.Equal(10, loaded.BuildMinutes);
            Assert.Equal(2, loaded.Laps);
            Assert.Equal(4, loaded.ModuleCount);
            Assert.Equal(CourseModules.AllMask, loaded.Modules);
        }

        [Fact]
        public void StarterDesignIsDrivableAndSurvivesPackingForTheNetwork()
        {
            VehicleDesign starter = VehicleDesign.Starter();
            List<string> warnings = starter.Validate(out bool canDrive);
            // The warnings go into the failure message, so a failing run shows what the validator
            // objected to.
            Assert.True(canDrive, string.Join("; ", warnings));

            VehicleDesign unpacked = NetProtocol.Unpack(NetProtocol.Pack(starter));

            // Comparing the JSON checks that every serialized field survived Pack and then Unpack.
            Assert.Equal(starter.ToJson(), unpacked.ToJson());
            unpacked.Validate(out bool stillDrives);
            Assert.True(stillDrives);
        }

        [Fact]
        public void EmptyDesignNamesWhatIsMissing()
        {
            List<string> warnings = new VehicleDesign().Validate(out bool canDrive);

            Assert.False(canDrive);
            Assert.Contains(warnings, w => w.Contains("seat"));
            Assert.Contains(warnings, w => w.Contains("wheel"));
            Assert.Contains(warnings, w => w.Contains("engine"));
        }

        [Fact]
        public void DataThatIsNotAPackedDesignUnpacksToNull()
        {
            // Four arbitrary bytes must give null, not a throw.
            Assert.Null(NetProtocol.Unpack(new byte[] { 1, 2, 3, 4 }));
        }

        /// <summary>An arc whose length is no whole number of 2 m samples still turns by the degrees asked.</summary>
        [Fact]
        public void ArcTurnsByTheDegreesAsked()
        {
            var points = new PathBuilder().Arc(30f, 90f).Build().Points;
            // The last two samples give the direction of travel where the arc ends.
            var last = points[points.Count - 1] - points[points.Count - 2];

            // Atan2(x, y) measures from +y toward +x, so a last step along +x reads 90 degrees,
            // allowed within a tenth of a degree.
            Assert.InRange(Mathf.Atan2(last.x, last.y) * Mathf.Rad2Deg, 89.9f, 90.1f);
        }
    }
}
