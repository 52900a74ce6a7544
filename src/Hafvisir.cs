using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

#pragma warning disable CS1591

namespace Hafvisir
{
    /// The maths and the record format, shared by client and server.
    internal static class Fleet
    {
        public const string BeaconPrefab = "HafvisirBeacon";
        public const string BeaconName = "Hafvisir Beacon";

        // Debugging: when set, the server writes the motion state but lets nothing drive the ship.
        public static bool DevNoDrive = false;

        public static float TowSpeed(string shipPrefab)
        {
            // Towing uses the first fuel's unmanned speed times the setting, kept within 0.1 to 2.
            return UnmannedSpeed(Fuels.All[0], shipPrefab) * Mathf.Clamp(Plugin.TowSpeed.Value, 0.1f, 2f);
        }

        public static readonly int StateKey = "hafvisir_voyage".GetStableHashCode();
        public static readonly int NameKey = "hafvisir_name".GetStableHashCode();
        public static readonly int RouteKey = "hafvisir_route".GetStableHashCode();
        public static readonly int DepartKey = "hafvisir_depart".GetStableHashCode();
        public static readonly int SpeedKey = "hafvisir_speed".GetStableHashCode();
        public static readonly int StopAtKey = "hafvisir_stopat".GetStableHashCode();
        public static readonly int EndKey = "hafvisir_end".GetStableHashCode();
        public static readonly int RoundKey = "hafvisir_round".GetStableHashCode();
        public static readonly int DestNameKey = "hafvisir_dest".GetStableHashCode();
        public static readonly int ChargeKey = "hafvisir_charge".GetStableHashCode();

        public static double Now { get { return ZNet.instance.GetTimeSeconds(); } }

        public static VoyageState State(ZDO zdo) { return (VoyageState)zdo.GetInt(StateKey, 0); }

        public static bool Moving(VoyageState state)
        {
            return state == VoyageState.Underway || state == VoyageState.Towed;
        }

        public static bool Moving(Ship ship)
        {
            ZDO zdo = ship != null && ship.m_nview != null && ship.m_nview.IsValid() ? ship.m_nview.GetZDO() : null;
            return zdo != null && Moving(State(zdo));
        }

        public static bool Stranded(Ship ship)
        {
            ZDO zdo = ship != null && ship.m_nview != null && ship.m_nview.IsValid() ? ship.m_nview.GetZDO() : null;
            if (zdo == null) { return false; }
            VoyageState state = State(zdo);
            return state == VoyageState.Adrift || state == VoyageState.Cursed;
        }

        public static void Write(ZDO zdo, Action<ZDO> change)
        {
            bool taken = !zdo.IsOwner();
            if (taken) { zdo.SetOwner(ZDOMan.GetSessionID()); }
            change(zdo);
            if (!taken) { return; }
            // A pushed-up revision makes this write count as newer than the copies other peers
            // hold. Ownership taken here is not handed back.
            zdo.DataRevision += 20000;
            if (!ZNet.instance.IsServer()) { ZDOMan.instance.ClientChanged(zdo.m_uid); }
        }

        public static Inventory Hold(ZDO zdo, out Action save)
        {
            save = null;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                Container container = view.GetComponentInChildren<Container>();
                if (container == null) { return null; }
                // The dedicated server reads this container as empty until a client has opened it
                // once, so the bytes in the record are what are authoritative there.
                Inventory live = container.GetInventory();
                byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
                // A live container with items wins. So does an empty one when the record holds
                // eight bytes or fewer, which is treated as holding nothing. Otherwise the record
                // is read as below.
                if (live.NrOfItems() > 0 || bytes == null || bytes.Length <= 8)
                {
                    save = delegate { live.Changed(); };
                    return live;
                }
            }

            GameObject shipPrefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container template = shipPrefab != null ? shipPrefab.GetComponentInChildren<Container>(true) : null;
            if (template == null) { return null; }

