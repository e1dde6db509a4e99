// The tests' common start: one engine for the whole test run, so tests run one at a time, each on a
// fresh scene and its own data folder.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraTia.Tests
{
    /// <summary>Base of tests that use the engine stand-in: an empty scene, time at zero, fresh saved settings.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            EngineLoop.Reset();
            UnityEngine.InputSystem.InputState.Clear();
            string data = Path.Combine(Path.GetTempPath(), "ixratia-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("IXRATIA_DATA_PATH", data);
            EngineLoop.Boot(typeof(IxraTia.GarageGame).Assembly);
        }

        /// <summary>Runs frames of 20 ms until the condition holds; fails the test when it never does.</summary>
        protected static void StepUntil(Func<bool> condition, int maxFrames, string what)
        {
            Assert.True(EngineLoop.StepUntil(condition, maxFrames), "Never happened: " + what);
        }

        /// <summary>A course of one planned module, built at the origin.</summary>
        protected static CourseBuilder Built<T>(int seed) where T : CourseModule
        {
            var builder = new GameObject("Course").AddComponent<CourseBuilder>();
            builder.Build(seed, 1, -1, new[] { Array.FindIndex(CourseModules.All, m => m is T) });
            return builder;
        }

        public virtual void Dispose() => EngineLoop.Reset();
    }
}
