// Stand-in for the game's start: loads the plug-in as the loader does, builds the test world, runs the game loop and reads commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        private const float FrameTime = 0.05f;
        // Game time runs at most this many times faster than the clock on the wall, so the plug-in's
        // background work (charting, route finding) keeps pace with the game as it would in play.
        private static float _speed = 20f;
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static float _fixedDue;
        private static Lines _out;
        private static readonly List<GameObject> Plugins = new();

        /// Remembers the lines printed, so `until` can wait for one.
        private sealed class Lines : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _line = new();
            public readonly List<string> Seen = new();
            public Lines(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding => _inner.Encoding;

            public override void Write(char value)
            {
                lock (Seen)
                {
                    _inner.Write(value);
                    if (value == '\n') { Seen.Add(_line.ToString()); _line.Clear(); }
                    else if (value != '\r') _line.Append(value);
                }
            }

            public override void Flush() => _inner.Flush();
        }

        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--world") World.Name = args[i + 1];
                if (args[i] == "--seed") World.Seed = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--speed") _speed = F(args[i + 1]);
            }
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            _out = new Lines(System.Console.Out) ;
            System.Console.SetOut(_out);

            LoadPlugins();
            World.Load();
            System.Console.WriteLine("World " + World.Name + " (seed " + World.Seed + ") loaded");
            Frame();

            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Run(line); }
                catch (Exception e) { System.Console.WriteLine("Error: " + (e.InnerException ?? e)); }
                System.Console.Out.Flush();
            }
            // The game ends as it does in play: the world is left, then the loader's objects go with a last frame.
            World.Unload();
            Frame();
            foreach (GameObject plugin in Plugins) Object.Destroy(plugin);
            Frame();
            return 0;
        }

        /// Every BaseUnityPlugin in the plug-in's assembly gets its own object, as the loader gives it.
        private static void LoadPlugins()
        {
            // Every non-abstract BaseUnityPlugin in this one assembly is taken, even one without a
            // BepInPlugin attribute, and each gets an object of its own; the BepInEx chainloader
            // scans the plugins folder, needs the attribute and adds all plug-ins as components of
            // one shared manager object.
            Assembly plugin = Assembly.Load("Hafvisir");
            foreach (Type type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var go = new GameObject(type.FullName);
                Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
                Plugins.Add(go);
            }
        }

        /// One frame of the game: fixed steps as they fall due, then Update, the scene's loading, LateUpdate and the UI.
        private static void Frame()
        {
            // Unlike Unity, which measures each frame's real length, every frame here advances
            // game time by exactly FrameTime; the sleep only keeps game time from running more
            // than _speed times ahead of the wall clock.
            double ahead = Time.time / _speed - Clock.Elapsed.TotalSeconds;
            if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Time.frameCount++;
            for (_fixedDue += FrameTime; _fixedDue >= Time.fixedDeltaTime - 1e-5f; _fixedDue -= Time.fixedDeltaTime)
            {
                Scene.Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Scene.Send("Update");
            if (ZNetScene.instance != null && Player.m_localPlayer != null) ZNetScene.instance.Tick(Player.m_localPlayer.transform.position);
            Scene.Send("LateUpdate");
            CanvasUpdateRegistry.PerformUpdate();
            Scene.EndFrame();
        }

        private static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Frame();
        }

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// A name typed with spaces (or `_` for them): the words after the command, less the last `numbers` ones.
        private static string Words(string[] w, int numbers) => string.Join(" ", w.Skip(1).Take(w.Length - 1 - numbers));

        private static void Say(string text) => System.Console.WriteLine(text);

        private static void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            Player player = Player.m_localPlayer;
            switch (w[0])
            {
                case "wait": Wait(F(w[1])); return;
                case "until": Until(rest.Substring(0, rest.LastIndexOf(' ')), F(w[^1])); return;
                case "key": ZInput.Press(Enum.Parse<KeyCode>(w[1])); Frame(); return;
                case "click":
                case "drag":
                case "scroll":
                case "hover": Point(w, rest); Frame(); return;
                case "type": TextInput.instance.Answer(rest); Frame(); return;
                case "use": Use(rest); Frame(); return;
                case "helm":
                    if (player.GetStandingOnShip() == null) Say("Not on a ship");
                    else player.StartShipControl(player.GetStandingOnShip());
                    Frame();
                    return;
                case "release": player.StopShipControl(); Frame(); return;
                case "steer": player.Steer(F(w[1]), F(w[2])); Frame(); Frame(); return;
                case "goto": Goto(F(w[1]), F(w[2])); return;
                case "give": Add(player.GetInventory(), Words(w, 1), int.Parse(w[^1])); Frame(); return;
                case "stow": Stow(Words(w, 1), int.Parse(w[^1])); Frame(); return;
                case "build": Build(Words(w, 2), F(w[^2]), F(w[^1])); Frame(); return;
                case "buy": StoreGui.instance.Buy(rest); Frame(); return;
                case "spawn": Spawn(w[1], F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f); Frame(); return;
                case "hit": Hit(w[1], F(w[2])); Frame(); return;
                case "console": Console.instance.TryRunCommand(rest); Frame(); return;
                case "screen": Screen(); return;
                case "look": Look(); return;
                case "restart": World.Unload(); Frame(); World.Load(); Frame(); return;
                default: Say("Unknown command: " + w[0]); return;
            }
        }

        private static void Until(string text, float seconds)
        {
            int from = _out.Seen.Count;
            for (float t = 0f; t < seconds; t += FrameTime)
            {
                Frame();
                lock (_out.Seen) { if (_out.Seen.Skip(from).Any(l => l.Contains(text))) return; }
            }
            Say("Timed out waiting for: " + text);
        }

        private static IEnumerable<GameObject> Live() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject);

        private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>()?.GetParsedText() ?? "";

        /// The pointer commands: at a button by its label, or at a named object, some units from its centre.
        private static void Point(string[] w, string rest)
        {
            RectTransform target;
            Vector2 offset = Vector2.zero;
            bool byName = w[0] != "hover" && w.Length >= 4 && float.TryParse(w[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            if (w[0] == "click" && !byName || w[0] == "hover")
            {
                target = Live().Select(g => g.GetComponent<Button>()).LastOrDefault(b => b != null && Label(b) == rest)?.transform as RectTransform;
            }
            else
            {
                string name = w[0] == "scroll" ? string.Join(" ", w.Skip(1).Take(w.Length - 2)) : string.Join(" ", w.Skip(1).Take(w.Length - 3));
                target = Live().LastOrDefault(g => g.name == name && g.transform is RectTransform)?.transform as RectTransform;
                if (w[0] != "scroll") offset = new Vector2(F(w[^2]), F(w[^1]));
            }
            if (target == null) { Say("Nothing to " + w[0] + ": " + rest); return; }
            Vector2 at = PointerInput.ScreenCenter(target) + offset;
            switch (w[0])
            {
                case "click": PointerInput.Click(at); break;
                case "drag": PointerInput.Drag(at, offset); break;
                case "scroll": PointerInput.Scroll(at, F(w[^1])); break;
                default: PointerInput.Hover(at); break;
            }
        }

        private static void Use(string name)
        {
            Player player = Player.m_localPlayer;
            Component found = Live().SelectMany(g => g.GetComponents<Component>()).Where(c => c is Hoverable h && c is Interactable && h.GetHoverName() == name)
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
            if (found == null) { Say("Nothing called " + name + " to use"); return; }
            ((Interactable)found).Interact(player, false, false);
        }

        /// The ground, the water line or the deck of a ship standing there.
        private static void Goto(float x, float z)
        {
            Player player = Player.m_localPlayer;
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            player.transform.position = new Vector3(x, Mathf.Max(ground, ZoneSystem.instance.m_waterLevel), z);
            Frame();
            Ship deck = Ship.Under(new Vector3(x, ZoneSystem.instance.m_waterLevel, z));
            if (deck != null) player.transform.position = new Vector3(x, deck.transform.position.y + 1f, z);
            Frame();
        }

        private static void Add(Inventory inventory, string item, int count)
        {
            // By prefab name, or by the English name the game shows.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item) ?? ObjectDB.instance.m_items.FirstOrDefault(i => i != null
                && string.Equals(Localization.instance.Localize(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), item.Replace('_', ' '), StringComparison.OrdinalIgnoreCase));
            if (prefab == null || inventory == null) { Say("No such item or nowhere to put it: " + item); return; }
            if (!inventory.AddItem(prefab, count)) Say("No room for " + count + " " + item);
        }

        private static Ship NearestShip()
        {
            Player player = Player.m_localPlayer;
            return player.GetStandingOnShip() ?? Ship.Instances.Cast<Ship>().Where(s => s != null)
                .OrderBy(s => Vector3.Distance(s.transform.position, player.transform.position)).FirstOrDefault();
        }

        private static void Stow(string item, int count)
        {
            Ship ship = NearestShip();
            Container storage = ship != null ? ship.GetComponentInChildren<Container>() : null;
            if (storage == null) { Say("No ship to stow into"); return; }
            Add(storage.GetInventory(), item, count);
        }

        /// Places a hammer piece, paying what it costs from the player's inventory.
        private static void Build(string name, float x, float z)
        {
            Player player = Player.m_localPlayer;
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject prefab = table.m_pieces.FirstOrDefault(p => p != null && (p.name == name
                || string.Equals(Localization.instance.Localize(p.GetComponent<Piece>().m_name), name.Replace('_', ' '), StringComparison.OrdinalIgnoreCase)));
            if (prefab == null)
            {
                Say("The hammer has no piece called " + name + "; its pieces: "
                    + string.Join(", ", table.m_pieces.Where(p => p != null).Select(p => Localization.instance.Localize(p.GetComponent<Piece>().m_name))));
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            Inventory inventory = player.GetInventory();
            foreach (Piece.Requirement need in piece.m_resources)
            {
                if (inventory.CountItems(need.m_resItem.m_itemData.m_shared.m_name) < need.m_amount)
                {
                    player.Message(MessageHud.MessageType.Center, "Missing requirements: " + need.m_amount + " "
                        + Localization.instance.Localize(need.m_resItem.m_itemData.m_shared.m_name));
                    return;
                }
            }
            foreach (Piece.Requirement need in piece.m_resources) inventory.RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            Object.Instantiate(prefab, new Vector3(x, ground, z), Quaternion.identity);
            Say("Built " + Localization.instance.Localize(piece.m_name) + " at (" + x + ", " + z + ")");
        }

        private static void Spawn(string name, float x, float z, float yaw)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) { Say("No prefab called " + name); return; }
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            // Rocks stand on the sea floor; everything else floats or stands on land.
            float y = name == "Rock" ? ground : Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f));
            Say("Spawned " + name + " at (" + x + ", " + z + ")");
        }

        private static void Hit(string name, float damage)
        {
            Player player = Player.m_localPlayer;
            WearNTear target = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(t => Utils.GetPrefabName(t.gameObject) == name)
                .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
            if (target == null) { Say("Nothing called " + name + " to hit"); return; }
            target.Damage(new HitData { m_damage = damage });
            Say("Hit " + name + " for " + damage + ", health " + target.GetHealth());
        }

        /// Every drawn text and button of the open windows and the HUD, and each graphic's vertex count.
        private static void Screen()
        {
            foreach (Graphic graphic in CanvasUpdateRegistry.drawn)
            {
                if (graphic == null) continue;
                if (graphic is TMP_Text text)
                {
                    if (text.GetComponentInParent<Button>() == null && text.GetParsedText().Length > 0) Say("Text: " + text.GetParsedText().Replace("\n", " | "));
                }
                else if (graphic.GetComponent<Button>() is Button button)
                {
                    // Other texts on the button (a ware's price) follow its label.
                    string more = string.Concat(button.GetComponentsInChildren<TMP_Text>().Skip(1).Select(t => " " + t.GetParsedText()));
                    Say("Button: " + Label(button) + more + (button.interactable ? "" : " (disabled)"));
                }
                else if (!(graphic is Image) && !(graphic is RawImage))
                {
                    Say("Graphic " + graphic.name + " (" + graphic.GetType().Name + "): " + graphic.vertexCount + " vertices");
                }
            }
        }

        /// The player, and every ship of the world with its storage.
        private static void Look()
        {
            Player player = Player.m_localPlayer;
            Ship standing = player.GetStandingOnShip();
            Say("Player at " + player.transform.position + (standing != null ? " on " + standing.name : "")
                + (player.GetControlledShip() != null ? " at the rudder" : ""));
            Say("Inventory: " + Stock(player.GetInventory(), true) + "; map explore radius " + Minimap.instance?.m_exploreRadius);
            Say("Masks: " + string.Join(", ", new object[] { player, GameCamera.instance }.SelectMany(Masks)));
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Ship>() == null) continue;
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                Vector3 at = view != null ? view.transform.position : zdo.GetPosition();
                float heading = (view != null ? view.transform.rotation : zdo.GetRotation()).eulerAngles.y;
                float speed = view != null ? view.GetComponent<Rigidbody>().linearVelocity.magnitude : 0f;
                var hold = new Inventory("look", null, 8, 8);
                byte[] items = zdo.GetByteArray(ZDOVars.s_items);
                if (view != null) hold = view.GetComponentInChildren<Container>().GetInventory();
                else if (items != null && items.Length > 0) hold.Load(new ZPackage(items));
                string storage = Stock(hold, false);
                Say("Ship " + prefab.name + " " + zdo.m_uid + " at " + at + " heading " + heading.ToString("0") + " speed "
                    + speed.ToString("0.0") + (view == null ? " (not loaded)" : "") + " storage: " + storage
                    + (view != null ? " hull layer " + string.Join("/", view.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger)
                        .Select(c => LayerName(c.gameObject.layer)).Distinct()) : ""));
            }
        }

        private static string LayerName(int layer) => LayerMask.LayerToName(layer) is { Length: > 0 } name ? name : layer.ToString();

        /// Each mask field of an object (its own and its base classes'), with the layers it holds.
        private static IEnumerable<string> Masks(object target)
        {
            for (Type type = target?.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    if (!field.Name.Contains("Mask") || !(value is int || value is LayerMask)) continue;
                    int mask = value is LayerMask layers ? layers.value : (int)value;
                    yield return type.Name + "." + field.Name + " = " + string.Join(" ", Enumerable.Range(0, 32).Where(i => (mask & (1 << i)) != 0).Select(LayerName));
                }
            }
        }

        /// Items by their English name and count; with their descriptions where they have one.
        private static string Stock(Inventory inventory, bool described)
        {
            string stock = string.Join(", ", inventory.GetAllItems().GroupBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .Select(g => g.Key + " x" + g.Sum(i => i.m_stack) + (described && g.First().m_shared.m_description.Length > 0
                    ? " (" + Localization.instance.Localize(g.First().m_shared.m_description) + ")" : "")));
            return stock.Length > 0 ? stock : "empty";
        }
    }
}