            // This inventory is detached from any container, so nothing in it is kept until `save`
            // writes it back into the record.
            Inventory stored = new Inventory("hold", null, template.m_width, template.m_height);
            byte[] loaded = zdo.GetByteArray(ZDOVars.s_items);
            if (loaded != null && loaded.Length != 0) { stored.Load(new ZPackage(loaded)); }
            save = delegate
            {
                ZPackage package = new ZPackage();
                stored.Save(package);
                zdo.Set(ZDOVars.s_items, package.GetArray());
            };
            return stored;
        }

        /// True while a player is standing on the deck rather than in the water beside the ship.
        public static bool OnDeck(Ship ship)
        {
            // Players more than 0.6 m below the ship's origin count as in the water.
            float deck = ship.transform.position.y - 0.6f;
            foreach (Player player in ship.m_players)
            {
                if (player != null && player.transform.position.y > deck) { return true; }
            }
            return false;
        }

        public static string Kind(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null ? prefab.name : "";
        }

        // How far the draw line sits from the ship's centre.
        public static float HullClearance(string shipPrefab)
        {
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(shipPrefab)
                ? ZNetScene.instance.GetPrefab(shipPrefab) : null;
            return HullClearance(prefab != null ? prefab.GetComponent<Ship>() : null);
        }

        public static float HullClearance(Ship ship)
        {
            // Half the float collider's length plus 3 m, kept within 8 to 24 m. A 20 m hull gives
            // 13 m. 12 m is used when the ship is unknown.
            return ship == null || ship.m_floatCollider == null
                ? 12f : Mathf.Clamp(ship.m_floatCollider.size.z * 0.5f + 3f, 8f, 24f);
        }

        /// Where a new ship should stop when a harbour already has boats in it, so two ships
        /// cannot be sent into one space. The open water cell nearest the chosen spot wins, unless
        /// its hull would come within two metres of a ship already there; failing that, the cell
        /// with the most room is taken.
        public static Vector3 Berth(Hafvisir.Nav.NavGrid grid, Vector3 centre, float radius, float hull,
            List<KeyValuePair<Vector3, float>> taken)
        {
            Vector3 best = centre;
            float bestScore = float.MaxValue;
            for (float dx = -radius; dx <= radius; dx += grid.Cell)
            {
                for (float dz = -radius; dz <= radius; dz += grid.Cell)
                {
                    float away = dx * dx + dz * dz;
                    if (away > radius * radius) { continue; }
                    int node = grid.Index(centre.x + dx, centre.z + dz);
                    if (grid.Clear[node] < 8) { continue; }
                    // The exact centre keeps its own coordinates. Every other offset snaps to the
                    // middle of its grid cell.
                    float x = dx == 0f && dz == 0f ? centre.x : grid.CellX(node % grid.Size);
                    float z = dx == 0f && dz == 0f ? centre.z : grid.CellZ(node / grid.Size);

                    float gap = float.MaxValue;
                    foreach (KeyValuePair<Vector3, float> boat in taken)
                    {
                        float ox = boat.Key.x - x, oz = boat.Key.z - z;
                        // Example: a boat 25 m away with a clearance of 10, against a hull of 10,
                        // leaves a gap of 5, which is enough.
                        gap = Mathf.Min(gap, Mathf.Sqrt(ox * ox + oz * oz) - hull - boat.Value);
                    }
                    // A cell that fits scores by its distance from the centre, which is below the
                    // 10000 that any crowded cell scores, so any cell that fits beats every cell
                    // that does not. Among crowded cells, more room gives a lower score. With no
                    // boats in the list the gap stays at MaxValue and the nearest clear cell wins.
                    // If no cell is clear, the centre is returned with y set to 0.
                    float score = gap >= 2f ? Mathf.Sqrt(away) : 10000f - gap;
                    if (score >= bestScore) { continue; }
                    bestScore = score;
                    best = new Vector3(x, 0f, z);
                }
            }
            return best;
        }

