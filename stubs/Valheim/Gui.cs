// Stand-in for the game's screens, input and text: Hud, InventoryGui, StoreGui, Trader, Terminal/Console, Chat, MessageHud, TextInput, ZInput, Menu, Minimap and small UI helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// Builds the game's screens on its canvas (the host calls Build once per world load).
public static class GameGui
{
    /// <summary>
    /// Builds each game screen as a full-canvas object carrying its component, and imitates the
    /// game's screens with static instance fields that Awake sets and OnDestroy clears only when
    /// they still point at that screen. Input comes only through ZInput, which latches at most one
    /// queued key per frame; each screen's Update polls it to open or close its root object.
    /// Messages, chat and console output are written to standard output, and only the centre
    /// message is also shown on screen. The store and inventory screens change the local player's
    /// Inventory directly.
    /// </summary>
    public static void Build(Transform canvas)
    {
        Screen<Hud>(canvas);
        Screen<MessageHud>(canvas);
        Screen<Minimap>(canvas);
        Screen<InventoryGui>(canvas);
        Screen<StoreGui>(canvas);
        Screen<TextInput>(canvas);
        Screen<Menu>(canvas);
        Screen<Chat>(canvas);
        Screen<Console>(canvas);
    }

    private static T Screen<T>(Transform canvas) where T : Component
    {
        RectTransform rt = Rect(typeof(T).Name, canvas, 1920f, 1080f);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt.gameObject.AddComponent<T>();
    }

    internal static RectTransform Rect(string name, Transform parent, float width, float height, bool active = true)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(active);
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    internal static TMP_Text Text(Transform parent, string name, string text, float width = 400f, float height = 30f)
    {
        var label = Rect(name, parent, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = 18f;
        return label;
    }

    internal static Image Panel(Transform parent, string name, float width, float height)
    {
        var image = Rect(name, parent, width, height).gameObject.AddComponent<Image>();
        image.sprite = Icon("bkg");
        image.type = Image.Type.Sliced;
        image.color = new Color(0.3f, 0.22f, 0.15f, 0.95f);
        return image;
    }

    internal static Button Button(Transform parent, string name, string label, Action onClick)
    {
        Image image = Panel(parent, name, 160f, 36f);
        var button = image.gameObject.AddComponent<Button>();
        button.image = image;
        button.onClick.AddListener(() => onClick());
        Text(image.transform, "Text", label, 160f, 36f);
        return button;
    }

    internal static Sprite Icon(string name)
    {
        Sprite sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// Messages to the player: printed as `[Center] text` / `[TopLeft] text`; the centre one also stays on screen a while.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    private float m_hideAt;

    private void Awake()
    {
        instance = this;
        m_messageCenterText = GameGui.Text(transform, "CenterMessage", "", 1200f, 60f);
        m_messageCenterText.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (m_messageCenterText.gameObject.activeSelf && Time.time > m_hideAt) m_messageCenterText.gameObject.SetActive(false);
    }

    public static void Print(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine("[" + type + "] " + text);
    }

    /// <summary>
    /// The icon and insertFirst are ignored, and top-left messages are only printed, while the game
    /// lists them on screen with their icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        Print(type, text, amount);
        if (type != MessageType.Center) return;
        m_messageCenterText.text = Localization.instance.Localize(text);
        m_messageCenterText.gameObject.SetActive(true);
        m_hideAt = Time.time + 4f;
    }

    /// <summary>
    /// playStinger is ignored, so no sound plays as it does in the game; only the centre message is
    /// shown.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
}

/// NPC speech, printed as `[Chat] name: text` when the local player is within hearing.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Nobody types into the chat here.
    public bool HasFocus() => false;

    /// <summary>
    /// ttl and large are ignored and no text appears over the talker, while the game shows it above
    /// the talker for ttl seconds.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        Player player = Player.m_localPlayer;
        if (player != null && Vector3.Distance(player.transform.position, talker.transform.position + offset) > cullDistance) return;
        Hoverable hover = talker.GetComponent<Hoverable>();
        string name = hover != null ? hover.GetHoverName() : talker.name;
        string said = string.IsNullOrEmpty(topic) ? text : topic + ": " + text;
        System.Console.WriteLine("[Chat] " + name + ": " + Localization.instance.Localize(said));
    }
}

