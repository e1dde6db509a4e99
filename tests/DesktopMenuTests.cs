// Tests of the desktop game's menu jobs through the terminal device's stand-ins for screen, keyboard and
// mouse: the scene is made as player/Program.cs makes it, and clicks, keys and the mouse go in the way
// the terminal's commands put them.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace IxraTia.Tests
{
    public class DesktopMenuTests : EngineTest
    {
        /// <summary>The game's objects wired as the start wires them, with the menu drawn once.</summary>
        private static GarageGame MakeGame()
        {
            GarageGame game = Program.MakeScene();
            EngineLoop.Step(0.02f);
            return game;
        }

        /// <summary>Clicks "Play offline" on the menu as `click Play offline` does and waits for the lobby.</summary>
        private static void PlayOffline(GarageGame game)
        {
            GUI.PendingClicks.Add("Play offline");
            StepUntil(() => game.State == GarageGame.Phase.Lobby, 20, "the lobby after Play offline");
        }

        [Fact]
        public void PlayOfflineFillsTheGaragesWithBotsAndEntersTheLobbyUnderTheTypedName()
        {
            // Last time's name, and a saved car with a plate to show the name on.
            PlayerPrefs.SetString("IxraTia.PlayerName", "Old name");
            VehicleDesign car = VehicleDesign.Starter();
            car.Add(BlockData.Create(BlockType.LicensePlate, new Vector3Int(-1, 3, -8), BlockCatalog.DefaultSize(BlockType.LicensePlate), 0));
            PlayerPrefs.SetString("IxraTia.Car", car.ToJson());
            GarageGame game = MakeGame();
            Assert.Equal(GarageGame.Phase.Menu, game.State);

            // The name box is the control after its label; `type` numbers controls from 1.
            GUI.PendingText[GUI.Drawn.FindIndex(i => i.Kind == "label" && i.Text == "Your name") + 2] = "Ada";
            PlayOffline(game);

            Assert.Equal(GarageGame.Mode.Offline, game.Net);
            Assert.True(game.Local.IsLocal);
            Assert.Equal(game.Settings.Bots, game.Slots.Count(s => s.Bot != null));
            Assert.Equal(1 + game.Settings.Bots, game.Slots.Count);
            Assert.Contains(GUI.Drawn, i => i.Kind == "button" && i.Text == "Leave room");
            Assert.Equal("Ada", PlayerPrefs.GetString("IxraTia.PlayerName"));

            InputState.Tap("tab");
            StepUntil(() => game.Driving, 5, "the car driving out after Tab");
            Assert.Contains(game.Vehicle.GetComponentsInChildren<TextMesh>(), t => t.text == "Ada");
        }

        [Fact]
        public void TabDrivesTheLocalCarOutAndWMovesIt()
        {
            // A player with a car saved from last time, so there is something to drive.
            PlayerPrefs.SetString("IxraTia.Car", VehicleDesign.Starter().ToJson());
            GarageGame game = MakeGame();
            PlayOffline(game);

            InputState.Tap("tab");
            StepUntil(() => game.Driving, 5, "the car driving out after Tab");
            Assert.Same(game.Vehicle, game.DesktopCamera.Follow);

            Vector3 pad = game.Local.Garage.PadPosition;
            InputState.Hold("w");
            StepUntil(() => Vector3.Distance(game.Vehicle.transform.position, pad) > 3f, 300, "the car rolling out under W");
        }

        [Fact]
        public void ABlockDraggedFromTheMenuOntoThePadLandsOnTheDesign()
        {
            GarageGame game = MakeGame();
            PlayOffline(game);
            EngineLoop.StepUntil(() => false, 30);      // the camera settles on the pad
            int before = game.Builder.Design.Count;

            // Press on the first tile's name as printed (GUI rectangles count from the top left).
            string first = BlockCatalog.DisplayName(BlockCatalog.All[0]);
            Rect tile = GUI.Drawn.First(i => i.Kind == "label" && i.Text == first).Rect;
            InputState.MovePointer(new Vector2(tile.center.x, Screen.height - tile.center.y));
            EngineLoop.Step(0.02f);
            InputState.Hold("leftButton");
            EngineLoop.Step(0.02f);
            Assert.True(game.Builder.Dragging);

            Camera camera = game.DesktopCamera.GetComponent<Camera>();
            InputState.MovePointer(camera.WorldToScreenPoint(game.Builder.transform.position));
            EngineLoop.Step(0.02f);
            InputState.Release("leftButton");
            EngineLoop.Step(0.02f);

            Assert.Equal(before + 1, game.Builder.Design.Count);
            Assert.Equal(BlockCatalog.All[0], game.Builder.Design.blocks.Last().type);
        }

        /// <summary>The middle of a printed label, as a finger sees it (from the bottom left).</summary>
        private static Vector2 Touched(string label)
        {
            Rect r = GUI.Drawn.First(i => i.Kind == "label" && i.Text == label).Rect;
            return new Vector2(r.center.x, Screen.height - r.center.y);
        }

        [Fact]
        public void OnAPhoneFingersDriveOutSpeedUpSteerAndBuild()
        {
            InputState.UseTouchscreen();
            GarageGame game = MakeGame();
            PlayOffline(game);

            InputState.Touch(1, Touched("Drive"));
            EngineLoop.Step(0.02f);
            InputState.Lift(1);
            StepUntil(() => game.Driving, 5, "driving after a tap on Drive");

            InputState.Touch(2, Touched("GAS"));
            StepUntil(() => game.Vehicle.SpeedKmh > 10f, 300, "the car speeding up under a finger on GAS");

            // A finger that lands on the steering strip and drags right turns the car right.
            Vector3 heading = game.Vehicle.transform.forward;
            Vector2 steer = Touched("STEERING");
            InputState.Touch(3, steer);
            EngineLoop.Step(0.02f);
            InputState.Touch(3, steer + new Vector2(150f, 0f));
            StepUntil(() => Vector3.Cross(heading, game.Vehicle.transform.forward).y > 0.1f, 40, "the car turning right");
            InputState.Lift(3);
            InputState.Lift(2);

            InputState.Touch(1, Touched("Back to the garage"));
            EngineLoop.Step(0.02f);
            InputState.Lift(1);
            StepUntil(() => !game.Driving, 5, "back in the garage");
            EngineLoop.StepUntil(() => false, 30);      // the camera settles on the pad
            int before = game.Builder.Design.Count;

            InputState.Touch(4, Touched(BlockCatalog.DisplayName(BlockCatalog.All[0])));
            EngineLoop.Step(0.02f);
            InputState.Touch(4, game.DesktopCamera.GetComponent<Camera>().WorldToScreenPoint(game.Builder.transform.position));
            EngineLoop.Step(0.02f);
            InputState.Lift(4);
            EngineLoop.StepUntil(() => false, 2);       // the builder reads the finger one frame on
            Assert.Equal(before + 1, game.Builder.Design.Count);

            // The tool bar's Undo, drawn after the builder's own.
            GUI.PendingClicks.Add((GUI.Drawn.FindLastIndex(i => i.Kind == "button" && i.Text == "Undo") + 1).ToString());
            EngineLoop.Step(0.02f);
            Assert.Equal(before, game.Builder.Design.Count);
        }

        [Fact]
        public void OnAPhoneATapOnDriveIsNoBuilderStroke()
        {
            // A car with no engine: Drive leaves it in the garage, with the builder live under the finger.
            VehicleDesign car = VehicleDesign.Starter();
            car.blocks.RemoveAll(b => BlockCatalog.IsEngine(b.type));
            PlayerPrefs.SetString("IxraTia.Car", car.ToJson());
            InputState.UseTouchscreen();
            GarageGame game = MakeGame();
            PlayOffline(game);
            game.Builder.Select(0);

            InputState.Touch(1, Touched("Drive"));
            EngineLoop.Step(0.02f);
            InputState.Lift(1);
            EngineLoop.StepUntil(() => false, 3);

            Assert.False(game.Driving);
            Assert.Equal(0, game.Builder.Selected);     // a click there would have cleared the selection
        }
    }
}
