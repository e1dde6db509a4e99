// The start: what IxraTia's Unity scene holds and what Unity's player does with it. It makes the game's
// objects, wires them as the scene would and runs the engine stand-in's frame loop until the game quits.
using System.Collections;
using System.Linq;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// The program, built as the executable IxraTia (the master server starts its rooms as this same
    /// executable). The command line is read by the game itself: -masterserver, -server, -connect and
    /// the rest. Only -testground is read here: it starts the developer tools' scene instead.
    /// </summary>
    public static class Program
    {
        /// <summary>Where races are built: far from the lobby at the origin and from the module strip at (1500, 0, -450).</summary>
        private static readonly Vector3 CourseOrigin = new Vector3(-4000f, 0f, 4000f);

        /// <summary>Runs the game; returns the code Application.Quit was given.</summary>
        public static int Main()
        {
            EngineLoop.Boot(typeof(GarageGame).Assembly);
            if (System.Environment.GetCommandLineArgs().Contains("-testground")) MakeTestGround();
            else MakeScene();
            return EngineLoop.Run();
        }

        /// <summary>Makes and wires what the game's scene holds, then wakes it; the tests start the game this way too.</summary>
        public static GarageGame MakeScene()
        {
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // The code builds only the apron and the ready platform; bots and test clients drive
            // beyond them, so the lobby stands on a wide flat ground just under the apron's top.
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(1200f, 1f, 1200f);

            // As in a scene, every script wakes only once everything is wired.
            LobbyBuilder lobby = Make<LobbyBuilder>("Lobby", Vector3.zero);
            BlockBuilder builder = Make<BlockBuilder>("Block builder", Vector3.zero);
            CourseBuilder course = Make<CourseBuilder>("Course", CourseOrigin);
            GameObject view = new GameObject("Desktop camera") { tag = "MainCamera" };
            view.SetActive(false);
            view.AddComponent<Camera>();
            DesktopCamera desktop = view.AddComponent<DesktopCamera>();
            GarageGame game = Make<GarageGame>("Garage game", Vector3.zero);
            game.Builder = builder;
            game.Lobby = lobby;
            game.Course = course;
            game.DesktopCamera = desktop;

            foreach (Component c in new Component[] { lobby, builder, course, desktop, game })
                c.gameObject.SetActive(true);
            return game;
        }

        /// <summary>
        /// Makes what the developer tools' scene holds: the test ground, the car last saved in the garage (else the
        /// starter) on DriveTest's script at the ground's middle, and an ImpactProbe on that car. When the drive is
        /// done the probe's report is logged and the program quits. The tests start the test ground this way too.
        /// </summary>
        public static DriveTest MakeTestGround()
        {
            new GameObject("Test ground").AddComponent<TestGround>();
            DriveTest test = DriveTest.Run(BlockBuilder.LoadSaved() ?? VehicleDesign.Starter(), new Vector3(0f, 0.05f, 0f), 0f);
            test.StartCoroutine(QuitWhenDone(test, test.gameObject.AddComponent<ImpactProbe>()));
            return test;
        }

        private static IEnumerator QuitWhenDone(DriveTest test, ImpactProbe probe)
        {
            while (!test.Done) yield return null;
            Debug.Log("[ImpactProbe] " + probe.Report());
            Application.Quit();
        }

        private static T Make<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            return go.AddComponent<T>();
        }
    }
}
