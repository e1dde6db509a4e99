using System;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// A stand-in player for the lobby: it builds for a while, takes its car out for a test drive through a few random
    /// waypoints, then parks it on its ready spot. Each instance has its own seed and timing, so several of them in a room
    /// do not move in step.
    ///
    /// Designs are variations on the starter car, painted in the player's colour. Once parked, the car's brake is locked.
    /// </summary>
    public class LobbyBot
    {
        public enum Phase { Building, Driving, Parking, Parked }

        public readonly PlayerSlot Slot;
        public Phase State { get; private set; } = Phase.Building;
        public float RaceSpeed;

        private readonly System.Random rng;
        private float timer;
        private float stuckFor, reverseFor, sinceWaypoint;
        private Vector3 target;
        private int waypointsLeft;

        public LobbyBot(PlayerSlot slot, int seed)
        {
            Slot = slot;
            rng = new System.Random(seed);
            // Drawn before the build timer, so one seed always yields the same speed and the same
            // first wait.
            RaceSpeed = Range(22f, 30f);
            Restart();
        }

        private float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        public void Restart()
        {
            State = Phase.Building;
            // Builds for 8 to 35 s before asking to test.
            timer = Range(8f, 35f);
        }

        public void Update(GarageGame game, float dt)
        {
            switch (State)
            {
                case Phase.Building:
                    timer -= dt;
                    // If StartTesting refuses, the timer stays at or below 0 and the request is
                    // retried every frame.
                    if (timer <= 0 && game.StartTesting(Slot))
                    {
                        State = Phase.Driving;
                        // Gives 3 to 6 waypoints, and the first is the point outside the garage
                        // door. With 3, the bot drives Outside plus two random points, then parks.
                        waypointsLeft = rng.Next(3, 7);
                        target = Slot.Garage.Outside;
                        sinceWaypoint = 0f;
                    }
                    break;

                case Phase.Driving:
                    // A car that has gone sends the bot back to building with a fresh timer.
                    if (!Slot.Car) { Restart(); break; }
                    sinceWaypoint += dt;
                    // A waypoint counts as reached within 6 units, or it is abandoned after 25 s.
                    if (Drive(target, speed: 16f, dt) < 6f || sinceWaypoint > 25f)
                    {
                        sinceWaypoint = 0f;
                        if (--waypointsLeft <= 0)
                        {
                            State = Phase.Parking;
                            var spot = game.Lobby.ReadySpot(Slot.Index);
                            // Parking first heads to a staging point 14 units ahead of the ready
                            // spot, then makes the final approach from there.
                            target = spot + game.Lobby.transform.forward * 14f;
                        }
                        else
                        {
                            // Random points lie 30 to 75 units to either side and 0 to 70 forward,
                            // in the lobby's local space.
                            var side = Range(30f, 75f) * (rng.NextDouble() < 0.5 ? -1f : 1f);
                            target = game.Lobby.transform.TransformPoint(new Vector3(side, 0f, Range(0f, 70f)));
                        }
                    }
                    break;

                case Phase.Parking:
                    if (!Slot.Car) { Restart(); break; }
                    var ready = game.Lobby.ReadySpot(Slot.Index);
                    // The final leg is recognised by the target having been set to the ready spot.
                    // Height is ignored, and the tolerance is 0.1 units.
                    bool finalLeg = (Flat(target) - Flat(ready)).sqrMagnitude < 0.01f;
                    float d = Drive(target, finalLeg ? 4f : 12f, dt);
                    if (!finalLeg && d < 4f) { target = ready; break; }
                    // The final leg is driven at 4 and ends within 1.8 units. Parked has no case,
                    // so nothing moves until Restart.
                    if (finalLeg && d < 1.8f)
                    {
                        Slot.Car.Locked = true;
                        State = Phase.Parked;
                    }
                    break;
            }
        }

        /// <summary>The point on the ground plane, height dropped.</summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>Aim at a waypoint, back off if wedged, and leave the rest to the car's own assists. Returns the distance.</summary>
        private float Drive(Vector3 point, float speed, float dt)
        {
            var car = Slot.Car;
            var local = car.transform.InverseTransformPoint(point);
            float dist = new Vector2(local.x, local.z).magnitude;
            // Speed regardless of direction, so reversing also counts.
            float currentSpeed = car.Body.linearVelocity.magnitude;
            // Radians: 0 is straight ahead and ±π is directly behind.
            float bearing = Mathf.Atan2(local.x, local.z);

            if (reverseFor > 0f)
            {
                reverseFor -= dt;
                car.Pedal = -1f;
                // Steering opposite to the bearing while reversing swings the nose toward the
                // point.
                car.SteerInput = -Mathf.Sign(bearing);
                return dist;
            }

            // The gain of 2 reaches full lock at about 0.5 rad (29°).
            car.SteerInput = Mathf.Clamp(bearing * 2f, -1f, 1f);
            // slower while facing away from the point, so a bot turns and then goes rather than sweeping past
            float cruise = Mathf.Min(speed, 1.5f + dist * 0.6f) * Mathf.Lerp(1f, 0.4f, Mathf.Abs(bearing) / Mathf.PI);
            // With speed 16, dist 10 and bearing π/2, cruise is min(16, 7.5) × 0.7 = 5.25. The
            // pedal is full below that, -0.5 above 6.75, and zero between.
            car.Pedal = currentSpeed < cruise ? 1f : currentSpeed > cruise + 1.5f ? -0.5f : 0f;
            car.Handbrake = false;

            // Only time spent pushing forward below 0.6 counts. After 2.5 s the bot backs off for
            // 1.6 s. Both counters carry over between waypoints.
            stuckFor = currentSpeed < 0.6f && car.Pedal > 0f ? stuckFor + dt : 0f;
            if (stuckFor > 2.5f) { reverseFor = 1.6f; stuckFor = 0f; }
            return dist;
        }

        /// <summary>A variation on the starter car in the player's own paint.</summary>
        public static VehicleDesign DesignFor(int variant, Color color)
        {
            var design = VehicleDesign.Starter();
            for (int i = 0; i < design.blocks.Count; i++)
            {
                var block = design.blocks[i];
                if (block.type == BlockType.Box || block.type == BlockType.Wedge) block.color = color;
                // Variant % 3 picks 0 for paint only, 1 for an electric motor and 2 for off-road
                // wheels. Negative variants give a negative remainder, which means paint only.
                if (variant % 3 == 1 && block.type == BlockType.SmallEngine)
                {
                    block.type = BlockType.ElectricMotor;
                    block.size = Vector3Int.one;
                    block.color = BlockCatalog.DefaultColor(BlockType.ElectricMotor);
                }
                if (variant % 3 == 2 && block.type == BlockType.RoadWheel)
                {
                    block.type = BlockType.OffroadWheel;
                    // On the negative-x side min.x moves one cell outward, while positive-x wheels
                    // keep their min.
                    if (block.min.x < 0) block.min.x -= 1;
                    block.size = BlockCatalog.DefaultSize(BlockType.OffroadWheel);
                    block.color = BlockCatalog.DefaultColor(BlockType.OffroadWheel);
                }
                design.blocks[i] = block;
            }
            return VehicleDesign.FromJson(design.ToJson()); // a separate copy, round-tripped through the save format
        }
    }
}
