/*
 * Runs one game session for this process, from the main menu through build, race and results, in
 * one of three modes: offline with local bots, as the server that owns the round, or as a client
 * that mirrors a server. Update runs a deferred menu click first, or else the answer to an open
 * question to the master. It then gives the frame to the client loop or to the lobby, race or
 * results step, and runs the server step last. The server keeps the slots, course plan, votes and
 * timers and sends them as room snapshots, car poses and designs; clients rebuild their garages,
 * phase and standings from those messages. The next course is generated on a worker thread while
 * the lobby runs, then built on the main thread two frames after a loading screen goes up, so the
 * screen is drawn before the build blocks.
 */
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using UnityEngine.XR.Management;

namespace IxraTia
{
    /// <summary>
    /// A round of the game: up to eight players, each in a row garage. The server hands each
    /// person a garage, fills the seats nobody took with bots, owns the round (build, race,
    /// results, back to the garages) and sends everyone's car to everyone else. A server started
    /// with -server runs headless: it only owns the rules, the bots and the relay.
    /// </summary>
    public class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// The phase travels as a byte in room messages and in the master report, and clients cast
        /// it back with (Phase). The order of these members is therefore part of the wire format
        /// and must match on both ends.
        /// </summary>
        public enum Phase { Menu, Lobby, Race, Results }
        /// <summary>
        /// Offline and Server both own the course plan and run the round logic in Update; a Client
        /// returns early into UpdateClient and takes phase, seed, plan and results from the server.
        /// </summary>
        public enum Mode
        {
            Offline,   // no network: you and the bots, alone
            Server,    // listening for people
            Client,    // in someone's room
        }
        /// <summary>
        /// Used only by the desktop OnGUI menu; the headset menu tracks its own page in vrPage.
        /// </summary>
        private enum MenuPage { Main, Browse }        // two screens: the main menu and the room list

        /// <summary>
        /// The next course, generated on a worker thread while the garage is open and keyed by
        /// the seed, the settings and the module plan.
        /// </summary>
        private Task<CourseData> courseGeneration;
        /// <summary>
        /// Key of the task now held in courseGeneration. It is cleared together with the task when
        /// the result is taken or the task faults, so a stale key can't make a new request look
        /// already started.
        /// </summary>
        private string generationKey;
        /// <summary>
        /// The last finished course, handed out again by TryGetGeneratedCourse for as long as
        /// generatedKey still matches the current seed, dirt level, module mask and plan.
        /// </summary>
        private CourseData generatedCourse;
        private string generatedKey;
        /// <summary>
        /// True while a race is held back for its course; BetweenRaces reads it, so settings edits
        /// and plan votes freeze during that wait.
        /// </summary>
        private bool waitingForRaceCourse;
        /// <summary>
        /// Set by QueueRaceBuild and cleared in the coroutine's finally block, so the lobby loop
        /// calling StartRace every frame queues one build, not one per frame.
        /// </summary>
        private bool raceBuildQueued;


        private MenuPage menuPage = MenuPage.Main;
        /// <summary>
        /// Holds up to four capital letters once CodeField has filtered the typed text; both join
        /// buttons stay disabled until it has exactly four.
        /// </summary>
        private string joinCode = "";
        /// <summary>
        /// Null until a menu is first drawn, which is the cue for MenuGui or MainItems to load the
        /// saved address and name from PlayerPrefs.
        /// </summary>
        private string joinAddress = null;         // what the client boxes show
        private string playerName = null;
        /// <summary>
        /// The last room list from the master, replaced whole on each successful LIST answer and
        /// cleared when the browse page opens.
        /// </summary>
        private readonly System.Collections.Generic.List<RoomListing> listings = new System.Collections.Generic.List<RoomListing>();
        /// <summary>
        /// False until a LIST answer has been read; the browse pages show a waiting line meanwhile,
        /// and the VR page keeps asking on the timer while it stays false.
        /// </summary>
        private bool listed;
        /// <summary>
        /// Time.time at which the browse page may ask the master again; setting it to 0 makes the
        /// next Update ask straight away.
        /// </summary>
        private float nextRefresh;
        private Task<string> pendingAsk;           // a question to the master, not the room
        /// <summary>
        /// Called from Update with the answer text once pendingAsk completes; a faulted task
        /// arrives as ERR|message, so callbacks handle both in one path.
        /// </summary>
        private System.Action<string> askDone;
        private string askWhat = "";               // what we are waiting for, in words
        /// <summary>
        /// Host part of the address the last question went to. JoinFromAnswer joins the room's port
        /// from the master's answer onto it, so the room is reached on the same host as the master.
        /// </summary>
        private string askHost;
        private bool showModules;      // the course-module picker, open or not
        private Vector2 moduleScroll;  // and how far it has been scrolled, kept between frames
        /// <summary>
        /// Scroll offset of the course-plan list in the lobby, kept between frames like
        /// moduleScroll.
        /// </summary>
        private Vector2 planScroll;

        // The course plan: which modules this race uses and in what order. Whoever owns it
        // recuts it when the settings change; clients keep what they are sent.
        public readonly System.Collections.Generic.List<int> ModulePlan = new System.Collections.Generic.List<int>();

        // One vote mask per position in the plan: bit n set means player n wants that module
        // out. A vote can be taken back, and more than half the players here swap the module.
        public readonly System.Collections.Generic.List<int> PlanVotes = new System.Collections.Generic.List<int>();
        /// <summary>
        /// One generator shared by NewPlan, FitPlan and vote replacements. It is not seeded from
        /// CourseSeed, so only the plan owner's draws matter; clients take the resulting plan from
        /// room messages.
        /// </summary>
        private readonly System.Random planRng = new System.Random();

        // The VR menu: the screen lives on the left controller, the right picks.
        private enum VrPage { Main, Browse, Keys, Room }
        /// <summary>
        /// Which text the VR key page edits; KeyText, AddKey and DeleteKey switch on it.
        /// </summary>
        private enum VrKey { Name, Code, Address }
        /// <summary>
        /// The VR keyboard in order. Its 38 characters fill four rows of eight plus six keys of a
        /// fifth row, so Del falls into column 6 and Done into column 7.
        /// </summary>
        private static readonly string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.:";
        /// <summary>
        /// VrBrowseRows also caps how many plan positions the in-room VR page lists.
        /// </summary>
        private const int VrKeyColumns = 8, VrBrowseRows = 5;
        private VrPage vrPage = VrPage.Main;
        private VrKey vrKey;
        /// <summary>
        /// Null when no headset is in use or either controller couldn't be found; SetupVrMenu is
        /// the only place it is made.
        /// </summary>
        private VrMenu vrMenu;
        [Header("Round")]
        public float BuildTime = 300f;         // seconds before driving starts on its own; the host sets this
        /// <summary>
        /// Seconds of locked cars before the start; a server adds 1.5 s to this when a race starts,
        /// but the HUD caps the number it shows at this value.
        /// </summary>
        public float CountdownTime = 3f;
        public float FinishGrace = 45f;        // after the first car finishes, everyone gets this long more
        /// <summary>
        /// A floor for the race time limit: UpdateRace uses the larger of this and Laps × course
        /// length / 12, so a long course gets more time.
        /// </summary>
        public float MaxRaceTime = 600f;
        /// <summary>
        /// Seconds the results screen stays before the owner calls EnterLobby again; clients read
        /// the remaining time from room messages.
        /// </summary>
        public float ResultsTime = 12f;
        /// <summary>
        /// Overwritten by ApplySettings from Settings.Laps, and on clients by every room message,
        /// so setting it by hand lasts only until the next settings change.
        /// </summary>
        public int Laps = 3;

        // ---- Setup ------------------------------------------------------------------------

        public BlockBuilder Builder;           // the car store: car, pads, menu, undo history
        /// <summary>
        /// May be null on a build without a desktop camera; every use below checks it first.
        /// </summary>
        public DesktopCamera DesktopCamera;
        public Unity.XR.CoreUtils.XROrigin XrOrigin;
        [Tooltip("Locomotion providers on the XR rig, switched off while seated in the car.")]
        public GameObject Locomotion;
        public CourseBuilder Course;
        /// <summary>
        /// Built first in Awake; its Garages list is indexed by garage number everywhere, and its
        /// Slots count is the number of garages rooms fill.
        /// </summary>
        public LobbyBuilder Lobby;

        /// <summary>
        /// MoveBuilderToGarage rewrites this. Offline play uses index 3, and a client uses whatever
        /// garage the server welcomed it into.
        /// </summary>
        public int LocalSlot = 3;              // the row garage this player uses (garage 4 of 8)

        // ---- Players ----------------------------------------------------------------------

        private readonly System.Collections.Generic.List<PlayerSlot> slots = new System.Collections.Generic.List<PlayerSlot>();
        /// <summary>
        /// Slots with a run (on a client, slots whose result says they race), sorted by position.
        /// PlaceOf reads places from it, and the HUD lists it.
        /// </summary>
        private readonly System.Collections.Generic.List<PlayerSlot> standings = new System.Collections.Generic.List<PlayerSlot>();
        /// <summary>
        /// Null in the menu and on a server process, which has no seat of its own; most HUD and VR
        /// code checks for that.
        /// </summary>
        private PlayerSlot local;
        /// <summary>
        /// A transform in front of the garages that the desktop camera pivots on while no round
        /// exists, and on a server that has no seat.
        /// </summary>
        private Transform menuView;

        /// <summary>
        /// One input object shared by the touch controls and whichever car the local player sits
        /// in; TakeSeat hands it to that car.
        /// </summary>
        private VehicleInput driveInput;
        private InputAction toggle;
        /// <summary>
        /// F5 skips the rest of the build timer; UpdateLobby reads it, so it works offline and on a
        /// server but not on a client.
        /// </summary>
        private InputAction skip;

        // ---- Public state -----------------------------------------------------------------

        public Phase State { get; private set; }
        public Mode Net { get; private set; }
        public float TimeLeft { get; private set; }
        public System.Collections.Generic.IReadOnlyList<PlayerSlot> Slots => slots;
        public PlayerSlot Local => local;
        /// <summary>
        /// True while the local player has a car, whether test driving in the lobby or racing.
        /// </summary>
        public bool Driving => local != null && local.Car != null;
        public bool InLobby => State == Phase.Lobby;
        public VehicleBody Vehicle => local?.Car;       // your own car, wherever you are
        public CourseRun Race => local?.Run;
        /// <summary>
        /// Drawn by the owner in EnterLobby as a whole number from 1 to 999999; clients overwrite
        /// it from every room message. Zero means no round yet, and EnsureCourseGenerated waits for
        /// a positive seed.
        /// </summary>
        public int CourseSeed { get; private set; }
        /// <summary>
        /// The settings in force: the player's own when offline or hosting, the room's on a client.
        /// Menu steppers write into this object directly.
        /// </summary>
        public RoomSettings Settings { get; private set; }

        // ---- Internals --------------------------------------------------------------------

        private bool xr;
        /// <summary>
        /// Added in Start only on a phone without a headset, like touchBuilder; both stay null
        /// elsewhere.
        /// </summary>
        private TouchControls touchControls;   // pedals, wheel and handbrake, made of UI buttons
        private TouchBuilder touchBuilder;     // panning, rolling and tapping the solder tip
        private bool touchUi;                  // this process is a phone that was built for the touch screen
        /// <summary>
        /// The current flash message and, below, the Time.time until which OnGUI shows it; Say sets
        /// both for 4 s.
        /// </summary>
        private string message = "";
        private float messageUntil;
        /// <summary>
        /// Seconds since the lights went out; it stays 0 through the countdown. On a client it is
        /// derived from server time each frame instead.
        /// </summary>
        private float raceClock;
        /// <summary>
        /// Seconds left before the lights go out; UpdateRace unlocks every car when it crosses
        /// zero.
        /// </summary>
        private float countdown;
        /// <summary>
        /// Race clock when the first car finished, or -1 while nobody has; FinishGrace counts from
        /// it.
        /// </summary>
        private float firstFinish = -1f;
        private float nextSave;
        /// <summary>
        /// Builder revision last written to disk, or -1 before any; SaveCarIfChanged compares
        /// against it to skip unchanged designs.
        /// </summary>
        private int savedRevision = -1;
        private System.Action later;           // a player's click, done when the frame is over
        private CourseBuilder strip;           // every module in a row, built on first visit
        /// <summary>
        /// Unscaled time of the next not-ready log line on a server; reset to 5 s after each log
        /// pass.
        /// </summary>
        private float readyLogAt;
        /// <summary>
        /// Smoothed frame time used only in the server's ready log, started at one frame of 60 fps.
        /// </summary>
        private float frameAverage = 1f / 60f;
        private float frameWorst;
        /// <summary>
        /// Error or status text for the menus, shown in red on the desktop and as the VR header
        /// line; cleared when pages change.
        /// </summary>
        private string menuNotice;

        private static readonly Color EmptyLabel = new Color(1f, 1f, 1f, 0.5f);
        /// <summary>
        /// The module strip is built at this fixed world point, beside the garage row.
        /// </summary>
        private static readonly Vector3 StripOrigin = new Vector3(1500, 0, -450);

        // ---- Loading ------------------------------------------------------------------------

        // BeginLoading puts a screen up and runs the same call again two frames later, when the
        // screen is showing. It returns false when the work should be done right away: on a
        // headset, on a dedicated server, or on that second pass.
        private string loadingText;
        /// <summary>
        /// Read by LoadingGui together with loadingText; null hides the subtitle.
        /// </summary>
        private string loadingSub;
        /// <summary>
        /// True only while a deferred action runs inside LoadingRoutine or RaceBuildAfterScreen.
        /// BeginLoading and StartRace read it to tell that second pass from a first call.
        /// </summary>
        private bool loadingPass;

        private bool BeginLoading(string text, string sub, System.Action again)
        {
            // The second pass clears the flag and returns false, so the caller goes ahead with the
            // real work; any later call starts a fresh screen.
            if (loadingPass) { loadingPass = false; return false; }
            // A headset has no OnGUI screen, a dedicated server has no screen at all, and outside
            // play mode there is no frame to wait for, so the work runs immediately.
            if (xr || DedicatedServer || !Application.isPlaying) return false;
            if (loadingText != null) return true;      // one is already on screen; do not stack
            loadingText = text; loadingSub = sub;
            // The same action is handed back in, so the caller re-enters itself on the second pass
            // and reaches the work past its BeginLoading check.
            StartCoroutine(LoadingRoutine(again));
            return true;
        }

        /// <summary>
        /// Yields twice, so the loading screen has been laid out and rendered at least once before
        /// the blocking work runs on the main thread.
        /// </summary>
        private System.Collections.IEnumerator LoadingRoutine(System.Action again)
        {
            yield return null;
            yield return null;

            // The finally block clears the flag and the screen even if the action throws, so a
            // failed build never leaves the cover stuck over the game.
            loadingPass = true;
            try { again(); }
            finally
            {
                loadingPass = false;
                loadingText = null;
                loadingSub = null;
            }
        }

