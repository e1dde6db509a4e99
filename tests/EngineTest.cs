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

        public virtual void Dispose() => EngineLoop.Reset();
    }
}