        public static void Cancel(ZDO zdo, string why, bool neverMoved = false)
        {
            VoyageState was = State(zdo);
            if (!Moving(was)) { return; }
            string name = ShipName(zdo);
            Write(zdo, delegate(ZDO z)
            {
                // A voyage that never started under way has nothing to refund against and
                // nothing in its nets.
                float travelled = neverMoved ? 0f : Travelled(z);
                // Only a voyage under way carries a charge and nets. A tow has neither.
                if (was == VoyageState.Underway) { Refund(z, travelled); Catch(z, travelled); }
                z.Set(StopAtKey, travelled);
                z.Set(StateKey, (int)VoyageState.Anchored);
            });
            Plugin.Log.LogInfo(name + " stopped: " + why);
            Net.NoticeAll(name + " stopped: " + why);
        }

        /// What the fishing nets have brought up by the time the hull stops. One sample per
        /// `MetresPerFish` of water the nets had actually travelled, from the same seed each
        /// time, so a ship cancelled a few metres earlier comes to exactly the fish it had
        /// earned rather than rolling again.
        private static int Catch(ZDO zdo, float sailed)
        {
            Hafvisir.Nav.Route route = RouteOf(zdo);
            if (route == null || WorldGenerator.instance == null || ObjectDB.instance == null) { return 0; }
            Action save;
            Inventory hold = Hold(zdo, out save);
            if (!Modules.Has(hold, Modules.NetsName)) { return 0; }

            float every = Mathf.Max(50f, Plugin.MetresPerFish.Value);
            // The seed depends only on the ship and its departure time, so every call for one
            // voyage draws the same sequence.
            System.Random luck = new System.Random(zdo.m_uid.GetHashCode() ^ (int)zdo.GetLong(DepartKey, 0));
            int caught = 0;
            // One roll per whole `every` metres. With 200 m per fish and 650 m sailed, rolls are
            // made at 200, 400 and 600. Nothing is rolled beyond the end of the course.
            for (float d = every; d <= Mathf.Min(sailed, route.Length); d += every)
            {
                float x, z;
                route.PointAt(d, out x, out z);
                if (Modules.Catch(hold, WorldGenerator.instance.GetBiome(new Vector3(x, 0f, z)), luck, out _)
                    != null) { caught++; }
            }
            if (caught > 0) { save(); }
            return caught;
        }

        /// A spent load comes back as whole items, in charge order, for what lies beyond the
        /// metres gone. The hold is left alone if no item survives.
        private static void Refund(ZDO zdo, float sailed)
        {
            string spent = zdo.GetString(ChargeKey, "");
            if (string.IsNullOrEmpty(spent)) { return; }
            // The charge is cleared before the hold is read, so a second call finds nothing to
            // refund.
            zdo.Set(ChargeKey, "");

            Action save;
            Inventory hold = Hold(zdo, out save);
            if (hold == null || ObjectDB.instance == null) { return; }
            Fuels.ResolveAll();

            // The discount is reapplied, because it is a property of what is in the hold now.
            string kind = Kind(zdo);
            float coverage = 0f;
            bool gave = false;
            foreach (string charge in spent.Split(';'))
            {
                string[] parts = charge.Split(':');
                int index, count;
                if (parts.Length != 2 || !int.TryParse(parts[0], out index) || !int.TryParse(parts[1], out count)
                    || index < 0 || index >= Fuels.All.Count) { continue; }
                Fuel fuel = Fuels.All[index];
                float own = MetresPerItem(fuel, kind, Modules.Has(hold, Modules.RegulatorName));
                int given = 0;
                // Items are spent in charge order, and one comes back only if the metres covered
                // before it already reach the distance sailed, so an item that was started is used
                // up. With "0:3", 100 m per item and 150 m sailed, only the third item is
                // returned.
                for (int i = 0; i < count; i++) { if (coverage >= sailed) { given++; } coverage += own; }
                GameObject item = given > 0 ? ObjectDB.instance.GetItemPrefab(fuel.Prefab) : null;
                if (item != null && hold.AddItem(item, given)) { gave = true; }
            }
            if (gave) { save(); }
        }

