// The drivable car: a design's blocks on one rigid body that stands and drives on raycast wheels.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// A car built from a design: the blocks in the player's colour, one rigid body carrying their mass, and a
    /// raycast wheel for every wheel block. Whoever drives it (the player's input, an autopilot, a bot, the race)
    /// writes Pedal, SteerInput, Handbrake and Locked; a car replayed from another machine is a Proxy instead.
    /// </summary>
    public class VehicleBody : MonoBehaviour
    {
        /// <summary>
        /// The cars' layer. Nothing in the project names one, so this is the first free user layer (8 is the
        /// builder's).
        /// </summary>
        const int CarLayer = 9;

        /// <summary>The cars' layer as a mask, for casts that must see or skip cars.</summary>
        public const int LayerMask = 1 << CarLayer;

        const float MaxSteer = 32f;         // degrees of lock at a standstill...
        const float FastSteer = 10f;        // ...narrowing to this at FastSpeed, so a flick at speed doesn't spin the car
        const float FastSpeed = 30f;        // m/s
        const float SteerRate = 5f;         // lock-to-centre in 0.2 s: a key press is not a step change at the wheels
        const float RollAssist = 0.5f;      // tyre forces act halfway up to the centre of mass, so the tall blocky cars lean less
        const float HandbrakeGrip = 0.4f;   // lateral grip left on the locked non-steering wheels, so they slide round

        /// <summary>The one body all the blocks ride on.</summary>
        public Rigidbody Body { get; private set; }
        /// <summary>One per attached wheel block, in the design's order.</summary>
        public readonly List<RaycastWheel> Wheels = new List<RaycastWheel>();
        /// <summary>Wheels that found ground at the last physics step.</summary>
        public int GroundedWheels { get; private set; }

        /// <summary>-1..1: forward drive, or a brake against the way the car rolls and then reverse.</summary>
        public float Pedal;
        /// <summary>-1..1, right positive.</summary>
        public float SteerInput;
        /// <summary>Locks the wheels that don't steer and lets them slide.</summary>
        public bool Handbrake;
        /// <summary>Held still on its brakes, whatever the pedal says: the grid before GO, a parked bot.</summary>
        public bool Locked;

        /// <summary>A car replayed from another machine: its kinematic body is moved by CarProxy.</summary>
        public bool Proxy { get; private set; }
        /// <summary>The replayed velocity CarProxy sets, since a kinematic body reports none.</summary>
        public Vector3 ProxyVelocity { get; set; }
        /// <summary>How fast the car goes, replayed or simulated.</summary>
        public Vector3 Velocity => Proxy ? ProxyVelocity : Body.linearVelocity;
        /// <summary>Along the car's nose, negative when reversing.</summary>
        public float SpeedKmh => Vector3.Dot(Velocity, transform.forward) * 3.6f;
        /// <summary>The strongest engine that runs, for the engine sound.</summary>
        public BlockType MainEngine { get; private set; }

        /// <summary>Replaces ResetUpright when the player asks for a reset (the course, the module strip).</summary>
        public Action<VehicleBody> ResetOverride;

        /// <summary>The seat block; null without one.</summary>
        public Transform Seat { get; private set; }
        /// <summary>The driver's eyes in the car's own space; zero when there is no seat.</summary>
        public Vector3 HeadLocal { get; private set; }
        /// <summary>The cockpit gauges on the seat; null without a seat and in batch mode.</summary>
        public DashCluster Dash { get; private set; }

        /// <summary>The wheels on a suspension block, with the rig that shows their travel.</summary>
        readonly List<(RaycastWheel Wheel, SuspensionRig Rig, Quaternion Rotation)> springs = new List<(RaycastWheel, SuspensionRig, Quaternion)>();
        /// <summary>How many wheels hang on a suspension block.</summary>
        public int SpringCount => springs.Count;
        /// <summary>Metres of stroke the spring's wheel is using.</summary>
        public float SpringCompression(int i) => springs[i].Wheel.Compression;

        VehicleInput input;
        float engineForce, enginePower;
        float steer, steerAngle;
        Transform steeringWheel;

        /// <summary>
        /// Builds the design's attached blocks as a car with its origin (the design's floor centre) at the position.
        /// Without a colour the blocks keep their own.
        /// </summary>
        public static VehicleBody Spawn(VehicleDesign design, Vector3 position, Quaternion rotation, Color? color = null, string displayName = null)
        {
            var go = new GameObject("Vehicle");
            go.transform.SetPositionAndRotation(position, rotation);
            var car = go.AddComponent<VehicleBody>();
            car.Body = go.AddComponent<Rigidbody>();
            car.Build(design, color, displayName);
            // Both read the built car when they wake: the engine type, the wheels.
            go.AddComponent<VehicleAudio>();
            go.AddComponent<SkidMarks>();
            return car;
        }

        /// <summary>Lobby cars pass through each other; race cars collide.</summary>
        public static void SetCarCollisions(bool on) => Physics.IgnoreLayerCollision(CarLayer, CarLayer, !on);

        void Build(VehicleDesign design, Color? color, string displayName)
        {
            // Blocks not joined to the seat stay behind, as the test track warns.
            var connected = design.ConnectedToRoot();

            // Each wheel hangs from a pivot that rides its suspension travel, under a knuckle that steers; the
            // hinges between the wheel and its mount ride and steer with it.
            var knuckles = new Dictionary<int, Transform>();
            var mounts = new List<WheelMount>();
            for (int i = 0; i < design.Count; i++)
            {
                if (!connected.Contains(i) || !BlockCatalog.IsWheel(design.blocks[i].type)) continue;
                var mount = design.MountOf(i);
                var pivot = new GameObject("Wheel pivot").transform;
                pivot.SetParent(transform, false);
                pivot.localPosition = design.blocks[i].Center;
                var knuckle = new GameObject("Steering knuckle").transform;
                knuckle.SetParent(pivot, false);
                knuckles[i] = knuckle;
                foreach (int link in mount.Chain)
                    if (BlockCatalog.IsHinge(design.blocks[link].type)) knuckles[link] = knuckle;
                mounts.Add(mount);
            }

            var visuals = new Dictionary<int, Transform>();
            float mass = 0f;
            Vector3 moment = Vector3.zero;
            int cores = 0;
            for (int i = 0; i < design.Count; i++)
            {
                if (!connected.Contains(i)) continue;
                var block = design.blocks[i];
                var parent = knuckles.TryGetValue(i, out var knuckle) ? knuckle : transform;
                var visual = BlockVisuals.Create(block, parent, null, color, displayName);
                if (parent != transform) visual.localPosition = block.Center - knuckle.parent.localPosition;
                visuals[i] = visual;

                // Wheels are rays, not colliders.
                if (!BlockCatalog.IsWheel(block.type))
                    visual.gameObject.AddComponent<BoxCollider>().size = (Vector3)block.size * BlockCatalog.Cell;

                float m = BlockCatalog.Mass(block.type, block.size);
                mass += m;
                moment += block.Center * m;

                if (block.type == BlockType.PowerCore) cores++;
                if (block.type == BlockType.Seat)
                {
                    Seat = visual;
                    var ext = (Vector3)block.size * BlockCatalog.Cell;
                    // Eyes 30 cm over the seat block's top, a little behind its middle.
                    HeadLocal = block.Center + block.Rotation * new Vector3(0f, ext.y * 0.5f + 0.3f, -ext.z * 0.2f);
                    steeringWheel = visual.Find(BlockVisuals.SteeringWheelName);
                    Dash = DashCluster.Create(visual, ext);
                }
            }

            // Inertia of the blocks as solid boxes about the centre of mass; Unity's own would come from the
            // colliders alone and leave out the wheels.
            var center = moment / mass;
            var inertia = Vector3.zero;
            foreach (int i in visuals.Keys)
            {
                var block = design.blocks[i];
                var s = (Vector3)block.RotatedSize * BlockCatalog.Cell;
                var d = block.Center - center;
                inertia += BlockCatalog.Mass(block.type, block.size) * new Vector3(
                    (s.y * s.y + s.z * s.z) / 12f + d.y * d.y + d.z * d.z,
                    (s.x * s.x + s.z * s.z) / 12f + d.x * d.x + d.z * d.z,
                    (s.x * s.x + s.y * s.y) / 12f + d.x * d.x + d.y * d.y);
            }
            Body.mass = mass;
            Body.centerOfMass = center;
            Body.inertiaTensor = inertia;
            Body.inertiaTensorRotation = Quaternion.identity;

            foreach (var mount in mounts)
            {
                var block = design.blocks[mount.BlockIndex];
                var spinner = visuals[mount.BlockIndex];
                // The wheel mesh turns about its own x axis.
                var wheel = new RaycastWheel(WheelSpec.For(block.type), mount.Steers, mount.Suspended, block.Center,
                    block.Rotation * Vector3.right, spinner.parent.parent, spinner, Body) { SpinnerBase = block.Rotation };
                wheel.Tune(mass / mounts.Count);
                Wheels.Add(wheel);
                foreach (int link in mount.Chain)
                    if (design.blocks[link].type == BlockType.Suspension)
                        springs.Add((wheel, visuals[link].GetComponent<SuspensionRig>(), design.blocks[link].Rotation));
            }

            // Engines run while the power cores' points last, in the order they were built.
            int points = Mathf.Min(cores, BlockCatalog.MaxPowerCores) * BlockCatalog.PowerCorePoints;
            float strongest = 0f;
            foreach (int i in visuals.Keys)
            {
                var type = design.blocks[i].type;
                var spec = EngineSpec.For(type);
                if (!BlockCatalog.IsEngine(type) || spec.Points > points) continue;
                points -= spec.Points;
                if (spec.Power > strongest) { strongest = spec.Power; MainEngine = type; }
                engineForce += spec.Force;
                enginePower += spec.Power;
            }

            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = CarLayer;
        }

        /// <summary>Turns this car into a replay of one driven elsewhere.</summary>
        public CarProxy MakeProxy()
        {
            Proxy = true;
            Body.isKinematic = true;
            return gameObject.AddComponent<CarProxy>();
        }

        /// <summary>Drives from this input from now on; null leaves the pedals to whoever writes them.</summary>
        public void UsePlayerInput(VehicleInput input)
        {
            this.input = input;
            input?.Enable();
        }

        /// <summary>Stands the car on its wheels where it is, facing the way it was heading.</summary>
        public void ResetUpright()
        {
            PlaceOn(Body.worldCenterOfMass, Vector3.ProjectOnPlane(transform.forward, Vector3.up), 0.3f);
        }

        /// <summary>Puts the car at rest with its floor the lift above the point, facing forward.</summary>
        public void PlaceOn(Vector3 point, Vector3 forward, float lift)
        {
            var rotation = Quaternion.LookRotation(forward, Vector3.up);
            var position = point + rotation * Vector3.up * lift;
            Body.position = position;
            Body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            Body.linearVelocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
        }

        void Update()
        {
            // Read per frame, not per physics step: the reset is a press in this frame.
            if (input != null)
            {
                Pedal = input.Pedal;
                SteerInput = input.Steer;
                Handbrake = input.Handbrake;
                if (input.ResetPressed)
                {
                    if (ResetOverride != null) ResetOverride(this);
                    else ResetUpright();
                }
            }

            float dt = Time.deltaTime, rolling = Vector3.Dot(Velocity, transform.forward);
            foreach (var wheel in Wheels)
            {
                wheel.UpdateVisual(steerAngle, dt, rolling);
                wheel.Spinner.parent.localRotation = Quaternion.AngleAxis(SteerOf(wheel), Vector3.up);
            }
            foreach (var spring in springs)
                spring.Rig.SetOffset(Quaternion.Inverse(spring.Rotation) * Vector3.up * spring.Wheel.Compression);
            if (steeringWheel) steeringWheel.localRotation = BlockVisuals.SteeringWheelTilt * Quaternion.Euler(0f, 0f, -steer * 90f);
        }

        /// <summary>The wheel's steering angle: steering wheels behind the centre of mass turn the other way.</summary>
        float SteerOf(RaycastWheel wheel)
            => !wheel.Steers ? 0f : wheel.Anchor.z >= Body.centerOfMass.z ? steerAngle : -steerAngle;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            float forward = Vector3.Dot(Velocity, transform.forward);
            steer = Mathf.MoveTowards(steer, SteerInput, SteerRate * dt);
            steerAngle = steer * Mathf.Lerp(MaxSteer, FastSteer, Mathf.Abs(forward) / FastSpeed);

            // Every wheel senses before any pushes: the grounded count shares out the forces.
            GroundedWheels = 0;
            foreach (var wheel in Wheels)
                if (wheel.Sense(Body, dt, Wheels.Count)) GroundedWheels++;

            if (Proxy)
            {
                // Nothing to push on a replay; the wheels only need the ground speed to turn at.
                foreach (var wheel in Wheels) wheel.SpeedAlong = forward;
                return;
            }

            float pedal = Locked ? 0f : Pedal;
            // A pedal against the way the car rolls brakes it; once nearly stopped, it drives that way.
            bool braking = pedal * forward < 0f && Mathf.Abs(forward) > 1f;
            float brake = Locked ? 1f : braking ? Mathf.Abs(pedal) : 0f;
            float throttle = braking ? 0f : pedal;
            // Full force at low speed, then the engines' power.
            float drive = throttle * Mathf.Min(engineForce, enginePower / Mathf.Max(Mathf.Abs(forward), 1f)) / Mathf.Max(1, GroundedWheels);

            Vector3 up = transform.up, nose = transform.forward;
            foreach (var wheel in Wheels)
            {
                // Past the tyre's top speed the engines stop pushing that way.
                float push = Mathf.Abs(forward) < wheel.Spec.TopSpeed || throttle * forward < 0f ? drive : 0f;
                bool held = Handbrake && !wheel.Steers;
                wheel.Apply(Body, Quaternion.AngleAxis(SteerOf(wheel), up) * nose, push, held ? 1f : brake,
                    held ? HandbrakeGrip : 1f, RollAssist, dt, GroundedWheels);
            }
        }
    }
}
