/*
 * Keeps named harbor markers for the current world in a tab-separated file, and shares them
 * between peers over routed RPCs. The host holds the list: it loads its file, answers requests and
 * rebroadcasts the whole list after every change. A client asks the host when it enters a world,
 * and loads its own file if no reply arrives within 8 seconds. Register must be called with the
 * routed RPC instance. Tick must run every frame to notice a world change.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    internal sealed class Harbor
    {
        public string Name;
        public Vector3 Position;
    }

    internal static class HarborBook
    {
        /// <summary>
        /// RPC names must be identical on every peer for the calls to meet.
        /// </summary>
        private const string Request = "Hafvisir_HarborsReq";
        private const string Data = "Hafvisir_Harbors";
        private const string Change = "Hafvisir_HarborChange";

        public static readonly System.Collections.Generic.List<Harbor> All = new System.Collections.Generic.List<Harbor>();

        /// <summary>
        /// The last ZNet seen. A different instance means a new world, so the list is reset.
        /// </summary>
        private static ZNet _world;
        private static string _file;
        /// <summary>
        /// Set only when the host answers. While it stays false, a client's edits are saved locally
        /// rather than sent.
        /// </summary>
        private static bool _hostHasMod;
        private static float _fallbackAt;
        private static bool _waiting;

        public static float Radius
        {
            get { return Mathf.Clamp(Plugin.HarborRadius.Value, 15f, 300f); }
        }

        public static Harbor Containing(Vector3 point)
        {
            Harbor best = null;
            // Only harbors within the squared radius count, and the nearest one wins. With radius
            // 60 the limit is 3600. A harbor at (30,40) away (2500) is replaced by one at (20,0)
            // (400). Height is ignored.
            float bestSq = Radius * Radius;
            foreach (Harbor h in All)
            {
                float dx = h.Position.x - point.x;
                float dz = h.Position.z - point.z;
                float d = dx * dx + dz * dz;
                if (d <= bestSq)
                {
                    bestSq = d;
                    best = h;
                }
            }
            return best;
        }

        public static void Register(ZRoutedRpc rpc)
        {
            rpc.Register(Request, (long sender) =>
            {
                if (Net.Hosting) rpc.InvokeRoutedRPC(sender, Data, Pack());
            });
            rpc.Register<ZPackage>(Data, (long sender, ZPackage pkg) =>
            {
                // A client takes the host's list as the whole truth. The host ignores its own
                // broadcast.
                if (Net.Hosting) return;
                _hostHasMod = true;
                _waiting = false;
                Unpack(pkg);
            });
            rpc.Register<ZPackage>(Change, (long sender, ZPackage pkg) =>
            {
                // Only the host applies a change. It then saves and sends the full list to
                // everyone, including the sender.
                if (!Net.Hosting) return;
                Apply(pkg.ReadBool(), pkg.ReadString(), pkg.ReadVector3());
                Save();
                rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, Data, Pack());
            });
        }

        public static void Tick()
        {
            ZNet world = ZNet.instance;
            if (world == null || WorldGenerator.instance == null || ZRoutedRpc.instance == null)
            {
                // On leaving a world the list is cleared once.
                if (_world != null)
                {
                    _world = null;
                    All.Clear();
                }
                return;
            }
            if (_world != world)
            {
                _world = world;
                All.Clear();
                _hostHasMod = false;

                string safe = world.GetWorldName();
                foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                // The folder name combines the cleaned world name with the seed, so two worlds
                // with the same name keep separate files.
                string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Hafvisir", safe + "_" + WorldGenerator.instance.GetSeed());
                Directory.CreateDirectory(dir);
                _file = Path.Combine(dir, "harbors.txt");
                if (Net.Hosting) Load();
                else
                {
                    _waiting = true;
                    _fallbackAt = Time.time + 8f;
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Request);
                }
            }
            // No reply in time: the client uses its own file. _hostHasMod stays false, so later
            // edits are saved locally too.
            if (_waiting && Time.time > _fallbackAt)
            {
                _waiting = false;
                Load();
            }
        }

        public static void Add(string name, Vector3 position)
        {
            Edit(true, name, position);
        }

        public static void Remove(Harbor harbor)
        {
            Edit(false, harbor.Name, harbor.Position);
        }

        private static void Edit(bool add, string name, Vector3 position)
        {
            if (Net.Hosting || !_hostHasMod)
            {
                Apply(add, name, position);
                Save();
                if (Net.Hosting) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Data, Pack());
            }
            else
            {
                // The client applies the edit at once for immediate feedback. The host's
                // rebroadcast then replaces the list through Unpack.
                Apply(add, name, position);
                ZPackage pkg = new ZPackage();
                pkg.Write(add); pkg.Write(name); pkg.Write(position);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Change, pkg);
            }
        }

        private static void Apply(bool add, string name, Vector3 position)
        {
            if (add) All.Add(new Harbor { Name = name, Position = position });
            else All.RemoveAll((Harbor h) => h.Name == name && (h.Position - position).sqrMagnitude < 1f);
        }

        private static ZPackage Pack()
        {
            ZPackage pkg = new ZPackage();
            // Count first, then name and position pairs, in the order Unpack reads them.
            pkg.Write(All.Count);
            foreach (Harbor h in All) { pkg.Write(h.Name); pkg.Write(h.Position); }
            return pkg;
        }

        private static void Unpack(ZPackage pkg)
        {
            All.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) All.Add(new Harbor { Name = pkg.ReadString(), Position = pkg.ReadVector3() });
        }

        private static void Load()
        {
            All.Clear();
            if (!File.Exists(_file)) return;
            foreach (string line in File.ReadAllLines(_file))
            {
                string[] parts = line.Split('\t');
                float x;
                float z;
                // Lines without exactly three fields, or with unparseable coordinates, are
                // skipped. Invariant culture keeps parsing independent of the locale.
                if (parts.Length == 3 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
                {
                    // Only x and z are stored, so height is always 0 after a load.
                    All.Add(new Harbor { Name = parts[0], Position = new Vector3(x, 0f, z) });
                }
            }
        }

        private static void Save()
        {
            try
            {
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                // Tabs in names become spaces so the split on load still yields three fields. A
                // coordinate of 123.456 is written as "123.5".
                foreach (Harbor h in All) lines.Add(h.Name.Replace('\t', ' ') + "\t" + h.Position.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "\t" + h.Position.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllLines(_file, lines);
            }
            catch (Exception e)
            {
                // A failed save only logs. The in-memory list stays as it is.
                Plugin.Log.LogWarning("Could not save harbors: " + e.Message);
            }
        }
    }
}