        /// How far one item carries a ship.
        public static float MetresPerItem(Fuel fuel, string shipPrefab, bool regulated)
        {
            return UnmannedSpeed(fuel, shipPrefab) * fuel.Seconds * Modules.Stretch(regulated);
        }

        public static float UnmannedSpeed(Fuel fuel, string shipPrefab)
        {
            return fuel.BaseCruise * (shipPrefab == "Karve"
                ? Mathf.Clamp(Plugin.KarveSpeed.Value, 0.1f, 2f) : 1f);
        }

        public static byte[] Encode(Hafvisir.Nav.Route route)
        {
            // Eight bytes per point, x then z, each as a 4-byte float in the machine's byte order.
            byte[] bytes = new byte[route.Count * 8];
            for (int i = 0; i < route.Count; i++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(route.X[i]), 0, bytes, i * 8, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(route.Z[i]), 0, bytes, i * 8 + 4, 4);
            }
            return bytes;
        }

        public static Hafvisir.Nav.Route Decode(byte[] bytes)
        {
            // At least two points are needed. A trailing partial point is ignored.
            if (bytes == null || bytes.Length < 16) { return null; }
            var xs = new List<float>();
            var zs = new List<float>();
            for (int i = 0; i + 8 <= bytes.Length; i += 8)
            {
                xs.Add(BitConverter.ToSingle(bytes, i));
                zs.Add(BitConverter.ToSingle(bytes, i + 4));
            }
            return new Hafvisir.Nav.Route(xs, zs);
        }

        /// A stretch of a course, cut between two distances along it, optionally reversed.
        public static Hafvisir.Nav.Route Slice(Hafvisir.Nav.Route route, float from, float to, bool reverse)
        {
            var xs = new List<float>();
            var zs = new List<float>();
            float x, z;
            route.PointAt(from, out x, out z);
            xs.Add(x); zs.Add(z);
            for (int i = 0; i < route.Count; i++)
            {
                // Only points strictly between the two distances are kept. The ends are
                // interpolated points.
                if (route.Dist[i] <= from || route.Dist[i] >= to) { continue; }
                xs.Add(route.X[i]);
                zs.Add(route.Z[i]);
            }
            route.PointAt(to, out x, out z);
            xs.Add(x); zs.Add(z);
            if (reverse) { xs.Reverse(); zs.Reverse(); }
            return new Hafvisir.Nav.Route(xs, zs);
        }

        // Each client reads the course once per voyage rather than once per physics step.
        private static readonly Dictionary<ZDOID, KeyValuePair<long, Hafvisir.Nav.Route>> RouteCache =
            new Dictionary<ZDOID, KeyValuePair<long, Hafvisir.Nav.Route>>();

        public static Hafvisir.Nav.Route RouteOf(ZDO zdo)
        {
            long depart = zdo.GetLong(DepartKey, 0);
            KeyValuePair<long, Hafvisir.Nav.Route> cached;
            // The cached course is kept while the departure time is unchanged, and a new departure
            // reads it again. A course that failed to decode is cached too.
            if (RouteCache.TryGetValue(zdo.m_uid, out cached) && cached.Key == depart) { return cached.Value; }
            Hafvisir.Nav.Route route = Decode(zdo.GetByteArray(RouteKey));
            RouteCache[zdo.m_uid] = new KeyValuePair<long, Hafvisir.Nav.Route>(depart, route);
            return route;
        }

        /// How far along the course the ship has got, from one number that travels with it.
        public static float Travelled(ZDO zdo)
        {
            // Once stopped, StopAt holds the distance at which the ship came to rest.
            if (!Moving(State(zdo))) { return zdo.GetFloat(StopAtKey, 0); }
            // The departure time is stored in milliseconds. Example: departed 30 s ago at 5 m/s
            // with a stop at 400 m gives 150 m. Elapsed time below zero counts as zero.
            double t = Now - zdo.GetLong(DepartKey, 0) / 1000.0;
            return Mathf.Min(zdo.GetFloat(StopAtKey, 0),
                (float)(Math.Max(0.0, t) * zdo.GetFloat(SpeedKey, 0)));
        }

        /// Where the ship is now, and whether it has reached the end of this stretch.
        public static bool Sample(ZDO zdo, out Vector3 position, out Vector3 heading, out bool finished)
        {
            position = heading = Vector3.zero;
            finished = false;
            Hafvisir.Nav.Route route = RouteOf(zdo);
            if (route == null) { return false; }
            float d = Travelled(zdo);
            float x, z;
            route.PointAt(d, out x, out z);
            float aheadX, aheadZ;
            // The heading looks 12 m ahead. At the very end the point ahead is the point itself,
            // so it looks 12 m back instead.
            route.PointAt(Mathf.Min(route.Length, d + 12f), out aheadX, out aheadZ);
            position = new Vector3(x, 0f, z);
            heading = new Vector3(aheadX - x, 0f, aheadZ - z);
            if (heading.sqrMagnitude < 0.01f)
            {
                float behindX, behindZ;
                route.PointAt(Mathf.Max(0f, d - 12f), out behindX, out behindZ);
                heading = new Vector3(x - behindX, 0f, z - behindZ);
            }
            heading.Normalize();
            // A tolerance of one centimetre, so float rounding cannot keep a ship from finishing.
            finished = d >= zdo.GetFloat(StopAtKey, 0) - 0.01f;
            return true;
        }

        public static void Finish(ZDO zdo)
        {
            VoyageState was = State(zdo);
            if (!Moving(was)) { return; }
            // The end state is read before the write, and the catch is made over the full stretch.
            // The charge is cleared without a refund because the run was completed.
            VoyageState end = (VoyageState)zdo.GetInt(EndKey, 0);
            int fish = 0;
            Write(zdo, delegate(ZDO z)
            {
                if (was == VoyageState.Underway) { fish = Catch(z, z.GetFloat(StopAtKey, 0)); }
                z.Set(ChargeKey, "");
                z.Set(StateKey, (int)end);
            });
            string name = ShipName(zdo);
            string destination = zdo.GetString(DestNameKey, "");
            if (string.IsNullOrEmpty(destination)) { destination = "its destination"; }
            switch (end)
            {
                case VoyageState.Adrift:
                    Net.NoticeAll(name + " ran out of fuel and stopped"); break;
                case VoyageState.Cursed:
                    Net.Announce("Aegir's Curse");
                    Net.NoticeAll(name + " was stopped by Aegir's Curse");
                    break;
                default:
                    Net.NoticeAll(was == VoyageState.Towed
                        ? name + " was towed back"
                        : name + " has arrived at " + destination +
                            (fish > 0 ? string.Format(" with {0} fish in its nets", fish) : ""));
                    break;
            }
        }

        public static string ShipName(ZDO zdo)
        {
            string custom = zdo.GetString(NameKey, "");
            if (!string.IsNullOrEmpty(custom)) { return custom; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return (piece != null && Localization.instance != null
                ? Localization.instance.Localize(piece.m_name) : "Ship")
                + " " + (Math.Abs(zdo.m_uid.GetHashCode()) % 900 + 100);
        }

        /// Moves the ship along its course while this client owns it.
        public static void DriveInstance(Ship ship)
        {
            ZNetView view = ship.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            VoyageState state = State(zdo);

            if (state == VoyageState.Anchored || state == VoyageState.Adrift || state == VoyageState.Cursed)
            {
                // "Anchored" means stopped wherever it was, so the hull is brought to a stand
                // here rather than carrying on as the game would along its default heading.
                if (!ship.HaveControllingPlayer())
                {
                    // The sail set while under way is furled, or the hull would sail on.
                    ship.m_speed = Ship.Speed.Stop;
                    Vector3 drift = ship.m_body.linearVelocity;
                    // At a 0.02 s step the damping is 0.96 a step. Only horizontal drift is
                    // damped, and vertical motion is left to the water.
                    float damp = Mathf.Clamp01(1f - 2f * Time.fixedDeltaTime);
                    ship.m_body.linearVelocity = new Vector3(drift.x * damp, drift.y, drift.z * damp);
                }
                return;
            }
            if (!Moving(state)) { return; }

            GhostHull.Ensure(ship);
            GhostHull ghost = ship.GetComponent<GhostHull>();
            ghost.CrewSeconds = OnDeck(ship) ? ghost.CrewSeconds + Time.fixedDeltaTime : 0f;
            // A player must stay on deck for more than a second before the voyage is cancelled, so
            // brief contact does not stop it.
            if (ghost.CrewSeconds > 1f)
            {
                Cancel(zdo, "a player came aboard");
                ship.m_speed = Ship.Speed.Stop;
                return;
            }
            if (DevNoDrive) { return; }

            Vector3 at, heading;
            bool finished;
            // The client owns the record here, so the state is set directly.
            if (!Sample(zdo, out at, out heading, out finished)) { zdo.Set(StateKey, (int)VoyageState.Anchored); return; }

            Rigidbody body = ship.m_body;
            Vector3 held = body.position;
            Vector3 wanted = new Vector3(at.x, held.y, at.z);
            Vector3 slip = wanted - held;
            // A gap of more than 60 m is jumped at once. Smaller gaps close by dt × 4 per step,
            // which is 8% at a 0.02 s step, so the hull eases back onto the course.
            body.position = slip.magnitude > 60f
                ? wanted : held + slip * Mathf.Min(1f, Time.fixedDeltaTime * 4f);

            float speed = zdo.GetFloat(SpeedKey, 0);
            Vector3 velocity = heading * speed;
            velocity.y = body.linearVelocity.y;
            body.linearVelocity = velocity;
            if (heading.sqrMagnitude > 0.5f)
            {
                Quaternion wantedYaw = Quaternion.LookRotation(heading, Vector3.up);
                Vector3 euler = body.rotation.eulerAngles;
                // The hull turns at most 40° a second about the vertical, and pitch and roll are
                // left to the water.
                float yaw = Mathf.MoveTowardsAngle(euler.y, wantedYaw.eulerAngles.y,
                    40f * Time.fixedDeltaTime);
                body.rotation = Quaternion.Euler(euler.x, yaw, euler.z);
            }
            Vector3 turning = body.angularVelocity;
            // Vertical spin is zeroed so physics cannot turn the hull off its set yaw.
            turning.y = 0f;
            body.angularVelocity = turning;

            if (finished)
            {
                body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
                ship.m_speed = Ship.Speed.Stop;
                ship.m_rudderValue = 0f;
                Finish(zdo);
            }
        }
    }

    /// A snapshot of one ship, for the fleet window.
    internal sealed class ShipInfo
    {
        public ZDOID Id;
        public string Name;
        public string Prefab;
        public Vector3 Position;
        public float Yaw;
        public VoyageState State;
        public string Destination;
        public float Remaining;
        public float Speed;
        public int[] Fuel;
        public readonly List<KeyValuePair<string, int>> Hold = new List<KeyValuePair<string, int>>();
        public int Cargo;
        public int NextFuel = -1;
        /// The drawn course, for the chart in the window.
        public Hafvisir.Nav.Route Route;
        public float Sailed;
        /// True where a player is standing on deck.
        public bool Crewed;
    }

    /// Messages between the dedicated server's fleet and the clients that own the UI.
    internal static class Net
    {
        private const string Cmd = "Hafvisir_Cmd";
        private const string FleetData = "Hafvisir_Fleet";
        private const string Subscribe = "Hafvisir_Sub";
        private const string AnnounceRpc = "Hafvisir_Announce";
        private const string NoticeRpc = "Hafvisir_Notice";
        private static ZRoutedRpc _registered;

        public static bool Hosting { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Handlers are registered once per RPC instance. A new instance, as in a new session,
            // gets them again.
            if (rpc == null || rpc == _registered) { return; }
            _registered = rpc;
            HarborBook.Register(rpc);
            // Commands and subscriptions are handled only by the host.
            rpc.Register<ZPackage>(Cmd, delegate(long sender, ZPackage pkg) { if (Hosting) { FleetService.Handle(sender, pkg); } });
            rpc.Register<ZPackage>(FleetData, delegate(long sender, ZPackage pkg) { FleetClient.Receive(pkg); });
            rpc.Register(Subscribe, delegate(long sender) { if (Hosting) { FleetService.Subscribed(sender); } });
            rpc.Register<string>(AnnounceRpc, delegate(long sender, string text)
            {
                if (MessageHud.instance != null) { MessageHud.instance.ShowBiomeFoundMsg(text, true); }
            });
            rpc.Register<string>(NoticeRpc, delegate(long sender, string text)
            {
                if (Player.m_localPlayer != null) { Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text); }
                FleetWindow.Notice(text);
            });
        }

        public static void Send(ZPackage command)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Cmd, command);
        }

        public static void SendSubscribe()
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Subscribe);
        }

        public static void SendFleet(long peer, ZPackage data)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, FleetData, data);
        }

        public static void Announce(string text)
        {
            // Peer 0 sends to everyone.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, AnnounceRpc, text);
        }

        public static void NoticeAll(string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, NoticeRpc, text);
        }

        public static void Notice(long peer, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, text);
        }
    }

    /// Lets a hull under way pass through the solid world by moving its colliders to a spare layer.
    internal sealed class GhostHull : MonoBehaviour
    {
        /// A spare collision layer taken over for hulls under way. It copies the collisions of
        /// `vehicle` but ignores the solid world, so the hull passes through obstacles in the water.
        private static int _layer = -2;

        private static readonly string[] SolidWorld =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "vehicle",
        };
        private static int _solid;

        private Ship _ship;
        private Collider[] _own;
        private int[] _was;
        private float _holdUntil;
        private float _timer;
        private bool _applied;

        public float CrewSeconds;

        public static void Ensure(Ship ship)
        {
            if (ship.GetComponent<GhostHull>() == null) { ship.gameObject.AddComponent<GhostHull>(); }
        }

        /// Keeps the hull ghosted for at least the given number of seconds.
        public static void Hold(Ship ship, float seconds)
        {
            GhostHull ghost = ship.GetComponent<GhostHull>();
            if (ghost == null) { ghost = ship.gameObject.AddComponent<GhostHull>(); }
            ghost._holdUntil = Mathf.Max(ghost._holdUntil, Time.time + seconds);
        }

        private static int Layer()
        {
            // -2 means the layer has not been looked for yet, and -1 means none was found.
            if (_layer != -2) { return _layer; }
            // Any spare slot may already be in use by another mod, so the free bits and the
            // collision answers are read rather than assumed, and the answers are copied from
            // `vehicle` so the prefabs' own layer sets keep deciding everything else.
            _layer = -1;
            int vehicle = LayerMask.NameToLayer("vehicle");
            // Slots are searched from 31 down to 8, and the first one without a name is taken.
            for (int i = 31; i >= 8 && _layer < 0; i--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { _layer = i; }
            }
            if (_layer < 0 || vehicle < 0)
            {
                _layer = -1;
                Plugin.Log.LogWarning("No spare collision layer: ships will not pass through obstacles.");
                return _layer;
            }
            for (int i = 0; i < 32; i++)
            {
                Physics.IgnoreLayerCollision(_layer, i, Physics.GetIgnoreLayerCollision(vehicle, i));
            }
            foreach (string name in SolidWorld)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) { Physics.IgnoreLayerCollision(_layer, layer, true); }
            }
            // Ghost hulls are built from child pieces with colliders of their own, which would
            // otherwise stop against one another the way real hulls do.
            Physics.IgnoreLayerCollision(_layer, _layer, true);
            // This mask leaves out terrain and non-solid pieces, so only these layers can keep a
            // hull ghosted.
            _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "vehicle");
            Plugin.Log.LogInfo("Pass-through hulls use collision layer " + _layer);
            return _layer;
        }

        /// Adds the spare layer to every mask field of the type that already includes `vehicle`,
        /// so whatever looks for ships still finds a ghosted hull.
        public static void TeachMasks(object target, Type type)
        {
            int layer = Layer();
            int vehicle = LayerMask.NameToLayer("vehicle");
            if (layer < 0 || vehicle < 0) { return; }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (field.IsLiteral) { continue; }
                if (!field.IsStatic && target == null) { continue; }
                if (field.FieldType == typeof(int)
                    && field.Name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only masks that already contain `vehicle` are changed. Instance fields are
                    // skipped when there is no target.
                    int mask = (int)field.GetValue(field.IsStatic ? null : target);
                    if ((mask & (1 << vehicle)) != 0)
                    {
                        field.SetValue(field.IsStatic ? null : target, mask | (1 << layer));
                    }
                }
                else if (field.FieldType == typeof(LayerMask))
                {
                    LayerMask mask = (LayerMask)field.GetValue(field.IsStatic ? null : target);
                    if ((mask.value & (1 << vehicle)) != 0)
                    {
                        field.SetValue(field.IsStatic ? null : target,
                            (LayerMask)(mask.value | (1 << layer)));
                    }
                }
            }
        }

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            List<Collider> own = new List<Collider>();
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                // Triggers and the float collider stay on their own layers.
                if (collider.isTrigger || collider == _ship.m_floatCollider) { continue; }
                own.Add(collider);
            }
            _own = own.ToArray();
            _was = new int[_own.Length];
            Apply(true);
        }

        private void FixedUpdate()
        {
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f) { return; }
            _timer = 0.2f;
            // Checked every 0.2 s. The hull stays ghosted while it moves or is held, and after
            // that until it no longer overlaps anything solid, so it is never made solid inside an
            // obstacle.
            if (_ship != null && (Fleet.Moving(_ship) || Time.time < _holdUntil)) { return; }
            if (Inside()) { return; }
            Destroy(this);
        }

        /// True if any other solid collider still overlaps the hull's own float volume.
        private bool Inside()
        {
            BoxCollider box = _ship != null ? _ship.m_floatCollider : null;
            if (box == null || _layer < 0) { return false; }
            Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
            // The box is narrowed to 90% across and along the hull, with a half height of at least
            // 1.2 m.
            half = new Vector3(half.x * 0.9f, Mathf.Max(half.y, 1.2f), half.z * 0.9f);
            return Physics.CheckBox(box.transform.TransformPoint(box.center), half,
                box.transform.rotation, _solid, QueryTriggerInteraction.Ignore);
        }

        private void Apply(bool ghost)
        {
            int layer = Layer();
            // Repeated calls with the same value do nothing, so the layers saved in `_was` are
            // never overwritten with the ghost layer.
            if (layer < 0 || _own == null || ghost == _applied) { return; }
            _applied = ghost;
            for (int i = 0; i < _own.Length; i++)
            {
                if (_own[i] == null) { continue; }
                if (ghost)
                {
                    _was[i] = _own[i].gameObject.layer;
                    _own[i].gameObject.layer = layer;
                }
                else if (_own[i].gameObject.layer == layer)
                {
                    _own[i].gameObject.layer = _was[i];
                }
            }
        }

        private void OnDestroy()
        {
            Apply(false);
        }
    }
}
