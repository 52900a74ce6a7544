/*
 * Runs only on the host, driven by Tick. Tick rebuilds the list of ship prefabs whenever the scene
 * instance changes, then runs three staggered timed jobs: a scan every second, a move step every
 * half second and a snapshot every 0.75 seconds. The scan rebuilds Registered and Known from the
 * ship records that carry a beacon and then supervises their voyages. The move step, the snapshots
 * and order handling all act on the result of the latest scan. Crew presence, per-ship counters
 * and deck sizes are kept in static tables between scans.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Hafvisir
{
    // Host-side supervision of every ship that carries a beacon: the host scans the ship records,
    // drives hulls that have no loaded instance along their routes, publishes snapshots to the
    // players watching the fleet and carries out the orders they send.
    internal static class FleetService
    {
        private static float _moveTimer;
        private static float _scanTimer;
        private static float _sendTimer;
        private static ZNetScene _scene;

        /// <summary>
        /// Names of scene prefabs that have a Ship component, gathered once per scene instance.
        /// </summary>
        private static readonly List<string> ShipPrefabs = new List<string>();
        /// <summary>
        /// Reused buffer for the iterative record query, cleared before each prefab.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Ship records found carrying a beacon on the latest scan; every other job iterates this
        /// list.
        /// </summary>
        private static readonly List<ZDO> Registered = new List<ZDO>();
        /// <summary>
        /// Peer id mapped to the time until which that peer keeps receiving snapshots.
        /// </summary>
        private static readonly Dictionary<long, float> Subscribers = new Dictionary<long, float>();
        private static readonly List<Vector3> Players = new List<Vector3>();
        /// <summary>
        /// Name and position of each registered ship as of the latest scan. The next scan uses it
        /// to report ships whose record vanished, and Handle uses it to decide which ships accept
        /// orders.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<string, Vector3>> Known =
            new Dictionary<ZDOID, KeyValuePair<string, Vector3>>();
        private static readonly HashSet<ZDOID> Crewed = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, Watch> Watches = new Dictionary<ZDOID, Watch>();
        /// <summary>
        /// Half the deck's width and length, keyed by prefab hash.
        /// </summary>
        private static readonly Dictionary<int, Vector2> Decks = new Dictionary<int, Vector2>();
        private static readonly List<ItemDrop.ItemData> Slots = new List<ItemDrop.ItemData>();
        private static readonly List<string> Kinds = new List<string>();
        private static readonly Dictionary<string, int> Totals = new Dictionary<string, int>();

        // Consecutive scans of a sailing ship: with crew aboard, off its route, and at its route's end.
        private sealed class Watch
        {
            /// <summary>
            /// Each field counts scans rather than seconds: a scan with the condition adds one, and
            /// a scan without it resets the count to zero.
            /// </summary>
            public float Crew;
            public float Lag;
            public float Done;
        }

        public static void Tick()
        {
            // Returns at once on clients, and until the scene, record, and item managers exist.
            if (!Net.Hosting || ZNetScene.instance == null || ZDOMan.instance == null
                || ObjectDB.instance == null)
            {
                return;
            }

            // A new scene instance starts a fresh session. The prefab list, registrations and
            // subscribers are dropped, and a zero scan timer forces a scan on this same tick.
            if (_scene != ZNetScene.instance)
            {
                _scene = ZNetScene.instance;
                ShipPrefabs.Clear();
                Registered.Clear();
                Subscribers.Clear();
                foreach (GameObject prefab in _scene.m_prefabs)
                {
                    if (prefab != null && prefab.GetComponent<Ship>() != null)
                    {
                        ShipPrefabs.Add(prefab.name);
                    }
                }
                _scanTimer = 0f;
            }

            _scanTimer -= Time.deltaTime;
            if (_scanTimer <= 0f)
            {
                _scanTimer = 1f;
                Scan();
            }
            _moveTimer -= Time.deltaTime;
            if (_moveTimer <= 0f)
            {
                _moveTimer = 0.5f;
                MoveUnwatched();
            }
            _sendTimer -= Time.deltaTime;
            if (_sendTimer <= 0f)
            {
                _sendTimer = 0.75f;
                Publish();
            }
        }

        public static void Subscribed(long peer)
        {
            // Each subscribe sets the window to twelve seconds from now. Clients resubscribe every
            // four seconds, so a peer lapses only after missing about three pings.
            Subscribers[peer] = Time.time + 12f;
        }

        private static void Scan()
        {
            foreach (ZDO zdo in Registered)
            {
                KeyValuePair<string, Vector3> seen;
                // Known still holds last scan's names and positions here, because it is cleared
                // only after this loop. That lets a vanished record be reported by name and place.
                if (ZDOMan.instance.GetZDO(zdo.m_uid) == null && Known.TryGetValue(zdo.m_uid, out seen))
                {
                    Net.NoticeAll(seen.Key + " was lost with its beacon");
                    Plugin.Log.LogInfo(string.Format("Registered ship {0} destroyed near {1:0},{2:0}",
                        seen.Key, seen.Value.x, seen.Value.z));
                }
            }

            Registered.Clear();
            Known.Clear();
            foreach (string prefab in ShipPrefabs)
            {
                Scratch.Clear();
                int cursor = 0;
                // The query returns true once every record of this prefab is collected, so the
                // empty loop gathers them all before going on.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, Scratch, ref cursor)) { }
                foreach (ZDO zdo in Scratch)
                {
                    Inventory hold = Fleet.Hold(zdo, out _);
                    // Any record found Anchored is set back to None on every scan, with or without
                    // a beacon.
                    if (Fleet.State(zdo) == VoyageState.Anchored)
                    {
                        Fleet.Write(zdo, z => z.Set(Fleet.StateKey, (int)VoyageState.None, false));
                    }
                    if (hold != null && hold.CountItems("Hafvisir Beacon") > 0)
                    {
                        Registered.Add(zdo);
                        Known[zdo.m_uid] = new KeyValuePair<string, Vector3>(Fleet.ShipName(zdo),
                            zdo.GetPosition());
                    }
                    else if (Fleet.State(zdo) != VoyageState.None && hold != null)
                    {
                        Fleet.Write(zdo, z => z.Set(Fleet.StateKey, (int)VoyageState.None, false));
                    }
                }
            }
            Supervise();
        }

        // Gathers the positions of every connected player and of the host's own player, then checks
        // each sailing ship for crew, for straying off its route and for reaching its end.
        private static void Supervise()
        {
            Players.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a character yet contribute no position.
                ZDO body = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (body != null)
                {
                    Players.Add(body.GetPosition());
                }
            }
            // The host's own player is added separately from the peer list.
            if (Player.m_localPlayer != null)
            {
                Players.Add(Player.m_localPlayer.transform.position);
            }

            // Crewed is rebuilt for every registered ship, sailing or idle, so IsCrewed and the
            // snapshot report crew on idle ships too.
            Crewed.Clear();
            foreach (ZDO zdo in Registered)
            {
                bool crewed = HasCrew(zdo);
                if (crewed)
                {
                    Crewed.Add(zdo.m_uid);
                }
                if (!Fleet.Moving(Fleet.State(zdo)))
                {
                    // Counters are dropped as soon as a ship stops moving, so a later voyage
                    // starts from zero.
                    Watches.Remove(zdo.m_uid);
                    continue;
                }

                Watch watch;
                if (!Watches.TryGetValue(zdo.m_uid, out watch))
                {
                    Watches[zdo.m_uid] = watch = new Watch();
                }
                // A player found aboard on two scans in a row ends the voyage where the hull now is.
                watch.Crew = crewed ? watch.Crew + 1f : 0f;
                if (watch.Crew >= 2f)
                {
                    Fleet.Cancel(zdo, "a player came aboard", false);
                    continue;
                }

                // A hull more than 45 metres off its route for eight scans, or still off it when the
                // route is done, has failed to follow it.
                Vector3 want;
                bool done;
                Vector3 course;
                if (!Fleet.Sample(zdo, out want, out course, out done))
                {
                    // A moving record whose route cannot be sampled is set back to None.
                    Fleet.Write(zdo, z => z.Set(Fleet.StateKey, (int)VoyageState.None, false));
                    continue;
                }
                Vector3 here = zdo.GetPosition();
                // Distance is measured on the horizontal plane only. For example, 30 m east and 40
                // m north of the sampled point gives 50, which exceeds the 45 m limit.
                float off = Mathf.Sqrt((here.x - want.x) * (here.x - want.x)
                                     + (here.z - want.z) * (here.z - want.z));
                watch.Lag = off > 45f ? watch.Lag + 1f : 0f;
                if (watch.Lag >= 8f)
                {
                    Fleet.Cancel(zdo, "it could not follow its route", true);
                    continue;
                }
                // The end is judged only after four consecutive scans with the route done. At that
                // point the distance from the sampled point decides between finishing and failing.
                watch.Done = done ? watch.Done + 1f : 0f;
                if (watch.Done >= 4f)
                {
                    if (off > 45f)
                    {
                        Fleet.Cancel(zdo, "it could not follow its route", true);
                    }
                    else
                    {
                        Fleet.Finish(zdo);
                    }
                }
            }
        }

        public static bool IsCrewed(ZDOID ship) { return Crewed.Contains(ship); }

        // A loaded hull answers from its own deck; otherwise every known player is tested against a
        // box around the deck in the boat's own frame.
        private static bool HasCrew(ZDO zdo)
        {
            // An instance exists only where the hull is loaded on this host.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            Ship ship = view != null ? view.GetComponent<Ship>() : null;
            if (ship != null && Fleet.OnDeck(ship))
            {
                return true;
            }

            if (Players.Count == 0)
            {
                return false;
            }

            // Half the deck's size from the ship prefab's float collider, cached per prefab.
            Vector2 deck;
            if (!Decks.TryGetValue(zdo.GetPrefab(), out deck))
            {
                GameObject go = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                Ship prefabShip = go != null ? go.GetComponent<Ship>() : null;
                // For example, a float collider 4 wide and 12 long gives a half box of 2.5 by 6.5.
                // A prefab without a Ship or collider falls back to 3 by 8.
                deck = prefabShip != null && prefabShip.m_floatCollider != null
                    ? new Vector2(prefabShip.m_floatCollider.size.x * 0.5f + 0.5f,
                        prefabShip.m_floatCollider.size.z * 0.5f + 0.5f)
                    : new Vector2(3f, 8f);
                Decks[zdo.GetPrefab()] = deck;
            }

            Vector3 hull = zdo.GetPosition();
            // Rotating each offset by the inverse hull rotation puts it in the ship's frame, so
            // the box turns with the hull. Heights from 0.6 below to 12 above the hull's origin
            // count as aboard.
            Quaternion inverse = Quaternion.Inverse(zdo.GetRotation());
            foreach (Vector3 p in Players)
            {
                Vector3 local = inverse * (p - hull);
                if (Mathf.Abs(local.x) < deck.x && Mathf.Abs(local.z) < deck.y
                    && local.y > -0.6f && local.y < 12f)
                {
                    return true;
                }
            }
            return false;
        }

        // Takes the record over for this host unless it already owns it.
        private static ZDO Claim(ZDO zdo)
        {
            if (!zdo.IsOwner())
            {
                // The host's session id makes this host the record's owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            return zdo;
        }

        // Sailing ships whose record no connected peer drives are claimed by the host; those without a
        // loaded instance are moved along their route here, on the water surface.
        private static void MoveUnwatched()
        {
            // Falls back to 30 when no zone system exists.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (ZDO zdo in Registered)
            {
                if (!Fleet.Moving(Fleet.State(zdo)))
                {
                    continue;
                }
                ZNetView instance = ZNetScene.instance.FindInstance(zdo);
                // A loaded instance that this host owns is skipped here.
                if (instance != null && instance.IsOwner())
                {
                    continue;
                }
                long owner = zdo.GetOwner();
                // A record owned by another connected peer is left to that peer. Ownerless
                // records, or records whose owner has left, are claimed.
                if (owner != 0 && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null)
                {
                    continue;
                }
                Claim(zdo);
                // A loaded instance owned elsewhere is still claimed but not moved here. With
                // DevNoDrive set, no hull is moved at all.
                if (instance != null || Fleet.DevNoDrive)
                {
                    continue;
                }

                Vector3 at;
                Vector3 heading;
                bool done;
                if (!Fleet.Sample(zdo, out at, out heading, out done))
                {
                    zdo.Set(Fleet.StateKey, (int)VoyageState.None);
                    continue;
                }
                // The sampled point is placed at water level, whatever height the route holds.
                at.y = waterLevel;
                zdo.SetPosition(at);
                // Only a heading with squared length above 0.5 turns the hull; a shorter one keeps
                // the last rotation.
                if (heading.sqrMagnitude > 0.5f)
                {
                    zdo.SetRotation(Quaternion.LookRotation(heading, Vector3.up));
                }
                // An unloaded hull is finished on the first step that reaches the end, unlike the
                // four done scans that Supervise waits for.
                if (done)
                {
                    Fleet.Finish(zdo);
                }
            }
        }

        private static void Publish()
        {
            bool hostWatching = FleetClient.Watching;
            // No snapshot is built when no peer subscribes and the host is not watching.
            if (Subscribers.Count == 0 && !hostWatching)
            {
                return;
            }
            ZPackage pkg = Snapshot();
            // Lapsed peers are removed after the loop, because the dictionary cannot change while
            // it is being enumerated.
            List<long> lapsed = new List<long>();
            foreach (KeyValuePair<long, float> sub in Subscribers)
            {
                // A subscription lapses once its window has passed or the peer has disconnected.
                if (Time.time > sub.Value || ZNet.instance.GetPeer(sub.Key) == null)
                {
                    lapsed.Add(sub.Key);
                    continue;
                }
                Net.SendFleet(sub.Key, pkg);
            }
            foreach (long peer in lapsed)
            {
                Subscribers.Remove(peer);
            }
            // A host watching the fleet itself reads the same snapshot from its start.
            if (hostWatching)
            {
                // Writing left the read position at the end, so it is rewound before Receive
                // parses the package.
                pkg.SetPos(0);
                FleetClient.Receive(pkg);
            }
        }

        private static ZPackage Snapshot()
        {
            // Fuels are resolved first, so that Fuels.All is filled before its count and order are
            // used to write the fuel fields.
            Fuels.ResolveAll();
            ZPackage pkg = new ZPackage();
            pkg.Write(Registered.Count);
            foreach (ZDO zdo in Registered)
            {
                VoyageState state = Fleet.State(zdo);
                Nav.Route route = Fleet.RouteOf(zdo);
                float travelled = route != null ? Fleet.Travelled(zdo) : 0f;
                Inventory hold = Fleet.Hold(zdo, out _);
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());

                pkg.Write(zdo.m_uid);
                pkg.Write(Fleet.ShipName(zdo));
                pkg.Write(prefab != null ? prefab.name : "");
                pkg.Write(zdo.GetPosition());
                pkg.Write(zdo.GetRotation().eulerAngles.y);
                pkg.Write((int)state);
                pkg.Write(zdo.GetString(Fleet.DestNameKey, ""));
                // Remaining distance is the stop point minus the distance travelled, floored at
                // zero. For example, stopping at 1200 with 900 travelled writes 300. A ship that
                // is not moving writes zero.
                pkg.Write(route != null && Fleet.Moving(state)
                    ? Mathf.Max(0f, zdo.GetFloat(Fleet.StopAtKey, 0f) - travelled) : 0f);
                pkg.Write(zdo.GetFloat(Fleet.SpeedKey, 0f));
                pkg.Write(Fuels.All.Count);
                foreach (Fuel fuel in Fuels.All)
                {
                    pkg.Write(Fuels.Count(hold, fuel));
                }
                pkg.Write(hold != null ? hold.NrOfItems() : 0);
                WriteHold(pkg, hold);

                Fuel next = Fuels.Next(hold, out _);
                // The next fuel is written as its index in Fuels.All, or -1 when none is left.
                pkg.Write(next != null ? Fuels.All.IndexOf(next) : -1);
                // A ship in state None sends no route, even if one is stored.
                bool hasRoute = route != null && state != VoyageState.None;
                pkg.Write(hasRoute);
                if (hasRoute)
                {
                    pkg.Write(Fleet.Encode(route));
                    pkg.Write(travelled);
                }
                pkg.Write(Crewed.Contains(zdo.m_uid));
            }
            return pkg;
        }

        // One line per kind with its total, in the order the kinds first appear in the hold.
        private static void WriteHold(ZPackage pkg, Inventory hold)
        {
            Slots.Clear();
            Kinds.Clear();
            Totals.Clear();
            if (hold != null)
            {
                Slots.AddRange(hold.GetAllItems());
            }
            // Walk the grid in reading order, row by row, so equal holds write the same lines.
            Slots.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            foreach (ItemDrop.ItemData data in Slots)
            {
                // Items are grouped by drop prefab name, falling back to the shared name, so
                // stacks in different slots add up. For example, stacks of 20 and 30 of one kind
                // write a single line of 50.
                string kind = data.m_dropPrefab != null ? data.m_dropPrefab.name : data.m_shared.m_name;
                if (!Totals.ContainsKey(kind))
                {
                    Kinds.Add(kind);
                    Totals[kind] = 0;
                }
                Totals[kind] += data.m_stack;
            }
            pkg.Write(Kinds.Count);
            foreach (string kind in Kinds)
            {
                pkg.Write(kind);
                pkg.Write(Totals[kind]);
            }
        }

        public static void Handle(long sender, ZPackage pkg)
        {
            try
            {
                // Command and ship id are read first, in the order FleetClient's Order writes
                // them; the remaining fields depend on the command.
                FleetCommand command = (FleetCommand)pkg.ReadInt();
                ZDO zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                // Orders apply only to ships the last scan found carrying a beacon.
                if (zdo == null || !Known.ContainsKey(zdo.m_uid))
                {
                    Net.Notice(sender, "That ship is gone");
                    return;
                }
                switch (command)
                {
                    case FleetCommand.Dispatch:
                        Dispatch(sender, zdo, pkg.ReadString(), Fleet.Decode(pkg.ReadByteArray()));
                        break;
                    case FleetCommand.Rename:
                        string name = pkg.ReadString();
                        Fleet.Write(zdo, z => z.Set(Fleet.NameKey, name));
                        break;
                    case FleetCommand.Rescue:
                        Rescue(sender, zdo, pkg.ReadBool());
                        break;
                    case FleetCommand.Cancel:
                        if (Fleet.Moving(Fleet.State(zdo)))
                        {
                            Fleet.Cancel(zdo, "cancelled at the Captain's Table", false);
                        }
                        else
                        {
                            Net.Notice(sender, "That ship is not sailing");
                        }
                        break;
                }
                // An order that reached a known ship, even a refused one, zeroes the send timer so
                // the next Tick publishes the result.
                _sendTimer = 0f;
            }
            catch (Exception ex)
            {
                // A malformed package or a failing order is logged here instead of propagating out
                // of the handler.
                Plugin.Log.LogError("Fleet order failed: " + ex);
            }
        }

        private static void Dispatch(long sender, ZDO zdo, string destination, Nav.Route route)
        {
            VoyageState state = Fleet.State(zdo);
            // The checks run in this order, so the sender hears the first reason that applies:
            // crew aboard, already sailing, awaiting recovery, then a missing route or one under 8
            // m.
            if (HasCrew(zdo))
            {
                Net.Notice(sender, "A player is aboard that ship");
                return;
            }
            if (Fleet.Moving(state))
            {
                Net.Notice(sender, "That ship is already sailing");
                return;
            }
            if (state == VoyageState.Adrift || state == VoyageState.Cursed)
            {
                Net.Notice(sender, "That ship must be recovered first");
                return;
            }
            if (route == null || route.Length < 8f)
            {
                Net.Notice(sender, "That ship is already there");
                return;
            }
            Begin(sender, zdo, route, destination);
        }

        // Fuel for the route is taken from the hold at departure. A ship that runs short is set to end
        // adrift where its fuel gives out, and the curse may stop it halfway.
        private static void Begin(long sender, ZDO zdo, Nav.Route route, string destination)
        {
            VoyageState end = VoyageState.None;
            string kind = Fleet.Kind(zdo);
            string problem = null;
            // The hold is read, charged and saved inside one Write callback. A refusal is reported
            // through problem, which the closing notice shows in place of the departure message.
            Fleet.Write(zdo, z =>
            {
                Action save;
                Inventory hold = Fleet.Hold(z, out save);
                if (hold == null || hold.CountItems("Hafvisir Beacon") == 0)
                {
                    problem = "That ship carries no beacon";
                    return;
                }
                Fuels.ResolveAll();
                float possible = 0f;
                float speed = 0f;
                bool regulated = Modules.Has(hold, Modules.RegulatorName);
                // The fuel spent, as runs of "fuel index:count" separated by semicolons.
                string charge = "";
                int chargeAt = -1;
                int chargeRun = 0;
                // Whole items are burned one at a time until their combined range covers the route
                // or no usable fuel is left. For example, a 1000 m route at 300 m per item burns
                // four items for 1200 m.
                while (possible < route.Length)
                {
                    ItemDrop.ItemData data;
                    Fuel fuel = Fuels.Next(hold, out data);
                    if (fuel == null)
                    {
                        break;
                    }
                    // The first fuel taken sets the speed for the whole voyage.
                    if (speed <= 0f)
                    {
                        speed = Fleet.UnmannedSpeed(fuel, kind);
                    }
                    hold.RemoveItem(data, 1);
                    possible += Fleet.MetresPerItem(fuel, kind, regulated);
                    int index = Fuels.All.IndexOf(fuel);
                    // Consecutive items of the same fuel share one run. For example, three of fuel
                    // 0 then two of fuel 2 give 0:3;2:2.
                    if (index != chargeAt && chargeRun > 0)
                    {
                        charge += chargeAt + ":" + chargeRun + ";";
                        chargeRun = 0;
                    }
                    chargeAt = index;
                    chargeRun++;
                }
                // With nothing burned, the hold is never saved.
                if (possible <= 0f)
                {
                    problem = "No fuel aboard";
                    return;
                }
                // The last run is appended without a trailing semicolon.
                charge += chargeAt + ":" + chargeRun;
                save();

                float target = route.Length;
                // Too little fuel stops the voyage where the range runs out, and it ends Adrift.
                // For example, 800 m of range on a 1000 m route stops at 800.
                if (possible < route.Length)
                {
                    target = possible;
                    end = VoyageState.Adrift;
                }

                // The curse applies only when the stop point lies beyond halfway. It then moves
                // the stop point to half the route and overrides Adrift; for example, a 1000 m
                // route stops at 500.
                if (UnityEngine.Random.value < Plugin.CurseChance.Value && target > route.Length * 0.5f)
                {
                    target = route.Length * 0.5f;
                    end = VoyageState.Cursed;
                }

                z.Set(Fleet.RouteKey, Fleet.Encode(route));
                // Departure time is stored as whole milliseconds of Fleet.Now.
                z.Set(Fleet.DepartKey, (long)(Fleet.Now * 1000.0));
                z.Set(Fleet.SpeedKey, speed);
                z.Set(Fleet.StopAtKey, target);
                z.Set(Fleet.EndKey, (int)end);
                z.Set(Fleet.DestNameKey, destination ?? "");
                z.Set(Fleet.ChargeKey, charge);
                // The state is set last, after every other voyage key is written.
                z.Set(Fleet.StateKey, (int)VoyageState.Underway);
            });
            Net.Notice(sender, problem ?? Fleet.ShipName(zdo) + " departed");
        }

        private static void Rescue(long sender, ZDO zdo, bool toOrigin)
        {
            VoyageState state = Fleet.State(zdo);
            if (state != VoyageState.Adrift && state != VoyageState.Cursed)
            {
                Net.Notice(sender, "That ship does not need recovery");
                return;
            }
            if (HasCrew(zdo))
            {
                Net.Notice(sender, "A player is aboard that ship");
                return;
            }
            Nav.Route full = Fleet.RouteOf(zdo);
            if (full == null)
            {
                Net.Notice(sender, "Its course is lost");
                return;
            }
            // For a stranded ship the stop point is where it halted, so the tow runs from there
            // back to the start or on to the end. For example, a ship stopped at 500 of 1000 gets
            // a 500 m tow either way.
            float travelled = zdo.GetFloat(Fleet.StopAtKey, 0f);
            Nav.Route tow = toOrigin
                ? Fleet.Slice(full, 0f, travelled, true)
                : Fleet.Slice(full, travelled, full.Length, false);
            float towSpeed = Fleet.TowSpeed(Fleet.Kind(zdo));
            Fleet.Write(zdo, z =>
            {
                z.Set(Fleet.RouteKey, Fleet.Encode(tow));
                z.Set(Fleet.DepartKey, (long)(Fleet.Now * 1000.0));
                z.Set(Fleet.SpeedKey, towSpeed);
                z.Set(Fleet.StopAtKey, tow.Length);
                // A tow has end state None and an empty charge, since it burns no fuel.
                z.Set(Fleet.EndKey, (int)VoyageState.None);
                z.Set(Fleet.ChargeKey, "");
                z.Set(Fleet.StateKey, (int)VoyageState.Towed);
            });
            Net.Notice(sender, "Recovery started for " + Fleet.ShipName(zdo));
        }
    }
}
