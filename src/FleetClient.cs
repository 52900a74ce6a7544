/*
 * Keeps the watching player's copy of the fleet and sends that player's orders to the host. Watch
 * must be called every frame the fleet view is open; this keeps Watching true and renews the host
 * subscription. Receive replaces Ships with each snapshot. Every order is a command code and a
 * ship id, followed by that command's arguments.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hafvisir
{
    // Watching side: while the fleet view is open it calls Watch, which subscribes with the host every
    // few seconds; the host's snapshots arrive in Receive, and orders are sent from here.
    internal static class FleetClient
    {
        public static bool Watching { get { return Time.time < _watchUntil; } }
        public static float LastUpdate { get; private set; }

        public static readonly List<ShipInfo> Ships = new List<ShipInfo>();

        private static float _watchUntil;
        private static float _pingTimer;

        public static void Watch()
        {
            _watchUntil = Time.time + 5f;
            // The timer runs down only during Watch calls, so the first subscribe goes out at once
            // and then every four seconds, inside the host's twelve-second window. A host never
            // subscribes, because its Publish feeds Receive directly.
            _pingTimer -= Time.deltaTime;
            if (_pingTimer > 0f || Net.Hosting)
            {
                return;
            }
            _pingTimer = 4f;
            Net.SendSubscribe();
        }

        public static void Receive(ZPackage pkg)
        {
            // Fields are read in exactly the order Snapshot writes them, so a change on either
            // side must be mirrored on the other. Ships absent from a snapshot drop out of the
            // list.
            Ships.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ShipInfo info = new ShipInfo();
                info.Id = pkg.ReadZDOID();
                info.Name = pkg.ReadString();
                info.Prefab = pkg.ReadString();
                info.Position = pkg.ReadVector3();
                info.Yaw = pkg.ReadSingle();
                info.State = (VoyageState)pkg.ReadInt();
                info.Destination = pkg.ReadString();
                info.Remaining = pkg.ReadSingle();
                info.Speed = pkg.ReadSingle();
                info.Fuel = new int[pkg.ReadInt()];
                for (int f = 0; f < info.Fuel.Length; f++)
                {
                    info.Fuel[f] = pkg.ReadInt();
                }
                info.Cargo = pkg.ReadInt();
                for (int h = pkg.ReadInt(); h > 0; h--)
                {
                    info.Hold.Add(new KeyValuePair<string, int>(pkg.ReadString(), pkg.ReadInt()));
                }
                info.NextFuel = pkg.ReadInt();
                // Route and distance sailed follow only when the host flagged the ship as having a
                // route.
                if (pkg.ReadBool())
                {
                    info.Route = Fleet.Decode(pkg.ReadByteArray());
                    info.Sailed = pkg.ReadSingle();
                }
                info.Crewed = pkg.ReadBool();
                Ships.Add(info);
            }
            LastUpdate = Time.time;
        }

        public static void Dispatch(ZDOID ship, Nav.Route route, string destination)
        {
            ZPackage pkg = Order(FleetCommand.Dispatch, ship);
            // Destination comes before the encoded route, the order in which Handle reads them.
            pkg.Write(destination ?? "");
            pkg.Write(Fleet.Encode(route));
            Net.Send(pkg);
        }

        public static void Cancel(ZDOID ship) { Net.Send(Order(FleetCommand.Cancel, ship)); }
        public static void Rename(ZDOID ship, string name)
        {
            ZPackage pkg = Order(FleetCommand.Rename, ship);
            pkg.Write(name);
            Net.Send(pkg);
        }

        public static void Rescue(ZDOID ship, bool toOrigin)
        {
            ZPackage pkg = Order(FleetCommand.Rescue, ship);
            pkg.Write(toOrigin);
            Net.Send(pkg);
        }

        private static ZPackage Order(FleetCommand command, ZDOID ship)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)command);
            pkg.Write(ship);
            return pkg;
        }
    }
}
