// Tests of the car: the starter design built as a VehicleBody, standing and driving on its
// raycast wheels, its dash, and the test ground's start: the saved car on DriveTest's script with an ImpactProbe riding on it.
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class VehicleBodyTests : EngineTest
    {
        /// <summary>Runs the frame loop for the given seconds of 20 ms frames.</summary>
        static void Run(float seconds)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / 0.02f); i++) EngineLoop.Step(0.02f);
        }

        /// <summary>The starter car dropped 5 cm onto a flat floor and left two seconds to settle.</summary>
        static VehicleBody SettledStarter()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            var car = VehicleBody.Spawn(VehicleDesign.Starter(), new Vector3(0f, 0.05f, 0f), Quaternion.identity);
            Run(2f);
            return car;
        }

        [Fact]
        public void StarterCarSettlesOnItsFourWheels()
        {
            var car = SettledStarter();

            Assert.Equal(4, car.Wheels.Count);
            Assert.Equal(4, car.GroundedWheels);
            Assert.True(car.Body.linearVelocity.magnitude < 0.05f, "still moving at " + car.Body.linearVelocity.magnitude + " m/s");
            // Sitting on its springs: lower than where it was dropped, its wheels not through the floor.
            Assert.InRange(car.Body.position.y, -0.2f, 0f);
            Assert.True(Vector3.Dot(car.transform.up, Vector3.up) > 0.99f, "tilted: up is " + car.transform.up);
        }

        [Fact]
        public void FullPedalDrivesItStraightAhead()
        {
            var car = SettledStarter();
            car.Pedal = 1f;
            Run(3f);

            Assert.True(car.SpeedKmh > 20f, "only " + car.SpeedKmh + " km/h");
            Assert.True(car.Body.position.z > 10f, "only got to z = " + car.Body.position.z);
            Assert.InRange(car.Body.position.x, -1f, 1f);
        }

        [Fact]
        public void SteerInputTurnsItRight()
        {
            var car = SettledStarter();
            car.Pedal = 1f;
            car.SteerInput = 1f;
            Run(3f);

            float heading = Vector3.SignedAngle(Vector3.forward, Vector3.ProjectOnPlane(car.transform.forward, Vector3.up), Vector3.up);
            Assert.True(heading > 30f, "heading only turned " + heading + " degrees");
        }

        [Fact]
        public void LockedCarStaysPutWithThePedalDown()
        {
            var car = SettledStarter();
            Vector3 start = car.Body.position;
            car.Locked = true;
            car.Pedal = 1f;
            Run(3f);

            Assert.True((car.Body.position - start).magnitude < 0.05f, "moved " + (car.Body.position - start).magnitude + " m");
        }

        [Fact]
        public void PlayerInputDrivesItAndItsResetKeyGoesToTheOverride()
        {
            var car = SettledStarter();
            VehicleBody reset = null;
            car.ResetOverride = c => reset = c;
            car.UsePlayerInput(new VehicleInput());
            UnityEngine.InputSystem.InputState.Hold("w");
            Run(1f);

            Assert.Equal(1f, car.Pedal);
            Assert.True(car.SpeedKmh > 5f, "only " + car.SpeedKmh + " km/h");
            Assert.Null(reset);

            UnityEngine.InputSystem.InputState.Tap("r");
            Run(0.1f);
            Assert.Same(car, reset);
        }

        [Fact]
        public void DashPanelSitsBehindTheReadoutsNotAroundThem()
        {
            // Not headless, so the seat gets its dash cluster; the text stands at the cluster's depth zero.
            var car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            Transform dash = car.Dash.transform, panel = dash.Find("Panel");

            // The panel's face toward the driver, who reads the text from -z.
            float front = dash.InverseTransformPoint(panel.TransformPoint(new Vector3(0f, 0f, -0.5f))).z;
            Assert.True(front > 0f, "the panel's front face is at z = " + front + ", in front of the readouts");
        }

        [Fact]
        public void DriveTestCompletesItsScriptOnTheTestGroundWithTheSavedCar()
        {
            // The starter less its left front wheel, saved as the garage saves it: the test ground drives this one.
            VehicleDesign car = VehicleDesign.Starter();
            car.RemoveAt(car.blocks.FindIndex(b => b.type == BlockType.RoadWheel));
            PlayerPrefs.SetString("IxraTia.Car", car.ToJson());
            var test = Program.MakeTestGround();

            StepUntil(() => test.Done, 1300, "the drive test finishing its 24 s");
            // A line a second through every phase, then the summary. The script soon drives off the flat floor
            // (and off the ground's edge), so only the first second says where the car stands.
            string[] lines = test.Report.Trim().Split('\n');
            Assert.StartsWith("1.0s accelerate:", lines[0]);
            Assert.Contains("wheels 3/3", lines[0]);
            Assert.Contains("handbrake turn", test.Report);
            Assert.StartsWith("top ", lines[^1]);

            // The probe riding on the same car measured the drive.
            var probe = test.GetComponent<ImpactProbe>();
            Assert.True(probe.MaxSpeed > 5f, "peak speed " + probe.MaxSpeed);
            Assert.StartsWith("maxSpeed=" + probe.MaxSpeed.ToString("0.0"), probe.Report());
        }
    }
}