        /// <summary>
        /// Draws a full-screen cover for three cases, in this priority: an explicit loading text, a
        /// client still waiting for its Welcome message, and an open question to the master that
        /// has a description.
        /// </summary>
        private void LoadingGui()
        {
            string text = loadingText, sub = loadingSub;
            if (text == null && Net == Mode.Client && !welcomed)
            { text = "Joining the room…"; sub = "Connecting to the server"; }
            else if (text == null && pendingAsk != null && !string.IsNullOrEmpty(askWhat))
            { text = askWhat; sub = "Talking to the server"; }
            // No reason to cover the screen: the normal HUD draws instead.
            if (text == null) return;

            Rect full = new Rect(0, 0, Screen.width, Screen.height);
            Color was = GUI.color;
            GUI.color = new Color(0.06f, 0.08f, 0.12f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            GUI.color = was;

            var title = new GUIStyle(GUI.skin.label)
            { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            var sub2 = new GUIStyle(title) { fontSize = 18, fontStyle = FontStyle.Normal };
            sub2.normal.textColor = new Color(1f, 1f, 1f, 0.65f);

            float top = Screen.height / 2f;
            GUI.Label(new Rect(0, top - 70, Screen.width, 56), text, title);
            if (!string.IsNullOrEmpty(sub)) GUI.Label(new Rect(0, top - 12, Screen.width, 30), sub, sub2);

            // A strip that runs back and forth on real time, so the screen shows that
            // something is still moving.
            float w = Mathf.Min(420f, Screen.width - 80f), x = (Screen.width - w) / 2f;
            float y = top + 36f;
            GUI.color = new Color(1, 1, 1, 0.15f);
            GUI.DrawTexture(new Rect(x, y, w, 6), Texture2D.whiteTexture);
            // PingPong over real time keeps the strip moving even while frames stall; at 0.9 per
            // second, one sweep across takes about 1.1 s.
            float phase = Mathf.PingPong(Time.realtimeSinceStartup * 0.9f, 1f);
            GUI.color = new Color(0.35f, 0.65f, 1f);
            // The 90-pixel block travels over w − 90 pixels, so at phase 1 its right edge meets
            // the end of the track; with w = 420 it moves 330 pixels.
            GUI.DrawTexture(new Rect(x + (w - 90) * phase, y, 90, 6), Texture2D.whiteTexture);
            GUI.color = was;
        }

        private void Awake()
        {
            // Built before anything reads Lobby.Garages; MoveBuilderToGarage and the loop below
            // both index into it.
            Lobby.Build();
            Settings = RoomSettings.Load();       // last settings; adopted again when you host
            // The pad starts at the default garage so the builder has somewhere to be before any
            // room exists.
            MoveBuilderToGarage(LocalSlot);

            // Where the desktop camera looks while no round exists.
            menuView = new GameObject("Menu view").transform;
            menuView.SetParent(Lobby.transform, false);
            menuView.localPosition = new Vector3(0, 0, -18);

            // Every garage starts labeled Empty in the faded color; AddSlot relabels the ones that
            // get players.
            foreach (var garage in Lobby.Garages)
                garage.SetLabel("Empty", EmptyLabel);
        }

        private void MoveBuilderToGarage(int index)
        {
            // Kept in LocalSlot so later code, such as the touch starter design in Start, knows
            // which garage this player uses.
            LocalSlot = index;
            Garage garage = Lobby.Garages[index];
            // The build pad moves to the garage's pad and faces the same way, so designs are built
            // in place.
            Builder.transform.SetPositionAndRotation(garage.PadPosition, garage.Facing);

            // The VR rig stands at your garage's walk-in pose.
            if (XrOrigin && (XrOrigin.transform.parent == null))
                XrOrigin.transform.SetPositionAndRotation(
                    garage.PadPosition - garage.transform.forward * 3.2f, garage.Facing);
        }

        /// <summary>
        /// Pushes Settings into the values that read it: the global power-core cap, the build timer
        /// length in seconds (5 minutes gives 300 s) and the lap count. The builder then checks the
        /// current design again against the new cap.
        /// </summary>
        private void ApplySettings()
        {
            BlockCatalog.MaxPowerCores = Settings.PowerCores;
            BuildTime = Settings.BuildMinutes * 60f;
            Laps = Settings.Laps;
            Builder.Revalidate();
        }

        // ---- Room listing and page flow ---------------------------------------------------

        private void RefreshRooms()
        {
            // Set before asking, so the Update timer waits 3 s instead of asking every frame; Ask
            // also drops a call while another question is open.
            nextRefresh = Time.time + 3f;
            // Asks with a 1.5 s timeout and two tries. The first line of the answer must read
            // LIST; every following line goes through RoomListing.Parse, and lines it rejects are
            // skipped.
            Ask("LIST", 1500, 2, "", (answer) =>
            {
                string[] rows = answer.Split('\n');
                // Anything else, an ERR answer included, becomes the notice, and the old list
                // stays on screen.
                if (rows[0] != "LIST") { menuNotice = Fail(answer, "Couldn't read the room list."); return; }

                listings.Clear();
                for (int i = 1; i < rows.Length; i++)
                {
                    RoomListing room = RoomListing.Parse(rows[i]);
                    if (room != null) listings.Add(room);
                }
                listed = true;
                menuNotice = "";
            });
        }

        private void CreateOnlineRoom()
        {
            RememberMenu();
            // Saved first, so the steppers' values become this player's remembered settings even
            // if the room never starts.
            Settings.Save();     // what you set up in the menu is what the first round uses
            RoomSettings s = Settings;

            // The CREATE request is pipe-separated with fields in a fixed order that the master
            // reads by position. It waits up to 40 s with one try, against 1.5 s for a listing,
            // and the answer goes to JoinFromAnswer.
            Ask("CREATE|" + NetProtocol.Clean(playerName) + "|" + s.Bots + "|" + s.DirtLevel + "|"
                + s.PowerCores + "|" + s.BuildMinutes + "|" + s.Laps + "|" + "0"
                + "|" + s.Modules + "|" + s.ModuleCount,
                40000, 1, "Making a room…", JoinFromAnswer);
        }

        private void JoinWithCode()
        {
            RememberMenu();
            // The code is trimmed and upper-cased again here because the VR key page and the
            // command line can also set it.
            Ask("FIND|" + joinCode.Trim().ToUpperInvariant(), 1500, 3, "Looking for the room…", JoinFromAnswer);
        }

        private void JoinListed(RoomListing room)
        {
            // Joining from the list is joining by code: the listing's code is put into the code
            // field and the same FIND request is made.
            joinCode = room.Code;
            JoinWithCode();
        }

        /// <summary>
        /// Expects at least three pipe-separated fields starting with OK, the third being the
        /// room's port. For "OK|x|7801" asked of host h, it joins "h:7801".
        /// </summary>
        private void JoinFromAnswer(string answer)
        {
            string[] p = answer.Split('|');
            if (p.Length >= 3 && p[0] == "OK")
            {
                JoinRoom(askHost + ":" + p[2], NetProtocol.Clean(playerName));
                return;
            }
            // An ERR answer's text is shown; an OK with too few fields, or anything else, gets the
            // generic line.
            menuNotice = Fail(answer, "The server gave an answer this game doesn't understand.");
        }

        /// <summary>
        /// Ask the master something and hand the answer to done. One question at a time; the
        /// answer is picked up in Update.
        /// </summary>
        private void Ask(string request, int timeoutMs, int attempts, string what, System.Action<string> done)
        {
            // A second question while one is open is dropped without a notice; the menus grey
            // their buttons meanwhile, so this only guards the command line and the VR page.
            if (pendingAsk != null) return;

            string host;
            int port;
            // MasterClient.Split takes the typed address apart into host and port; an empty host
            // leaves nothing to ask, and the notice says so.
            MasterClient.Split(joinAddress, out host, out port);
            if (host.Length == 0) { menuNotice = "Type the server's address."; return; }

            askHost = host;
            askWhat = what;
            // The task runs apart from the main thread; Update polls IsCompleted each frame and
            // calls askDone from there, so done always runs on the main thread.
            pendingAsk = MasterClient.Ask(host, port, request, timeoutMs, attempts);
            // The wrapper clears askWhat before calling done, so the loading cover and busy text
            // are gone even if done starts a new question.
            askDone = (answer) => { askWhat = ""; done(answer); };
        }

        private static string Fail(string answer, string fallback)
        {
            // "ERR|text" says why; any other answer gets the fallback.
            var parts = answer.Split('|');
            // For "ERR|Room not found" this returns "Room not found"; a bare "ERR", or any other
            // shape, gives the fallback.
            return parts.Length > 1 && parts[0] == "ERR" ? parts[1] : fallback;
        }

        private void RememberMenu()
        {
            // The trimmed address and the cleaned name are stored; SpawnCar and OnWelcome later
            // read the name back from PlayerPrefs as the car's label.
            PlayerPrefs.SetString("IxraTia.JoinAddress", joinAddress.Trim());
            PlayerPrefs.SetString("IxraTia.PlayerName", NetProtocol.Clean(playerName));
        }

        // ---- Screen-space buttons: the desktop process and the VR window it carries -------

        private void MenuGui()
        {
            // The text boxes take the saved values once, the first time the menu is drawn.
            if (joinAddress == null)
            {
                // MainItems does the same load for the headset menu, so whichever menu draws first
                // fills both fields.
                joinAddress = PlayerPrefs.GetString("IxraTia.JoinAddress", "master.example");
                playerName = PlayerPrefs.GetString("IxraTia.PlayerName", "Player");
            }

            // The live Settings object: the steppers below write straight into it, so offline play
            // and the next room use these values without a separate apply step.
            RoomSettings s = Settings;   // what the next room you start will use

            const float width = 480f, height = 700f;
            // The window is centred on the screen at a fixed 480 × 700 pixels.
            Rect window = new Rect(Screen.width / 2f - width / 2f, Screen.height / 2f - height / 2f, width, height);
            GUI.Box(window, GUIContent.none);
            GUILayout.BeginArea(new Rect(window.x + 24, window.y + 14, width - 48, height - 28));

            var title = new GUIStyle(GUI.skin.label)
            { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            GUILayout.Label("IxraTia", title, GUILayout.Height(46));

            var label = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
            label.normal.textColor = Color.white;
            var notice = new GUIStyle(label) { fontSize = 13, wordWrap = true };
            notice.normal.textColor = new Color(1f, 1f, 1f, 0.7f);

            var button = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold };
            var field = new GUIStyle(GUI.skin.textField) { fontSize = 16 };

            // While connecting or waiting for the master, the buttons are inactive.
            bool busy = Net == Mode.Client || pendingAsk != null;
            // Every control below is disabled while busy; each branch that changes GUI.enabled
            // sets it back to this before moving on.
            GUI.enabled = !busy;

            // ---- Play online ------------------------------------------------------------
            GUILayout.Label("<b>Play online</b>", new GUIStyle(label) { fontSize = 18 });

            GUILayout.BeginHorizontal();
            GUILayout.Label("Your name", label, GUILayout.Width(110), GUILayout.Height(28));
            // TextField's second argument caps the name at 16 characters, the same limit as the VR
            // key page.
            playerName = GUILayout.TextField(playerName, 16, field, GUILayout.Height(26));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Server", label, GUILayout.Width(110), GUILayout.Height(28));
            // The address box allows 64 characters, matching the VR key page's limit for the
            // address.
            joinAddress = GUILayout.TextField(joinAddress, 64, field, GUILayout.Height(26));
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            // On the browse page the main menu's lower half is replaced by the room list.
            if (menuPage == MenuPage.Browse)
            {
                BrowseGui(label, notice, button, busy);
                // Enabled is reset and the layout area closed here, because the return skips the
                // matching lines at the end of the method.
                GUI.enabled = true;
                GUILayout.EndArea();
                return;
            }

            // Clears the old list and sets nextRefresh to 0, so the next Update asks the master at
            // once.
            if (GUILayout.Button("Browse rooms", button, GUILayout.Height(40)))
            {
                RememberMenu();
                menuPage = MenuPage.Browse;
                listed = false;
                listings.Clear();
                nextRefresh = 0;
                menuNotice = "";
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Room code", label, GUILayout.Width(110), GUILayout.Height(28));
            // TextField caps the input at four characters, and CodeField then drops everything
            // that is not a letter.
            joinCode = CodeField(GUILayout.TextField(joinCode, 4, field, GUILayout.Height(26), GUILayout.Width(80)));
            // Join is enabled only with a full four-letter code; enabled goes back to the busy
            // rule right after the button.
            GUI.enabled = !busy && joinCode.Length == 4;
            // Later keeps the click until the next Update, which runs it on its own before
            // anything else that frame.
            if (GUILayout.Button("Join with code", GUILayout.Height(26))) Later(JoinWithCode);
            GUI.enabled = !busy;
            GUILayout.EndHorizontal();

            // While busy, the line shows what is being waited for instead of the last error.
            if (busy) GUILayout.Label(Net == Mode.Client ? "Connecting…" : askWhat, notice);
            else if (!string.IsNullOrEmpty(menuNotice)) GUILayout.Label("<color=#ff8a80>" + menuNotice + "</color>", notice);

            // ---- Host a room --------------------------------------------------------------
            GUILayout.Space(10);
            GUILayout.Label("<b>New room</b>   (you decide these; as host you can change them in the lobby)",
                            new GUIStyle(label) { fontSize = 16, wordWrap = true });
            GUILayout.Space(2);

            // The stepper keeps bots between 0 and 7; the caption for 0 tells the player they race
            // alone.
            s.Bots = Stepper("Bots", s.Bots, 0, 7,
                s.Bots == 0 ? "none (race alone)" : s.Bots.ToString(), label);
            // DirtLevels gives both the range and the caption, so the stepper can't move past its
            // last named level.
            s.DirtLevel = Stepper("Dirt sections", s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1,
                CourseGenerator.DirtLevels[s.DirtLevel], label);
            s.PowerCores = Stepper("Power core limit", s.PowerCores, 1, 8,
                s.PowerCores.ToString(), label);
            s.BuildMinutes = Stepper("Build time", s.BuildMinutes, 1, 10,
                s.BuildMinutes + " min", label);
            s.Laps = Stepper("Laps", s.Laps, 1, 5, s.Laps.ToString(), label);

            // The range for the module count comes from RoomSettings, the same limits the server
            // clamps to.
            s.ModuleCount = Stepper("Modules in the course", s.ModuleCount, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount,
                s.ModuleCount.ToString(), label);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Course sections", label, GUILayout.Width(150), GUILayout.Height(28));
            // Shows how many modules the mask enables out of all that exist, e.g. "6 of 14".
            GUILayout.Label(CourseModules.CountIn(s.Modules) + " of " + CourseModules.All.Length, label,
                GUILayout.Height(28));
            if (GUILayout.Button(showModules ? "Done" : "Choose", GUILayout.Width(90), GUILayout.Height(26)))
                showModules = !showModules;
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            if (GUILayout.Button("Create online room", button, GUILayout.Height(40))) Later(CreateOnlineRoom);
            // Offline play also goes through RememberMenu first, so the typed name and server
            // stick even when no network is used.
            if (GUILayout.Button("Play offline (practice with bots)", GUILayout.Height(30))) Later(() => { RememberMenu(); CreateRoom(); });

            GUILayout.Label("The server sends a room code to share with friends. Rooms close when everyone has left.", notice);

            GUILayout.FlexibleSpace();
            // Starts a listening server in this process on the default port, as a room of its own
            // without a master.
            if (GUILayout.Button("Run a test server here (port " + NetProtocol.DefaultPort + ")", GUILayout.Height(24)))
                Later(() => StartServerRoom(NetProtocol.DefaultPort));
            GUI.enabled = true;
            GUILayout.EndArea();

            // The module list, beside the panel.
            if (showModules)
            {
                var modStyle = new GUIStyle(GUI.skin.box)
                {
                    richText = true, alignment = TextAnchor.UpperLeft, fontSize = 14,
                    padding = new RectOffset(8, 8, 6, 6)
                };
                modStyle.normal.textColor = Color.white;
                GUI.enabled = !busy;
                // Drawn after EndArea so the list can sit outside the window, to its right; the
                // returned mask is written back into the live settings.
                s.Modules = ModulesPanel(window.xMax + 10, window.y, modStyle, true);
                GUI.enabled = true;
            }
        }

        /// <summary>Room codes are letters only, in capitals.</summary>
        private static string CodeField(string typed)
        {
            var code = new System.Text.StringBuilder();
            // Letters only, upper-cased: "ab-1c" becomes "ABC".
            foreach (char c in typed.ToUpperInvariant())
                if (c >= 'A' && c <= 'Z') code.Append(c);
            return code.ToString();
        }

        private void BrowseGui(GUIStyle label, GUIStyle notice, GUIStyle button, bool busy)
        {
            GUILayout.Space(4);
            GUILayout.Label("<b>Rooms</b>", new GUIStyle(label) { fontSize = 18 });

            // One status line at most, in this order: an error, a connection in progress, no
            // answer yet, an empty list.
            if (!string.IsNullOrEmpty(menuNotice)) GUILayout.Label("<color=#ff8a80>" + menuNotice + "</color>", notice);
            else if (busy && Net == Mode.Client) GUILayout.Label("Connecting…", notice);
            else if (!listed) GUILayout.Label("Looking for rooms…", notice);
            else if (listings.Count == 0) GUILayout.Label("No rooms open right now. Go back and create one.", notice);

            var row = new GUIStyle(label) { fontSize = 15 };
            foreach (RoomListing room in listings)
            {
                // The dirt level here comes from the master's listing rather than local settings,
                // so it is clamped before it indexes DirtLevels.
                string text = "<b>" + room.Code + "</b>   " + room.Host + "'s room   "
                    + room.Humans + "/8 players"
                    + (room.Bots > 0 ? " + " + room.Bots + " bots" : "")
                    + "\n<size=12><color=#ffffffb0>"
                    + room.PhaseName + "   " + room.Laps + " laps   "
                    + CourseGenerator.DirtLevels[Mathf.Clamp(room.Dirt, 0, CourseGenerator.DirtLevels.Length - 1)]
                    + " dirt   " + room.Build + " min build   " + room.Cores + " power cores</color></size>";

                GUILayout.BeginHorizontal();
                GUILayout.Label(text, row, GUILayout.Height(40));
                // A room with eight humans shows Full with a disabled button; enabled goes back to
                // the busy rule right after.
                GUI.enabled = !busy && room.Humans < 8;
                if (GUILayout.Button(room.Humans < 8 ? "Join" : "Full", GUILayout.Width(70), GUILayout.Height(36)))
                {
                    // A local copy for the deferred lambda, so the click joins this listing even
                    // after the list is refreshed.
                    RoomListing copy = room;
                    Later(() => JoinListed(copy));
                }
                GUI.enabled = !busy;
                GUILayout.EndHorizontal();
            }

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            // Back also clears the notice, so an old browse error doesn't follow the player to the
            // main page.
            if (GUILayout.Button("Back", GUILayout.Height(30))) { menuPage = MenuPage.Main; menuNotice = ""; }
            // Refresh makes the next Update ask the master at once instead of waiting out the 3 s
            // timer.
            if (GUILayout.Button("Refresh", GUILayout.Height(30))) nextRefresh = 0;
            GUILayout.EndHorizontal();
        }

        // ---- Room settings, colors and players in the lobby -------------------------------

        private bool CanEditSettings => Net == Mode.Offline || IsHost;

        /// <summary>
        /// Draws the settings panel and returns its height, so LobbyHud and ResultsHud can stack
        /// the next panel under it. A client that isn't host sees text only; the owner edits.
        /// </summary>
        private float RoomSettingsPanel(float x, float y, GUIStyle box)
        {
            RoomSettings s = Settings;
            string sections = CourseModules.CountIn(s.Modules) + " of " + CourseModules.All.Length;

            if (!CanEditSettings)
            {
                // The dirt level on a client comes from the room message, so it is clamped before
                // it indexes DirtLevels.
                string dirt = CourseGenerator.DirtLevels[Mathf.Clamp(s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1)];
                const float shownHeight = 200f;
                GUI.Box(new Rect(x, y, 240, shownHeight), "<b>Room settings</b> (host decides)\nBots " + s.Bots
                    + "\nDirt sections " + dirt + "\nPower core limit " + s.PowerCores
                    + "\nBuild time " + s.BuildMinutes + " min\nLaps " + s.Laps
                    + "\nModules in the course " + s.ModuleCount + "\nCourse sections " + sections, box);
                if (GUI.Button(new Rect(x + 140, y + shownHeight - 26, 92, 20), showModules ? "Hide list" : "Show list"))
                    showModules = !showModules;
                // The module list opens to the left of the panel, with its toggles disabled.
                if (showModules) ModulesPanel(x - 250, y, box, false);
                return shownHeight;
            }

            const float height = 252f;
            GUI.Box(new Rect(x, y, 240, height), "<b>Room settings</b>" + (Net == Mode.Offline ? "" : " (you're the host)"), box);
            GUILayout.BeginArea(new Rect(x + 8, y + 34, 224, 210));
            var label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            label.normal.textColor = Color.white;

            // The steppers write into a copy; UseSettings runs only if some field differs, so an
            // untouched frame sends nothing.
            RoomSettings next = s.Copy();
            // Frozen during a race and while a race waits for its course; the Choose button below
            // is re-enabled so the list can still be opened.
            GUI.enabled = BetweenRaces;
            next.Bots = SmallStepper("Bots", s.Bots, 0, 7, s.Bots.ToString(), label);
            next.DirtLevel = SmallStepper("Dirt", s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1,
                CourseGenerator.DirtLevels[s.DirtLevel], label);
            next.PowerCores = SmallStepper("Power cores", s.PowerCores, 1, 8, s.PowerCores.ToString(), label);
            next.BuildMinutes = SmallStepper("Build time", s.BuildMinutes, 1, 10, s.BuildMinutes + " min", label);
            next.Laps = SmallStepper("Laps", s.Laps, 1, 5, s.Laps.ToString(), label);
            next.ModuleCount = SmallStepper("Modules", s.ModuleCount, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount, s.ModuleCount.ToString(), label);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Sections", label, GUILayout.Width(84), GUILayout.Height(24));
            GUILayout.Label(sections, new GUIStyle(label) { alignment = TextAnchor.MiddleCenter },
                GUILayout.Width(62), GUILayout.Height(24));
            GUI.enabled = true;
            if (GUILayout.Button(showModules ? "Done" : "Choose", GUILayout.Width(62), GUILayout.Height(22)))
                showModules = !showModules;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            if (showModules) next.Modules = ModulesPanel(x - 250, y, box, BetweenRaces);

            // Any change to any field goes through UseSettings; the mask from ModulesPanel counts
            // the same as a stepper.
            if (next.Bots != s.Bots || next.DirtLevel != s.DirtLevel || next.PowerCores != s.PowerCores
                || next.BuildMinutes != s.BuildMinutes || next.Laps != s.Laps || next.Modules != s.Modules
                || next.ModuleCount != s.ModuleCount)
                UseSettings(next);
            return height;
        }

        private void UseSettings(RoomSettings next)
        {
            // Offline, the change takes full effect at once: the settings are saved, the plan
            // refit and the bots fitted.
            if (Net == Mode.Offline) { ChangeSettings(next); return; }

            // The host's client shows the change at once and tells the server.
            Settings = next;
            // The host's client applies locally and sends; SendSettings opens a 0.8 s window in
            // which room messages from the server don't overwrite these values.
            ApplySettings();
            SendSettings();
        }

        /// <summary>
        /// Draws a toggle per module and returns the mask with the player's changes; with edit
        /// false the toggles are disabled and the mask comes back unchanged.
        /// </summary>
        private int ModulesPanel(float x, float y, GUIStyle box, bool edit)
        {
            int mask = Settings.Modules;
            int count = CourseModules.All.Length;
            // Height grows by 22 pixels per module up to 14 rows, and the scroll view carries any
            // more; 20 modules give 64 + 14 × 22 = 372 pixels.
            float height = 64f + Mathf.Min(count, 14) * 22f;
            GUI.Box(new Rect(x, y, 240, height), "<b>Course sections</b>\n<size=11>Each race picks a few of these</size>", box);

            var toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 13, richText = true };
            toggleStyle.normal.textColor = toggleStyle.onNormal.textColor
                = toggleStyle.hover.textColor = toggleStyle.onHover.textColor = Color.white;

            moduleScroll = GUI.BeginScrollView(new Rect(x + 6, y + 50, 232, height - 56), moduleScroll,
                new Rect(0, 0, 210, count * 22));
            bool wasEnabled = GUI.enabled;
            GUI.enabled = edit;
            for (int i = 0; i < count; i++)
            {
                // Bit i of the mask stands for module i of CourseModules.All.
                bool on = (mask & (1 << i)) != 0;
                CourseModule module = CourseModules.All[i];
                bool now = GUI.Toggle(new Rect(4, i * 22, 200, 20), on,
                    " " + module.Name + (module.IsArea ? "  <size=11>(open area)</size>" : ""), toggleStyle);
                if (now != on)
                {
                    // Turning off the only enabled module, say 0b0100 down to 0, leaves nothing
                    // within AllMask, so the change is refused and that module stays on.
                    int next = now ? mask | (1 << i) : mask & ~(1 << i);
                    if ((next & CourseModules.AllMask) != 0) mask = next;   // at least one stays on
                }
            }
            GUI.enabled = wasEnabled;
            GUI.EndScrollView();

            // All enables every module at once; it is drawn after the scroll view so it sits in
            // the box's title row.
            if (edit && GUI.Button(new Rect(x + 176, y + 6, 56, 20), "All")) mask = CourseModules.AllMask;
            return mask;
        }

        /// <summary>
        /// Eight swatches per row, 28 pixels apart; the box is 34 + 28 pixels per row, so 12 colors
        /// make two rows and 90 pixels.
        /// </summary>
        private float ColorPicker(float x, float y, GUIStyle box)
        {
            Color[] colors = LobbyBuilder.PlayerColors;
            const int perRow = 8;
            int rows = (colors.Length + perRow - 1) / perRow;
            float height = 34 + rows * 28;
            GUI.Box(new Rect(x, y, 240, height), "<b>Your color</b>", box);
            // Without a local slot there is nothing to pick, but the returned height still
            // reserves the empty box.
            if (local == null) return height;

            Texture2D white = Texture2D.whiteTexture;
            var dot = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            dot.normal.textColor = Color.white;

            for (int i = 0; i < colors.Length; i++)
            {
                var cell = new Rect(x + 10 + i % perRow * 28, y + 28 + i / perRow * 28, 24, 24);
                PlayerSlot owner = SlotWithColor(i);
                bool mine = owner == local;
                // Another human's color: picking it asks them rather than taking it. Bots count as
                // free to take.
                bool person = owner != null && !mine && !owner.IsBot && owner.Bot == null;

                Color was = GUI.color;
                if (mine)
                {
                    GUI.color = Color.white;
                    // Your own color gets a white frame drawn 2 pixels larger behind the swatch.
                    GUI.DrawTexture(new Rect(cell.x - 2, cell.y - 2, cell.width + 4, cell.height + 4), white);
                }
                GUI.color = colors[i];
                GUI.DrawTexture(cell, white);
                GUI.color = was;

                if (person) GUI.Label(cell, "•", dot);   // another player has it: picking asks them
                // Clicking your own color does nothing; any other swatch goes through PickColor.
                if (!mine && GUI.Button(cell, GUIContent.none, GUIStyle.none)) PickColor(i);
            }
            return height;
        }

        /// <summary>
        /// Three paths: a color another human holds is asked for through the server once the
        /// cooldown allows; on a client any other color is sent and the server decides; offline or
        /// on a server, RequestColor takes it directly.
        /// </summary>
        private void PickColor(int color)
        {
            PlayerSlot owner = SlotWithColor(color);
            bool person = owner != null && owner != local && !owner.IsBot && owner.Bot == null;
            if (person)
            {
                // The cooldown is counted from this machine's last ask; colorAskedAt starts at
                // -999, so the first ask is never held back.
                float wait = NetProtocol.ColorAskCooldown - (Time.time - colorAskedAt);
                if (wait > 0f)
                {
                    Say("You can ask for another player's color again in " + Mathf.CeilToInt(wait) + " s");
                    return;
                }
                colorAskedAt = Time.time;
                // Stored before any answer, so the next join's connect payload asks for this color
                // even if the swap never happens.
                PreferredColor = color;
                SendColor(color);
                return;
            }

            PreferredColor = color;
            if (Net == Mode.Client) { SendColor(color); return; }
            // Offline or on a server, RequestColor refuses only a human's color and takes a free
            // or bot color at once.
            if (!RequestColor(local, color)) Say("Another player has that color");
        }

        private float PlayerList(float x, float y, GUIStyle box)
        {
            const float row = 20f;
            // One 20-pixel row per slot plus 14 pixels of padding; five slots make a 114-pixel
            // box.
            float height = 14f + slots.Count * row;
            GUI.Box(new Rect(x, y, 240, height), GUIContent.none, box);

            var line = new GUIStyle(box) { padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
            line.normal.background = null;
            bool host = IsHost;

            for (int i = 0; i < slots.Count; i++)
            {
                PlayerSlot slot = slots[i];
                float top = y + 7 + i * row;
                string swatch = ColorUtility.ToHtmlStringRGB(slot.Color);
                string status = slot.Ready ? "<color=#7CFC8A>ready</color>" : slot.Status;
                // The host tag is shown only on clients, since only they learn the host from room
                // messages.
                string hostTag = Net == Mode.Client && slot.Index == hostSlot ? " <color=#ffd54f>host</color>" : "";
                string text = "<color=#" + swatch + ">■</color> " + (slot.IsLocal ? "<b>" + slot.Name + "</b>" : slot.Name)
                    + hostTag + "  <size=12>" + status + "</size>";

                // Kick and Ban appear only for the host, and only on other humans' rows; the label
                // is narrowed to leave room for them.
                bool admin = host && !slot.IsLocal && !slot.IsBot && slot.Bot == null;
                GUI.Label(new Rect(x + 10, top, admin ? 140 : 226, row), text, line);
                if (admin)
                {
                    int index = slot.Index;
                    // The buttons send the garage index; the server checks again that the sender
                    // is host before acting.
                    if (GUI.Button(new Rect(x + 150, top + 1, 40, row - 2), "Kick")) SendAdmin(NetProtocol.Kick, index);
                    if (GUI.Button(new Rect(x + 192, top + 1, 40, row - 2), "Ban")) SendAdmin(NetProtocol.Ban, index);
                }
            }
            return height;
        }

        /// <summary>
        /// Moves value by at most one step per frame. The arrows are disabled at the ends, so a
        /// value that starts inside min..max stays inside it, and the caller's enabled state is
        /// restored after each arrow.
        /// </summary>
        private static int SmallStepper(string name, int value, int min, int max, string shown, GUIStyle label)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(84), GUILayout.Height(24));
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && value > min;
            if (GUILayout.Button("<", GUILayout.Width(26), GUILayout.Height(22))) value--;
            GUI.enabled = enabled;
            GUILayout.Label(shown, new GUIStyle(label) { alignment = TextAnchor.MiddleCenter },
                GUILayout.Width(62), GUILayout.Height(24));
            GUI.enabled = enabled && value < max;
            if (GUILayout.Button(">", GUILayout.Width(26), GUILayout.Height(22))) value++;
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            return value;
        }

        /// <summary>
        /// The same stepper in the main menu's larger sizes: 170-pixel names and 36-pixel arrows.
        /// </summary>
        private static int Stepper(string name, int value, int min, int max, string shown, GUIStyle label)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(170), GUILayout.Height(28));
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && value > min;
            if (GUILayout.Button("<", GUILayout.Width(36), GUILayout.Height(26))) value--;
            GUI.enabled = enabled;
            GUILayout.Label(shown, new GUIStyle(label) { alignment = TextAnchor.MiddleCenter },
                GUILayout.Width(150), GUILayout.Height(28));
            GUI.enabled = enabled && value < max;
            if (GUILayout.Button(">", GUILayout.Width(36), GUILayout.Height(26))) value++;
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            return value;
        }

        // ---- Course plan and votes --------------------------------------------------------

        private bool OwnsPlan => Net != Mode.Client;

        /// <summary>
        /// Draws a fresh plan of ModuleCount modules from the enabled mask; unlike FitPlan, it
        /// passes no earlier plan to MakePlan.
        /// </summary>
        private void NewPlan()
        {
            ModulePlan.Clear();
            ModulePlan.AddRange(CourseModules.MakePlan(planRng, Settings.Modules, Settings.ModuleCount, null));
            // Votes go back to one empty mask per position, so no vote carries over to a different
            // module.
            ResetPlanVotes();
        }

        /// <summary>Recut the plan for new settings, keeping what still fits.</summary>
        private void FitPlan()
        {
            // A copy is taken before Clear, because MakePlan reads the old plan while the list is
            // being refilled.
            var old = new System.Collections.Generic.List<int>(ModulePlan);
            ModulePlan.Clear();
            ModulePlan.AddRange(CourseModules.MakePlan(planRng, Settings.Modules, Settings.ModuleCount, old));
            ResetPlanVotes();
        }

        private void ResetPlanVotes()
        {
            PlanVotes.Clear();
            // One zero mask per plan position, so PlanVotes[i] is valid for every i of the plan.
            for (int i = 0; i < ModulePlan.Count; i++) PlanVotes.Add(0);
        }

        /// <summary>
        /// Counts slots that are neither flagged as bots nor running a bot. The result is at least
        /// 1, so a server with nobody in it still has a threshold.
        /// </summary>
        public int VoterCount()
        {
            int voters = 0;
            foreach (PlayerSlot slot in slots)
                if (!slot.IsBot && slot.Bot == null) voters++;
            return Mathf.Max(1, voters);
        }

        /// <summary>
        /// A strict majority of voters: 1 voter needs 1 vote, 2 need 2, 3 need 2, 4 need 3.
        /// </summary>
        public int VotesNeeded => VoterCount() / 2 + 1;

        /// <summary>
        /// Counts only the bits of humans still present, so a vote left behind by someone who has
        /// gone no longer counts.
        /// </summary>
        public int VotesFor(int position)
        {
            if (position < 0 || position >= PlanVotes.Count) return 0;
            int mask = PlanVotes[position];
            int votes = 0;
            foreach (PlayerSlot slot in slots)
                if (!slot.IsBot && slot.Bot == null && (mask & (1 << slot.Index)) != 0) votes++;
            return votes;
        }

        public bool IVoted(int position)
        {
            return local != null && position >= 0 && position < PlanVotes.Count
                && (PlanVotes[position] & (1 << local.Index)) != 0;
        }

        public void VoteReplace(int position)
        {
            // Votes are taken only in the lobby, by a player with a slot, for a position inside
            // the plan.
            if (local == null || State != Phase.Lobby || position < 0 || position >= ModulePlan.Count) return;

            // A client sends the position and the module it believes is there, and the server
            // ignores the vote if the plan has moved on.
            if (Net == Mode.Client)
            {
                FastBufferWriter w = NetProtocol.Writer(8);
                try
                {
                    // Position and module travel as bytes, so both must stay below 256.
                    byte value = (byte)position;
                    w.WriteValueSafe(value);
                    value = (byte)ModulePlan[position];
                    w.WriteValueSafe(value);
                    Send(NetProtocol.Vote, 0, w, NetworkDelivery.ReliableSequenced);
                }
                finally { w.Dispose(); }

                // Shown at once; the server's next room message has the real count.
                PlanVotes[position] ^= 1 << local.Index;
                return;
            }

            // Offline or on a server, the vote applies straight away through the same path the
            // server uses for remote votes.
            ApplyVote(local, position, ModulePlan[position]);
        }

        private void ApplyVote(PlayerSlot slot, int position, int module)
        {
            // Votes need the plan owner, the lobby, a plan not waiting on a race build, and a
            // human voter.
            if (!OwnsPlan || State != Phase.Lobby || waitingForRaceCourse || slot == null || slot.Bot != null) return;
            // The module must still be what that position holds, so a vote cast against an older
            // plan can't remove its replacement.
            if (position < 0 || position >= ModulePlan.Count || ModulePlan[position] != module) return;

            // Toggled with XOR, so a second vote on the same position takes the first back.
            PlanVotes[position] ^= 1 << slot.Index;
            if (VotesFor(position) < VotesNeeded) return;

            int old = ModulePlan[position];
            // Records whether any other position already holds an open area; the position being
            // replaced is left out of that check. Draw receives it along with the mask, the plan
            // and the old module.
            bool areaElsewhere = false;
            for (int i = 0; i < ModulePlan.Count; i++)
                if (i != position && CourseModules.All[ModulePlan[i]].IsArea) areaElsewhere = true;

            int replacement = CourseModules.Draw(planRng, Settings.Modules, ModulePlan, areaElsewhere, old);
            // Votes clear whether or not a replacement turns up, so a failed swap needs a fresh
            // majority before it is tried again.
            PlanVotes[position] = 0;
            if (replacement < 0)
            {
                Say("No other module to replace " + CourseModules.All[old].Name + " with");
                return;
            }

            ModulePlan[position] = replacement;
            Say(CourseModules.All[old].Name + " was voted out, " + CourseModules.All[replacement].Name + " comes in");
        }

        private float CoursePlanPanel(float x, float y, GUIStyle box)
        {
            if (ModulePlan.Count == 0) return 0f;

            // 52 pixels plus 24 per module, capped by the space left below y minus 110 but never
            // under 120; six modules want 196 pixels.
            float height = Mathf.Min(52f + ModulePlan.Count * 24f, Mathf.Max(120f, Screen.height - y - 110f));
            // With one voter any vote swaps; otherwise the line states the majority, e.g. "2 of 3
            // votes swap a module".
            string rule = VoterCount() == 1 ? "a vote swaps a module"
                : VotesNeeded + " of " + VoterCount() + " votes swap a module";
            GUI.Box(new Rect(x, y, 240, height),
                "<b>Course modules</b> (" + ModulePlan.Count + ")\n<size=11>" + rule + "</size>", box);

            var name = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft };
            name.normal.textColor = Color.white;
            var count = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleRight };
            count.normal.textColor = new Color(1f, 1f, 1f, 0.8f);

            planScroll = GUI.BeginScrollView(new Rect(x + 4, y + 46, 232, height - 50), planScroll,
                new Rect(0, 0, 214, ModulePlan.Count * 24f));
            for (int i = 0; i < ModulePlan.Count; i++)
            {
                CourseModule module = CourseModules.All[ModulePlan[i]];
                bool voted = IVoted(i);
                int votes = VotesFor(i);
                GUI.Label(new Rect(0, i * 24f, 118, 24),
                    (i + 1) + ". " + module.Name + (module.IsArea ? " <size=10>(area)</size>" : ""), name);
                // The count shows only once a position has votes, as votes/needed.
                if (votes > 0)
                    GUI.Label(new Rect(112, i * 24f, 36, 24), votes + "/" + VotesNeeded, count);

                // Votes are possible only in the lobby, with a local slot, matching the guard in
                // VoteReplace.
                GUI.enabled = State == Phase.Lobby && local != null;
                if (GUI.Button(new Rect(150, i * 24f + 2, 62, 20), voted ? "Undo" : "Swap")) VoteReplace(i);
                GUI.enabled = true;
            }
            GUI.EndScrollView();
            return height;
        }

        private void OnVoteMessage(ulong sender, FastBufferReader reader)
        {
            // Only senders with a slot count; the message holds position then module, in the order
            // VoteReplace writes them.
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;

            reader.ReadValueSafe(out byte position);
            reader.ReadValueSafe(out byte module);
            ApplyVote(slot, position, module);
            // Sent at once, so every player sees the new count or the swap without waiting for the
            // room timer.
            SendRoomNow();
        }

        private void WritePlan(ref FastBufferWriter w)
        {
            // A count byte, then a module byte and a vote-mask byte per position. A byte mask
            // holds bits for garages 0 to 7.
            byte value = (byte)ModulePlan.Count;
            w.WriteValueSafe(value);
            for (int i = 0; i < ModulePlan.Count; i++)
            {
                value = (byte)ModulePlan[i];
                w.WriteValueSafe(value);
                // A position without a vote entry goes out as 0.
                value = (byte)(i < PlanVotes.Count ? PlanVotes[i] : 0);
                w.WriteValueSafe(value);
            }
        }

        private void ReadPlan(ref FastBufferReader r)
        {
            // Reads into new lists first and swaps them in at the end, so a short message that
            // throws while reading leaves the old plan and votes in place.
            r.ReadValueSafe(out byte count);
            var plan = new System.Collections.Generic.List<int>(count);
            var votes = new System.Collections.Generic.List<int>(count);
            for (int i = 0; i < count; i++)
            {
                r.ReadValueSafe(out byte module);
                r.ReadValueSafe(out byte mask);
                plan.Add(module);
                votes.Add(mask);
            }
            ModulePlan.Clear();
            ModulePlan.AddRange(plan);
            PlanVotes.Clear();
            PlanVotes.AddRange(votes);
        }

        // ---- VR menu ----------------------------------------------------------------------

        private void SetupVrMenu()
        {
            // The menu needs both hands: the screen hangs on the left controller, and the right
            // one points.
            Transform left = FindController("Left");
            Transform right = FindController("Right");
            if (!left || !right)
            {
                Debug.LogWarning("VR menu: couldn't find both controllers under the XR origin; the menu is off.");
                return;
            }

            vrMenu = VrMenu.Create(left, right);
            vrMenu.Content = VrItems;
            vrMenu.Header = VrHeader;
            // Eight columns on the key page, two on the main page, one on browsing and in a room.
            vrMenu.Columns = () => vrPage == VrPage.Keys ? VrKeyColumns
                : vrPage == VrPage.Main ? 2 : 1;
        }

        private Transform FindController(string side)
        {
            // Takes the first transform under the rig, inactive ones included, whose name has the
            // side and Controller or Hand.
            if (!XrOrigin) return null;
            // The rig's controllers are named Left/Right Controller or Left/Right Hand.
            foreach (Transform t in XrOrigin.GetComponentsInChildren<Transform>(true))
                if (t.name.Contains(side) && (t.name.Contains("Controller") || t.name.Contains("Hand")))
                    return t;
            return null;
        }

        /// <summary>
        /// True while connecting or while a question to the master is open; VR buttons that start
        /// network work are disabled then.
        /// </summary>
        private bool VrBusy => Net == Mode.Client || pendingAsk != null;

        private string VrHeader()
        {
            // menuNotice wins over the busy text, so an error stays readable while a retry runs.
            string notice = !string.IsNullOrEmpty(menuNotice) ? menuNotice
                : VrBusy ? (Net == Mode.Client ? "Connecting…" : askWhat) : "";

            // In a room the header shows the phase and host role instead of the menu pages.
            if (State != Phase.Menu)
                return "In a room: " + PhaseWord() + (IsHost ? "  ·  you're the host" : "")
                    + (notice.Length > 0 ? "\n" + notice : "");

            switch (vrPage)
            {
                case VrPage.Browse:
                    return "Rooms" + (notice.Length > 0 ? "\n" + notice : "");
                case VrPage.Keys:
                    string field = vrKey == VrKey.Name ? "Your name" : vrKey == VrKey.Code ? "Room code" : "Server address";
                    return field + ": " + KeyText();
                default:
                    return "Play online, or practise with bots"
                        + (notice.Length > 0 ? "\n" + notice : "");
            }
        }

        private string PhaseWord()
        {
            switch (State)
            {
                case Phase.Lobby: return "build and test";
                case Phase.Race: return "race";
                case Phase.Results: return "results";
                default: return "";
            }
        }

        private string KeyText()
        {
            // "??" covers fields that are still null before the menu has loaded its saved values.
            return (vrKey == VrKey.Name ? playerName : vrKey == VrKey.Code ? joinCode : joinAddress) ?? "";
        }

        /// <summary>
        /// Rebuilds the list on every call from the current state: being in a room forces the Room
        /// page, and leaving a room sends the page back to Main.
        /// </summary>
        private System.Collections.Generic.List<VrMenu.Item> VrItems()
        {
            var items = new System.Collections.Generic.List<VrMenu.Item>();

            // In a room the screen has the build/drive switch, a swap button per module in
            // the plan, and the way out.
            if (State != Phase.Menu)
            {
                vrPage = VrPage.Room;
                RoomItems(items);
                return items;
            }
            // The Room page exists only in a room; out of one it falls back to Main.
            if (vrPage == VrPage.Room) vrPage = VrPage.Main;

            switch (vrPage)
            {
                case VrPage.Browse: BrowseItems(items); break;
                case VrPage.Keys: KeyItems(items); break;
                default: MainItems(items); break;
            }
            return items;
        }

        private void Add(System.Collections.Generic.List<VrMenu.Item> items, string label, System.Action run,
            bool enabled = true, int column = 0)
        {
            // Column picks where the item goes in the layout that VrMenu.Columns describes.
            items.Add(new VrMenu.Item { Label = label, Run = run, Enabled = enabled, Column = column });
        }

        private void MainItems(System.Collections.Generic.List<VrMenu.Item> items)
        {
            if (joinAddress == null)
            {
                joinAddress = PlayerPrefs.GetString("IxraTia.JoinAddress", "master.example");
                playerName = PlayerPrefs.GetString("IxraTia.PlayerName", "Player");
                // Code starts empty, so "joinCode.Length" below can be read safely.
                joinCode = joinCode ?? "";
            }

            RoomSettings s = Settings;
            // Buttons that start or join a room are disabled while busy; the setting cyclers below
            // stay clickable.
            bool idle = !VrBusy;

            // Left column: the ways in and the name and server fields.
            Add(items, "Play offline", () => { RememberMenu(); CreateRoom(); }, idle);
            Add(items, "Create online room", () => CreateOnlineRoom(), idle);
            Add(items, "Browse rooms", () =>
            {
                RememberMenu();
                vrPage = VrPage.Browse;
                listed = false;
                listings.Clear();
                nextRefresh = 0;
                menuNotice = "";
            }, idle);
            // Join needs a full four-letter code, the same rule as the desktop button.
            Add(items, "Join with code", () => JoinWithCode(), idle && joinCode.Length == 4);
            Add(items, "Test server here", () => StartServerRoom(NetProtocol.DefaultPort), idle);
            Add(items, "Name: " + playerName, () => OpenKeys(VrKey.Name), idle);
            Add(items, "Server: " + joinAddress, () => OpenKeys(VrKey.Address), idle);

            // Right column: the room code and the settings.
            Add(items, "Room code: " + (joinCode.Length == 0 ? "----" : joinCode), () => OpenKeys(VrKey.Code), idle, 1);
            // Settings cycle instead of stepping: Bots goes from 7 to 0, and power cores, build
            // time and laps go back to 1 after their maximum; 8 cores become 8 % 8 + 1 = 1.
            Add(items, "Bots: " + (s.Bots == 0 ? "none" : s.Bots.ToString()),
                () => s.Bots = (s.Bots + 1) % 8, column: 1);
            Add(items, "Dirt: " + CourseGenerator.DirtLevels[s.DirtLevel],
                () => s.DirtLevel = (s.DirtLevel + 1) % CourseGenerator.DirtLevels.Length, column: 1);
            Add(items, "Power cores: " + s.PowerCores,
                () => s.PowerCores = s.PowerCores % 8 + 1, column: 1);
            Add(items, "Build time: " + s.BuildMinutes + " min",
                () => s.BuildMinutes = s.BuildMinutes % 10 + 1, column: 1);
            Add(items, "Laps: " + s.Laps, () => s.Laps = s.Laps % 5 + 1, column: 1);
            // The module count wraps from the maximum back to the minimum, rather than through
            // zero.
            Add(items, "Modules: " + s.ModuleCount,
                () => s.ModuleCount = s.ModuleCount >= RoomSettings.MaxModuleCount ? RoomSettings.MinModuleCount : s.ModuleCount + 1, column: 1);
        }

        private void OpenKeys(VrKey key)
        {
            vrKey = key;
            vrPage = VrPage.Keys;
        }

        private void BrowseItems(System.Collections.Generic.List<VrMenu.Item> items)
        {
            // Asks only while no list has been read yet; the Refresh button asks again after that.
            if (!listed && !VrBusy && Time.time >= nextRefresh) RefreshRooms();

            int n = 0;
            foreach (RoomListing room in listings)
            {
                // At most VrBrowseRows rooms are listed; any further ones are not shown on this
                // page.
                if (n++ >= VrBrowseRows) break;
                RoomListing copy = room;
                Add(items, room.Code + "  " + room.Host + "  " + room.Humans + "/8",
                    () => JoinListed(copy), !VrBusy && room.Humans < 8);
            }
            // A disabled line says the list is empty, and it appears only after an answer has
            // arrived.
            if (listed && listings.Count == 0)
                Add(items, "No rooms open. Create one.", null, false);

            // Asked straight away: once listed, the timer alone no longer asks again.
            Add(items, "Refresh", () => RefreshRooms(), !VrBusy);
            Add(items, "Back", () => { vrPage = VrPage.Main; menuNotice = ""; });
        }

        private void KeyItems(System.Collections.Generic.List<VrMenu.Item> items)
        {
            // The same limits as the desktop text fields: 16 for the name, 4 for the code, 64 for
            // the address.
            int max = vrKey == VrKey.Name ? 16
                : vrKey == VrKey.Code ? 4 : 64;

            // Eight keys to a row; a room code takes letters only.
            int n = 0;
            foreach (char c in KeyChars)
            {
                // Digits, '.' and ':' are disabled on the code page; they stay enabled for name
                // and address.
                bool ok = vrKey != VrKey.Code || (c >= 'A' && c <= 'Z');
                // A local copy, so each key's lambda types its own character.
                char key = c;
                Add(items, c.ToString(), () => AddKey(key, max), ok, n % VrKeyColumns);
                n++;
            }
            // After the 38 character keys, n is 38: Del goes in column 38 % 8 = 6 and Done in
            // column 7.
            Add(items, "Del", DeleteKey, true, n % VrKeyColumns);
            n++;
            Add(items, "Done", () => { vrPage = VrPage.Main; menuNotice = ""; }, true, n % VrKeyColumns);
        }

        private void AddKey(char c, int max)
        {
            string current = KeyText();
            // Typing stops at the limit; since the keyboard has only capitals, a name typed in VR
            // comes out in capitals.
            if (current.Length >= max) return;
            if (vrKey == VrKey.Name) playerName = current + c;
            else if (vrKey == VrKey.Code) joinCode = current + c;
            else joinAddress = current + c;
        }

        private void DeleteKey()
        {
            string current = KeyText();
            if (current.Length == 0) return;
            // Removes the last character; an empty field is left alone.
            current = current.Substring(0, current.Length - 1);
            if (vrKey == VrKey.Name) playerName = current;
            else if (vrKey == VrKey.Code) joinCode = current;
            else joinAddress = current;
        }

        private void RoomItems(System.Collections.Generic.List<VrMenu.Item> items)
        {
            bool lobby = State == Phase.Lobby;

            // One button between the build pad and the car.
            Add(items, "Build or drive", () => ToggleBuildDrive());

            // The course plan: each row is one module of the next race with its own swap button.
            if (lobby && ModulePlan != null)
            {
                int shown = 0;
                // i and shown rise together, so this lists the first VrBrowseRows positions of the
                // plan.
                for (int i = 0; i < ModulePlan.Count && shown < VrBrowseRows; i++, shown++)
                {
                    // A copy of the position for the lambda, so each button votes on its own row.
                    int pos = i;
                    string name = CourseModules.All[ModulePlan[i]].Name;
                    // Each row shows the module name and its count against the majority needed,
                    // e.g. "Swap Hairpin (1/2)".
                    Add(items, "Swap " + name + " (" + VotesFor(pos) + "/" + VotesNeeded + ")",
                        () => VoteReplace(pos));
                }
            }

            Add(items, "Leave room", () => { LeaveRoom(); });
        }

        // ---- Players ----------------------------------------------------------------------

        private static Color ColorOf(int index)
        {
            int count = LobbyBuilder.PlayerColors.Length;
            // Wraps any index into the palette, negative ones too: with 12 colors, -1 gives 11 and
            // 13 gives 1.
            return LobbyBuilder.PlayerColors[(index % count + count) % count];
        }

        /// <summary>The color this player last picked, or -1.</summary>
        private static int PreferredColor
        {
            // -1 when nothing has been saved; FreeColor and the connect payload treat that as no
            // wish.
            get => PlayerPrefs.GetInt("IxraTia.Color", -1);
            // Saved at once, so the choice survives a crash or a quit from the menu.
            set { PlayerPrefs.SetInt("IxraTia.Color", value); PlayerPrefs.Save(); }
        }

        private PlayerSlot SlotWithColor(int color)
        {
            // The first slot with that color; -1 matches no palette index.
            foreach (PlayerSlot slot in slots)
                if (slot.ColorIndex == color) return slot;
            return null;
        }

        private int FreeColor(int preferred)
        {
            int count = LobbyBuilder.PlayerColors.Length;
            // The wished-for color if it is in range and free.
            if (preferred >= 0 && preferred < count && SlotWithColor(preferred) == null) return preferred;
            // Otherwise the lowest free index: with colors 0 and 1 taken, 2.
            for (int i = 0; i < count; i++)
                if (SlotWithColor(i) == null) return i;
            // All taken: the wish is clamped into range and shared with whoever holds it.
            return Mathf.Clamp(preferred, 0, count - 1);
        }

        private void SetSlotColor(PlayerSlot slot, int color)
        {
            slot.ColorIndex = color;
            slot.Color = ColorOf(color);
            // The garage is repainted with the color at once, so it shows whose garage it is.
            slot.Garage.Paint(slot.Color);
            // A bot's design is rebuilt for the new color, so its car matches its garage.
            if (slot.Bot != null) slot.Design = LobbyBot.DesignFor(slot.Index, slot.Color);
        }

        /// <summary>A free color or a bot's is simply taken; the bot gets the old one.</summary>
        private bool RequestColor(PlayerSlot who, int color)
        {
            // Out-of-range colors are refused; keeping your current color counts as success.
            if (color < 0 || color >= LobbyBuilder.PlayerColors.Length) return false;
            if (color == who.ColorIndex) return true;

            PlayerSlot owner = SlotWithColor(color);
            // A human's color can't be taken here; that goes through the ask-and-answer exchange.
            if (owner != null && owner.Bot == null) return false;

            int old = who.ColorIndex;
            SetSlotColor(who, color);
            // The bot gets the requester's old color, or, if the requester had none (-1), a free
            // color starting from the bot's own garage index.
            if (owner != null) SetSlotColor(owner, old >= 0 ? old : FreeColor(owner.Index));
            return true;
        }

        private PlayerSlot NewBot(int i)
        {
            // The bot made here has no slot yet; AddSlot replaces it with one built for this slot.
            var slot = new PlayerSlot
            {
                Index = i, Garage = Lobby.Garages[i], Name = "Bot " + (i + 1), IsBot = true,
                Bot = new LobbyBot(null, 1000 + i * 77 + Random.Range(0, 10000))
            };
            // The bot's color prefers its garage index when free.
            SetSlotColor(slot, FreeColor(i));
            return slot;
        }

        private void AddSlot(PlayerSlot slot)
        {
            // Any slot with a bot gets a fresh LobbyBot tied to this slot.
            if (slot.Bot != null) slot.Bot = new LobbyBot(slot, 1000 + slot.Index * 77 + Random.Range(0, 10000));
            // A slot without a color gets a free one; a colored slot just repaints its garage.
            if (slot.ColorIndex < 0) SetSlotColor(slot, FreeColor(slot.Index));
            else slot.Garage.Paint(slot.Color);

            slots.Add(slot);
            // Kept in garage order, which the player list, the colour search and the host's "first
            // bot" search depend on.
            slots.Sort((a, b) => a.Index.CompareTo(b.Index));
            slot.Garage.SetLabel(slot.Name, Color.white);
        }

        private void RemoveSlot(PlayerSlot slot)
        {
            // The car and the seat go first, then the garage is closed, relabeled and repainted in
            // its index color.
            RemoveCar(slot);
            slot.Garage.Open = false;
            slot.Garage.SetLabel("Empty", EmptyLabel);
            slot.Garage.Paint(ColorOf(slot.Index));
            slots.Remove(slot);
            // Removed from standings too, so the race HUD doesn't list a slot that has gone.
            standings.Remove(slot);
        }

        private PlayerSlot SlotAt(int index)
        {
            foreach (PlayerSlot slot in slots)
                if (slot.Index == index) return slot;
            return null;
        }

        public void CreateRoom()
        {
            // Offline play also saves, so the player's own machine remembers the settings it last
            // played.
            Settings.Save();                 // the player's own machines remember what they played
            Net = Mode.Offline;
            ApplySettings();

            ClearSlots();
            // Offline play uses garage index 3, the fourth of eight.
            MoveBuilderToGarage(3);

            // The loop only finds LocalSlot among the garages and makes the local slot there.
            for (int i = 0; i < Lobby.Slots; i++)
                if (i == LocalSlot)
                {
                    local = new PlayerSlot
                    {
                        Index = i, Garage = Lobby.Garages[i], IsLocal = true, Name = "You"
                    };
                    // The saved color if any, else the garage's own index color, through FreeColor
                    // so it is free.
                    SetSlotColor(local, FreeColor(PreferredColor >= 0 ? PreferredColor : i));
                    AddSlot(local);
                }

            int bots = 0;
            // Empty garages from the lowest index up get bots until Settings.Bots is reached or
            // the garages run out.
            for (int i = 0; i < Lobby.Slots && bots < Settings.Bots; i++)
            {
                if (SlotAt(i) != null) continue;
                bots++;
                AddSlot(NewBot(i));
            }

            // The desktop camera orbits the build pad during the lobby.
            if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;
            EnterLobby();
        }

        private void ClearSlots()
        {
            foreach (PlayerSlot slot in slots)
            {
                RemoveCar(slot);
                slot.Garage.Open = false;
                // Doors snap shut instead of animating, because the round is ending anyway.
                slot.Garage.Snap(false);
                slot.Garage.SetLabel("Empty", EmptyLabel);
                slot.Garage.Paint(ColorOf(slot.Index));
            }
            slots.Clear();
            standings.Clear();
            // Without a local slot the HUD and VR menu treat this process as seatless until a new
            // room gives it one.
            local = null;
        }

        public void LeaveRoom()
        {
            Mode was = Net;
            // Net is set to Offline before StopNetwork, so ClientDisconnected, which returns
            // unless Net is Client, ignores the disconnect that the teardown itself causes.
            Net = Mode.Offline;
            if (was != Mode.Offline) StopNetwork(was);

            // A client used the room's settings; go back to this player's own.
            if (was == Mode.Client)
            {
                // A client used the room's settings, which the next offline or hosted room must
                // not inherit.
                Settings = RoomSettings.Load();
                ApplySettings();
            }

            ClearSlots();

            if (Course) Course.SetVisible(false);
            VehicleBody.SetCarCollisions(false);
            // The builder stays hidden in the menu until EnterLobby or a client lobby turns it on.
            Builder.SetActive(false);
            if (DesktopCamera) { DesktopCamera.Follow = null; DesktopCamera.Pivot = menuView; }
            State = Phase.Menu;
        }

        // ---- Frame ------------------------------------------------------------------------

        private void Start()
        {
            // XR counts only if a device is active, the rig exists and a head-mounted device
            // reports tracking; otherwise the desktop path runs.
            xr = XRSettings.isDeviceActive && XrOrigin != null && HeadsetTracked();
            if (!xr && XRSettings.isDeviceActive)
            {
                // A headset runtime with no headset: stop it so the desktop camera renders.
                XRManagerSettings manager = XRGeneralSettings.Instance?.Manager;
                // Stopping the subsystems lets the desktop camera render instead of a headset
                // display nobody wears.
                if (manager != null) manager.StopSubsystems();
            }

            // Only one of the rig and the desktop camera is active, chosen by xr.
            if (XrOrigin) XrOrigin.gameObject.SetActive(xr);
            if (DesktopCamera) DesktopCamera.gameObject.SetActive(!xr);
            Builder.UsingXR = xr;
            if (DesktopCamera)
            {
                Builder.DesktopCamera = DesktopCamera.GetComponent<Camera>();
                // The desktop camera starts by orbiting the build pad; LeaveRoom below moves its
                // pivot to the menu view.
                DesktopCamera.Pivot = Builder.transform;
            }

            driveInput = new VehicleInput();

            // Touch controls are for phones without a headset; desktop and VR keep keyboard,
            // gamepad and controller input.
            touchUi = Application.isMobilePlatform && !xr;
            if (touchUi)
            {
                touchControls = gameObject.AddComponent<TouchControls>();
                touchControls.Game = this;
                touchControls.Drive = driveInput;
                touchBuilder = gameObject.AddComponent<TouchBuilder>();
                touchBuilder.Game = this;
                touchBuilder.Builder = Builder;
                touchBuilder.Controls = touchControls;
            }

            toggle = new InputAction("Build or drive", InputActionType.Button);
            toggle.AddBinding("<Keyboard>/tab");
            toggle.AddBinding("<Gamepad>/start");
            // The left controller's menu button also switches between building and driving.
            toggle.AddBinding("<XRController>{LeftHand}/{MenuButton}");
            toggle.Enable();
            skip = new InputAction("Skip timer", InputActionType.Button, "<Keyboard>/f5");
            skip.Enable();

            // Dedicated servers and test clients neither load nor save the player's car.
            if (!DedicatedServer && !TestClient)
            {
                // A saved design replaces the builder's, and on a phone with no saved car the bot
                // design for its garage is used, so there is something to drive.
                VehicleDesign saved = BlockBuilder.LoadSaved();
                if (saved != null) Builder.UseDesign(saved);
                else if (touchUi) Builder.UseDesign(LobbyBot.DesignFor(LocalSlot, ColorOf(LocalSlot)));
                // The loaded design counts as saved, so it isn't written straight back on the
                // first frame.
                savedRevision = Builder.Revision;
            }

            // LeaveRoom puts this process into the menu state whatever it was before.
            LeaveRoom();

            // A dedicated server skips the VR menu and any player car; a test client starts its
            // own scripted join.
            if (DedicatedServer) { StartDedicatedServer(); return; }
            if (TestClient) { StartFromCommandLine(); return; }
            if (xr) SetupVrMenu();
        }

        private static bool HeadsetTracked()
        {
            var devices = new System.Collections.Generic.List<UnityEngine.XR.InputDevice>();
            InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.HeadMounted, devices);
            // True if any head-mounted device reports isTracked; a runtime without a worn headset
            // gives false.
            foreach (UnityEngine.XR.InputDevice device in devices)
                if (device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.isTracked, out bool tracked) && tracked)
                    return true;
            return false;
        }

        private void SaveCarIfChanged(bool now)
        {
            // Skipped on servers and test clients, without a builder, or when nothing has changed.
            if (DedicatedServer || TestClient || !Builder || Builder.Revision == savedRevision) return;
            // While editing, the car is written at most every 2 s; now = true skips the wait on
            // quit.
            if (!now && Time.unscaledTime < nextSave) return;

            // The revision is stored before saving, so a save that throws isn't retried every
            // frame.
            savedRevision = Builder.Revision;
            nextSave = Time.unscaledTime + 2f;
            Builder.SaveCar();
        }

        private void OnApplicationQuit()
        {
            SaveCarIfChanged(true);
        }

        private void OnDestroy()
        {
            // The input actions were enabled in Start; they are disabled here so they stop reading
            // input once this object is gone.
            toggle?.Disable();
            skip?.Disable();
            // A room still open is closed with the same teardown LeaveRoom uses.
            if (Net != Mode.Offline) StopNetwork(Net);
        }

        private void Later(System.Action action)
        {
            // Holds a single action: a second click before the next Update replaces the first.
            later = action;
        }

        private void Update()
        {
            // Saves run every frame, even in frames that end early below.
            SaveCarIfChanged(false);

            // A deferred click runs alone in its frame and returns, because it may have torn down
            // or built the room that the rest would update.
            if (later != null)
            {
                System.Action run = later;
                later = null;
                run();
                return;
            }

            // An answered question is handled next, also alone; a faulted task becomes
            // ERR|message, which Fail turns into a notice.
            if (pendingAsk != null && pendingAsk.IsCompleted)
            {
                Task<string> task = pendingAsk;
                System.Action<string> done = askDone;
                pendingAsk = null;
                askDone = null;
                done(task.IsFaulted ? "ERR|" + task.Exception.GetBaseException().Message : task.Result);
                return;
            }

            // The browse page asks again on its timer, but never while a question is open or while
            // connecting as a client.
            if (State == Phase.Menu && menuPage == MenuPage.Browse && pendingAsk == null
                && Net != Mode.Client && Time.time >= nextRefresh)
                RefreshRooms();

            float dt = Time.deltaTime;
            // A client's frame is driven by what the server sends, so it skips the owner's round
            // logic and the server step.
            if (Net == Mode.Client) { UpdateClient(dt); return; }

            switch (State)
            {
                case Phase.Lobby: UpdateLobby(dt); break;
                case Phase.Race: UpdateRace(dt); break;
                case Phase.Results:
                    TimeLeft -= dt;
                    // Cars keep their runs updated on the results screen, so they keep moving
                    // while the results show.
                    foreach (PlayerSlot slot in slots) slot.Run?.Update(dt);
                    // After ResultsTime the owner starts the next build phase.
                    if (TimeLeft <= 0f) EnterLobby();
                    break;
            }

            // The server step runs after the round step, so snapshots carry this frame's state.
            if (Net == Mode.Server) UpdateServer(dt);
        }

        private void LateUpdate()
        {
            // A headless server has no camera or dash to update.
            if (DedicatedServer) return;

            // The camera focuses on the design only while it orbits the build pad; elsewhere it
            // has no focus point.
            if (DesktopCamera && !xr)
                DesktopCamera.Focus = DesktopCamera.Pivot == Builder.transform ? DesignCenter() : null;

            // The builder paints new blocks in the player's current color.
            if (local != null) Builder.Paint = local.Color;

            DashCluster dash = local != null && local.Car ? local.Car.Dash : null;
            if (dash)
            {
                // The dash shows in VR, or on the desktop in first person while following the
                // player's own car.
                bool show = xr || (DesktopCamera && DesktopCamera.FirstPerson && DesktopCamera.Follow == local.Car);
                if (dash.gameObject.activeSelf != show) dash.gameObject.SetActive(show);

                string lap = "", place = "";
                CourseRun run = local.Run;
                if (State == Phase.Race && run != null)
                {
                    // The lap is shown 1-based and capped at Laps: once the last lap is done
                    // run.Lap may equal Laps, e.g. 3 gives min(4, 3) = 3; Max(1, …) guards against
                    // a lap count of 0.
                    lap = "LAP\n" + Mathf.Min(run.Lap + 1, Mathf.Max(1, run.Laps)) + "/" + run.Laps;
                    // The position is PlaceOf, 1-based, out of the number of cars in the
                    // standings.
                    place = "POS\n" + PlaceOf(local) + "/" + standings.Count;
                }
                dash.Set(local.Car.SpeedKmh, lap, place);
            }
        }

        /// <summary>Where the garage camera looks: the seat, or the middle of the design.</summary>
        private Vector3? DesignCenter()
        {
            VehicleDesign design = Builder.Design;
            // An empty design has no focus point, and the camera falls back to the pivot.
            if (design == null || design.Count == 0) return null;

            int seat = design.SeatIndex();
            // With a seat, the camera looks at the seat's centre.
            if (seat >= 0) return Builder.transform.TransformPoint(design.blocks[seat].Center);

            // Without a seat, it uses the middle of the blocks' bounding box, built in
            // builder-local units from each block's min cell and rotated size times the cell size.
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            foreach (BlockData block in design.blocks)
            {
                Vector3 low = (Vector3)block.min * BlockCatalog.Cell;
                Vector3 high = low + (Vector3)block.RotatedSize * BlockCatalog.Cell;
                min = Vector3.Min(min, low);
                max = Vector3.Max(max, high);
            }
            return Builder.transform.TransformPoint((min + max) * 0.5f);
        }

        // ---- Lobby ------------------------------------------------------------------------

        private void GoToStrip()
        {
            // The strip is for testing in the lobby; clients don't build it.
            if (local == null || State != Phase.Lobby || Net == Mode.Client) return;

            // Before its first build, the strip isn't started while the next course is still
            // generating.
            if (!strip && courseGeneration != null && !courseGeneration.IsCompleted)
            {
                Say("The next course is still generating; try the module strip again in a moment");
                return;
            }

            // The first visit builds every module at once, behind a loading screen.
            if (!strip && BeginLoading("Building the module strip…",
                "All " + CourseModules.All.Length + " modules on one loop", GoToStrip)) return;

            // Reached straight away on a headset or server, or on the second pass after the
            // loading screen has been drawn.
            if (!strip)
            {
                var go = new GameObject("Module strip");
                go.transform.position = StripOrigin;
                strip = go.AddComponent<CourseBuilder>();
                strip.RoadMaterial = Course.RoadMaterial;
                strip.GroundMaterial = Course.GroundMaterial;

                // Coarser ground keeps the build of all the modules within reach.
                strip.GroundStep = 8f;
                // Built once and kept; later visits reuse it and only show it.
                strip.BuildStrip();
            }

            strip.SetVisible(true);

            // If a car is already out, use it.
            if (!local.Car && !StartTesting(local)) return;

            // The car is placed at the start of the strip, facing along it.
            local.Car.PlaceOn(strip.WorldPoint(0), strip.WorldTangent(0), 0.1f);
            // The reset button now puts the car back on the strip near where it was, instead of
            // the lobby course.
            local.Car.ResetOverride = ResetOnStrip;

            Say("Module test strip: all " + CourseModules.All.Length
                + " modules in a row. Tab goes back to your garage");
        }

        /// <summary>Reset on the strip goes to wherever along it the car was, not to the lobby course.</summary>
        private void ResetOnStrip(VehicleBody car)
        {
            // Without a strip course, the car just rights itself in place.
            if (!strip || strip.Course == null) { car.ResetUpright(); return; }

            Vector3 at = car.Body.worldCenterOfMass;
            int sample = strip.Nearest(at, -1, 30);
            Vector3 point = strip.WorldPoint(sample);
            // More than 600 m sideways from the nearest strip point counts as off the strip, and
            // the car gets the plain upright reset instead.
            if (new Vector2(point.x - at.x, point.z - at.z).magnitude > 600f) { car.ResetUpright(); return; }

            // Lifted 0.3 m, so the wheels don't start inside the road.
            car.PlaceOn(point + Vector3.up * 0.3f, strip.WorldTangent(sample), 0.1f);
        }


        /// <summary>
        /// Starts a build phase on the room owner: at room start and after every results screen.
        /// Clients use ClientEnterLobby instead.
        /// </summary>
        private void EnterLobby()
        {
            // Clears a stale preparing screen or course wait from the race that just ended.
            SetCourseLoading(false);
            foreach (PlayerSlot slot in slots)
            {
                RemoveCar(slot);
                slot.WantsTesting = false;   // a network player has to get back in to drive again
            }
            State = Phase.Lobby;

            // Whoever owns the plan draws a new one each round.
            if (OwnsPlan) NewPlan();

            // Clients take the seed and the bots the server sends.
            if (Net != Mode.Client) CourseSeed = Random.Range(1, 1000000);
            // Fitting bots happens every round, so a settings or player change since the last one
            // applies now.
            if (Net != Mode.Client) FitBots();
            // The build timer starts at its full length each round.
            TimeLeft = BuildTime;
            VehicleBody.SetCarCollisions(false);          // cars pass through each other while building
            if (Course) Course.SetVisible(false);
            if (strip) strip.SetVisible(true);            // the module strip, next to the garages

            foreach (PlayerSlot slot in slots)
            {
                slot.Garage.Open = false;
                slot.Garage.Snap(false);
                // Bots start over each round.
                slot.Bot?.Restart();
                // Results reset, so the new round's panels don't show the last race.
                slot.Result = default;
            }
            standings.Clear();

            if (local != null)
            {
                Builder.ClearForNewRound();
                Builder.SetActive(true);
                // The local player goes back to the pad with the camera or rig at the garage.
                PlacePlayerInGarage();
            }

            // Clients learn of the new lobby, seed and plan at once, not on the next room tick.
            if (Net == Mode.Server) SendRoomNow();
        }

        private void UpdateLobby(float dt)
        {
            // The build timer counts down every lobby frame.
            TimeLeft = TimeLeft - dt;

            // The owner draws a plan if the plan is empty.
            if (OwnsPlan && ModulePlan.Count == 0) NewPlan();
            // The next course starts generating in the background as soon as seed and plan exist,
            // so it may be ready by race time.
            EnsureCourseGenerated();
            if (local != null && toggle.WasPressedThisFrame()) ToggleBuildDrive();

            // Bots drive, build or park on their own each frame.
            foreach (PlayerSlot slot in slots)
                slot.Bot?.Update(this, dt);

            // A server logs every few seconds why a remote car doesn't count as ready, with
            // its own frame times beside it.
            frameAverage = Mathf.Lerp(frameAverage, Time.unscaledDeltaTime, 0.05f);
            // The worst frame is kept until the next log line and then reset.
            frameWorst = Mathf.Max(frameWorst, Time.unscaledDeltaTime);
            bool log = Net == Mode.Server && Time.unscaledTime >= readyLogAt;

            // Ready: parked, nearly still, on the raised platform beside the garages.
            int ready = 0, humans = 0;
            foreach (PlayerSlot slot in slots)
            {
                bool was = slot.Ready;
                // Ready means a car exists, its seat is inside the ready area of the platform, and
                // it moves slower than ReadySpeed.
                slot.Ready = slot.Car && ReadyCheck(slot, out Vector3 seat, out float speed, out double poseAge)
                    && Lobby.InReadyArea(seat) && speed < LobbyBuilder.ReadySpeed;

                if (slot.Ready) ready++;
                // Humans are slots without a bot; a server with none holds its timer below.
                if (slot.Bot == null) humans++;

                // The server's extra logging is only about remote cars that have a replay.
                if (Net != Mode.Server || !slot.Car || !slot.Proxy) continue;

                if (slot.Ready && !was)
                    Debug.Log("[room] " + slot.Name + " is ready");

                if (log && !slot.Ready)
                {
                    // Called again so seat, speed and pose age are definitely assigned for the log
                    // line.
                    ReadyCheck(slot, out seat, out speed, out poseAge);
                    Vector3 at = Lobby.FromReadyCenter(seat);
                    // Distance between the replayed car and the last pose its player sent, or -1
                    // with no pose.
                    float behind = lastStates.TryGetValue(slot.Index, out CarState p)
                        ? Vector3.Distance(slot.Car.Body.position, p.Position) : -1;
                    Debug.Log("[room] " + slot.Name + " not ready: seat "
                        + at.x.ToString("0.0") + ", " + at.y.ToString("0.0") + ", " + at.z.ToString("0.0")
                        + " from the platform's middle, speed " + (speed * 3.6f).ToString("0.0")
                        + " km/h, pose " + (poseAge * 1000).ToString("0") + " ms old, proxy "
                        + behind.ToString("0.0") + " m behind; server " + (1f / Mathf.Max(0.0001f, frameAverage)).ToString("0")
                        + " fps, worst frame " + (frameWorst * 1000).ToString("0") + " ms");
                }
            }

            if (log)
            {
                // The next log pass comes 5 s later, and the worst frame starts over.
                readyLogAt = Time.unscaledTime + 5f;
                frameWorst = 0;
            }

            // A server with nobody in it holds the build timer.
            if (Net == Mode.Server && humans == 0) { TimeLeft = BuildTime; return; }

            // Race as soon as every car is parked, rather than making everyone wait the rest
            // of the build time.
            if (slots.Count > 0 && ready == slots.Count)
            {
                // Everyone parked: the race starts at once, skipping the rest of the build time.
                Say("Everyone's ready!");
                StartRace();
            }
            else if (TimeLeft <= 0f || skip.WasPressedThisFrame())
            {
                // The timer ran out or F5 was pressed: the race starts with whoever is ready.
                StartRace();
            }
        }

        /// <summary>Where a car's seat is and how fast it goes. On the server a remote car is
        /// judged by the last pose its player sent rather than by the delayed replay.</summary>
        private bool ReadyCheck(PlayerSlot s, out Vector3 seat, out float speed, out double poseAge)
        {
            VehicleBody car = s.Car;
            Rigidbody body = car.Body;
            Vector3 seatPoint = car.Seat ? car.Seat.position : body.worldCenterOfMass;
            // The seat's offset in the car's own frame, so it can be put back onto a pose's
            // position and rotation.
            Vector3 local = Quaternion.Inverse(body.rotation) * (seatPoint - body.position);

            poseAge = 0;
            if (s.Proxy)
            {
                if (Net == Mode.Server && lastStates.TryGetValue(s.Index, out CarState state))
                {
                    // On the server a remote car is judged by its player's last pose, which is
                    // newer than the delayed replay.
                    seat = state.Position + state.Rotation * local;
                    speed = state.Velocity.magnitude;
                    // The pose's age in seconds on the network clock; the log shows it in
                    // milliseconds.
                    poseAge = Now - state.Time;
                    return true;
                }
                seat = seatPoint;
                speed = s.Proxy.Speed;
                // A server with no pose yet doesn't count a remote car as ready; a client judges
                // the replay it sees.
                return Net != Mode.Server;
            }

            seat = seatPoint;
            // A real car is judged by its rigidbody's own speed.
            speed = body.linearVelocity.magnitude;
            return true;
        }

        public void ToggleBuildDrive()
        {
            if (local == null || State != Phase.Lobby) return;
            // The same button parks the car back in the garage if it is out.
            if (local.Car) StopTesting(local);
            else StartTesting(local);
        }

        public bool StartTesting(PlayerSlot slot)
        {
            // Test drives happen only in the lobby, one car per slot.
            if (State != Phase.Lobby || slot.Car) return false;

            VehicleDesign design = DesignOf(slot);
            if (design == null) return false;

            // A design that fails validation isn't spawned; the local player sees the builder's
            // first issue.
            design.Validate(out bool ok);
            if (!ok)
            {
                if (slot.IsLocal) Say(Builder.Issues.Count > 0 ? Builder.Issues[0] : "This vehicle can't drive yet");
                return false;
            }

            // Spawned 5 cm above the pad, facing out of the garage.
            SpawnCar(slot, design, slot.Garage.PadPosition + Vector3.up * 0.05f, slot.Garage.Facing);
            // The garage door opens so the car can drive out.
            slot.Garage.Open = true;

            // Only the player at this machine takes the seat.
            if (slot.IsLocal)
            {
                Builder.SetActive(false);
                // Only the local player is seated: the builder hides and the camera or rig moves
                // into the car.
                TakeSeat(slot.Car);
            }

            // On a server this bumps the design version and sends the design; on a client it tells
            // the server the car is out.
            OnCarSpawned(slot);
            return true;
        }

        public void StopTesting(PlayerSlot slot)
        {
            // Whether a car existed before removal, so a stop without a car sends nothing.
            bool had = slot.Car;
            RemoveCar(slot);
            slot.Garage.Open = false;

            if (slot.IsLocal)
            {
                Builder.SetActive(true);
                PlacePlayerInGarage();
            }

            if (had) OnCarRemoved(slot);
        }

        private VehicleDesign DesignOf(PlayerSlot slot)
        {
            // Other slots drive the design the network last gave them.
            if (!slot.IsLocal) return slot.Design;
            // A client outside the lobby drives the design the server has for it.
            if (Net == Mode.Client && State != Phase.Lobby && slot.Design != null)
                return slot.Design;
            // The local player, offline or in the lobby, drives what is on the build pad.
            return Builder.Design;
        }

        private VehicleBody SpawnCar(PlayerSlot slot, VehicleDesign design, Vector3 position, Quaternion rotation)
        {
            // The local car shows the name saved for this player, not the slot's.
            string displayName = slot.IsLocal
                ? PlayerPrefs.GetString("IxraTia.PlayerName", slot.Name) : slot.Name;
            VehicleBody car = VehicleBody.Spawn(design, position, rotation, slot.Color, displayName);
            car.name = slot.Name + "'s car";

            // Proxies replay someone else's car: on a server every remote player's car, on a
            // client every car but your own. Offline there are none, and bots on a server drive
            // real cars.
            bool proxy = (Net == Mode.Server) ? slot.IsRemote
                       : (Net == Mode.Client) && !slot.IsLocal;
            slot.Proxy = proxy ? car.MakeProxy() : null;
            slot.Car = car;
            return car;
        }

        private void RemoveCar(PlayerSlot slot)
        {
            // Removing your own car takes you out of the seat first.
            if (slot.IsLocal) LeaveSeat();
            if (slot.Car) Object.Destroy(slot.Car.gameObject);
            slot.Car = null;
            slot.Proxy = null;
            slot.Run = null;
            // The run and the ready flag belong to the car and are cleared with it.
            slot.Ready = false;
        }

        // ---- Race -------------------------------------------------------------------------

        private void StartRace()
        {
            // A call while a build is queued is dropped, unless it is the queued call itself
            // running inside the coroutine.
            if (raceBuildQueued && !loadingPass) return;

            // Nothing planned yet: draw one now so the race still has a course.
            if (ModulePlan.Count == 0) NewPlan();

            // The course for this seed and plan isn't generated yet; the lobby loop calls
            // StartRace again each frame until it is.
            if (!TryGetGeneratedCourse(out CourseData course))
            {
                // Still being generated: the preparing screen shows, and the lobby asks again.
                SetCourseLoading(true);
                return;
            }

            // The first time through, the build is put off until the preparing screen has been
            // drawn.
            if (!loadingPass)
            {
                QueueRaceBuild(StartRace);
                return;
            }

            // Lobby cars are removed before the race cars spawn, so no test car is left on the
            // course.
            foreach (PlayerSlot slot in slots)
            {
                RemoveCar(slot);
                slot.WantsTesting = false;
            }

            Builder.SetActive(false);
            foreach (PlayerSlot slot in slots)
            {
                slot.Garage.Open = false;
                slot.Garage.Snap(false);
            }

            if (strip) strip.SetVisible(false);
            // Timed only for the server's log line; the build blocks the main thread.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Course.Build(course, CourseSeed);
            if (DedicatedServer)
                Debug.Log("[perf] course built in " + sw.ElapsedMilliseconds + " ms (main thread; "
                    + course.Length.ToString("0") + " m, " + course.Modules.Count + " modules)");
            SetCourseLoading(false);
            Course.SetVisible(true);
            // Cars collide during races; in the lobby they pass through each other.
            VehicleBody.SetCarCollisions(true);

            // One shuffle decides who starts nearest the line, so the garage a player took
            // never decides their race.
            var order = new System.Collections.Generic.List<int>();
            // Inserting each slot at a random place in the list so far gives a uniform shuffle;
            // the slot at order[i] gets place i, which the room message sends as its grid index.
            for (int i = 0; i < slots.Count; i++) order.Insert(Random.Range(0, order.Count + 1), i);

            for (int i = 0; i < order.Count; i++)
            {
                PlayerSlot slot = slots[order[i]];
                slot.Result = default;
                VehicleDesign design = DesignOf(slot);

                bool ok = false;
                // ok starts false, so a slot without a design sits the race out just like an
                // invalid one.
                design?.Validate(out ok);
                if (!ok)
                {
                    if (slot.IsLocal) Say("Your car can't drive, so you're watching this race");
                    continue;
                }

                // Spawned at the course origin and then handed to a CourseRun with its place
                // number.
                SpawnCar(slot, design, Course.transform.position, Quaternion.identity);
                slot.Run = new CourseRun(Course, slot.Car, i) { Laps = Laps };

                // A network player's car is a replay of their own, so it isn't reset here.
                slot.Run.AutoReset = !slot.Proxy;

                // Locked until the countdown ends.
                slot.Car.Locked = true;
                if (slot.Bot != null)
                    CourseAutopilot.Attach(slot.Car, Course, slot.Run).MaxSpeed = slot.Bot.RaceSpeed;

                OnCarSpawned(slot);
            }

            // Without a car of its own the local view follows the leader.
            if (local != null && local.Car) TakeSeat(local.Car);
            else FollowLeader();

            State = Phase.Race;
            // A server adds 1.5 s to the countdown, and raceStartTime sent to clients is Now plus
            // this, so clients also get that much more before the lights.
            countdown = CountdownTime + (Net == Mode.Server ? 1.5f : 0f);

            raceClock = 0f;
            firstFinish = -1f;
            // Standings are filled before the first frame, so the HUD and room message have places
            // from the start.
            UpdateStandings();

            if (Net == Mode.Server) OnRaceStarted();   // tells every client when the lights go out
        }

        private void UpdateRace(float dt)
        {
            if (countdown > 0f)
            {
                countdown -= dt;
                if (countdown <= 0f)
                    foreach (PlayerSlot slot in slots)
                        if (slot.Run != null) { slot.Run.Begin(); slot.Car.Locked = false; }
            }
            else
            {
                raceClock += dt;
            }

            bool allFinished = true;
            foreach (PlayerSlot slot in slots)
            {
                if (slot.Run == null) continue;
                slot.Run.Update(dt);
                // firstFinish keeps the race clock of the first finisher; later finishers leave it
                // alone.
                if (slot.Run.Finished && firstFinish < 0) firstFinish = raceClock;
                if (!slot.Run.Finished) allFinished = false;
            }

            UpdateStandings();

            if (local == null || !local.Car) FollowLeader();

            // The leader rule ends the race FinishGrace seconds after the first finish.
            bool leaderDone = firstFinish >= 0 && (raceClock - firstFinish) > FinishGrace;
            // 3 laps of a 4000 m course give 3 × 4000 / 12 = 1000 s, which beats the 600 s floor.
            float limit = Mathf.Max(MaxRaceTime, Laps * Course.Course.Length / 12f);

            // The race ends when every run has finished, the grace has run out, or the limit has
            // passed.
            if (allFinished || leaderDone || raceClock > limit)
            {
                State = Phase.Results;
                TimeLeft = ResultsTime;
                // Sent at once so clients switch to the results too.
                if (Net == Mode.Server) SendRoomNow();   // so clients read the results too
            }
        }

        /// <summary>Seconds until the race ends, or -1 while nobody has finished yet.</summary>
        private float RaceEndsIn
        {
            get
            {
                // A client counts down the value from the last room message.
                if (Net == Mode.Client) return clientEndsIn;
                // With a 45 s grace, a first finish at 120 s and a clock of 130 s, this gives 35
                // s.
                return firstFinish < 0f ? -1f : FinishGrace - (raceClock - firstFinish);
            }
        }

        private void UpdateStandings()
        {
            standings.Clear();

            // A client has no runs but its own: the places come from the server.
            if (Net == Mode.Client)
            {
                // A client's places come from the server's results, not from runs.
                foreach (PlayerSlot slot in slots)
                    if (slot.Result.Racing) standings.Add(slot);
                standings.Sort((a, b) => a.Result.Place.CompareTo(b.Result.Place));
                return;
            }

            foreach (PlayerSlot slot in slots)
                if (slot.Run != null) standings.Add(slot);

            // CourseRun.Compare orders the runs by progress.
            standings.Sort((a, b) => CourseRun.Compare(a.Run, b.Run));

            for (int i = 0; i < standings.Count; i++)
                standings[i].Result = RaceResult.From(standings[i].Run, i + 1);
        }

        /// <summary>
        /// 0 for a slot not in the standings, such as a spectator.
        /// </summary>
        private int PlaceOf(PlayerSlot slot) => standings.IndexOf(slot) + 1;

        private void FollowLeader()
        {
            // The rig isn't moved to follow others in VR.
            if (!DesktopCamera || xr) return;
            DesktopCamera.Follow = standings.Count > 0 ? standings[0].Car : null;
        }

        private void TakeSeat(VehicleBody car)
        {
            // The car reads the shared input object from now on.
            car.UsePlayerInput(driveInput);

            if (xr && XrOrigin)
            {
                // Locomotion is off while seated, so stick input drives the car, not the rig.
                if (Locomotion) Locomotion.SetActive(false);

                // Put the rig at the seat and let it ride along with the car, so turning a corner
                // turns the view with it.
                Vector3 eyes = car.transform.TransformPoint(car.HeadLocal);
                // Parented with world pose kept, so the rig rides along with the car.
                XrOrigin.transform.SetParent(car.transform, true);
                XrOrigin.MatchOriginUpCameraForward(car.transform.up, car.transform.forward);
                XrOrigin.MoveCameraToWorldLocation(eyes);
            }
            else if (DesktopCamera)
            {
                // On the desktop the camera follows the car instead.
                DesktopCamera.Follow = car;
            }
        }

        private void LeaveSeat()
        {
            if (xr && XrOrigin && XrOrigin.transform.parent != null)
            {
                // Unparented with world pose kept, so the rig stays where the car was until
                // PlacePlayerInGarage moves it.
                XrOrigin.transform.SetParent(null, true);
                if (Locomotion) Locomotion.SetActive(true);
            }
            // Also clears the camera's follow target, so it no longer tracks a car that may be
            // destroyed.
            if (DesktopCamera) DesktopCamera.Follow = null;
        }

        private void PlacePlayerInGarage()
        {
            LeaveSeat();
            if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;

            if (xr && XrOrigin)
            {
                Transform t = Builder.transform;
                // The rig stands 2.2 m behind the pad, facing the same way.
                XrOrigin.transform.SetPositionAndRotation(
                    t.position - t.forward * 2.2f, Quaternion.LookRotation(t.forward, Vector3.up));
            }
        }

        // ---- HUD and menus ----------------------------------------------------------------

        private void Say(string text)
        {
            message = text;
            messageUntil = Time.time + 4f;
            // A server has no screen, so its messages go to the log.
            if (DedicatedServer) Debug.Log("[room] " + text);   // there is no screen to show it on
        }

        private static string Clock(float seconds)
        {
            seconds = Mathf.Max(0f, seconds);
            int m = (int)(seconds / 60f);
            // 125.7 s gives "2:05"; negatives show as "0:00".
            return m + ":" + ((int)(seconds - m * 60f)).ToString("00");
        }

        private void OnGUI()
        {
            // Neither a headset nor a headless server draws OnGUI.
            if (xr || DedicatedServer) return;
            LoadingGui();
            // A loading screen covers everything else this frame.
            if (loadingText != null) return;

            var label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            var box = new GUIStyle(GUI.skin.box)
            { alignment = TextAnchor.UpperLeft, fontSize = 15, richText = true,
              padding = new RectOffset(10, 10, 8, 8) };
            var small = new GUIStyle(box) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            var big = new GUIStyle(label)
            { alignment = TextAnchor.MiddleCenter, fontSize = 64, fontStyle = FontStyle.Bold };

            switch (State)
            {
                case Phase.Menu: MenuGui(); break;
                case Phase.Lobby: LobbyHud(label, box, small); break;
                case Phase.Race: RaceHud(box, small, big); break;
                case Phase.Results: ResultsHud(box, big); break;
            }

            if (State != Phase.Menu)
            {
                // The speedometer shows while driving outside the results, unless the first-person
                // dash already shows speed.
                if (Driving && State != Phase.Results &&
                    !(DesktopCamera && DesktopCamera.FirstPerson))
                    Speedometer(local.Car);

                // On a server the button closes the room for everyone.
                string header = Net == Mode.Server ? "Stop server" : "Leave room";
                Rect leave = touchUi
                    ? new Rect(Screen.width / 2f - 60, Screen.height - 42, 120, 30)
                    : new Rect(Screen.width - 130, Screen.height - 100, 120, 28);
                // Later defers leaving to the next Update, outside the GUI pass.
                if (GUI.Button(leave, header)) Later(LeaveRoom);

                if (Net != Mode.Offline)
                    GUI.Label(new Rect(Screen.width - 330, Screen.height - 128, 320, 24),
                        NetStatus, new GUIStyle(label) { alignment = TextAnchor.LowerRight, fontSize = 12 });
            }

            // The color-ask popup draws in every phase, over the other panels.
            ColorAskPopup(box);

            if (Time.time < messageUntil)
                GUI.Label(new Rect(Screen.width / 2 - 300, Screen.height - 120, 600, 30), "<b>" + message + "</b>",
                    new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontSize = 18 });

            // A click in the game window takes the mouse back after Esc freed it.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && DesktopCamera && DesktopCamera.MouseFreed)
                DesktopCamera.TakeMouseBack();
        }

        private void LobbyHud(GUIStyle style, GUIStyle box, GUIStyle hints)
        {
            int ready = 0;
            foreach (PlayerSlot slot in slots) if (slot.Ready) ready++;

            const float width = 240f;
            float x = Screen.width - width - 10;

            // The room code shows only to clients with a code from the server.
            bool coded = Net == Mode.Client && roomCode.Length > 0;
            float info = coded ? 70f : 52f;
            GUI.Box(new Rect(x, 10, width, info),
                "<b>Race in " + Clock(TimeLeft) + "</b>\nReady " + ready + "/" + slots.Count
                 + (coded ? "\nRoom code  <b>" + roomCode + "</b>" : ""), box);

            float y = 10f + info + 4f;
            // Panels stack down the right side; each returns its height plus a 4-pixel gap.
            y += PlayerList(x, y, box) + 4f;
            y += RoomSettingsPanel(x, y, box) + 4f;
            // The color picker needs a local slot.
            if (local != null) y += ColorPicker(x, y, box) + 4f;
            CoursePlanPanel(x, y, box);

            // A server with no seat shows only a header.
            if (local == null) // a server with no seat of its own
                GUI.Box(new Rect(10, 10, 420, 32), "<b>Server</b>   watching the lobby", box);
            else if (Driving)
            {
                VehicleBody car = local.Car;
                string text = "<b>Test driving</b>   " + Mathf.Abs(car.SpeedKmh).ToString("0") + " km/h   "
                    + SurfaceUnder(car) + (local.Ready ? "   <color=#7CFC8A><b>Ready!</b></color>" : "");
                GUI.Box(new Rect(10, 10, 420, 32), text, box);
                // The strip button shows offline and on a server, not on a client.
                if (Net != Mode.Client && GUI.Button(new Rect(10, 48, 200, 28),
                    strip ? "Go to module strip" : "Build module strip"))
                    Later(GoToStrip);
                Hints("W/S throttle, brake, reverse   A/D steer   Space handbrake   R reset   "
                      + "Mouse look, scroll zoom, Esc frees the mouse\n"
                      + "Park on the READY platform beside the garage row when you're ready: the race "
                      + "starts when everyone is parked there   Tab back to your garage", hints);
            }
            else
            {
                BlockBuilder b = Builder;
                float panelRight = b.MenuRect.xMax + 10;
                // Engine points beyond the maximum turn red.
                b.Design.EnginePoints(out int points, out int max);
                string v = "engine points " + points + "/" + max; if (points > max) v = "<color=#ff8a80>" + v + "</color>";
                string status = "<b>Your garage</b>   " + b.Design.Count + "/"
                    + BlockCatalog.PartCap + " parts   " + v + "   power cores "
                    + b.Design.CountOf(BlockType.PowerCore) + "/" + BlockCatalog.MaxPowerCores
                    + (b.Mirror ? "   mirror on" : "");
                if (b.Selected >= 0)
                {
                    BlockData sel = b.Design.blocks[b.Selected];
                    Vector3Int size = sel.RotatedSize;
                    status += "   selected: " + BlockCatalog.DisplayName(sel.type) + " "
                            + size.x + " x " + size.y + " x " + size.z;
                }

                // The status box starts right of the builder's menu and stops before the
                // right-hand panels.
                GUI.Box(new Rect(panelRight, 10, Mathf.Min(560, x - panelRight - 10), 32), status, box);
                float y2 = 48;
                // An empty pad gets a first-step hint.
                if (b.Design.Count == 0)
                {
                    GUI.Label(new Rect(panelRight + 4, y2, 800, 24),
                        "Empty pad: drag a seat out of the menu to start your car", style); y2 += 22;
                }
                if (!string.IsNullOrEmpty(b.Status))
                {
                    GUI.Label(new Rect(panelRight + 4, y2, 800, 24), b.Status, style); y2 += 22;
                }

                foreach (string issue in b.Issues)
                {
                    GUI.Label(new Rect(panelRight + 4, y2, 800, 24), "<color=#ff8a80>" + issue + "</color>", style); y2 += 22;
                }

                Hints("Drag blocks from the menu   Click to select, drag to move, Ctrl+drag to copy   "
                      + "Drag the blue handles to resize, the colored arrows to move (click: one cell)   "
                      + "Q/E turn   T/G tip\n"
                      + "Delete or Shift+click remove   M mirror   Ctrl+Z undo   Ctrl+Y redo   Ctrl+N new design   "
                      + "Right drag orbit, middle drag pan (Home resets), scroll zoom   Tab test drive in the lobby", hints);
            }
        }

        private void RaceHud(GUIStyle box, GUIStyle hints, GUIStyle big)
        {
            CourseData course = Course.Course;

            // The number is capped at CountdownTime, so a server's extra 1.5 s shows as a held 3
            // instead of 5.
            if (countdown > 0f)
                GUI.Label(new Rect(0, Screen.height * 0.3f, Screen.width, 90), Mathf.CeilToInt(Mathf.Min(countdown, CountdownTime)).ToString(), big);
            else if (raceClock < 1.0f)
                GUI.Label(new Rect(0, Screen.height * 0.3f, Screen.width, 90), "<color=#7CFC8A>GO!</color>", big);

            CourseRun run = local?.Run;
            if (run != null && local.Car)
            {
                int place = PlaceOf(local);
                // Finished by its own run or by the server's result.
                bool done = run.Finished || local.Result.Finished;
                // The recorded time once finished, the running one before.
                float time = local.Result.Finished ? local.Result.Time : run.Time;
                string header = done
                    ? "<b>Finished " + Ordinal(place) + "!</b>  " + CourseRun.FormatTime(time)
                    : "<b>" + Ordinal(place) + " of " + standings.Count + "   Lap "
                      + Mathf.Min(run.Lap + 1, run.Laps) + "/" + run.Laps + "</b>   " + CourseRun.FormatTime(run.Time);

                // A NextGate of 0 is shown as the checkpoint count, so with 8 checkpoints it reads
                // 8/8, not 0/8.
                int gate = run.NextGate == 0 ? course.Checkpoints.Length : run.NextGate;
                string line = header + "   " + Mathf.Abs(local.Car.SpeedKmh).ToString("0") + " km/h\n"
                            + "This lap " + (run.Started && !run.Finished ? CourseRun.FormatTime(run.LapTime) : "--:--.--")
                            + "   last " + CourseRun.FormatTime(run.LastLap)
                            + "   best " + CourseRun.FormatTime(run.BestLap) + "\n"
                            + "Next checkpoint " + gate + "/" + course.Checkpoints.Length + "   "
                            + SurfaceUnder(local.Car);
                if (run.WrongWay) line += "\n<color=#ff8a80><b>Wrong way!</b></color>";
                GUI.Box(new Rect(10, 10, 400, run.WrongWay ? 92 : 72), line, box);
            }

            string text = "<b>Course " + CourseSeed + "</b>  " + (course.Length / 1000f).ToString("0.00") + " km\n";
            for (int i = 0; i < standings.Count; i++)
            {
                PlayerSlot slot = standings[i];
                string name = slot.IsLocal ? "<b>" + slot.Name + "</b>" : slot.Name;
                // Finished cars show their time; others show their lap, 1-based and capped.
                string progress = slot.Result.Finished
                    ? CourseRun.FormatTime(slot.Result.Time)
                    : "lap " + Mathf.Min(slot.Result.Lap + 1, Mathf.Max(1, slot.Result.Laps));
                text += (i + 1) + ". <color=#" + ColorUtility.ToHtmlStringRGB(slot.Color) + ">■</color> " + name + "   " + progress + "\n";
            }
            // 34 pixels plus 19 per car, e.g. 5 cars make 129 pixels.
            GUI.Box(new Rect(Screen.width - 250, 10, 240, 34 + standings.Count * 19), text.TrimEnd('\n'), box);

            // The end timer appears only once someone has finished.
            float ends = RaceEndsIn;
            if (ends >= 0)
                GUI.Box(new Rect(Screen.width - 250, 48 + standings.Count * 19, 240, 30), "Race ends in " + Clock(ends), box);

            if (local != null && local.Car)
                Hints("W/S throttle, brake, reverse   A/D steer   Space handbrake   R back on the road   "
                      + "C seat/chase camera   Mouse look, scroll zoom, Esc frees the mouse", hints);
        }

        private void ResultsHud(GUIStyle box, GUIStyle big)
        {
            string text = "<b>Results</b>\n\n";
            for (int i = 0; i < standings.Count; i++)
            {
                PlayerSlot slot = standings[i];
                string name = slot.IsLocal ? "<b>" + slot.Name + "</b>" : slot.Name;
                string time = slot.Result.Finished ? CourseRun.FormatTime(slot.Result.Time) : "did not finish";
                string swatch = "<color=#" + ColorUtility.ToHtmlStringRGB(slot.Color) + ">■</color>";
                text += Ordinal(i + 1) + "   " + swatch + " " + name + "   " + time
                      + "   best lap " + CourseRun.FormatTime(slot.Result.BestLap) + "\n";
            }
            // Rounded up, so it never reads 0 while the screen is up.
            text += "\nBack to the garages in " + Mathf.CeilToInt(TimeLeft);

            // 90 pixels plus 20 per row.
            float height = 90 + standings.Count * 20;
            GUI.Box(new Rect(Screen.width / 2 - 220, Screen.height / 2 - height / 2f, 440, height),
                    text, new GUIStyle(box) { fontSize = 16 });

            // The players and the settings stay in reach between races.
            float x = Screen.width - 250, y = 10f;
            // The player list and settings stay open between races.
            y += PlayerList(x, y, box) + 4f;
            RoomSettingsPanel(x, y, box);
        }

        private static void Speedometer(VehicleBody car)
        {
            const float width = 220f, height = 96f;
            Rect panel = new Rect(Screen.width / 2f - width / 2f, Screen.height - height - 70f, width, height);
            GUI.Box(panel, GUIContent.none);

            var number = new GUIStyle(GUI.skin.label)
            { fontSize = 60, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            number.normal.textColor = Color.white;
            GUI.Label(new Rect(panel.x, panel.y - 4, width, 72), Mathf.Abs(car.SpeedKmh).ToString("0"), number);

            var unit = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            unit.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(panel.x, panel.y + 64, width, 24), "km/h   " + SurfaceUnder(car), unit);
        }

        private static string SurfaceUnder(VehicleBody car)
        {
            // The first grounded wheel names the surface; with none grounded the car is airborne.
            foreach (RaycastWheel wheel in car.Wheels)
                if (wheel.Grounded) return "on " + wheel.Surface.ToString().ToLowerInvariant();
            return "airborne";
        }

        private static string Ordinal(int n)
        {
            // 0 or below shows as "-".
            if (n <= 0) return "-";
            int lastTwo = n % 100;
            string suffix;
            // 11, 12 and 13 take "th", as do 111 to 113; otherwise the last digit decides: 21
            // gives 21st, 112 gives 112th.
            if (lastTwo >= 11 && lastTwo <= 13) suffix = "th";
            else
            {
                switch (n % 10)
                {
                    case 1: suffix = "st"; break;
                    case 2: suffix = "nd"; break;
                    case 3: suffix = "rd"; break;
                    default: suffix = "th"; break;
                }
            }
            return n + suffix;
        }

        private void Hints(string text, GUIStyle style)
        {
            // Touch screens get one fixed hint about the on-screen controls instead of keyboard
            // keys.
            if (touchUi)
                text = "Steering pad bottom left, pedals bottom right   Drive / Back to the garage at the top   RESET puts the car back on the road";
            int lines = text.Split('\n').Length;
            // 10 pixels plus 18 per line.
            float height = 10 + lines * 18;
            GUI.Box(new Rect(10, Screen.height - height - 10, Screen.width - 20, height), text, style);
        }

        // ---- Multiplayer: the client side -------------------------------------------------

        private double clientRaceStart;
        /// <summary>
        /// Set once the countdown has crossed zero on this client, so Begin and the unlock happen
        /// once.
        /// </summary>
        private bool clientRaceBegun;
        /// <summary>
        /// -1 while nobody has finished; counts down locally between room messages.
        /// </summary>
        private float clientEndsIn = -1f;
        /// <summary>
        /// False until OnWelcome; before that the client has no slot and UpdateClient keeps the
        /// menu state.
        /// </summary>
        private bool welcomed;
        /// <summary>
        /// Seconds until this client may resend its design; SendMyDesign sets 1 s.
        /// </summary>
        private float designTimer;
        /// <summary>
        /// Builder revision last sent, or -1 to force a send.
        /// </summary>
        private int sentRevision = -1;
        private readonly PlayerSlot[] remote = new PlayerSlot[8];   // everyone in the room, by garage
        /// <summary>
        /// 255 means no host known; OnRoom sets it from each message.
        /// </summary>
        private int hostSlot = 255;
        /// <summary>
        /// False until the first room message, so becoming host at join time doesn't show a
        /// message.
        /// </summary>
        private bool hostKnown;
        /// <summary>
        /// Until this time, room messages don't overwrite settings, because those in flight were
        /// sent before the host's change.
        /// </summary>
        private float ignoreSettingsUntil;
        /// <summary>
        /// Garage of the player asking for our color, or -1 with no open ask.
        /// </summary>
        private int colorAskFrom = -1;
        private int colorAskColor;
        private int colorAskOffer;
        private float colorAskUntil;
        /// <summary>
        /// Last time this client asked for another's color; -999 means never.
        /// </summary>
        private float colorAskedAt = -999f;
        /// <summary>
        /// Network time each remote garage's last pose arrived; 0 means none, used by the log.
        /// </summary>
        private readonly double[] poseSeenAt = new double[8];
        private readonly int[] poseVersion = new int[8];
        /// <summary>
        /// Why the last pose for each garage was not used, or null if it was.
        /// </summary>
        private readonly string[] poseSkipped = new string[8];
        /// <summary>
        /// The first log comes 10 s after start.
        /// </summary>
        private float netLogTimer = 10f;
        /// <summary>
        /// Poses sent since the last log.
        /// </summary>
        private int posesSent;

        /// <summary>The first player who joined a server room decides its settings.</summary>
        public bool IsHost => Net == Mode.Client && local != null && hostSlot == local.Index;

        private void SendSettings()
        {
            // The room messages still on their way carry the old settings.
            ignoreSettingsUntil = Time.time + 0.8f;
            // The byte order here must match OnSettingsMessage's reads: bots, dirt, cores, build
            // minutes, laps, module mask as an int, module count.
            FastBufferWriter w = NetProtocol.Writer(16);
            try
            {
                byte value = (byte)Settings.Bots;
                w.WriteValueSafe(value);
                value = (byte)Settings.DirtLevel;
                w.WriteValueSafe(value);
                value = (byte)Settings.PowerCores;
                w.WriteValueSafe(value);
                value = (byte)Settings.BuildMinutes;
                w.WriteValueSafe(value);
                value = (byte)Settings.Laps;
                w.WriteValueSafe(value);
                w.WriteValueSafe(Settings.Modules);
                value = (byte)Settings.ModuleCount;
                w.WriteValueSafe(value);
                Send(NetProtocol.Settings, 0, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }

        private void SendColor(int color)
        {
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                byte value = (byte)color;
                w.WriteValueSafe(value);
                Send(NetProtocol.PickColor, 0, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }

        private void OnColorAsk(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte from);
            r.ReadValueSafe(out byte color);
            r.ReadValueSafe(out byte offer);
            colorAskFrom = from;
            colorAskColor = color;
            colorAskOffer = offer;
            // Ends a second before the server's timeout, so the popup closes before the server
            // stops accepting the answer.
            colorAskUntil = Time.time + NetProtocol.ColorAskTimeout - 1f;
        }

        private void OnNotice(ulong sender, FastBufferReader r)
        {
            // Notices from the server show as flash messages.
            r.ReadValueSafe(out string text, false);
            Say(text);
        }

        private void SendColorReply(byte answer)
        {
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                byte from = (byte)colorAskFrom;
                w.WriteValueSafe(from);
                w.WriteValueSafe(answer);
                Send(NetProtocol.ColorReply, 0, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
            // The popup closes once any answer is sent.
            colorAskFrom = -1;
        }

        private void ColorAskPopup(GUIStyle box)
        {
            // Only clients get asks, and only while one is open.
            if (Net != Mode.Client || colorAskFrom < 0) return;

            PlayerSlot asker = SlotAt(colorAskFrom);
            // The popup closes itself when time is up, the asker has left, or this player no
            // longer holds the asked color.
            if (Time.time > colorAskUntil || asker == null || local == null || local.ColorIndex != colorAskColor)
            {
                colorAskFrom = -1;
                return;
            }

            Rect panel = new Rect(Screen.width / 2f - 200, 60, 400, 138);
            GUI.Box(panel, GUIContent.none, box);
            // The swatches show the color asked for and the one offered in exchange.
            string mine = "<color=#" + ColorUtility.ToHtmlStringRGB(ColorOf(colorAskColor)) + ">■</color>";
            string theirs = "<color=#" + ColorUtility.ToHtmlStringRGB(ColorOf(colorAskOffer)) + ">■</color>";
            var text = new GUIStyle(box) { alignment = TextAnchor.UpperCenter, fontSize = 15 };
            text.normal.background = null;
            GUI.Label(new Rect(panel.x + 8, panel.y + 8, panel.width - 16, 50),
                "<b>" + asker.Name + "</b> would like your color " + mine + "\nOK to change yours to " + theirs
                + "?  (" + Mathf.CeilToInt(colorAskUntil - Time.time) + " s)", text);

            if (GUI.Button(new Rect(panel.x + 60, panel.y + 64, 130, 28), "Yes, swap")) { SendColorReply(NetProtocol.SwapYes); return; }
            if (GUI.Button(new Rect(panel.x + 210, panel.y + 64, 130, 28), "No, keep mine")) { SendColorReply(NetProtocol.SwapNo); return; }
            if (GUI.Button(new Rect(panel.x + 10, panel.y + 100, 186, 26), "Don't let " + Short(asker.Name) + " ask again"))
            { SendColorReply(NetProtocol.SwapBlockPlayer); return; }
            if (GUI.Button(new Rect(panel.x + 204, panel.y + 100, 186, 26), "Don't let anyone ask again"))
                SendColorReply(NetProtocol.SwapBlockEveryone);
        }

        private static string Short(string name)
        {
            // Names over ten characters are cut to nine plus an ellipsis: "ABCDEFGHIJK" becomes
            // "ABCDEFGHI…".
            if (name.Length <= 10) return name;
            return name.Substring(0, 9) + "…";
        }

        /// <summary>Action 1 kicks the player in that garage, 2 bans them.</summary>
        private void SendAdmin(byte action, int slot)
        {
            // Action first, then the garage, as OnAdminMessage reads them.
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                w.WriteValueSafe(action);
                byte value = (byte)slot;
                w.WriteValueSafe(value);
                Send(NetProtocol.Admin, 0, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }

        public void JoinRoom(string address, string name)
        {
            // Any previous room is closed first, so joining starts from the menu state.
            LeaveRoom();
            menuNotice = "";

            ushort port = NetProtocol.DefaultPort;
            // The port follows the last colon: "host:7777" gives host and 7777; a part after the
            // colon that isn't a number leaves the whole text as the address with the default
            // port.
            int colon = address.LastIndexOf(':');
            if (colon > 0 && ushort.TryParse(address.Substring(colon + 1), out ushort typed))
            {
                port = typed;
                address = address.Substring(0, colon);
            }
            if (string.IsNullOrEmpty(address)) { menuNotice = "Type the server's address."; return; }

            NetworkManager manager = EnsureNetwork();
            transport.SetConnectionData(true, address, port, null);
            // The connect payload carries the name and the preferred color, which the server's
            // approval reads.
            manager.NetworkConfig.ConnectionData = NetProtocol.ConnectPayload(name, PreferredColor);
            // Registered before starting, so a refused or failed connection also reaches
            // ClientDisconnected.
            manager.OnClientDisconnectCallback += ClientDisconnected;
            if (!manager.StartClient())
            {
                manager.OnClientDisconnectCallback -= ClientDisconnected;
                menuNotice = "Couldn't connect to " + address + ".";
                return;
            }

            Net = Mode.Client;
            welcomed = false;
            hostKnown = false;
            hostSlot = 255;
            // The garage table and pose bookkeeping start empty for the new room.
            for (int i = 0; i < remote.Length; i++)
            {
                remote[i] = null;
                poseSeenAt[i] = 0;
                poseSkipped[i] = null;
            }

            CustomMessagingManager messages = manager.CustomMessagingManager;
            // Message handlers go in only after StartClient succeeds, on this manager's messaging.
            messages.RegisterNamedMessageHandler(NetProtocol.Welcome, OnWelcome);
            messages.RegisterNamedMessageHandler(NetProtocol.Room, OnRoom);
            messages.RegisterNamedMessageHandler(NetProtocol.Design, OnDesign);
            messages.RegisterNamedMessageHandler(NetProtocol.Cars, OnCars);
            messages.RegisterNamedMessageHandler(NetProtocol.ColorAsk, OnColorAsk);
            messages.RegisterNamedMessageHandler(NetProtocol.Notice, OnNotice);
            colorAskFrom = -1;
        }

        private void ClientDisconnected(ulong id)
        {
            if (Net != Mode.Client) return;

            // The reason the server gave, e.g. a ban or a full room, if any.
            string reason = network ? network.DisconnectReason : "";
            network.OnClientDisconnectCallback -= ClientDisconnected;
            // Whether the client had been welcomed decides between lost connection and couldn't
            // reach.
            bool wasIn = welcomed;
            // Leaving is deferred to Update, outside the network callback that is tearing the
            // connection down.
            Later(() =>
            {
                LeaveRoom();
                menuNotice = !string.IsNullOrEmpty(reason) ? reason
                    : wasIn ? "Lost the connection to the server." : "Couldn't reach the server.";
            });
        }

        private void OnWelcome(ulong sender, FastBufferReader r)
        {
            // The field order mirrors ServerClientConnected's writer: garage, color, dirt, cores,
            // build minutes, laps, module mask as an int, module count.
            r.ReadValueSafe(out byte slot);
            r.ReadValueSafe(out byte color);
            r.ReadValueSafe(out byte dirt);
            r.ReadValueSafe(out byte cores);
            r.ReadValueSafe(out byte build);
            r.ReadValueSafe(out byte laps);
            r.ReadValueSafe(out int modules);
            r.ReadValueSafe(out byte moduleCount);

            // The welcome doesn't carry bots; the first room message fills them in.
            Settings = new RoomSettings
            {
                Bots = 0, DirtLevel = dirt, PowerCores = cores, BuildMinutes = build, Laps = laps,
                Modules = modules, ModuleCount = moduleCount
            };
            ApplySettings();
            // The build pad moves to the garage the server gave.
            MoveBuilderToGarage(slot);

            local = new PlayerSlot
            {
                Index = slot, Garage = Lobby.Garages[slot], IsLocal = true,
                Name = PlayerPrefs.GetString("IxraTia.PlayerName", "You")
            };
            SetSlotColor(local, color);
            // The local slot sits in the garage table like everyone else.
            remote[slot] = local;
            welcomed = true;
            // -1 forces the design to go out right away.
            sentRevision = -1;

            if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;
            SendMyDesign();
        }

        private void OnRoom(ulong sender, FastBufferReader r)
        {
            // Room messages before the welcome are ignored, since there is no local slot yet.
            if (!welcomed) return;

            // Reads must follow SendRoomNow's write order field by field.
            r.ReadValueSafe(out byte phase);
            r.ReadValueSafe(out float timeLeft);
            r.ReadValueSafe(out double raceStart);
            r.ReadValueSafe(out float endsIn);
            r.ReadValueSafe(out int seed);
            CourseSeed = seed;
            r.ReadValueSafe(out byte dirt);
            r.ReadValueSafe(out byte laps);
            r.ReadValueSafe(out byte cores);
            r.ReadValueSafe(out byte build);
            r.ReadValueSafe(out byte bots);
            r.ReadValueSafe(out int modules);
            r.ReadValueSafe(out byte moduleCount);
            ReadPlan(ref r);
            r.ReadValueSafe(out byte host);
            r.ReadValueSafe(out string code, false);
            r.ReadValueSafe(out byte count);

            roomCode = code;
            bool wasHost = IsHost;
            hostSlot = host;
            // The note shows only when hosting changes to this player after a host was already
            // known.
            if (IsHost && !wasHost && hostKnown) Say("You are the host now: you decide the room settings");
            hostKnown = true;

            // Outside the ignore window the server's settings win. Inside it, only the module mask
            // during a race is taken, so the host's fresh edit isn't overwritten by older
            // messages.
            if (Time.time >= ignoreSettingsUntil)
            {
                bool changed = Settings.PowerCores != cores || Settings.BuildMinutes != build || Settings.Laps != laps;
                Settings.Bots = bots;
                Settings.DirtLevel = dirt;
                Settings.PowerCores = cores;
                Settings.BuildMinutes = build;
                Settings.Laps = laps;
                Settings.Modules = modules;
                Settings.ModuleCount = moduleCount;
                // ApplySettings runs only when cores, build time or laps changed.
                if (changed) ApplySettings();
            }
            else if (phase == (int)Phase.Race)
            {
                Settings.Modules = modules;
            }
            // Laps always follow the room, even inside the ignore window.
            Laps = laps;
            clientEndsIn = endsIn;

            // One entry per garage, up to the size of the local table.
            for (int i = 0; i < count && i < remote.Length; i++)
            {
                r.ReadValueSafe(out bool present);
                PlayerSlot slot = remote[i];
                if (!present)
                {
                    // A garage reported empty drops its slot; the local slot is never removed this
                    // way.
                    if (slot != null && !slot.IsLocal)
                    {
                        RemoveSlot(slot);
                        remote[i] = null;
                    }
                    continue;
                }

                r.ReadValueSafe(out string name, false);
                r.ReadValueSafe(out byte color);
                r.ReadValueSafe(out bool isBot);
                r.ReadValueSafe(out bool ready);
                r.ReadValueSafe(out bool testing);
                // The design version in the room message is skipped.
                r.ReadValueSafe(out byte _);   // design version; the design message carries it
                r.ReadValueSafe(out byte grid);
                var result = new RaceResult();
                r.ReadValueSafe(out result.Racing);
                r.ReadValueSafe(out byte place);
                r.ReadValueSafe(out byte lap);
                r.ReadValueSafe(out result.Finished);
                r.ReadValueSafe(out result.Time);
                r.ReadValueSafe(out result.BestLap);
                result.Place = place;
                result.Lap = lap;
                // Every result gets the room's lap count, for the HUD's lap display.
                result.Laps = laps;

                // A new remote garage gets a slot, added to slots below.
                if (slot == null)
                {
                    slot = new PlayerSlot { Index = i, Garage = Lobby.Garages[i] };
                    remote[i] = slot;
                }
                // A color change repaints the garage and, for bots, the design.
                if (slot.ColorIndex != color) SetSlotColor(slot, color);
                if (!slots.Contains(slot))
                {
                    slot.Name = name;
                    AddSlot(slot);
                }
                // A rename relabels the garage.
                if (slot.Name != name)
                {
                    slot.Name = name;
                    slot.Garage.SetLabel(name, Color.white);
                }
                if (slot.IsLocal) slot.Name = name;

                slot.IsBot = isBot;
                slot.Ready = ready;
                slot.Testing = testing;
                slot.GridIndex = grid;
                slot.Result = result;

                if (!slot.IsLocal)
                {
                    slot.Garage.Open = testing;
                    // In the lobby a player back in their garage loses their car.
                    if (phase == (int)Phase.Lobby && !testing && slot.Car) RemoveCar(slot);
                }
            }

            var next = (Phase)phase;
            // A race with a new seed restarts the client race even without a phase change.
            if (next != State || (next == Phase.Race && seed != CourseSeed))
            {
                switch (next)
                {
                    case Phase.Lobby: ClientEnterLobby(); break;
                    case Phase.Race: ClientStartRace(seed, raceStart); break;
                    case Phase.Results: State = Phase.Results; break;
                }
            }

            // The timer follows the server's value every message.
            TimeLeft = timeLeft;
            // The start time comes along with every race message.
            if (next == Phase.Race) clientRaceStart = raceStart;
            UpdateStandings();
        }

        private void OnDesign(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte index);
            r.ReadValueSafe(out byte version);
            r.ReadValueSafe(out byte[] data);

            VehicleDesign design = NetProtocol.Unpack(data);
            // Unreadable designs and indexes past the table are dropped.
            if (design == null || index >= remote.Length) return;

            PlayerSlot slot = remote[index];
            // A design can arrive before the room message that adds its slot; the slot is made
            // here, and AddSlot adds it later.
            if (slot == null)
            {
                slot = new PlayerSlot { Index = index, Color = ColorOf(index), Garage = Lobby.Garages[index], Name = "Player" };
                remote[index] = slot;
            }
            slot.Design = design;
            // The version lets OnCars match poses to this design.
            slot.DesignVersion = version;

            // A new design needs a new car; the next pose builds it.
            if (!slot.IsLocal && slot.Car && slot.Proxy) RemoveCar(slot);
        }

        private void OnCars(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                CarState state = CarState.Read(ref r);
                // Poses for garages past the table are skipped.
                if (state.Slot >= remote.Length) continue;

                PlayerSlot slot = remote[state.Slot];
                // Your own car is driven here, not replayed.
                if (slot == null || slot.IsLocal) continue;

                poseSeenAt[state.Slot] = Now;
                poseVersion[state.Slot] = state.DesignVersion;

                // In the lobby, a car is out if the server says they are testing; in race and
                // results, if they race.
                bool outside = State == Phase.Lobby ? slot.Testing
                    : (State == Phase.Race || State == Phase.Results) && slot.Result.Racing;

                // A pose is used only with a design of the same version, for a car that is out.
                if (slot.Design == null)
                    poseSkipped[state.Slot] = "no design yet";
                else if (state.DesignVersion != slot.DesignVersion)
                    poseSkipped[state.Slot] = "pose for design " + state.DesignVersion + ", have " + slot.DesignVersion;
                else if (!outside)
                    poseSkipped[state.Slot] = "server says not out";
                else
                {
                    poseSkipped[state.Slot] = null;
                    // The car is spawned at the first usable pose.
                    if (!slot.Car) SpawnCar(slot, slot.Design, state.Position, state.Rotation);
                    // The pose joins the replay buffer.
                    slot.Proxy?.Push(state);
                }
            }
        }

        /// <summary>Every ten seconds, what this client knows about the others' cars.</summary>
        private void LogNetState(float dt)
        {
            netLogTimer -= dt;
            // The log comes every 10 s, once there is a local slot.
            if (netLogTimer > 0f || local == null) return;
            netLogTimer = 10f;

            double now = Now;
            var log = new System.Text.StringBuilder();
            log.Append("[net] ").Append(State).Append(", me garage ").Append(local.Index + 1)
                .Append(local.Car ? " (driving)" : " (in garage)")
                .Append(", sent ").Append(posesSent).Append(" poses, ping ")
                .Append(transport != null ? transport.GetCurrentRtt(0).ToString() : "?")
                .Append(" ms, clock ").Append(now.ToString("0.0"));
            // The sent-pose counter restarts each log.
            posesSent = 0;

            foreach (PlayerSlot slot in slots)
            {
                // Bots and the local player are left out of the log.
                if (slot.IsLocal || slot.IsBot) continue;
                int i = slot.Index;
                log.Append(" | ").Append(slot.Name).Append(": server says ").Append(slot.Testing ? "out" : "in garage")
                    .Append(slot.Ready ? ", ready" : "")
                    .Append(", design ").Append(slot.Design != null ? "v" + slot.DesignVersion : "none")
                    .Append(", car ").Append(slot.Car ? "shown" : "none");
                if (poseSeenAt[i] > 0)
                    log.Append(", last pose ").Append(((now - poseSeenAt[i]) * 1000).ToString("0"))
                        .Append(" ms ago (v").Append(poseVersion[i]).Append(")");
                else
                    log.Append(", no pose yet");
                if (poseSkipped[i] != null) log.Append(", skipped: ").Append(poseSkipped[i]);
                if (slot.Proxy)
                    log.Append(", replay ").Append(slot.Proxy.Received).Append(" in / ").Append(slot.Proxy.Dropped)
                        .Append(" dropped, buffer ").Append(slot.Proxy.BufferCount).Append(", their clock ")
                        .Append((slot.Proxy.ClockOffset * 1000).ToString("0")).Append(" ms behind");
            }
            Debug.Log(log.ToString());
        }

        private void ClientEnterLobby()
        {
            // Clears a stale preparing screen.
            SetCourseLoading(false);
            foreach (PlayerSlot slot in slots) RemoveCar(slot);

            State = Phase.Lobby;
            VehicleBody.SetCarCollisions(false);
            if (Course) Course.SetVisible(false);

            foreach (PlayerSlot slot in slots)
            {
                // Garages of remote players who are out testing stay open, and snap that way.
                slot.Garage.Open = slot.Testing && !slot.IsLocal;
                slot.Garage.Snap(slot.Garage.Open);
            }
            standings.Clear();

            Builder.ClearForNewRound();
            Builder.SetActive(true);
            PlacePlayerInGarage();
            // The design goes out again after the race.
            sentRevision = -1;
        }

        private void ClientStartRace(int seed, double raceStart)
        {
            // Same two-pass pattern as StartRace.
            if (raceBuildQueued && !loadingPass) return;

            // The seed is set before the lookup, so the key uses it.
            CourseSeed = seed;
            if (!TryGetGeneratedCourse(out CourseData course))
            {
                // The course isn't generated yet; the next room message retries.
                SetCourseLoading(true);
                return;
            }

            if (!loadingPass)
            {
                // The seed and start are captured for the queued call.
                QueueRaceBuild(() => ClientStartRace(seed, raceStart));
                return;
            }

            foreach (PlayerSlot slot in slots) RemoveCar(slot);
            Builder.SetActive(false);
            foreach (PlayerSlot slot in slots)
            {
                slot.Garage.Open = false;
                slot.Garage.Snap(false);
            }

            State = Phase.Race;
            Course.Build(course, seed);
            SetCourseLoading(false);
            Course.SetVisible(true);
            VehicleBody.SetCarCollisions(true);
            clientRaceStart = raceStart;
            clientRaceBegun = false;

            // A place of 255 from the server means no run, so this player watches.
            if (local.Result.Racing && local.GridIndex < 8)
            {
                // The server's copy of the local design if there is one, else the builder's.
                VehicleDesign design = local.Design ?? Builder.Design;
                SpawnCar(local, design, Course.transform.position, Quaternion.identity);
                local.Run = new CourseRun(Course, local.Car, local.GridIndex) { Laps = Laps };
                local.Car.Locked = true;
                // The car's run and seat are set up here; the countdown unlocks it.
                TakeSeat(local.Car);
                return;
            }

            // Without a race spot, the view follows the leader.
            Say("You're watching this race");
            FollowLeader();
        }

        private void UpdateClient(float dt)
        {
            // Until the welcome, the client stays in the menu state.
            if (!welcomed) { State = Phase.Menu; return; }

            TimeLeft -= dt;
            double now = Now;

            switch (State)
            {
                case Phase.Lobby:
                    EnsureCourseGenerated();
                    // Tab works on the client as in offline play.
                    if (toggle.WasPressedThisFrame()) ToggleBuildDrive();
                    designTimer -= dt;
                    // The design is resent at most once a second, and only if the builder's
                    // revision moved.
                    if (designTimer <= 0f && sentRevision != Builder.Revision) SendMyDesign();
                    break;

                case Phase.Race:
                    // Countdown and race clock are derived from server time, so every client
                    // starts together.
                    countdown = (float)(clientRaceStart - now);
                    raceClock = (float)(now - clientRaceStart);
                    // The run begins and the car unlocks once, when the countdown crosses zero.
                    if (!clientRaceBegun && countdown <= 0f)
                    {
                        clientRaceBegun = true;
                        if (local.Run != null)
                        {
                            local.Run.Begin();
                            local.Car.Locked = false;
                        }
                    }
                    local.Run?.Update(dt);
                    if (!local.Car) FollowLeader();
                    break;

                case Phase.Results:
                    local.Run?.Update(dt);
                    break;
            }

            // The end timer counts down between room messages.
            if (clientEndsIn >= 0f) clientEndsIn -= dt;

            AutoDrive();
            LogNetState(dt);

            sendTimer -= dt;
            // The own car's pose goes out every SendInterval; unreliable, so a lost pose is
            // replaced by the next.
            if (sendTimer <= 0f && local.Car && !local.Proxy)
            {
                sendTimer = NetProtocol.SendInterval;
                FastBufferWriter w = NetProtocol.Writer(64);
                try
                {
                    // Version 0 here; the server overwrites slot and version on arrival.
                    CarState.Of(local.Car, local.Index, 0, now).Write(ref w);
                    Send(NetProtocol.MyCar, 0, w, NetworkDelivery.Unreliable);
                    posesSent++;
                }
                finally { w.Dispose(); }
            }
        }

        private void SendMyDesign()
        {
            // A one-second wait before the next send.
            designTimer = 1f;
            sentRevision = Builder.Revision;
            byte[] data = NetProtocol.Pack(Builder.Design);
            FastBufferWriter w = NetProtocol.Writer(data.Length + 16);
            try
            {
                w.WriteValueSafe(data);
                Send(NetProtocol.MyDesign, 0, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        private void ClientSendTesting(bool on)
        {
            // Turning on carries the design, so the server can build the car in the same message.
            byte[] data = on ? NetProtocol.Pack(Builder.Design) : null;
            FastBufferWriter w = NetProtocol.Writer(on ? data.Length + 16 : 16);
            try
            {
                w.WriteValueSafe(on);
                if (on) w.WriteValueSafe(data);
                Send(NetProtocol.Testing, 0, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
            // The revision is recorded only when a design went out.
            if (on) sentRevision = Builder.Revision;
        }

        // ---- Command line -----------------------------------------------------------------

        public static bool DedicatedServer => HasArg("-server") || (Application.isBatchMode && !TestClient);

        /// <summary>
        /// Any of these flags makes this a scripted test client.
        /// </summary>
        public static bool TestClient => HasArg("-connect") || HasArg("-create") || HasArg("-joincode");

        private static string StringArg(string name, string fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The value follows the flag; a flag that is the last argument gives the fallback.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return fallback;
        }

        private static bool HasArg(string name)
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
                if (arg == name) return true;
            return false;
        }

        private static int IntArg(string name, int fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // A value that isn't a number gives the fallback.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name && int.TryParse(args[i + 1], out int value)) return value;
            return fallback;
        }

        /// <summary>A test client: creates a room, joins one by code, or connects straight to a server.</summary>
        private void StartFromCommandLine()
        {
            // Test clients run at 60 fps.
            Application.targetFrameRate = 60;
            autoDrive = HasArg("-autodrive");
            autoPark = HasArg("-park");

            string name = NetProtocol.Clean(StringArg("-name", "Tester"));
            // Stored, so SpawnCar and OnWelcome read the same name.
            PlayerPrefs.SetString("IxraTia.PlayerName", name);
            playerName = name;

            if (HasArg("-create") || HasArg("-joincode"))
            {
                // -create takes the master address itself; -joincode uses -via.
                joinAddress = HasArg("-create") ? StringArg("-create", "127.0.0.1") : StringArg("-via", "127.0.0.1");
                if (HasArg("-create"))
                {
                    // Command-line settings are clamped like the menu steppers.
                    Settings.Bots = Mathf.Clamp(IntArg("-bots", Settings.Bots), 0, 7);
                    Settings.Laps = Mathf.Clamp(IntArg("-laps", Settings.Laps), 1, 5);
                    Settings.BuildMinutes = Mathf.Clamp(IntArg("-build", Settings.BuildMinutes), 1, 10);
                    CreateOnlineRoom();
                    return;
                }
                joinCode = StringArg("-joincode", "");
                JoinWithCode();
                return;
            }

            // -connect goes straight to a server, without the master.
            JoinRoom(StringArg("-connect", "127.0.0.1"), name);
        }

        private bool autoDrive;
        private float autoReverse;
        private float autoStuck;
        private float autoParkTimer;
        private bool autoPark;
        /// <summary>
        /// The side of the lobby the car drives towards, flipped each time a target is reached.
        /// </summary>
        private float autoSide = 1f;

        /// <summary>A test client drives by itself: laps of the lobby, then the platform, then the race.</summary>
        private void AutoDrive()
        {
            if (!autoDrive || local == null) return;

            // An empty design is replaced by the starter, so there is something to drive.
            if (State == Phase.Lobby && !local.Car && !Builder.CanDrive && Builder.Design.blocks.Count == 0)
                Builder.UseDesign(VehicleDesign.Starter());
            if (State == Phase.Lobby && !local.Car && Builder.CanDrive)
                StartTesting(local);
            if (!local.Car) return;

            if (State == Phase.Lobby)
            {
                VehicleBody car = local.Car;
                // Input is cut off, so the pedal and steer values set here are what the car uses.
                car.UsePlayerInput(null);
                float dt = Time.deltaTime;
                // The target swings 45 m left or right of the lobby's centre, 35 m ahead.
                Vector3 target = Lobby.transform.TransformPoint(new Vector3(autoSide * 45f, 0f, 35f));

                // After 6 s of driving it heads for its ready spot, if parking was asked for.
                if (autoPark && autoParkTimer > 6f)
                {
                    Vector3 spot = Lobby.ReadySpot(local.Index);
                    Vector3 toSpot = car.transform.InverseTransformPoint(spot);
                    // Within 2 m of the spot it stops and holds the handbrake.
                    if (new Vector2(toSpot.x, toSpot.z).magnitude < 2f)
                    {
                        car.Pedal = 0f;
                        car.SteerInput = 0f;
                        car.Handbrake = true;
                        return;
                    }
                    target = spot;
                }

                Vector3 inGarage = local.Garage.transform.InverseTransformPoint(car.transform.position);
                // Inside the garage box (14 m either side, 13 m deep) it steers for the garage's
                // outside point first.
                if (inGarage.z < 13f && Mathf.Abs(inGarage.x) < 14f) target = local.Garage.Outside;

                autoParkTimer += dt;
                Vector3 ahead = car.transform.InverseTransformPoint(target);
                float angle = Mathf.Atan2(ahead.x, ahead.z);
                // Within 8 m of the target, the side flips.
                if (new Vector2(ahead.x, ahead.z).magnitude < 8f) autoSide = -autoSide;
                float speed = car.Body.linearVelocity.magnitude;

                if (autoReverse > 0f)
                {
                    autoReverse -= dt;
                    car.Pedal = -1f;
                    // While reversing it steers away from the target.
                    car.SteerInput = -Mathf.Sign(angle);
                    return;
                }

                // The steering is proportional: 0.25 rad to the side gives 0.5.
                car.SteerInput = Mathf.Clamp(angle * 2f, -1f, 1f);
                // Throttle is on below 10 m/s and off above.
                car.Pedal = speed < 10f ? 0.8f : 0f;
                // Under 0.6 m/s for 2 s counts as stuck, and the car reverses for 1.5 s.
                autoStuck = speed < 0.6f ? autoStuck + dt : 0f;
                if (autoStuck > 2f)
                {
                    autoReverse = 1.5f;
                    autoStuck = 0f;
                }
            }
            else if (local.Run != null && !local.Car.GetComponent<CourseAutopilot>())
            {
                // Races go on the autopilot at 24 m/s.
                CourseAutopilot.Attach(local.Car, Course, local.Run).MaxSpeed = 24f;
            }
        }

        // ---- Multiplayer: the network -----------------------------------------------------

        private static double Now => NetworkManager.Singleton && NetworkManager.Singleton.IsListening
            ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;

        private NetworkManager network;
        private UnityTransport transport;
        private float sendTimer;
        /// <summary>
        /// Seconds until the next room snapshot; SendRoomNow restarts it.
        /// </summary>
        private float roomTimer;

        private NetworkManager EnsureNetwork()
        {
            if (network) return network;

            var go = new GameObject("Network");
            // Built while inactive, so the components stay inactive until they are configured.
            go.SetActive(false);
            transport = go.AddComponent<UnityTransport>();
            transport.MaxPayloadSize = NetProtocol.MaxMessage;
            transport.MaxPacketQueueSize = 512;
            transport.MaxSendQueueSize = 524288;
            transport.DisconnectTimeoutMS = 120000;
            network = go.AddComponent<NetworkManager>();
            network.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport, ConnectionApproval = true, EnableSceneManagement = false,
                TickRate = 30, ClientConnectionBufferTimeout = 10
            };
            go.SetActive(true);
            return network;
        }

        private void StopNetwork(Mode was)
        {
            if (!network) return;

            // Handlers come off before destruction, so the shutdown doesn't fire them.
            network.OnClientConnectedCallback -= ServerClientConnected;
            network.OnClientDisconnectCallback -= ServerClientDisconnected;
            network.OnClientDisconnectCallback -= ClientDisconnected;
            GameObject go = network.gameObject;
            // Each destroy is guarded, so a failure in one still lets the rest run.
            try { Object.DestroyImmediate(network); }
            catch (System.Exception e) { Debug.LogWarning("Closing the connection: " + e.Message); }
            try { Object.DestroyImmediate(go); }
            catch (System.Exception e) { Debug.LogWarning("Removing the network object: " + e.Message); }

            network = null;
            transport = null;
            // Server tables clear, ready for the next room.
            pendingNames.Clear();
            lastStates.Clear();
            joinOrder.Clear();
            if (was == Mode.Client)
            {
                roomCode = "";
                hostSlot = 255;
            }
            if (was == Mode.Server) Debug.Log("[server] stopped");
        }

        private string NetStatus
        {
            get
            {
                // Nothing to show without a listening manager.
                if (!network || !network.IsListening) return "";
                if (Net == Mode.Server)
                    return "Server on port " + transport.ConnectionData.Port + ", " + network.ConnectedClientsIds.Count + " connected";
                return "Online, ping " + transport.GetCurrentRtt(0) + " ms";
            }
        }

        private static void Send(string name, ulong to, FastBufferWriter w, NetworkDelivery delivery)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Sending is a no-op when no network is up, so offline calls are harmless.
            if (manager && manager.IsListening)
                manager.CustomMessagingManager.SendNamedMessage(name, to, w, delivery);
        }

        private void OnCarSpawned(PlayerSlot slot)
        {
            // On a server, a new car bumps its design version and sends the design.
            if (Net == Mode.Server) { ServerCarSpawned(slot); return; }
            // On a client, only the local car going out in the lobby tells the server.
            if (Net == Mode.Client && slot.IsLocal && State == Phase.Lobby) ClientSendTesting(true);
        }

        private void OnCarRemoved(PlayerSlot slot)
        {
            if (Net == Mode.Client && slot.IsLocal) ClientSendTesting(false);
        }

        // ---- Multiplayer: the server side -------------------------------------------------

        private readonly System.Collections.Generic.Dictionary<ulong, string> pendingNames
            = new System.Collections.Generic.Dictionary<ulong, string>();
        /// <summary>
        /// The last pose each remote player sent, by garage.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, CarState> lastStates
            = new System.Collections.Generic.Dictionary<int, CarState>();
        /// <summary>
        /// Network time the race's lights go out, sent in every room message.
        /// </summary>
        private double raceStartTime;
        /// <summary>
        /// Client ids in join order; the first one still here is host.
        /// </summary>
        private readonly System.Collections.Generic.List<ulong> joinOrder = new System.Collections.Generic.List<ulong>();
        private string roomCode = "";
        /// <summary>
        /// Master port on this machine, or 0 for a room without a master.
        /// </summary>
        private int masterPort;
        private bool privateRoom;
        /// <summary>
        /// Device ids banned for the life of this room.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> bannedDevices
            = new System.Collections.Generic.HashSet<string>();
        private readonly System.Collections.Generic.Dictionary<ulong, string> deviceOf
            = new System.Collections.Generic.Dictionary<ulong, string>();
        /// <summary>
        /// Set once, so the empty room quits only once.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Seconds until the next report to the master.
        /// </summary>
        private float registerTimer;
        /// <summary>
        /// Seconds the room has had no humans.
        /// </summary>
        private float emptyFor;
        private System.Net.Sockets.UdpClient registrar;
        /// <summary>
        /// The color each connecting client asked for, kept from approval until it connects.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, int> pendingColors
            = new System.Collections.Generic.Dictionary<ulong, int>();
        private readonly System.Collections.Generic.List<ColorAskOpen> colorAsks
            = new System.Collections.Generic.List<ColorAskOpen>();
        /// <summary>
        /// When each client last asked for someone's color.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, float> lastColorAsk
            = new System.Collections.Generic.Dictionary<ulong, float>();
        /// <summary>
        /// Per player, the clients they won't take color asks from.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.HashSet<ulong>> colorAskBlocked
            = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.HashSet<ulong>>();
        /// <summary>
        /// Players who take no color asks at all.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ulong> colorAskBlockAll
            = new System.Collections.Generic.HashSet<ulong>();

        /// <summary>A color one player asked another for, waiting for an answer.</summary>
        private class ColorAskOpen
        {
            /// <summary>
            /// Client ids of the asker and the asked.
            /// </summary>
            public ulong From;
            public ulong To;
            public int Color;
            /// <summary>
            /// Unscaled time after which a yes is ignored.
            /// </summary>
            public float Until;
        }

        /// <summary>The host is whoever joined first of the players still here.</summary>
        private PlayerSlot HostSlotOf()
        {
            // The first id in join order that still has a slot.
            foreach (ulong id in joinOrder)
            {
                PlayerSlot slot = SlotOfClient(id);
                if (slot != null) return slot;
            }
            return null;
        }

        private int HumanCount()
        {
            int humans = 0;
            foreach (PlayerSlot slot in slots)
                if (slot.Bot == null) humans++;
            return humans;
        }

        private void StartDedicatedServer()
        {
            // Perf log interval in seconds; 0 turns it off.
            float perf = IntArg("-perf", 30);

            // A master process starts the room listing service and no room.
            if (HasArg("-masterserver"))
            {
                Application.targetFrameRate = 30;
                gameObject.AddComponent<MasterServer>().Begin(IntArg("-port", NetProtocol.DefaultPort));
                if (perf > 0f)
                {
                    ServerMonitor monitor = gameObject.AddComponent<ServerMonitor>();
                    monitor.Label = "master";
                    monitor.Interval = perf;
                    monitor.SlowFrame = 0.5f;
                }
                return;
            }

            roomCode = StringArg("-code", "");
            if (perf > 0f)
            {
                ServerMonitor monitor = gameObject.AddComponent<ServerMonitor>();
                monitor.Label = "room " + (roomCode.Length > 0 ? roomCode : "port " + IntArg("-port", NetProtocol.DefaultPort));
                monitor.Interval = perf;
                monitor.Extra = PerfState;
            }

            // The master's port, if a master started this room.
            masterPort = IntArg("-master", 0);
            privateRoom = HasArg("-private");
            Application.targetFrameRate = 60;

            // A dedicated room defaults to 3 bots, unlike the menu.
            Settings.Bots = Mathf.Clamp(IntArg("-bots", 3), 0, 7);
            Settings.DirtLevel = Mathf.Clamp(IntArg("-dirt", Settings.DirtLevel), 0, CourseGenerator.DirtLevels.Length - 1);
            Settings.PowerCores = Mathf.Clamp(IntArg("-cores", Settings.PowerCores), 1, 8);
            Settings.BuildMinutes = Mathf.Clamp(IntArg("-build", Settings.BuildMinutes), 1, 10);
            Settings.Laps = Mathf.Clamp(IntArg("-laps", Settings.Laps), 1, 5);
            // CleanModules tidies the mask given on the command line.
            Settings.Modules = RoomSettings.CleanModules(IntArg("-modules", CourseModules.AllMask));
            Settings.ModuleCount = Mathf.Clamp(IntArg("-sections", Settings.ModuleCount), RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount);
            // The port is clamped into the valid range.
            StartServerRoom((ushort)Mathf.Clamp(IntArg("-port", NetProtocol.DefaultPort), 1, 65535));
        }

        private string PerfState()
        {
            int bots = 0, cars = 0;
            foreach (PlayerSlot slot in slots)
            {
                if (slot.Bot != null) bots++;
                if (slot.Car) cars++;
            }

            string state = State + ", " + HumanCount() + " players + " + bots + " bots, " + cars + " cars";
            if (courseGeneration != null && !courseGeneration.IsCompleted) state += ", generating a course";

            if (network && network.IsListening && transport != null && network.ConnectedClientsIds.Count > 0)
            {
                var pings = new System.Collections.Generic.List<string>();
                foreach (ulong id in network.ConnectedClientsIds)
                    if (id != 0) pings.Add(transport.GetCurrentRtt(id).ToString());
                if (pings.Count > 0) state += ", ping " + string.Join("/", pings) + " ms";
            }
            return state;
        }

        public void StartServerRoom(ushort port)
        {
            // The settings are saved before the room starts.
            Settings.Save();
            // Any old room closes first.
            LeaveRoom();

            NetworkManager manager = EnsureNetwork();
            // Listens on every interface.
            transport.SetConnectionData("0.0.0.0", port, "0.0.0.0");
            manager.ConnectionApprovalCallback = ApproveConnection;
            manager.OnClientConnectedCallback += ServerClientConnected;
            manager.OnClientDisconnectCallback += ServerClientDisconnected;
            // Fails if the port can't be opened; the handlers come off again.
            if (!manager.StartServer())
            {
                Debug.LogError("[server] couldn't listen on port " + port);
                menuNotice = "Couldn't start a server on port " + port + " (is it in use?)";
                manager.OnClientConnectedCallback -= ServerClientConnected;
                manager.OnClientDisconnectCallback -= ServerClientDisconnected;
                return;
            }

            Net = Mode.Server;
            CustomMessagingManager messages = manager.CustomMessagingManager;
            messages.RegisterNamedMessageHandler(NetProtocol.Testing, OnTestingMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.Vote, OnVoteMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.MyDesign, OnMyDesignMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.MyCar, OnMyCarMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.Settings, OnSettingsMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.PickColor, OnColorMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.ColorReply, OnColorReplyMessage);
            messages.RegisterNamedMessageHandler(NetProtocol.Admin, OnAdminMessage);

            // A new room starts with no joins, bans or color asks.
            joinOrder.Clear();
            bannedDevices.Clear();
            deviceOf.Clear();
            colorAsks.Clear();
            lastColorAsk.Clear();
            colorAskBlocked.Clear();
            colorAskBlockAll.Clear();

            ApplySettings();
            ClearSlots();
            // Bots fill garages from the lowest up.
            for (int i = 0; i < Lobby.Slots && i < Settings.Bots; i++) AddSlot(NewBot(i));

            Debug.Log("[server] listening on port " + transport.ConnectionData.Port + " (protocol " + NetProtocol.Version + "), "
                + Settings.Bots + " bots, dirt " + CourseGenerator.DirtLevels[Settings.DirtLevel] + ", "
                + Settings.PowerCores + " power cores, " + Settings.BuildMinutes + " min build, "
                + Settings.Laps + " laps");

            // A server has no seat: the camera looks at the garages.
            if (DesktopCamera) DesktopCamera.Pivot = menuView;
            EnterLobby();
        }

        private void ApproveConnection(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // The game uses named messages instead of player objects.
            response.CreatePlayerObject = false;

            // A payload that can't be read isn't this game.
            if (!NetProtocol.ReadPayload(request.Payload, out int version, out string name, out int color, out string device))
            {
                response.Approved = false;
                response.Reason = "This doesn't look like IxraTia.";
                return;
            }
            // Both sides must run the same protocol version.
            if (version != NetProtocol.Version)
            {
                response.Approved = false;
                response.Reason = version < NetProtocol.Version ? "Your game is out of date: update it to join this room." : "This server is out of date.";
                return;
            }
            if (device.Length > 0 && bannedDevices.Contains(device))
            {
                response.Approved = false;
                response.Reason = "You've been banned from this room.";
                return;
            }

            // Approved but not yet connected joins are counted, so two joins arriving together
            // can't both take the last garage.
            int people = pendingNames.Count;
            foreach (PlayerSlot slot in slots)
                if (slot.IsRemote) people++;
            if (people >= Lobby.Slots)
            {
                response.Approved = false;
                response.Reason = "The room is full.";
                return;
            }

            // Name, color and device are kept until the client connects.
            pendingNames[request.ClientNetworkId] = name;
            pendingColors[request.ClientNetworkId] = color;
            deviceOf[request.ClientNetworkId] = device;
            response.Approved = true;
        }

        private void ServerClientConnected(ulong id)
        {
            // The server's own connection is skipped.
            if (id == 0) return;

            string name = pendingNames.TryGetValue(id, out string pending) ? pending : "Player";
            pendingNames.Remove(id);

            // An empty garage, or else a bot's.
            PlayerSlot bot = null;
            int index = -1;
            // The lowest empty garage, if any.
            for (int i = 0; i < Lobby.Slots && index < 0; i++)
                if (SlotAt(i) == null) index = i;
            if (index < 0)
            {
                // Otherwise the first bot in garage order gives up its seat.
                foreach (PlayerSlot slot in slots)
                    if (slot.Bot != null) { bot = slot; index = slot.Index; break; }
            }
            if (index < 0)
            {
                // No empty garage and no bot: the room is full.
                network.DisconnectClient(id, "The room is full.");
                return;
            }
            if (bot != null) RemoveSlot(bot);

            int wanted = pendingColors.TryGetValue(id, out int asked) ? asked : -1;
            pendingColors.Remove(id);

            var joined = new PlayerSlot
            {
                Index = index, Garage = Lobby.Garages[index], Name = name, IsRemote = true, ClientId = id
            };
            bool valid = wanted >= 0 && wanted < LobbyBuilder.PlayerColors.Length;
            PlayerSlot holder = valid ? SlotWithColor(wanted) : null;
            // The wished-for color is taken if free or a bot's; the bot gets a free one.
            if (valid && (holder == null || holder.Bot != null))
            {
                SetSlotColor(joined, wanted);
                if (holder != null) SetSlotColor(holder, FreeColor(holder.Index));
            }
            else
            {
                SetSlotColor(joined, FreeColor(index));
            }

            AddSlot(joined);
            // Join order decides the host.
            joinOrder.Add(id);
            Say(name + (HostSlotOf() == joined ? " joined and is the host" : " joined"));
            Debug.Log("[server] " + name + " joined (client " + id + ", garage " + (index + 1) + ")");

            // The welcome's field order must match OnWelcome's reads.
            FastBufferWriter w = NetProtocol.Writer(256);
            try
            {
                byte value = (byte)index;
                w.WriteValueSafe(value);
                value = (byte)joined.ColorIndex;
                w.WriteValueSafe(value);
                value = (byte)Settings.DirtLevel;
                w.WriteValueSafe(value);
                value = (byte)Settings.PowerCores;
                w.WriteValueSafe(value);
                value = (byte)Settings.BuildMinutes;
                w.WriteValueSafe(value);
                value = (byte)Settings.Laps;
                w.WriteValueSafe(value);
                w.WriteValueSafe(Settings.Modules);
                value = (byte)Settings.ModuleCount;
                w.WriteValueSafe(value);
                Send(NetProtocol.Welcome, id, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }

            // The cars already out, so the newcomer sees them.
            foreach (PlayerSlot slot in slots)
                if (slot.Car && slot != joined) SendDesign(slot, id);

            // Everyone learns of the newcomer at once.
            SendRoomNow();
        }

        private void ServerClientDisconnected(ulong id)
        {
            pendingNames.Remove(id);
            pendingColors.Remove(id);
            deviceOf.Remove(id);
            lastColorAsk.Remove(id);
            colorAsks.RemoveAll(a => a.From == id || a.To == id);
            colorAskBlocked.Remove(id);
            colorAskBlockAll.Remove(id);
            // The leaver is taken off everyone's block lists.
            foreach (System.Collections.Generic.HashSet<ulong> blocked in colorAskBlocked.Values) blocked.Remove(id);

            foreach (PlayerSlot slot in slots)
            {
                if (!slot.IsRemote || slot.ClientId != id) continue;

                // Checked before removal, so the handover can be announced.
                bool wasHost = HostSlotOf() == slot;
                Say(slot.Name + " left");
                Debug.Log("[server] " + slot.Name + " left (client " + id + ")");
                RemoveSlot(slot);
                // Leaving join order lets the next player become host.
                joinOrder.Remove(id);

                PlayerSlot newHost = wasHost ? HostSlotOf() : null;
                if (newHost != null)
                {
                    Say(newHost.Name + " is the host now");
                    Debug.Log("[server] " + newHost.Name + " is the host now");
                }

                // The leaver's last pose is dropped.
                lastStates.Remove(slot.Index);

                // A bot takes the seat again if the room is short of its bots.
                int bots = 0;
                foreach (PlayerSlot other in slots)
                    if (other.Bot != null) bots++;
                // A bot takes the garage if there are fewer bots than asked for.
                if (bots < Settings.Bots)
                {
                    PlayerSlot bot = NewBot(slot.Index);
                    AddSlot(bot);
                    // Mid-race the new bot restarts now.
                    if (State != Phase.Lobby) bot.Bot.Restart();
                }

                SendRoomNow();
                // Each client has one slot, so the loop ends here.
                return;
            }
        }

        private PlayerSlot SlotOfClient(ulong id)
        {
            foreach (PlayerSlot slot in slots)
                if (slot.IsRemote && slot.ClientId == id) return slot;
            return null;
        }

        private void OnTestingMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;

            reader.ReadValueSafe(out bool on);
            // Kept, so a pose can rebuild a car the server lost.
            slot.WantsTesting = on;
            if (on)
            {
                reader.ReadValueSafe(out byte[] data);
                VehicleDesign design = NetProtocol.Unpack(data);
                // Designs that can't be read or are over the part cap are refused.
                if (design == null || design.Count > BlockCatalog.PartCap)
                {
                    Debug.Log("[room] " + slot.Name + " test drives, but their design "
                        + (design == null ? "couldn't be read" : "has too many parts"));
                    return;
                }
                slot.Design = design;
                // The server builds the car from the received design.
                if (!slot.Car && !StartTesting(slot))
                    Debug.Log("[room] " + slot.Name + " test drives, but the server can't build a drivable car from their design");
            }
            else if (slot.Car && State == Phase.Lobby)
            {
                Debug.Log("[room] " + slot.Name + " drove back into the garage");
                StopTesting(slot);
            }
            // Clients see the change at once.
            SendRoomNow();
        }

        private void OnSettingsMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot host = HostSlotOf();
            // Only the host, between races, may change settings.
            if (host == null || host.ClientId != sender || !BetweenRaces) return;

            reader.ReadValueSafe(out byte bots);
            reader.ReadValueSafe(out byte dirt);
            reader.ReadValueSafe(out byte cores);
            reader.ReadValueSafe(out byte build);
            reader.ReadValueSafe(out byte laps);
            reader.ReadValueSafe(out int modules);
            reader.ReadValueSafe(out byte moduleCount);

            // Every field is clamped, as the menus would.
            RoomSettings next = Settings.Copy();
            next.ModuleCount = Mathf.Clamp(moduleCount, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount);
            next.Bots = Mathf.Clamp(bots, 0, 7);
            next.DirtLevel = Mathf.Clamp(dirt, 0, CourseGenerator.DirtLevels.Length - 1);
            next.PowerCores = Mathf.Clamp(cores, 1, 8);
            next.BuildMinutes = Mathf.Clamp(build, 1, 10);
            next.Laps = Mathf.Clamp(laps, 1, 5);
            next.Modules = RoomSettings.CleanModules(modules);
            // Applied like an offline change, but not saved.
            ChangeSettings(next);
            Say(host.Name + " changed the room settings");
            SendRoomNow();
        }

        /// <summary>
        /// In the lobby or on results, and not while a race waits for its course.
        /// </summary>
        private bool BetweenRaces => !waitingForRaceCourse && (State == Phase.Lobby || State == Phase.Results);

        private void ChangeSettings(RoomSettings next)
        {
            bool buildChanged = next.BuildMinutes != Settings.BuildMinutes;
            bool planChanged = next.Modules != Settings.Modules || next.ModuleCount != Settings.ModuleCount;
            Settings = next;
            // A changed module mask or count refits the plan.
            if (planChanged && OwnsPlan) FitPlan();
            // Only offline play saves settings here.
            if (Net == Mode.Offline) Settings.Save();
            ApplySettings();
            // A changed build time restarts the lobby timer at full length: going from 4 to 6
            // minutes gives 360 s even if 100 s had passed.
            if (buildChanged && State == Phase.Lobby) TimeLeft = BuildTime;
            // Bots are fitted to the new count in the lobby.
            if (State == Phase.Lobby) FitBots();
        }

        private void OnColorMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;

            reader.ReadValueSafe(out byte color);
            // Out of range, or already theirs: ignored.
            if (color >= LobbyBuilder.PlayerColors.Length || slot.ColorIndex == color) return;

            PlayerSlot owner = SlotWithColor(color);
            // Free or a bot's: taken at once.
            if (owner == null || owner.Bot != null)
            {
                if (RequestColor(slot, color)) SendRoomNow();
                return;
            }
            // Only remote holders can be asked.
            if (!owner.IsRemote) return;

            // Another player has it: ask them, unless they said not to.
            if (colorAskBlockAll.Contains(owner.ClientId)
                || (colorAskBlocked.TryGetValue(owner.ClientId, out var blocked) && blocked.Contains(sender)))
            {
                // The holder has blocked this asker or everyone.
                SendNotice(sender, owner.Name + " isn't taking color requests");
                return;
            }

            float now = Time.unscaledTime;
            // One ask per cooldown per asker.
            if (lastColorAsk.TryGetValue(sender, out float last) && now - last < NetProtocol.ColorAskCooldown)
            {
                SendNotice(sender, "You can ask for another player's color again in " + Mathf.CeilToInt(NetProtocol.ColorAskCooldown - (now - last)) + " s");
                return;
            }
            lastColorAsk[sender] = now;
            // One open ask per asker; a new one replaces the old.
            colorAsks.RemoveAll(a => a.From == sender);
            colorAsks.Add(new ColorAskOpen { From = sender, To = owner.ClientId, Color = color, Until = now + NetProtocol.ColorAskTimeout });

            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                byte value = (byte)slot.Index;
                w.WriteValueSafe(value);
                w.WriteValueSafe(color);
                // The asker's own color is offered in exchange, 0 if they have none.
                value = (byte)Mathf.Max(0, slot.ColorIndex);
                w.WriteValueSafe(value);
                Send(NetProtocol.ColorAsk, owner.ClientId, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }

            // The asker is told the ask went out.
            SendNotice(sender, "Asked " + owner.Name + " to swap colors with you");
        }

        /// <summary>Answers: 0 no, 1 yes, 2 never from this player, 3 never from anyone.</summary>
        private void OnColorReplyMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte askerIndex);
            reader.ReadValueSafe(out byte answer);

            PlayerSlot owner = SlotOfClient(sender);
            PlayerSlot asker = SlotAt(askerIndex);
            if (owner == null || asker == null || !asker.IsRemote) return;

            // Only an open ask from this asker to this player is answered.
            int index = colorAsks.FindIndex(a => a.To == sender && a.From == asker.ClientId);
            if (index < 0) return;
            ColorAskOpen ask = colorAsks[index];
            colorAsks.RemoveAt(index);

            // Blocking this asker adds them to the owner's list.
            if (answer == NetProtocol.SwapBlockPlayer)
            {
                if (!colorAskBlocked.TryGetValue(sender, out var blocked))
                    colorAskBlocked[sender] = blocked = new System.Collections.Generic.HashSet<ulong>();
                blocked.Add(ask.From);
            }
            else if (answer == NetProtocol.SwapBlockEveryone)
            {
                // Blocking everyone also drops their other open asks.
                colorAskBlockAll.Add(sender);
                colorAsks.RemoveAll(a => a.To == sender);
            }

            // Any no tells the asker.
            if (answer != NetProtocol.SwapYes)
            {
                SendNotice(ask.From, owner.Name + (answer == NetProtocol.SwapNo ? " kept their color" : " kept their color and isn't taking color requests"));
                return;
            }
            // A yes after the deadline is dropped without a notice.
            if (Time.unscaledTime > ask.Until) return;
            // The owner changed color since the ask.
            if (owner.ColorIndex != ask.Color)
            {
                SendNotice(ask.From, owner.Name + " doesn't have that color any more");
                return;
            }

            int old = asker.ColorIndex;
            SetSlotColor(asker, ask.Color);
            // The owner gets the asker's old color, or a free one.
            SetSlotColor(owner, old >= 0 ? old : FreeColor(owner.Index));
            SendNotice(ask.From, owner.Name + " swapped colors with you");
            SendRoomNow();
        }

        private void SendNotice(ulong to, string text)
        {
            FastBufferWriter w = NetProtocol.Writer(256);
            try
            {
                // The text goes without a length cap.
                w.WriteValueSafe(text, false);
                Send(NetProtocol.Notice, to, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }

        private void OnAdminMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot host = HostSlotOf();
            // Only the host's client may kick or ban.
            if (host == null || host.ClientId != sender) return;

            reader.ReadValueSafe(out byte action);
            reader.ReadValueSafe(out byte index);
            PlayerSlot target = SlotAt(index);
            // The host can't remove itself, and only remote players can be removed.
            if (target == null || !target.IsRemote || target == host) return;

            bool ban = action == NetProtocol.Ban;
            // A ban blocks the device, if the client sent one.
            if (ban && deviceOf.TryGetValue(target.ClientId, out string device) && device.Length > 0)
                bannedDevices.Add(device);

            Say(target.Name + (ban ? " was banned by " : " was removed by ") + host.Name);
            Debug.Log("[server] " + host.Name + (ban ? " banned " : " kicked ") + target.Name + " (client " + target.ClientId + ")");
            network.DisconnectClient(target.ClientId, ban ? "The host banned you from this room." : "The host removed you from the room.");
            // The slot is cleaned up here; a later call for the same id finds no slot and only
            // clears its tables again.
            ServerClientDisconnected(target.ClientId);
        }

        /// <summary>As many bots as the settings ask for and the free garages allow.</summary>
        private void FitBots()
        {
            // wanted = min(bots asked for, garages − humans): with 8 garages, 3 humans and 7 bots
            // asked for, 5 bots.
            int wanted = Mathf.Min(Settings.Bots, Lobby.Slots - HumanCount());
            int bots = 0;
            foreach (PlayerSlot slot in slots)
                if (slot.Bot != null) bots++;

            // Surplus bots leave from the highest garage down.
            for (int i = Lobby.Slots - 1; i >= 0 && bots > wanted; i--)
            {
                PlayerSlot slot = SlotAt(i);
                if (slot != null && slot.Bot != null)
                {
                    RemoveSlot(slot);
                    lastStates.Remove(i);
                    bots--;
                }
            }

            // Missing bots fill the lowest empty garages.
            for (int i = 0; i < Lobby.Slots && bots < wanted; i++)
            {
                if (SlotAt(i) == null)
                {
                    AddSlot(NewBot(i));
                    bots++;
                }
            }
        }

        /// <summary>Tells the master on this machine what the room looks like, for its list.</summary>
        private void ReportToMaster()
        {
            try
            {
                // One UDP socket, reused for every report.
                if (registrar == null) registrar = new System.Net.Sockets.UdpClient();

                int bots = 0;
                foreach (PlayerSlot slot in slots)
                    if (slot.Bot != null) bots++;

                PlayerSlot host = HostSlotOf();
                // Fields in order: code, host name, humans, bots, phase, dirt, cores, build
                // minutes, laps, private flag.
                string line = MasterClient.Tag + "|REG|" + roomCode + "|" + (host != null ? NetProtocol.Clean(host.Name) : "-")
                    + "|" + HumanCount() + "|" + bots + "|" + (int)State + "|" + Settings.DirtLevel + "|"
                    + Settings.PowerCores + "|" + Settings.BuildMinutes + "|" + Settings.Laps + "|" + (privateRoom ? 1 : 0);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(line);
                // The report goes to the master on this machine.
                registrar.Send(data, data.Length, "127.0.0.1", masterPort);
            }
            catch (System.Exception e)
            {
                // A failed report is logged; the room keeps running.
                Debug.LogWarning("[server] couldn't report to the master: " + e.Message);
            }
        }

        private void OnMyDesignMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;

            reader.ReadValueSafe(out byte[] data);
            VehicleDesign design = NetProtocol.Unpack(data);
            // A design too large or unreadable is ignored.
            if (design != null && design.Count <= BlockCatalog.PartCap) slot.Design = design;
        }

        private void OnMyCarMessage(ulong sender, FastBufferReader reader)
        {
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;

            CarState state = CarState.Read(ref reader);
            // The pose is filed under the sender's own garage and current design version, whatever
            // the message says.
            state.Slot = (byte)slot.Index;
            state.DesignVersion = (byte)slot.DesignVersion;
            // Over 60 m/s, compared squared as 3600.
            if (state.Velocity.sqrMagnitude > 3600f) return;   // faster than any car goes

            // A player testing without a server car gets one built again.
            if (State == Phase.Lobby && !slot.Car && slot.WantsTesting && slot.Design != null)
            {
                Debug.Log("[room] " + slot.Name + " is test driving but the server had no car for them: building it again");
                if (!StartTesting(slot)) return;
                // The version bump from StartTesting is copied into the pose.
                state.DesignVersion = (byte)slot.DesignVersion;
            }

            // The raw pose is kept for ready checks and for sending on.
            lastStates[slot.Index] = state;
            if (slot.Proxy) slot.Proxy.Push(state);
        }

        private void ServerCarSpawned(PlayerSlot slot)
        {
            // The version cycles from 0 to 249, which fits a byte.
            slot.DesignVersion = (slot.DesignVersion + 1) % 250;
            // Poses for the old car are dropped.
            lastStates.Remove(slot.Index);

            // A player testing in the lobby already has their own design.
            foreach (ulong id in network.ConnectedClientsIds)
            {
                if (id == 0) continue;
                // A remote tester in the lobby isn't sent their own design.
                if (!slot.IsRemote || slot.ClientId != id || State != Phase.Lobby)
                    SendDesign(slot, id);
            }
        }

        private void SendDesign(PlayerSlot slot, ulong to)
        {
            VehicleDesign design = DesignOf(slot);
            // No design, nothing to send.
            if (design == null) return;

            byte[] data = NetProtocol.Pack(design);
            FastBufferWriter w = NetProtocol.Writer(data.Length + 16);
            try
            {
                byte value = (byte)slot.Index;
                w.WriteValueSafe(value);
                value = (byte)slot.DesignVersion;
                w.WriteValueSafe(value);
                w.WriteValueSafe(data);
                Send(NetProtocol.Design, to, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        private void OnRaceStarted()
        {
            // The start time is on the network clock, countdown included.
            raceStartTime = Now + countdown;
            SendRoomNow();
        }

        private void UpdateServer(float dt)
        {
            // Nothing to do without a listening network.
            if (!network || !network.IsListening) return;

            sendTimer -= dt;
            roomTimer -= dt;
            // Car poses go out every SendInterval.
            if (sendTimer <= 0f)
            {
                sendTimer = NetProtocol.SendInterval;
                SendCars();
            }
            // Room snapshots go out on their timer.
            if (roomTimer <= 0f) SendRoomNow();

            // A room started by the master reports to it and closes when it has been empty a while.
            if (masterPort > 0)
            {
                registerTimer -= dt;
                if (registerTimer <= 0f)
                {
                    registerTimer = 2f;
                    ReportToMaster();
                }

                // Counts the seconds without humans.
                emptyFor = HumanCount() == 0 ? emptyFor + dt : 0f;
                // After 30 s empty, a master's room quits.
                if (emptyFor > 30f && !closing)
                {
                    closing = true;
                    Debug.Log("[server] room " + roomCode + " is empty: closing");
                    Application.Quit();
                }
            }
        }

        private void SendCars()
        {
            // With no clients there is no one to send to.
            if (network.ConnectedClientsIds.Count == 0) return;

            FastBufferWriter w = NetProtocol.Writer(512);
            try
            {
                var states = new System.Collections.Generic.List<CarState>();
                double now = Now;
                foreach (PlayerSlot slot in slots)
                {
                    if (!slot.Car) continue;
                    if (slot.Proxy)
                    {
                        // A remote car goes out as its player sent it, not as the replay shows it.
                        if (lastStates.TryGetValue(slot.Index, out CarState state)) states.Add(state);
                    }
                    else
                    {
                        states.Add(CarState.Of(slot.Car, slot.Index, slot.DesignVersion, now));
                    }
                }

                // The count goes as a byte, so at most 255 cars.
                byte count = (byte)states.Count;
                w.WriteValueSafe(count);
                foreach (CarState state in states) state.Write(ref w);
                network.CustomMessagingManager.SendNamedMessageToAll(NetProtocol.Cars, w, NetworkDelivery.Unreliable);
            }
            finally { w.Dispose(); }
        }

        private void SendRoomNow()
        {
            // The timer restarts even when nothing is sent.
            roomTimer = NetProtocol.RoomInterval;
            if (!network || !network.IsListening || network.ConnectedClientsIds.Count == 0) return;

            FastBufferWriter w = NetProtocol.Writer(1024);
            try
            {
                byte value = (byte)State;
                w.WriteValueSafe(value);
                float number = TimeLeft;
                w.WriteValueSafe(number);
                w.WriteValueSafe(raceStartTime);
                // The end timer is sent only during a race.
                number = State == Phase.Race ? RaceEndsIn : -1f;
                w.WriteValueSafe(number);
                int seed = CourseSeed;
                w.WriteValueSafe(seed);
                value = (byte)Settings.DirtLevel;
                w.WriteValueSafe(value);
                value = (byte)Laps;
                w.WriteValueSafe(value);
                value = (byte)Settings.PowerCores;
                w.WriteValueSafe(value);
                value = (byte)Settings.BuildMinutes;
                w.WriteValueSafe(value);
                value = (byte)Settings.Bots;
                w.WriteValueSafe(value);
                w.WriteValueSafe(Settings.Modules);
                value = (byte)Settings.ModuleCount;
                w.WriteValueSafe(value);
                WritePlan(ref w);

                PlayerSlot host = HostSlotOf();
                // 255 means no host.
                value = (byte)(host != null ? host.Index : 255);
                w.WriteValueSafe(value);
                w.WriteValueSafe(roomCode, false);

                // Then per garage: a presence flag, and for present ones the fields.
                value = (byte)Lobby.Slots;
                w.WriteValueSafe(value);
                for (int i = 0; i < Lobby.Slots; i++)
                {
                    PlayerSlot slot = SlotAt(i);
                    bool flag = slot != null;
                    w.WriteValueSafe(flag);
                    if (slot == null) continue;

                    w.WriteValueSafe(slot.Name, false);
                    value = (byte)Mathf.Max(0, slot.ColorIndex);
                    w.WriteValueSafe(value);
                    flag = slot.Bot != null;
                    w.WriteValueSafe(flag);
                    w.WriteValueSafe(slot.Ready);
                    // The testing flag is set only in the lobby.
                    flag = State == Phase.Lobby && slot.Car != null;
                    w.WriteValueSafe(flag);
                    value = (byte)slot.DesignVersion;
                    w.WriteValueSafe(value);
                    // The run's place, or 255 with no run.
                    value = (byte)(slot.Run != null ? slot.Run.Slot : 255);
                    w.WriteValueSafe(value);

                    RaceResult result = slot.Result;
                    w.WriteValueSafe(result.Racing);
                    value = (byte)result.Place;
                    w.WriteValueSafe(value);
                    value = (byte)result.Lap;
                    w.WriteValueSafe(value);
                    w.WriteValueSafe(result.Finished);
                    w.WriteValueSafe(result.Time);
                    w.WriteValueSafe(result.BestLap);
                }

                network.CustomMessagingManager.SendNamedMessageToAll(NetProtocol.Room, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        // ---- Course generation ------------------------------------------------------------

        private string CurrentCourseKey(int seed) =>
            seed + ":" + Settings.DirtLevel + ":" + Settings.Modules + ":"
            + string.Join(",", ModulePlan);

        private void EnsureCourseGenerated()
        {
            // Waits for a seed and settings.
            if (CourseSeed <= 0 || Settings == null) return;
            string key = CurrentCourseKey(CourseSeed);
            // Skipped when done or already running for this key.
            if (generatedKey == key || (generationKey == key && courseGeneration != null)) return;
            // A finished task for another key is dropped before a new one starts.
            if (courseGeneration != null)
            {
                if (!courseGeneration.IsCompleted) return;   // an older course: finish, then make this one
                courseGeneration = null;
                generationKey = null;
            }

            // The plan is copied so the worker reads a fixed list.
            var plan = new System.Collections.Generic.List<int>(ModulePlan);
            int seed = CourseSeed, dirt = Settings.DirtLevel, mask = Settings.Modules;
            generationKey = key;
            // Captured on the main thread for the worker.
            bool log = DedicatedServer;
            // Generated on a worker thread, then built on the main thread by the race.
            courseGeneration = System.Threading.Tasks.Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                CourseData built = CourseGenerator.Generate(seed, dirt, mask, plan);
                if (log) Debug.Log("[perf] course generated in " + sw.ElapsedMilliseconds
                    + " ms (worker thread; " + plan.Count + " planned, " + built.Modules.Count + " placed)");
                return built;
            });
        }

        private bool TryGetGeneratedCourse(out CourseData data)
        {
            EnsureCourseGenerated();
            string key = CurrentCourseKey(CourseSeed);
            // The cached course is reused for the same key.
            if (generatedKey == key && generatedCourse != null) { data = generatedCourse; return true; }

            if (generationKey == key && courseGeneration != null && courseGeneration.IsCompleted)
            {
                // A faulted generation is logged and cleared, so the next call tries again.
                if (courseGeneration.IsFaulted)
                {
                    Debug.LogException(courseGeneration.Exception.GetBaseException());
                    courseGeneration = null;
                    generationKey = null;
                    data = null;
                    return false;
                }
                // The result is cached and the task cleared.
                if (!courseGeneration.IsCanceled)
                {
                    generatedCourse = courseGeneration.Result;
                    generatedKey = key;
                    courseGeneration = null;
                    generationKey = null;
                    data = generatedCourse;
                    return true;
                }
            }

            data = null;
            return false;
        }

        private void SetCourseLoading(bool show)
        {
            // Freezes settings and votes while waiting.
            waitingForRaceCourse = show;

            // The preparing screen; hiding it leaves any other loading screen alone.
            if (show && !xr && !DedicatedServer)
            {
                loadingText = "Preparing the course…";
                loadingSub = "Building the road, mountains and tunnels";
            }
            else if (!show && loadingText == "Preparing the course…")
            {
                loadingText = null;
                loadingSub = null;
            }
        }

        private void QueueRaceBuild(System.Action build)
        {
            // Only one build is queued.
            if (raceBuildQueued) return;

            raceBuildQueued = true;
            // The preparing screen shows before the build.
            SetCourseLoading(true);
            StartCoroutine(RaceBuildAfterScreen(build));
        }

        private System.Collections.IEnumerator RaceBuildAfterScreen(System.Action build)
        {
            // Two frames, so the preparing screen is showing before the build starts.
            yield return null;
            yield return null;

            // Marks the second pass for StartRace's guards.
            loadingPass = true;
            try { build(); }
            finally
            {
                loadingPass = false;
                // The queue flag clears even if the build throws.
                raceBuildQueued = false;
            }
        }
    }
}