/// Console commands: a registry filled by InitTerminal, and a line runner whose output prints as `[Console] text`.
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// isCheat is ignored, so every command runs, while the game refuses cheat commands until
        /// cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    // Run at the first frame, after the plug-ins have loaded and patched it.
    private void Start() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void AddString(string text) => System.Console.WriteLine("[Console] " + text);

    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        }
        else AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// The one-line text prompt, answered by the host's `type` (Answer) or closed by Escape.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public TMP_Text m_inputField;
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    private void Awake()
    {
        instance = this;
        m_panel = GameGui.Panel(transform, "Panel", 500f, 120f).gameObject;
        m_topic = GameGui.Text(m_panel.transform, "Topic", "");
        m_inputField = GameGui.Text(m_panel.transform, "Input", "");
        m_panel.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_charLimit = charLimit;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.text = sender.GetText() ?? "";
        m_panel.SetActive(true);
    }

    public void Answer(string text)
    {
        if (!IsVisible()) return;
        TextReceiver sender = m_queuedSign;
        Hide();
        sender.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        m_queuedSign = null;
    }
}

/// Keys pressed by the host's `key`, each down for one frame (frames told apart by Time.frameCount).
public static class ZInput
{
    private static readonly Queue<KeyCode> s_queued = new();
    private static KeyCode s_down;
    private static int s_frame = -1;

    public static void Press(KeyCode key) => s_queued.Enqueue(key);

    /// Takes the next pressed key for this frame; the first query of a frame does it.
    public static void Latch()
    {
        if (Time.frameCount == s_frame) return;
        s_frame = Time.frameCount;
        s_down = s_queued.Count > 0 ? s_queued.Dequeue() : KeyCode.None;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        Latch();
        return key != KeyCode.None && s_down == key;
    }

    /// <summary>
    /// True only on the frame a queued key is latched, so a key never reads as held over several
    /// frames as it does in the game.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => GetKeyDown(key, logWarning);
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = GameGui.Panel(transform, "Menu", 400f, 300f).gameObject;
        m_root.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

/// Turns the $tokens of the text beside it into words when it wakes.
public class Localize : MonoBehaviour
{
    private void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null) text.text = Localization.instance.Localize(text.text);
    }
}

/// The inventory screen (Tab), with the storage being looked into.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_root;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_root = GameGui.Rect("root", transform, 1200f, 800f).gameObject;
        m_container = GameGui.Rect("Container", m_root.transform, 600f, 300f);
        GameGui.Panel(m_container, "Bkg", 600f, 300f);
        m_containerName = GameGui.Text(m_container, "container_name", "$piece_container");
        m_containerName.gameObject.AddComponent<Localize>();
        m_takeAllButton = GameGui.Button(m_container, "TakeAll", "Take all", TakeAll);
        m_takeAllButton.GetComponentInChildren<TMP_Text>().gameObject.AddComponent<Localize>();
        // The gamepad hint beside the button.
        GameObject hint = GameGui.Text(m_takeAllButton.transform, "gamepad_hint", "Y").gameObject;
        hint.SetActive(false);
        m_takeAllButton.gameObject.AddComponent<UIGamePad>().m_hint = hint;
        m_root.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (IsVisible() && (ZInput.GetKeyDown(KeyCode.Tab) || ZInput.GetKeyDown(KeyCode.Escape))) Hide();
        else if (!IsVisible() && player != null && player.TakeInput() && ZInput.GetKeyDown(KeyCode.Tab)) Show(null);
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        if (container != null) m_containerName.text = Localization.instance.Localize(container.m_name);
        m_root.SetActive(true);
        container?.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_root.SetActive(false);
    }

    private void TakeAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            if (player.GetInventory().AddItem(item.Clone())) from.RemoveItem(item);
        }
    }
}

/// A trader: its wares, and the effects and words of a trade.
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Trader";
    public List<TradeItem> m_items = new();
    public EffectList m_randomStartTradeFX = new();
    public EffectList m_randomGreetFX = new();
    public EffectList m_randomGoodbyeFX = new();
    public EffectList m_randomTalkFX = new();
    public EffectList m_randomBuyFX = new();
    public EffectList m_randomSellFX = new();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new();
    }

    public List<TradeItem> GetAvailableItems() => m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey)
        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey))).ToList();

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + "\n[E] Trade";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        m_randomStartTradeFX.Create(transform.position, Quaternion.identity);
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item) => m_randomBuyFX.Create(transform.position, Quaternion.identity);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSold() => m_randomSellFX.Create(transform.position, Quaternion.identity);
}

