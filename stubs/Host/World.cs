// Stand-in for the game's world loading: the prefabs, items, GUI and singletons of the test world, built as the game builds them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// Prints a sound effect's name as it starts (the stand-in audio), then goes.
    public class Sfx : MonoBehaviour
    {
        private void Awake() => System.Console.WriteLine("[Sound] " + Utils.GetPrefabName(gameObject));
        private void Start() => Destroy(gameObject);
    }

    internal static class World
    {
        public static string Name = "Testbay";
        public static int Seed = 1234;

        private static GameObject _holder;
        private static readonly List<GameObject> Items = new();
        private static readonly List<GameObject> Prefabs = new();
        private static ZDOMan _records;
        private static Vector3? _playerAt;

        private static int Layer(string name) => LayerMask.NameToLayer(name);

        /// Loads the world: the first load places the player on a new longship; later loads find the records as they were left.
        public static void Load()
        {
            if (_holder == null) MakePrefabs();
            ZNet.m_worldName = Name;
            WorldGenerator.Initialize(Seed);
            if (_records == null) new ZDOMan(); else ZDOMan.instance = _records;
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();

            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            GameGui.Build(canvas.transform);
            new GameObject("GameCamera").AddComponent<GameCamera>();

            // Database and scene wake with their lists filled, as the game's do, so the patches on Awake see them.
            var db = new GameObject("ObjectDB");
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items.AddRange(Items);
            db.SetActive(true);
            var scene = new GameObject("ZNetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
            scene.SetActive(true);

            bool first = _records == null;
            _records = ZDOMan.instance;
            Vector3 start = _playerAt ?? new Vector3(0f, 31f, 0f);
            if (first) Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), new Vector3(0f, 30f, 0f), Quaternion.identity);
            ZNetScene.instance.Tick(start);
            var player = new GameObject("Player");
            player.transform.position = start;
            player.AddComponent<Player>();
        }

        /// Leaves the world: every object of the scene goes (the records stay, as a saved world does).
        public static void Unload()
        {
            _playerAt = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : null;
            if (ZNetScene.instance != null && Player.m_localPlayer != null) ZNetScene.instance.Tick(new Vector3(1e6f, 0f, 1e6f));
            Scene.Clear();
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            WorldGenerator.Deinitialize();
        }

        private static void MakePrefabs()
        {
            _holder = new GameObject("Prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            foreach (string name in new[] { "Coal", "SurtlingCore", "Tar", "Eitr", "Wood", "Thunderstone", "MechanicalSpring",
                "DvergrNeedle", "BlackCore", "LinenThread", "FishingRod", "Chain", "FishingBait", "FishingBaitOcean" })
            {
                Item(name, 50);
            }
            Item("Coins", 999);
            var table = new PieceTable();
            Item("Hammer", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            ItemDrop bait = Items.Find(i => i.name == "FishingBait").GetComponent<ItemDrop>();
            ItemDrop ocean = Items.Find(i => i.name == "FishingBaitOcean").GetComponent<ItemDrop>();
            for (int i = 1; i <= 12; i++)
            {
                Fish fish = Item("Fish" + i, 20).AddComponent<Fish>();
                // The ocean's fish take the heavy bait, the rest the plain one.
                fish.m_baits.Add(new Fish.BaitSetting { m_bait = i == 3 || i == 8 ? ocean : bait, m_chance = 1f });
            }

            Ship("VikingShip", new Vector3(5f, 1f, 20f), 6, 3);
            Ship("Karve", new Vector3(3f, 1f, 10f), 2, 2);

            GameObject cartography = Prefab("piece_cartographytable", Layer("piece"), typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(MapTable));
            cartography.GetComponent<Piece>().m_name = "$piece_cartographytable";
            Solid(cartography, "Collider", new Vector3(3f, 1f, 1.5f), new Vector3(0f, 0.5f, 0f));
            table.m_pieces.Add(cartography);

            GameObject greydwarf = Prefab("Greydwarf", Layer("character"), typeof(ZNetView), typeof(Character));
            GameObject visual = Child(greydwarf, "Visual", Layer("character"), typeof(Animator));
            Child(visual, "Cube", Layer("character"), typeof(SkinnedMeshRenderer));
            Child(visual, "Plane.001", Layer("character"), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            Prefab("sfx_greydwarf_alerted", 0, typeof(Sfx));
            Prefab("sfx_greydwarf_idle", 0, typeof(Sfx));

            // The drawbridge's deck hangs under a hinge: flat across the water when lowered, upright when raised.
            GameObject bridge = Prefab("piece_drawbridge", Layer("piece"), typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Door));
            bridge.GetComponent<Door>().m_name = "$piece_drawbridge";
            bridge.GetComponent<Piece>().m_name = "$piece_drawbridge";
            GameObject hinge = Child(bridge, "Hinge", Layer("piece"), typeof(Rigidbody));
            hinge.transform.localPosition = new Vector3(0f, 1f, -6f);
            hinge.GetComponent<Rigidbody>().isKinematic = true;
            Solid(hinge, "Deck", new Vector3(8f, 0.5f, 12f), new Vector3(0f, 0f, 6f));
            Solid(bridge, "FrameLeft", new Vector3(1f, 6f, 1f), new Vector3(-4.5f, 3f, -6f));
            Solid(bridge, "FrameRight", new Vector3(1f, 6f, 1f), new Vector3(4.5f, 3f, -6f));
            // The same bridge locked with a key, as the game's key doors are (Door.m_keyItem).
            GameObject locked = Object.Instantiate(bridge, _holder.transform);
            locked.name = "piece_drawbridge_locked";
            locked.GetComponent<Door>().m_keyItem = Item("CryptKey", 1).GetComponent<ItemDrop>();
            Prefabs.Add(locked);

            GameObject leviathan = Prefab("Leviathan", Layer("character"), typeof(ZNetView), typeof(Rigidbody), typeof(Leviathan));
            leviathan.GetComponent<Rigidbody>().isKinematic = true;
            Solid(leviathan, "Body", new Vector3(12f, 6f, 30f), new Vector3(0f, -1f, 0f));

            GameObject rock = Prefab("Rock", Layer("static_solid"), typeof(ZNetView));
            // From the sea floor (where it stands) to 3 m above the water.
            Solid(rock, "Stone", new Vector3(8f, 23f, 8f), new Vector3(0f, 11.5f, 0f)).layer = Layer("static_solid");
        }

        private static GameObject Prefab(string name, int layer, params Type[] components)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_holder.transform, false);
            foreach (Type type in components) go.AddComponent(type);
            Prefabs.Add(go);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, int layer, params Type[] components)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent.transform, false);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        private static GameObject Solid(GameObject parent, string name, Vector3 size, Vector3 at)
        {
            GameObject go = Child(parent, name, parent.layer, typeof(BoxCollider));
            go.transform.localPosition = at;
            go.GetComponent<BoxCollider>().size = size;
            return go;
        }

        private static GameObject Item(string name, int stack)
        {
            var go = new GameObject(name, typeof(ItemDrop)) { layer = Layer("item") };
            go.transform.SetParent(_holder.transform, false);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = stack;
            // Missing art: a blank placeholder icon.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f) };
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            Items.Add(go);
            return go;
        }

        private static void Ship(string name, Vector3 size, int width, int height)
        {
            // Ships are hammer pieces in the game, so they carry a Piece with the ship's name.
            GameObject ship = Prefab(name, Layer("vehicle"), typeof(ZNetView), typeof(Rigidbody), typeof(Piece));
            ship.GetComponent<Rigidbody>().useGravity = false;
            ship.GetComponent<Rigidbody>().mass = size.z * 50f;
            GameObject floater = Child(ship, "FloatCollider", Layer("vehicle"), typeof(BoxCollider));
            floater.GetComponent<BoxCollider>().size = size;
            floater.GetComponent<BoxCollider>().isTrigger = true;
            Solid(ship, "Hull", new Vector3(size.x, 2f, size.z), new Vector3(0f, -0.5f, 0f));
            Container storage = Child(ship, "Storage", Layer("vehicle"), typeof(Container)).GetComponent<Container>();
            storage.m_name = "$ship_" + name.ToLowerInvariant();
            storage.m_width = width;
            storage.m_height = height;
            ship.GetComponent<Piece>().m_name = storage.m_name;
            ship.AddComponent<Ship>().m_floatCollider = floater.GetComponent<BoxCollider>();
            ship.AddComponent<WearNTear>();
        }
    }
}
