/*
 * Steers one ship at a time along a planned water route, keeping all its state in static fields
 * shared by every method here. SetDestination asks WorldNav for a route in the background, and
 * Engage checks the route, the helm and the fuel, claims network ownership and plans again from
 * the ship's position. Drive runs once per frame while sailing: it burns fuel, places the ship on
 * the route, scans for hazards on a timer, then picks a steering point, a speed setting and a
 * rudder value. When the ship makes no headway it reverses, is eased back onto the route by
 * CastOff, or pauses. Pause, ClearCourse and Arrive stop the engine, undo any collisions SoftHull
 * ignored, damp the ship through Settle, and write the new state to the ship's ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    // The pilot.
    internal static class Autopilot
    {
        /// <summary>
        /// Seconds between hazard scans in Drive. Scan also takes this amount off its two-second
        /// timer on each call, so Scan must only be called once per interval.
        /// </summary>
        private const float ScanInterval = 0.25f;
        /// <summary>
        /// Raycasts allowed per Scan call. Each probe costs one, so a call checks at most 64 cells
        /// when every cell needs all five probes.
        /// </summary>
        private const int ScanBudget = 320;
        /// <summary>
        /// Height above the water level from which the downward obstacle rays start.
        /// </summary>
        private const float MastHeight = 12f;
        /// <summary>
        /// Seconds of near stillness (under 0.5 m/s and 2 degrees per second of yaw) before the
        /// water ahead is marked blocked and the ship reverses or replans.
        /// </summary>
        private const float StuckSeconds = 8f;
        /// <summary>
        /// Engage sets the stuck timer to minus this value, so after engaging the ship must sit
        /// still for 20 seconds before it counts as stuck.
        /// </summary>
        private const float StuckGrace = 12f;
        private const float BackMinSeconds = 3f;
        private const float BackMaxSeconds = 16f;

        /// <summary>
        /// The ship last engaged. Pause keeps it, so engaging the same ship again keeps its unspent
        /// burn.
        /// </summary>
        private static Ship _ship;
        /// <summary>
        /// Share of the current fuel item still unburnt: 1 when an item is taken, counting down to
        /// 0 in BurnFuel.
        /// </summary>
        private static float _burnLeft;
        /// <summary>
        /// Extra forward thrust from fuel with Power above 1. It eases toward its target so it
        /// never jumps.
        /// </summary>
        private static float _extraThrust;
        private static float _scanTimer;
        /// <summary>
        /// Limits ownership claims to one per second while another peer owns the ship.
        /// </summary>
        private static float _claimTimer;
        /// <summary>
        /// Counts up while the ship sits still. Negative values are a grace period that moving does
        /// not reset.
        /// </summary>
        private static float _stuckTimer;
        private static bool _backing;
        private static float _backTimer;
        /// <summary>
        /// Seconds spent backing at under 0.3 m/s. After 5 s the water astern is marked blocked and
        /// backing ends.
        /// </summary>
        private static float _backStill;
        private static float _backCooldown;
        /// <summary>
        /// Earliest time a queued replan may run.
        /// </summary>
        private static float _replanAt;
        private static bool _replanQueued;
        private static float _zdoTimer;
        /// <summary>
        /// Built on first use by Probe or Scan. Zero means not built yet.
        /// </summary>
        private static int _solidMask;
        /// <summary>
        /// Highest scan pass each grid cell has had: 1 for the far pass, 2 for the near pass within
        /// 40 m ahead. A cell is only probed again to reach a higher pass.
        /// </summary>
        private static byte[] _scanned;
        /// <summary>
        /// Runs down by ScanInterval on each Scan call. The check for monsters and ships runs when
        /// it reaches zero, about every two seconds.
        /// </summary>
        private static float _slowScanTimer;
        /// <summary>
        /// Seconds since the ship last moved 12 m from _markPos, or last cut its heading error by
        /// more than 20 degrees from _markError.
        /// </summary>
        private static float _noProgress;
        private static float _markError;
        private static Vector3 _markPos;
        private static bool _marked;

        public static readonly int StateKey = StringExtensionMethods.GetStableHashCode("hafvisir_state");
        public static readonly int RemainingKey = StringExtensionMethods.GetStableHashCode("hafvisir_remaining");
        /// <summary>
        /// Shared hit buffer for the downward rays, holding up to 12 hits per ray.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[12];
        private static readonly System.Random NetChance = new System.Random();
        /// <summary>
        /// Obstacle colliders the hull is currently set to pass through. RestoreHull must empty it
        /// before the ship stops or changes.
        /// </summary>
        private static readonly List<Collider> Ghosted = new List<Collider>();

        public static PilotState State { get; private set; } = PilotState.Idle;
        public static Nav.Route Route { get; private set; }
        public static Vector3 Destination { get; private set; }
        public static string DestinationName { get; private set; }
        public static bool Planning { get; private set; }
        public static float Progress { get; private set; }
        public static string Problem { get; private set; }
        public static string Warning { get; private set; }
        public static Fuel Burning { get; private set; }
        public static bool Backing => _backing;

        /// <summary>
        /// Distance still to sail. It is never negative, and it is 0 when no route is set.
        /// </summary>
        public static float Remaining => Route == null ? 0f : Mathf.Max(0f, Route.Length - Progress);

        /// <summary>
        /// Returns to Idle and drops the ship, route, scan record, planning flag and fuel in use.
        /// </summary>
        public static void Reset()
        {
            State = PilotState.Idle;
            Route = null;
            Planning = false;
            Problem = null;
            Burning = null;
            Warning = null;
            _ship = null;
            _scanned = null;
            _burnLeft = 0f;
        }

        public static void SetDestination(Vector3 point, string name)
        {
            // Plans from the ship the player is on or steering, or from the player when not
            // aboard. The fourth argument is true only when not aboard.
            var player = Player.m_localPlayer;
            if (player == null || !WorldNav.Ready) return;
            var ship = CurrentShip(player);
            var at = ship != null ? ship.transform.position : player.transform.position;

            Destination = point;
            DestinationName = name;
            Planning = true;
            Problem = null;
            var aboard = ship != null;

            // The callback keeps the ship captured here. Its result replaces the route whatever
            // the current state, and it resets progress because a new route starts at the ship.
            WorldNav.RequestRoute(at, point, HullClearance(ship), !aboard, (route, failure) =>
            {
                Planning = false;
                Route = route;
                Progress = 0f;
                // Set before the null check. Tightness returns null for a missing route, which
                // clears any old warning.
                Warning = Tightness(route, ship);
                if (route == null)
                {
                    // ClearCourse sets Problem to null, so Problem must be assigned after it.
                    ClearCourse();
                    Problem = Explain(failure, aboard);
                    Notify(Problem);
                    return;
                }
                // A Sailing or Paused course keeps its state and just takes the new route.
                if (State == PilotState.Idle) State = PilotState.Plotted;
            });
        }

        // Why a point has no route: the difference between a mis-click and a spot that is
        // sealed off.
        private static string Explain(Nav.RouteFailure failure, bool aboard)
        {
            // Any failure value not listed below gets the generic message.
            switch (failure)
            {
                case Nav.RouteFailure.NoWaterNearStart: return "No sailable water near you";
                case Nav.RouteFailure.NoWaterNearGoal: return "No sailable water near that spot";
                case Nav.RouteFailure.Blocked:
                    return "No clear route: obstacles are in the way. Steer to open water and try again";
                case Nav.RouteFailure.NotConnected:
                    return aboard ? "This water is landlocked: no passage from here to there"
                                  : "No sea passage reaches that spot from here";
            }
            return "No sea route there";
        }

        public static void ClearCourse()
        {
            RestoreHull();
            // The ship is only stopped when it was being driven and this peer owns it. Publish
            // likewise only writes when this peer is the owner.
            if (State == PilotState.Sailing && _ship != null && _ship.IsOwner())
            {
                _ship.m_speed = Ship.Speed.Stop;
                SettleDown(_ship);
            }
            Publish(PilotState.Idle);
            State = PilotState.Idle;
            Route = null;
            Planning = false;
            Problem = null;
            Warning = null;
        }

        // How much of a route leaves little room either way. It is reported when the route
        // is set, not discovered on a rock.
        private static string Tightness(Nav.Route route, Ship ship)
        {
            // Gives no warning when the route, ship, float collider or grid is missing.
            if (route == null || ship == null || ship.m_floatCollider == null || WorldNav.Grid == null) return null;
            // Needed room is half the float collider's width plus 4 m. The route is sampled every
            // 8 m, and each sample at or under that room adds 8 m. One tight sample (8 m) gives no
            // warning; two or more (16 m or more) do.
            var hull = ship.m_floatCollider.size.x * 0.5f + 4f;
            float tight = 0f;
            for (float along = 0f; along < route.Length; along += 8f)
            {
                route.PointAt(along, out float x, out float z);
                if (WorldNav.Grid.ClearAt(x, z) <= hull) tight += 8f;
            }
            if (tight < 16f) return null;
            return "Tight passage: " + UIKit.Distance(tight) + " of this route leaves little room for this ship";
        }

        public static void Toggle()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Only the player holding the rudder can engage or pause. Others get a hint, and only
            // when a course exists and they are on a ship.
            var controlled = player.GetControlledShip();
            if (controlled == null)
            {
                if (State != PilotState.Idle && CurrentShip(player) != null)
                    Notify("Hold the rudder to engage or pause Hafvisir");
                return;
            }
            if (State == PilotState.Sailing) Pause("Hafvisir paused");
            else Engage();
        }

        public static void Engage()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (Route == null)
            {
                Notify(Planning ? "The route is still being calculated"
                                : "No route set. Open the chart and click a destination.");
                return;
            }
            var ship = player.GetControlledShip();
            if (ship == null)
            {
                Notify("Hold the rudder to engage Hafvisir");
                return;
            }
            // Engaging needs fuel in the hold, or burn left from the same ship.
            if (Fuels.Next(Hold(ship), out _) == null && (_burnLeft <= 0f || ship != _ship))
            {
                Notify("No fuel in the ship's storage");
                return;
            }
            // A different ship starts with no fuel burning, so unspent burn does not move between
            // ships.
            if (ship != _ship) { Burning = null; _burnLeft = 0f; }
            _ship = ship;
            // Grace periods and assist state start fresh on every engage.
            _stuckTimer = -StuckGrace;
            _noProgress = 0f;
            _marked = false;
            _assist = false;
            _assistCount = 0;
            Bridges.Reset();
            _backing = false;
            _backCooldown = 0f;
            _scanTimer = 0f;
            _extraThrust = 0f;
            State = PilotState.Sailing;
            _settleShip = null;
            WorldNav.ForgetGuesses();
            ship.m_nview.ClaimOwnership();
            // Plans again from where the ship is now, with no cooldown. The message uses the
            // warning from the earlier plan.
            Replan(0f);
            Notify(Warning != null ? "Hafvisir engaged. Tight passage ahead: it will go slowly" : "Hafvisir engaged");
        }

        public static void Pause(string message)
        {
            // Only a sailing course can pause. The route and ship are kept so Engage can resume.
            if (State != PilotState.Sailing) return;
            State = PilotState.Paused;
            _backing = false;
            RestoreHull();
            if (_ship != null && _ship.IsOwner())
            {
                _ship.m_speed = Ship.Speed.Stop;
                SettleDown(_ship);
            }
            Publish(PilotState.Paused);
            if (message != null) Notify(message);
        }

        public static void ReleaseToPlayer()
        {
            // Ends any damping in progress and calls WorldNav.ForgetGuesses.
            _settleShip = null;
            WorldNav.ForgetGuesses();
        }

        public static void Validate()
        {
            // Drops to Paused when a sailing state has no ship to drive.
            if (State == PilotState.Sailing && _ship == null) State = PilotState.Paused;
        }

        public static Ship CurrentShip(Player player)
        {
            // Tries the steered ship, then the ship stood on, then Ship.GetLocalShip. It passes
            // the result to Fuels.SetShip even when null.
            var ship = player.GetControlledShip();
            if (ship == null) ship = player.GetStandingOnShip();
            if (ship == null) ship = Ship.GetLocalShip();
            Fuels.SetShip(ship);
            return ship;
        }

        // The ship's own storage.
        public static Inventory Hold(Ship ship)
        {
            if (ship == null) return null;
            // Uses the first Container found in the ship's children. Returns null for no ship or
            // no container.
            var container = ship.GetComponentInChildren<Container>();
            return container != null ? container.GetInventory() : null;
        }

        public static Fuel PlanningFuel(Ship ship)
        {
            // While sailing with fuel still burning, planning uses that fuel. Otherwise it uses
            // the next fuel in the hold, and failing that the first entry of Fuels.All.
            if (State == PilotState.Sailing && Burning != null && _burnLeft > 0f) return Burning;
            return Fuels.Next(Hold(ship), out _) ?? Fuels.All[0];
        }

        public static bool EngineActive(Ship ship)
        {
            // False while backing, so engine effects stop when going astern.
            return State == PilotState.Sailing && ship == _ship && Burning != null && _burnLeft > 0f && !_backing;
        }


        public static bool Controls(Ship ship) => State == PilotState.Sailing && ship == _ship;

        // ----- driving ------------------------------------------------------

        private static float HullClearance(Ship ship) => Fleet.HullClearance(ship);

        public static void Drive(Ship ship, float dt)
        {
            var player = Player.m_localPlayer;
            // Pauses as soon as the local player is not in the boat.
            if (player == null || !ship.IsPlayerInBoat(player))
            {
                Pause("Hafvisir paused: no one aboard");
                return;
            }
            if (!WorldNav.Ready || Route == null) return;

            // Without ownership nothing is steered. It claims ownership about once a second until
            // it has it.
            if (!ship.IsOwner())
            {
                _claimTimer -= dt;
                if (_claimTimer <= 0f) { _claimTimer = 1f; ship.m_nview.ClaimOwnership(); }
                return;
            }

            Vector3 pos = ship.transform.position;
            Vector3 forward = ship.transform.forward; forward.y = 0f; forward.Normalize();
            // Signed speed along the bow: negative when going astern.
            float speed = Vector3.Dot(ship.m_body.linearVelocity, forward);

            // BurnFuel pauses and returns false when the hold has run dry.
            if (!BurnFuel(ship, dt)) return;

            // ---- where it is now, and what lies ahead --------------------
            float offset;
            // Projects the position onto the route from the last progress, searching 120 m plus 4
            // m per m/s of speed (160 m at 10 m/s). offset gets the distance off the route.
            Progress = Route.Project(pos.x, pos.z, Progress, 120f + Mathf.Abs(speed) * 4f, out offset);
            float remaining = Route.Length - Progress;
            if (remaining <= Plugin.ArrivalRadius.Value) { Arrive(ship); return; }

            var grid = WorldNav.Grid;
            float hull = HullClearance(ship);

            // Run off the *loaded* map on the fly.
            _scanTimer -= dt;
            // Scan range is 7 m per m/s, kept between 80 and 200 m: 5 m/s gives 80, 20 m/s gives
            // 140. A ship more than 60 m off the route queues a replan.
            if (_scanTimer <= 0f)
            {
                _scanTimer = ScanInterval;
                Scan(ship, pos, forward, Mathf.Clamp(Mathf.Abs(speed) * 7f, 80f, 200f));
                _loadedAhead = LoadedAhead(240f);
                if (offset > 60f) _replanQueued = true;
            }
            // Queued replans run no more often than the cooldown allows, which is 1.5 s after this
            // one.
            if (_replanQueued && Time.time >= _replanAt) Replan(1.5f);

            // ---- the steering point: far enough out to carry with speed, short of terrain ----
            float clear = grid.ClearAt(pos.x, pos.z);
            // How far along the route to aim: 3.5 s of travel, but no further than 70% of the
            // local clearance unless 2 s of travel is longer, kept between 14 and 70 m. At 10 m/s
            // with 30 m clear, min(35, max(21, 20)) gives 21 m.
            float look = Mathf.Clamp(Mathf.Min(Mathf.Abs(speed) * 3.5f, Mathf.Max(clear * 0.7f, Mathf.Abs(speed) * 2f)),
                                     14f, 70f);
            Route.PointAt(Progress + look, out float ax, out float az);

            Vector3 toPoint = new Vector3(ax - pos.x, 0f, az - pos.z);
            float angle = Vector3.SignedAngle(forward, toPoint, Vector3.up); // positive: to starboard
            float yawRate = ship.m_body.angularVelocity.y * Mathf.Rad2Deg;

            bool haveHelm = ship.HaveControllingPlayer();

            // ---- taking no for an answer --------------------------------
            // A ship that gains nothing for a while is up against land, and spinning in
            // place will not move it.
            Vector3 movedBy = pos - _markPos; movedBy.y = 0f;
            // The mark moves on the first frame, after 12 m of travel, or when the heading error
            // improves by over 20 degrees. Otherwise the time counts as no progress.
            if (!_marked || movedBy.sqrMagnitude > 12f * 12f || Mathf.Abs(angle) < _markError - 20f)
            {
                _marked = true; _markPos = pos; _markError = Mathf.Abs(angle); _noProgress = 0f;
            }
            else _noProgress += dt;

            // Near a bridge, slow going is expected, so no-progress and stuck time are cleared.
            if (Bridges.Ahead < 80f) { _noProgress = 0f; _stuckTimer = Mathf.Min(_stuckTimer, 0f); }

            // Pointing far off course, nearly stopped, with little room ahead in narrow water: the
            // ship should be worked clear at once.
            bool wantsOut = Mathf.Abs(angle) > 60f && Mathf.Abs(speed) < 3f
                && Room(grid, pos, forward, hull, 70f) < hull + 28f
                && grid.ClearAt(pos.x, pos.z) < 45f;

            // No assist starts while a route request is still pending.
            if (!_assist && !Planning && (_noProgress > AssistAfter || wantsOut))
            {
                // It can only cast off so many times in one place before giving up.
                Vector3 from = pos - _assistPos; from.y = 0f;
                // Attempts are counted per spot. Moving over 15 m from the last assist spot starts
                // the count again, and a fourth attempt within 15 m pauses.
                if (from.sqrMagnitude > 15f * 15f) { _assistCount = 0; _assistPos = pos; }
                if (++_assistCount > 3)
                {
                    _assistCount = 0;
                    Problem = "No room to manoeuvre here";
                    Pause("Hafvisir paused: no room to manoeuvre here. Steer to wider water and engage again");
                    return;
                }
                _assist = true;
                _assistTime = 0f;
                _backing = false;
                Notify("Hafvisir: working clear");
            }
            if (_assist)
            {
                // While CastOff is working, the rest of Drive is skipped. When it ends, the mark
                // is dropped and a 6 s stuck grace is given.
                if (CastOff(ship, pos, offset, dt)) { PublishTick(dt, remaining); return; }
                _assist = false; _noProgress = 0f; _marked = false; _stuckTimer = -6f;
            }
            else if (_noProgress > GiveUpSeconds)
            {
                // Stopping keeps the ship where it is instead of grinding.
                _noProgress = 0f;
                Problem = "No room to manoeuvre here";
                Pause("Hafvisir paused: no room to manoeuvre here. Steer to wider water and engage again");
                _assist = false;
                return;
            }

            float room = Room(grid, pos, forward, hull, 70f);
            float reverseRoom = Room(grid, pos, -forward, hull, 50f);
            // Without a float collider, the ship is taken as 2.5 m half beam and a half length of
            // hull clearance minus 3 m.
            float halfBeam = ship.m_floatCollider != null ? ship.m_floatCollider.size.x * 0.5f : 2.5f;
            float halfLength = ship.m_floatCollider != null ? ship.m_floatCollider.size.z * 0.5f : hull - 3f;

            Bridges.Tick(ship, Route, Progress, halfBeam, halfLength, dt);
            if (Bridges.Barred)
            {
                Problem = "A closed drawbridge is in the way";
                Pause("Hafvisir paused: a closed drawbridge is in the way and cannot be raised from here");
                return;
            }

            // Hulls over 20 m long get ray probes past the bow and stern when the grid shows under
            // 16 m of room, because the grid alone is coarse for them.
            bool longHull = halfLength > 10f;
            if (longHull && room < 16f)
                room = Mathf.Max(room, Probe(pos, forward, halfLength, halfBeam));
            if (longHull && reverseRoom < 16f)
                reverseRoom = Mathf.Max(reverseRoom, Probe(pos, -forward, halfLength, halfBeam));

            _backCooldown -= dt;
            // Backing starts only with a player at the helm, after the cooldown, nearly stopped,
            // pointing over 75 degrees off, with little room ahead and enough room astern.
            if (!_backing && haveHelm && _backCooldown <= 0f
                && Mathf.Abs(speed) < 3f && Mathf.Abs(angle) > 75f
                && room < hull + 28f)
            {
                if (reverseRoom > (longHull ? 10f : hull + 8f)) StartBacking();
            }

            if (_backing)
            {
                _backTimer += dt;
                _backStill = Mathf.Abs(speed) < 0.3f ? _backStill + dt : 0f;

                // Backing must last at least 3 s before facing the route or nearing the stern
                // clearance ends it.
                bool facingIt = Mathf.Abs(angle) < 35f && _backTimer > BackMinSeconds;
                bool atClearance = reverseRoom < (longHull ? 5f : hull + 2f) && _backTimer > BackMinSeconds;

                // After 5 s stuck while backing, marks the water astern at hull minus 2, plus 3
                // and plus 8 m as blocked, without keeping it.
                if (_backStill > 5f)
                    for (float d = hull - 2f; d <= hull + 8f; d += 5f)
                        WorldNav.MarkBlocked(pos - forward * d, false);

                // Any end of backing sets a 5 s cooldown and a 6 s stuck grace, then replans at
                // once.
                if (facingIt || atClearance || !haveHelm || _backTimer > BackMaxSeconds || _backStill > 5f)
                {
                    _backing = false;
                    _backCooldown = 5f;
                    _stuckTimer = -6f;
                    // A long hull keeps only 30% of its sternway, so it does not keep drifting
                    // astern.
                    if (longHull && speed < 0f)
                    {
                        Vector3 sv = ship.m_body.linearVelocity;
                        ship.m_body.linearVelocity = new Vector3(sv.x * 0.3f, sv.y, sv.z * 0.3f);
                    }
                    Replan(0f);
                }
                else
                {
                    ship.m_speed = Ship.Speed.Back;
                    float helm = longHull ? 0.65f : 1f;
                    // Going astern the rudder acts the other way, so the sign is flipped.
                    SetRudder(ship, angle > 0f ? -helm : helm, dt);
                    if (longHull && speed < -1f)
                        ship.m_body.AddForce(forward * (Mathf.Min(-1f - speed, 2f) * 2f * dt), ForceMode.VelocityChange);
                    PublishTick(dt, remaining);
                    return;
                }
            }

            // ---- how hard to go -----------------------------------------
            float ahead = clear;
            {
                // Takes the narrowest clearance along the route every 16 m, out to 9 s of travel
                // but at least 64 m.
                float reach = Mathf.Max(64f, Mathf.Abs(speed) * 9f);
                for (float d = 16f; d <= reach; d += 16f)
                {
                    Route.PointAt(Progress + d, out float x, out float z);
                    ahead = Mathf.Min(ahead, grid.ClearAt(x, z));
                }
            }
            // Target speed grows with clearance ahead and is capped by distance left, room ahead,
            // how far the terrain is loaded and any bridge. With 50 m clear, 100 m left, 70 m of
            // room and everything loaded: min(17, 11, 21, 70.4) gives 11 m/s.
            float approach = 6f + ahead * 0.22f;
            approach = Mathf.Min(approach, Mathf.Max(1.5f, remaining * 0.11f));
            approach = Mathf.Min(approach, Mathf.Max(5f, room * 0.3f));
            approach = Mathf.Min(approach, 8f + _loadedAhead * 0.26f);
            if (Bridges.Ahead < float.MaxValue)
                approach = Mathf.Min(approach, Mathf.Max(0f, (Bridges.Ahead - halfLength - 14f) * 0.3f));

            if (Mathf.Abs(angle) > 25f) approach = Mathf.Min(approach, 9f);

            // With no one at the helm, Half is the slowest forward setting used.
            Ship.Speed slow = haveHelm ? Ship.Speed.Slow : Ship.Speed.Half;
            Ship.Speed want = Ship.Speed.Full;
            if (Mathf.Abs(angle) > 30f || ahead < 36f || remaining < 90f || speed > approach * 1.15f)
                want = Ship.Speed.Half;
            bool openWater = clear >= 45f && room >= 55f;
            // && binds tighter than ||. The large-angle test applies only when openWater is false,
            // but being under 40 m from the end or well over the approach speed always gives slow.
            if (Mathf.Abs(angle) > 70f && !openWater || (remaining < 40f || speed > approach * 1.6f))
                want = slow;
            // When clearance ahead is below the hull, a long hull pointing roughly along the route
            // with 16 m of room keeps Half at a 3.5 m/s target. Other ships go slow.
            if (ahead < hull + 4f)
            {
                if (longHull && Mathf.Abs(angle) < 25f && room >= 16f)
                {
                    want = Ship.Speed.Half;
                    approach = Mathf.Min(approach, 3.5f);
                }
                else want = slow;
            }
            // Needed room grows with speed: at 8 m/s it is max(14, 24) minus half the hull.
            if (room < Mathf.Max(14f, speed * 3f) - hull * 0.5f) want = slow;
            if (speed > approach * 1.5f && speed > 12f) want = Ship.Speed.Stop;
            if (approach < 0.8f) want = Ship.Speed.Stop;
            ship.m_speed = want;

            // Steers toward the aim point, damped by the turn rate. With 20 degrees of error and
            // 15 degrees per second of yaw: 0.571 − 0.25 gives about 0.32.
            float rudder = Mathf.Clamp(angle / 35f - yawRate / 60f, -1f, 1f);
            if (want == Ship.Speed.Slow && longHull)
            {
                // A long hull at Slow is limited to 75% rudder, to 40% after 10 s of no progress,
                // and allowed full rudder with under 8 m of room.
                float commit = room < 8f ? 1f : _noProgress > 10f ? 0.4f : 0.75f;
                rudder = Mathf.Clamp(rudder, -commit, commit);
            }
            SetRudder(ship, rudder, dt);
            // Brakes toward the target speed by up to 4 × 0.9 = 3.6 m/s per second.
            if (speed > approach + 0.6f)
                ship.m_body.AddForce(-forward * (Mathf.Min(speed - approach, 4f) * 0.9f * dt), ForceMode.VelocityChange);
            SoftHull(ship, pos, speed, hull, dt);

            float power = Burning != null ? Burning.Power : 0f;
            float throttle = want == Ship.Speed.Full ? 1f : want == Ship.Speed.Half ? 0.5f : 0f;
            // Only fuel power above 1 adds thrust, scaled by the throttle, so Slow and Stop add
            // none. It ramps at 1.5 per second and is applied only while the hull is within 2 m of
            // the water level.
            float surplus = speed < approach ? Mathf.Max(0f, power - 1f) * throttle : 0f;
            _extraThrust = Mathf.MoveTowards(_extraThrust, surplus, dt * 1.5f);
            if (_extraThrust > 0.001f && pos.y < WorldNav.WaterLevel + 2f)
                ship.m_body.AddForce(forward * (_extraThrust * ship.m_sailForceFactor * ship.m_body.mass),
                                     ForceMode.Impulse);

            Trawl(ship, pos, speed, dt);

            if (Burning != null && speed > 2f) Fuels.Learn(Burning, speed, dt * 0.01f);

            // ---- stuck ---------------------------------------------------
            if (Mathf.Abs(speed) < 0.5f && Mathf.Abs(yawRate) < 2f) _stuckTimer += dt;
            else if (_stuckTimer > 0f) _stuckTimer = 0f;
            // Marks nine spots blocked, without keeping them: 3 distances ahead of the bow (hull
            // minus 2, plus 4, plus 10 m) times 3 side offsets (-6, 0, 6 m).
            if (_stuckTimer > StuckSeconds)
            {
                _stuckTimer = 0f;
                // The mark is where the bow is.
                for (float d = hull - 2f; d <= hull + 14f; d += 6f)
                    for (float s = -6f; s <= 6f; s += 6f)
                        WorldNav.MarkBlocked(pos + forward * d + Vector3.Cross(Vector3.up, forward) * s, false);
                if (haveHelm)
                {
                    StartBacking();
                    Notify("Hafvisir: reversing clear of an obstacle");
                }
                else Replan(0f);
            }

            PublishTick(dt, remaining);
        }

        /// <summary>
        /// Step for LoadedAhead, and the clearance below which Scan treats cells as tight and
        /// SoftHull ghosts small colliders.
        /// </summary>
        const float RoomToAvoid = 24f;

        private static float _loadedAhead = 240f;
        /// <summary>
        /// Walks the route in 24 m steps and returns the distance before the first point whose
        /// heightmap is not loaded. An unloaded first step gives 0. It returns max when everything
        /// to max, or to the route end, is loaded.
        /// </summary>
        private static float LoadedAhead(float max)
        {
            for (float d = RoomToAvoid; d <= max; d += RoomToAvoid)
            {
                if (Progress + d > Route.Length) break;
                Route.PointAt(Progress + d, out float x, out float z);
                if (!Heightmap.GetHeight(new Vector3(x, 0f, z), out _)) return d - RoomToAvoid;
            }
            return max;
        }

        private static void StartBacking()
        {
            _backing = true;
            _backTimer = 0f;
            _backStill = 0f;
            _extraThrust = 0f;
        }

        /// <summary>
        /// Walks from hull minus 3 m out along dir in 4 m steps, and returns the distance past that
        /// start to the first cell with zero clearance, or max if none.
        /// </summary>
        private static float Room(Nav.NavGrid grid, Vector3 pos, Vector3 dir, float hull, float max)
        {
            float margin = hull - 3f;
            for (float d = margin; d <= margin + max; d += 4f)
                if (grid.ClearAt(pos.x + dir.x * d, pos.z + dir.z * d) == 0f)
                    return d - margin;
            return max;
        }

        private static bool _assist;
        private static int _assistCount;
        private static Vector3 _assistPos;
        private static float _assistTime;
        private const float AssistAfter = 8f;
        private const float AssistMax = 30f;
        private const float GiveUpSeconds = 50f;        // no room and no water: let go

        // Eases the ship back onto the route and turns it along it, until it lies on the
        // course or the time is up.
        private static bool CastOff(Ship ship, Vector3 pos, float offset, float dt)
        {
            // Uses the route direction from 4 to 22 m ahead. When that is too short, as at the
            // route end, the assist stops.
            _assistTime += dt;
            Route.PointAt(Progress + 4f, out float nearX, out float nearZ);
            Route.PointAt(Mathf.Min(Route.Length, Progress + 22f), out float farX, out float farZ);
            Vector3 course = new Vector3(farX - nearX, 0f, farZ - nearZ);
            if (course.sqrMagnitude < 0.01f) return false;
            course.Normalize();

            GhostHull.Hold(ship, 1.5f);
            Rigidbody body = ship.m_body;
            Vector3 toRoute = new Vector3(nearX - pos.x, 0f, nearZ - pos.z);
            float gap = toRoute.magnitude;
            // Slides the body toward the route at up to 2.5 m/s and turns it toward the course at
            // 28 degrees per second. Horizontal velocity and yaw spin are zeroed so physics does
            // not fight the move.
            if (gap > 0.05f) body.position += toRoute / gap * Mathf.Min(gap, 2.5f * dt);

            Vector3 euler = body.rotation.eulerAngles;
            float heading = Quaternion.LookRotation(course, Vector3.up).eulerAngles.y;
            float yaw = Mathf.MoveTowardsAngle(euler.y, heading, 28f * dt);
            body.rotation = Quaternion.Euler(euler.x, yaw, euler.z);
            body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
            Vector3 spin = body.angularVelocity;
            spin.y = 0f;
            body.angularVelocity = spin;

            ship.m_speed = Ship.Speed.Stop;
            ship.m_rudderValue = 0f;
            ship.m_rudder = 0f;

            // The ship is on course when within 3 m of the route, within 10 degrees of its
            // heading, and on a cell with some clearance. offset is the value measured at the
            // start of this frame. It returns true to keep going until on course or 30 s pass.
            bool onCourse = offset < 3f && Mathf.Abs(Mathf.DeltaAngle(yaw, heading)) < 10f
                && WorldNav.Grid.ClearAt(pos.x, pos.z) > 0f;
            return !onCourse && _assistTime < AssistMax;
        }

        // Free water beyond the bow or stern of a long hull, read with rays down past the
        // waterline across its beam.
        private static float Probe(Vector3 pos, Vector3 dir, float halfLength, float halfBeam)
        {
            // Shares the lazily built mask with Scan.
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            float water = WorldNav.WaterLevel;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Checks three lanes (centre and ±80% of half beam) at 2, 5.5, 9, 12.5 and 16 m past
            // the hull end. Rays run from above the water to 1.6 m below it and skip small static
            // colliders. A hit at 5.5 m returns 3.5. No hit returns 16.
            for (float d = 2f; d <= 16f; d += 3.5f)
            {
                for (int s = -1; s <= 1; s++)
                {
                    Vector3 at = pos + dir * (halfLength + d) + side * (s * halfBeam * 0.8f);
                    at.y = water + MastHeight;
                    if (Obstructed(at, water - 1.6f, true)) return d - 2f;
                }
            }
            return 16f;
        }

        private static void SetRudder(Ship ship, float target, float dt)
        {
            // The rudder value moves toward the target at 1.5 times the ship's rudder speed (at
            // least 0.5) per second. m_rudder gets what is left to turn, clamped to ±1.
            float step = Mathf.Max(0.5f, ship.m_rudderSpeed) * 1.5f * dt;
            ship.m_rudderValue = Mathf.MoveTowards(ship.m_rudderValue, target, step);
            ship.m_rudder = Mathf.Clamp(target - ship.m_rudderValue, -1f, 1f);
        }

        private static float _trawled;
        private static float _baitNotice;

        private static void Trawl(Ship ship, Vector3 pos, float speed, float dt)
        {
            if (speed <= 0f) return;
            // Adds up forward distance and tries one catch per MetresPerFish metres (at least 50),
            // keeping the remainder. When the nets are missing or the container is open, that
            // stretch is used up with no catch.
            _trawled += speed * dt;
            float every = Mathf.Max(50f, Plugin.MetresPerFish.Value);
            if (_trawled < every) return;
            _trawled -= every;

            var container = ship.GetComponentInChildren<Container>();
            var inventory = container != null ? container.GetInventory() : null;
            if (!Modules.Has(inventory, Modules.NetsName) || container.IsInUse() || WorldGenerator.instance == null) return;

            bool noBait;
            GameObject caught = Modules.Catch(inventory, WorldGenerator.instance.GetBiome(pos), NetChance, out noBait);
            if (caught == null)
            {
                if (noBait && Time.time > _baitNotice && Player.m_localPlayer != null)
                {
                    // The no-bait message shows at most once every 180 s.
                    _baitNotice = Time.time + 180f;
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Nets: no bait aboard for these waters", 0, null, false);
                }
                return;
            }

            var player = Player.m_localPlayer;
            var drop = caught.GetComponent<ItemDrop>();
            if (player != null && drop != null)
                player.Message(MessageHud.MessageType.TopLeft,
                    "Nets: " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name), 1,
                    drop.m_itemData.GetIcon(), false);
        }

        private static bool BurnFuel(Ship ship, float dt)
        {
            float rate = 0f;
            // Burn rate by speed setting. Stop burns nothing.
            switch (ship.m_speed)
            {
                case Ship.Speed.Full: rate = 1f; break;
                case Ship.Speed.Half: rate = 0.6f; break;
                case Ship.Speed.Slow: rate = 0.3f; break;
                case Ship.Speed.Back: rate = 0.3f; break;
            }
            if (Burning != null)
                _burnLeft -= dt * rate / (Burning.Seconds * Modules.Stretch(Modules.Has(Hold(ship), Modules.RegulatorName)));
            if (_burnLeft > 0f) return true;

            var container = ship.GetComponentInChildren<Container>();
            var inventory = container != null ? container.GetInventory() : null;
            ItemDrop.ItemData item;
            Fuel next = Fuels.Next(inventory, out item);
            if (next == null)
            {
                _burnLeft = 0f;
                Burning = null;
                Pause("Hafvisir paused: out of fuel");
                return false;
            }
            // While the container is open, no item is taken, the burn stays at zero or below, and
            // Drive keeps going. A later frame draws the item.
            if (container.IsInUse()) return true;
            Burning = next;
            _burnLeft = 1f;
            inventory.RemoveItem(item, 1);
            return true;
        }

        private static void Arrive(Ship ship)
        {
            // Calls Bridges.Lower within 12 m of the ship before stopping.
            Bridges.Lower(ship.transform.position, 12f, true);
            ship.m_speed = Ship.Speed.Stop;
            ship.m_rudderValue = 0f;
            RestoreHull();
            SettleDown(ship);
            // The name is captured before the state is cleared. DestinationName itself is left
            // set.
            string name = DestinationName;
            Publish(PilotState.Idle);
            State = PilotState.Idle;
            Route = null;
            Notify(string.IsNullOrEmpty(name) ? "Arrived at destination" : "Arrived at " + name);
        }

        private static Ship _settleShip;
        private static float _settleUntil;

        private static void SettleDown(Ship ship)
        {
            _settleShip = ship;
            // Marks the ship for eight seconds of damping by Settle.
            _settleUntil = Time.time + 8f;
        }

        public static void Settle(Ship ship, float dt)
        {
            if (ship != _settleShip) return;
            // Damping ends when time runs out, sailing resumes, ownership is lost or the speed
            // setting leaves Stop.
            if (Time.time > _settleUntil || State == PilotState.Sailing || !ship.IsOwner() || ship.m_speed != Ship.Speed.Stop)
            {
                _settleShip = null;
                return;
            }
            Vector3 velocity = ship.m_body.linearVelocity;
            // Keeps 1 − 1.2·dt of horizontal velocity per call: about 0.98 per frame at 60 frames
            // per second.
            float keep = Mathf.Clamp01(1f - 1.2f * dt);
            ship.m_body.linearVelocity = new Vector3(velocity.x * keep, velocity.y, velocity.z * keep);
        }

        // Small obstacles the hull will ghost through.
        private const float SmallObstacle = 5f;
        /// <summary>
        /// Non-trigger colliders of _hullOwner, gathered once each time the ship changes.
        /// </summary>
        private static Collider[] _hullColliders;
        private static Ship _hullOwner;
        private static float _hullTimer;
        private static int _smallMask;

        /// <summary>
        /// Runs every 0.3 s. Colliders stay ghosted until destroyed or over hull plus 18 m away,
        /// and new ones are only taken within hull plus 8 m. The gap keeps an obstacle from
        /// switching back and forth at one distance.
        /// </summary>
        private static void SoftHull(Ship ship, Vector3 pos, float speed, float hull, float dt)
        {
            _hullTimer -= dt;
            if (_hullTimer > 0f) return;
            _hullTimer = 0.3f;

            if (_hullOwner != ship)
            {
                RestoreHull();
                _hullOwner = ship;
                var colliders = new List<Collider>();
                foreach (var collider in ship.GetComponentsInChildren<Collider>())
                    if (!collider.isTrigger) colliders.Add(collider);
                _hullColliders = colliders.ToArray();
            }
            if (_smallMask == 0)
                _smallMask = LayerMask.GetMask("static_solid", "Default", "Default_small");

            for (int i = Ghosted.Count - 1; i >= 0; i--)
            {
                var collider = Ghosted[i];
                if (collider != null && (collider.bounds.center - pos).sqrMagnitude < (hull + 18f) * (hull + 18f))
                    continue;
                Ignore(collider, false);
                Ghosted.RemoveAt(i);
            }

            bool slow = Mathf.Abs(speed) <= 5f;
            var grid = WorldNav.Grid;
            foreach (var collider in Physics.OverlapSphere(pos, hull + 8f, _smallMask, QueryTriggerInteraction.Ignore))
            {
                if (Ghosted.Contains(collider) || !Small(collider)) continue;
                Vector3 centre = collider.bounds.center;
                // Small obstacles are ghosted at 5 m/s or less, or where grid clearance is below
                // 24 m.
                if (slow || grid.ClearAt(centre.x, centre.z) < RoomToAvoid)
                {
                    Ignore(collider, true);
                    Ghosted.Add(collider);
                }
            }
        }

        private static bool Small(Collider collider)
        {
            // Small means static, not terrain, no side over 5 m, and not part of a Piece or
            // Heightmap.
            if (collider.attachedRigidbody != null || collider is TerrainCollider) return false;
            Vector3 size = collider.bounds.size;
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > SmallObstacle) return false;
            return collider.GetComponentInParent<Piece>() == null && collider.GetComponentInParent<Heightmap>() == null;
        }

        private static void Ignore(Collider obstacle, bool ignore)
        {
            // Sets or clears collision between every hull collider and the obstacle.
            if (obstacle == null || _hullColliders == null) return;
            foreach (var collider in _hullColliders)
                if (collider != null) Physics.IgnoreCollision(collider, obstacle, ignore);
        }

        private static void RestoreHull()
        {
            foreach (var collider in Ghosted) Ignore(collider, false);
            Ghosted.Clear();
        }

        // Reads the water around and ahead of the ship for what the grid does not know yet:
        // solid ground under the surface, sea monsters and other ships.
        private static void Scan(Ship ship, Vector3 pos, Vector3 forward, float range)
        {
            var grid = WorldNav.Grid;
            // The scan record is rebuilt whenever the grid size changes.
            if (_scanned == null || _scanned.Length != grid.Clear.Length) _scanned = new byte[grid.Clear.Length];
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            float water = WorldNav.WaterLevel;
            // Rays reach MinDepth below the water, so anything shallower than that counts as
            // solid.
            float floor = water - Plugin.MinDepth.Value;
            float hull = HullClearance(ship);
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            float cell = grid.Cell;
            int budget = ScanBudget;
            bool changed = false;

            // Covers from hull plus 34 m astern to the range ahead in steps of 0.75 of a cell.
            // Half width is hull plus 34 m close in, then widens as 14 + 0.4 × distance: 54 m at
            // 100 m ahead.
            for (float along = -(hull + 34f); along <= range && budget > 0; along += cell * 0.75f)
            {
                float width = along < hull + 34f ? hull + 34f : 14f + along * 0.4f;
                for (float across = -width; across <= width && budget > 0; across += cell * 0.75f)
                {
                    // Skips the ship's own footprint so its hull is not marked.
                    if (Mathf.Abs(along) < hull - 2f && Mathf.Abs(across) < 5f) continue;
                    Vector3 at = pos + forward * along + side * across;
                    int index = grid.Index(at.x, at.z);
                    byte pass = (byte)(along <= 40f ? 2 : 1);
                    if (_scanned[index] >= pass || grid.Clear[index] == 0) continue;

                    float cx = grid.CellX(index % grid.Size);
                    float cz = grid.CellZ(index / grid.Size);
                    // Cells with unloaded terrain are skipped without being recorded, so a later
                    // scan tries them again.
                    if (!Heightmap.GetHeight(new Vector3(cx, 0f, cz), out _)) continue;
                    _scanned[index] = pass;

                    for (int probe = 0; probe < 5; probe++)
                    {
                        // Probe 0 is the cell centre. Probes 1 to 4 are the corners at ±2.5 m:
                        // (-,-), (-,+), (+,-), (+,+).
                        float dx = probe == 0 ? 0f : probe <= 2 ? -2.5f : 2.5f;
                        float dz = probe == 0 ? 0f : probe % 2 == 1 ? -2.5f : 2.5f;
                        budget--;
                        // Where clearance is under 24 m, small colliders do not count as
                        // obstacles.
                        if (Obstructed(new Vector3(cx + dx, water + MastHeight, cz + dz), floor, grid.Clear[index] < RoomToAvoid))
                        {
                            changed |= WorldNav.MarkBlocked(new Vector3(cx, 0f, cz), true);
                            break;
                        }
                    }
                }
            }

            _slowScanTimer -= ScanInterval;
            if (_slowScanTimer <= 0f)
            {
                _slowScanTimer = 2f;
                // Leviathans within 250 m block a 32 m disc that is kept. Other ships within 200 m
                // block a disc of their hull clearance that is not kept.
                foreach (var leviathan in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
                {
                    Vector3 at = leviathan.transform.position;
                    if ((at - pos).sqrMagnitude > 250f * 250f) continue;
                    changed |= MarkDisc(at, 32f, cell, true);
                }
                foreach (Ship other in Ship.Instances)
                {
                    if (other == null || other == ship) continue;
                    Vector3 at = other.transform.position;
                    if ((at - pos).sqrMagnitude > 200f * 200f) continue;
                    changed |= MarkDisc(at, HullClearance(other), cell, false);
                }
            }

            // Replans only when something changed and the next 300 m of route passes a cell with
            // less clearance than the hull.
            if (changed && CourseObstructed(grid, hull)) _replanQueued = true;
        }

        private static bool MarkDisc(Vector3 centre, float radius, float cell, bool persist)
        {
            bool changed = false;
            // Steps a square by whole cells and keeps offsets inside the radius. The result is
            // true if any mark changed the grid.
            for (float x = -radius; x <= radius; x += cell)
                for (float z = -radius; z <= radius; z += cell)
                    if (x * x + z * z <= radius * radius)
                        changed |= WorldNav.MarkBlocked(new Vector3(centre.x + x, 0f, centre.z + z), persist);
            return changed;
        }

        private static bool Obstructed(Vector3 origin, float limit, bool tight)
        {
            // Any hit counts except bodies with a Rigidbody but no Leviathan, small static
            // colliders when tight, and colliders BridgePass.Covers accepts.
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, origin.y - limit, _solidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = Hits[i].collider;
                Rigidbody body = collider.attachedRigidbody;
                if (body != null)
                {
                    if (body.GetComponent<Leviathan>() != null) return true;
                }
                else if ((!tight || !Small(collider)) && !BridgePass.Covers(collider))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CourseObstructed(Nav.NavGrid grid, float hull)
        {
            // Checks the route ahead cell by cell, out to 300 m or the route end.
            for (float d = 0f; d <= 300f; d += grid.Cell)
            {
                if (Progress + d > Route.Length) break;
                Route.PointAt(Progress + d, out float x, out float z);
                if (grid.ClearAt(x, z) < hull) return true;
            }
            return false;
        }

        private static void Replan(float cooldown)
        {
            if (_ship == null) return;
            _replanQueued = false;
            // Blocks further queued replans until the cooldown has passed.
            _replanAt = Time.time + cooldown;
            var ship = _ship;
            Planning = true;
            WorldNav.RequestRoute(ship.transform.position, Destination, HullClearance(ship), false, (route, failure) =>
            {
                Planning = false;
                // A course cleared or finished while the request was out stays cleared.
                if (State == PilotState.Idle) return;
                if (route == null)
                {
                    // Replans always happen aboard, so failures use the aboard wording. Only a
                    // sailing ship is paused.
                    Problem = Explain(failure, true);
                    if (State == PilotState.Sailing) Pause(Problem);
                    return;
                }
                Problem = null;
                Route = route;
                Progress = 0f;
                // Any heading error under 160 degrees then resets the mark on the next frame.
                _markError = 180f;
                Warning = Tightness(route, ship);
            });
        }

        private static void PublishTick(float dt, float remaining)
        {
            // Writes the sailing state and remaining distance to the ZDO at most once a second.
            _zdoTimer -= dt;
            if (_zdoTimer > 0f) return;
            _zdoTimer = 1f;
            ZDO zdo = _ship.m_nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(StateKey, (int)PilotState.Sailing, false);
            zdo.Set(RemainingKey, remaining);
        }

        private static void Publish(PilotState state)
        {
            // Writes only when this peer owns a valid network view of the ship.
            if (_ship == null || _ship.m_nview == null || !_ship.m_nview.IsValid() || !_ship.m_nview.IsOwner()) return;
            _ship.m_nview.GetZDO().Set(StateKey, (int)state, false);
        }

        private static void Notify(string text)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }
    }
}