/// The store window: the trader's wares as buttons, the player's coins and Buy.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Trader m_trader;
    public float m_hideDistance = 5f;
    public Trader.TradeItem m_selectedItem;
    public TMP_Text m_coinText;
    private RectTransform m_list;
    private TMP_Text m_title;

    private void Awake()
    {
        instance = this;
        m_rootPanel = GameGui.Panel(transform, "Store", 600f, 700f).gameObject;
        m_title = GameGui.Text(m_rootPanel.transform, "topic", "");
        m_coinText = GameGui.Text(m_rootPanel.transform, "coins", "");
        m_list = GameGui.Rect("ItemList", m_rootPanel.transform, 560f, 500f);
        GameGui.Button(m_rootPanel.transform, "BuyButton", "Buy", OnBuyItem);
        m_rootPanel.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || ZInput.GetKeyDown(KeyCode.Escape)
            || Vector3.Distance(player.transform.position, m_trader.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        m_coinText.text = "Coins: " + Coins(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_selectedItem = null;
        m_title.text = Localization.instance.Localize(trader.m_name);
        foreach (Transform row in m_list) Object.DestroyImmediate(row.gameObject);
        foreach (Trader.TradeItem item in trader.GetAvailableItems())
        {
            Trader.TradeItem ware = item;
            Button row = GameGui.Button(m_list, "ItemElement", Name(ware), () => m_selectedItem = ware);
            GameGui.Text(row.transform, "price", ware.m_price.ToString());
        }
        m_rootPanel.SetActive(true);
        if (Player.m_localPlayer != null) m_coinText.text = "Coins: " + Coins(Player.m_localPlayer);
    }

    public void Hide()
    {
        m_rootPanel.SetActive(false);
        m_trader = null;
        m_selectedItem = null;
    }

    private static string Name(Trader.TradeItem item) =>
        Localization.instance.Localize(string.IsNullOrEmpty(item.m_name) ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name)
        + (item.m_stack > 1 ? " x" + item.m_stack : "");

    private static string CoinName => ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_name ?? "$item_coins";
    private static int Coins(Player player) => player.GetInventory().CountItems(CoinName);

    /// The host's `buy`: picks the ware by its shown or prefab name and buys it.
    public void Buy(string name)
    {
        if (m_trader == null) return;
        m_selectedItem = m_trader.GetAvailableItems().FirstOrDefault(i => string.Equals(Name(i), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.m_prefab.name, name, StringComparison.OrdinalIgnoreCase));
        if (m_selectedItem == null) MessageHud.Print(MessageHud.MessageType.Center, "No ware called " + name);
        else OnBuyItem();
    }

    public void OnBuyItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (item == null || player == null || m_trader == null) return;
        Inventory inventory = player.GetInventory();
        if (Coins(player) < item.m_price)
        {
            player.Message(MessageHud.MessageType.Center, "Not enough coins");
            return;
        }
        if (!inventory.AddItem(item.m_prefab.gameObject, item.m_stack))
        {
            player.Message(MessageHud.MessageType.Center, "Your inventory is full");
            return;
        }
        inventory.RemoveItem(CoinName, item.m_price);
        item.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "Bought " + Name(item));
        m_trader.OnBought(item);
        m_coinText.text = "Coins: " + Coins(player);
    }
}

/// The map: texture numbers, pin icons, the explore radius and the large map (M).
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_exploreRadius = 100f;
    public Texture2D m_mapTexture;
    public Material m_mapLargeShader;
    public GameObject m_largeRoot;
    public GameObject m_largeShipMarker;
    public List<SpriteData> m_icons = new();

    private void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize) { name = "map" };
        m_mapLargeShader = new Material((Shader)null) { name = "mapshader" };
        foreach (PinType type in Enum.GetValues(typeof(PinType))) m_icons.Add(new SpriteData { m_name = type, m_icon = GameGui.Icon("mapicon_" + type.ToString().ToLowerInvariant()) });
        m_largeRoot = GameGui.Rect("large", transform, 1920f, 1080f).gameObject;
        m_largeShipMarker = GameGui.Rect("ShipMarker", m_largeRoot.transform, 32f, 32f).gameObject;
        GameGui.Rect("Icon", m_largeShipMarker.transform, 32f, 32f).gameObject.AddComponent<Image>().sprite = GameGui.Icon("ship_marker");
        m_largeRoot.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (IsOpen() && (ZInput.GetKeyDown(KeyCode.M) || ZInput.GetKeyDown(KeyCode.Escape))) m_largeRoot.SetActive(false);
        else if (!IsOpen() && player.TakeInput() && ZInput.GetKeyDown(KeyCode.M)) m_largeRoot.SetActive(true);
        UpdateExplore(Time.deltaTime, player);
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    /// Where the game uncovers the map within the explore radius of the player; the stand-in draws no
    /// map, so only the call is left, for the patches on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player) { }

    /// The map texture spans m_textureSize × m_pixelSize metres centred on the world's origin.
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float span = m_textureSize * m_pixelSize;
        mx = p.x / span + 0.5f;
        my = p.z / span + 0.5f;
    }
}
