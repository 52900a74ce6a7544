using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir;

/// <summary>
/// The harbour master of the boat side: Captain Mossbeard, who sells ship modules and sends
/// vessels to sea with no crew aboard.
/// </summary>
internal sealed class Keeper : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Greets inside 6 m, says goodbye past 9 m. The gap between keeps a player standing near one
    /// edge from being greeted and farewelled over and over.
    /// </summary>
    private const float GreetRange = 6f;
    private const float ByeRange = 9f;

    private static readonly string[] Pitch =
    {
        "Hrrk. Ye want a ship that sails herself? Stow a Beacon in her hold, then send her from me table.",
        "Mind this. A ship with no crew angers Aegir, the old sea jotunn. He stops her dead and drinks her fuel.",
        "Ship stuck out there? Me crew hauls her home. For coin. Hrr hrr.",
    };

    private int _pitch;
    private bool _greeted;
    private float _check;
    private float _nextMutter;
    private float _quietUntil;

    public const string CaptainName = "Captain Mossbeard";

    private void Say(string text)
    {
        if (Chat.instance == null) { return; }
        // Nine seconds on screen, seen from up to twenty metres, 2.6 m above his origin.
        Chat.instance.SetNpcText(gameObject, Vector3.up * 2.6f, 20f, 9f, "", text, false);
    }

    public string GetHoverText() { return Localization.instance.Localize("Captain Mossbeard\n[<color=yellow><b>$KEY_Use</b></color>] Talk"); }
    public string GetHoverName() { return CaptainName; }
    public float GetHoverOffset() { return 0f; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer) { return false; }
        Animate("laugh");
        Speak("talk", v => v.m_randomStartTradeFX);
        // Holds the first mutter back for 12 to 18 seconds after the shop opens.
        _nextMutter = Time.time + Random.Range(12f, 18f);
        Shop.Open(this);
        // Cycles through the pitch lines in order, one per talk: 0, 1, 2, 0, ...
        Say(Pitch[_pitch++ % Pitch.Length]);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    /// <summary>
    /// Marks the sale. Called by the KeeperSold patch the instant something is bought.
    /// </summary>
    public void Bought()
    {
        Animate("taunt");
        Speak("buy", v => v.m_randomBuyFX);
    }

    private void Update()
    {
        // Distance is checked every 0.4 seconds rather than every frame.
        _check -= Time.deltaTime;
        if (_check > 0f) { return; }
        _check = 0.4f;

        Player player = Player.m_localPlayer;
        if (player == null) { return; }

        float gap = Vector3.Distance(player.transform.position, transform.position);
        if (!_greeted && gap < GreetRange)
        {
            _greeted = true;
            Speak("greet", v => v.m_randomGreetFX);
        }
        else if (_greeted && gap > ByeRange)
        {
            _greeted = false;
            Speak("bye", v => v.m_randomGoodbyeFX);
        }

        // Only while his shop is open.
        if (Shop.IsOpen && Time.time > _nextMutter && gap < ByeRange)
        {
            _nextMutter = Time.time + Random.Range(14f, 22f);
            Speak("mutter", v => v.m_randomTalkFX);
        }
    }

    private void Animate(string clip)
    {
    }

    /// <summary>"greet" and "buy" sound alerted; the rest sound idle.</summary>
    public void Speak(string group, System.Func<Trader, EffectList> fallback)
    {
        // One quiet period shared by all groups: a sound asked for within 2.5 s of the last is
        // dropped, not queued.
        if (Time.time < _quietUntil || ZNetScene.instance == null) { return; }

        string prefab = group == "greet" || group == "buy" ? "sfx_greydwarf_alerted" : "sfx_greydwarf_idle";
        GameObject noise = ZNetScene.instance.GetPrefab(prefab);
        if (noise != null)
        {
            Object.Instantiate(noise, transform.position + Vector3.up * 1.4f, Quaternion.identity);
        }

        // At most one sound every two and a half seconds.
        _quietUntil = Time.time + 2.5f;
    }

    public static Keeper Nearest()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { return null; }
        Keeper nearest = null;
        // Only keepers closer than 30 m count. Returns null when none is that close or there is no
        // local player.
        float best = 30f;
        foreach (Keeper k in Object.FindObjectsByType<Keeper>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(k.transform.position, player.transform.position);
            if (d < best) { best = d; nearest = k; }
        }
        return nearest;
    }
}

/// <summary>
/// Captain Mossbeard's wares. The game's own trader window with his modules in it: what the game
/// gives for free is a list with icons, a hover text with the item's own description, a price and
/// the coin check.
/// </summary>
internal static class Shop
{
    private static float _hideDistance = -1f;

    public static bool IsOpen
    {
        get
        {
            // True only while the store window shows a trader that carries Keeper, so other
            // traders' open windows do not count.
            return StoreGui.instance != null && StoreGui.instance.m_trader != null
                && StoreGui.instance.m_rootPanel.activeSelf
                && StoreGui.instance.m_trader.GetComponent<Keeper>() != null;
        }
    }

    public static void Open(Keeper keeper)
    {
        if (StoreGui.instance == null || keeper == null) { return; }

        // The Trader is added on the first open and reused after. It is disabled so Unity never
        // calls its Update.
        Trader trader = keeper.GetComponent<Trader>();
        if (trader == null)
        {
            trader = keeper.gameObject.AddComponent<Trader>();
            trader.enabled = false;
            trader.m_name = Keeper.CaptainName;
        }

        // Rebuilt on every open, so the list follows Modules.All and the current prices. Modules
        // whose object has no ItemDrop are left out.
        trader.m_items.Clear();
        foreach (Module module in Modules.All)
        {
            ItemDrop drop = module.Object != null ? module.Object.GetComponent<ItemDrop>() : null;
            if (drop == null) { continue; }
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = 1,
                m_price = module.Price(),
                m_requiredGlobalKey = "",
                m_name = "",
                m_tooltip = "",
                m_buyKey = "",
                m_incrementKey = "",
                m_buyPlayerEffects = new EffectList(),
            });
        }

        // The store window closes itself past its hide distance; his counter is wider than a
        // trader's, so the distance is raised to at least nine metres while his shop is open.
        if (_hideDistance < 0f) { _hideDistance = StoreGui.instance.m_hideDistance; }
        StoreGui.instance.m_hideDistance = Mathf.Max(_hideDistance, 9f);

        StoreGui.instance.Show(trader);
    }

    public static void Close()
    {
        if (IsOpen) { StoreGui.instance.Hide(); }
    }

    /// <summary>
    /// Puts the game's own hide distance back once his shop is closed, so other traders keep theirs.
    /// </summary>
    public static void Tick()
    {
        // Does nothing before the shop has first been opened, and nothing while it is open.
        if (_hideDistance < 0f || StoreGui.instance == null || IsOpen) { return; }
        StoreGui.instance.m_hideDistance = _hideDistance;
    }

    /// <summary>Dev helper: buy the ware at the given index.</summary>
    internal static void DevBuy(int index)
    {
        if (!IsOpen) { return; }
        System.Collections.Generic.List<Trader.TradeItem> wares = StoreGui.instance.m_trader.GetAvailableItems();
        // An index past the end is ignored.
        if (index >= wares.Count) { return; }

        StoreGui.instance.m_selectedItem = wares[index];
        StoreGui.instance.OnBuyItem();
    }
}

/// <summary>
/// Puts the hat on the captain's head and keeps it on.
///
/// A ring of vertices on the head of the captain's skin is carried through its bones every frame;
/// the hat sits on that ring's centre and plane, with the configured offsets, size and tilt on top.
/// The seat is learnt once, on the first frame. Where the mesh cannot be read, the hat is placed at
/// a fixed point in the captain's own frame instead.
/// </summary>
internal sealed class HatFit : MonoBehaviour
{
    /// <summary>
    /// The fitting keys respond while this is on, and do nothing the rest of the time. It is toggled
    /// with the console command "hafvisir_hat".
    /// </summary>
    public static bool Fitting;

    public SkinnedMeshRenderer Skin;
    public Transform Body;

    // The ring the fit is measured on, taken from seven vertices.
    private static readonly int[] Rim = { 196, 202, 206, 686, 677, 674, 194 };

    private Vector3[] _points;
    private BoneWeight[] _weights;
    private Matrix4x4[] _binds;
    private Transform[] _bones;
    private bool _tried;
    private bool _seated;
    private Quaternion _seat;

    /// <summary>Where the rim centre is, relative to the body, the last frame the hat followed it.</summary>
    internal static Vector3 LastTop;
    private readonly Vector3[] _world = new Vector3[Rim.Length];

    private void LateUpdate()
    {
        if (Body == null) { return; }

        // The configured size is kept at 0.05 or more.
        float scale = Mathf.Max(0.05f, Plugin.HatSize.Value);
        Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
        // Dividing by the parent's world scale makes the hat's world size equal the configured
        // size. Under a 1.3 parent, size 1 gives a local scale of 0.769.
        transform.localScale = new Vector3(scale / parentScale.x, scale / parentScale.y, scale / parentScale.z);

        Quaternion wear = Quaternion.Euler(Plugin.HatLean.Value, Plugin.HatTurn.Value, Plugin.HatRoll.Value);

        // Learn runs only once. If it fails, the hat stays on the fixed point for the life of this
        // component.
        if (!_tried)
        {
            _tried = true;
            Learn();
        }

        if (_points == null)
        {
            // No mesh to read (not readable, or not found): a fixed point in his own frame.
            transform.position = Body.TransformPoint(new Vector3(0.38f, 2.02f + Plugin.HatRise.Value, 0.13f - Plugin.HatBack.Value));
            transform.rotation = Body.rotation * wear;
            return;
        }

        // Each rim point is carried by its own bone weights, as the skin itself is.
        Vector3 center = Vector3.zero;
        for (int p = 0; p < Rim.Length; p++)
        {
            BoneWeight w = _weights[p];
            // Each of the four bone-carried positions is weighted by its share of the vertex, as
            // skinning does.
            _world[p] = Carried(w.boneIndex0, _points[p]) * w.weight0 + Carried(w.boneIndex1, _points[p]) * w.weight1
                      + Carried(w.boneIndex2, _points[p]) * w.weight2 + Carried(w.boneIndex3, _points[p]) * w.weight3;
            center += _world[p];
        }
        center /= Rim.Length;

        // Area-weighted over the whole ring, so no edge's bend distorts the normal any more than the
        // next does.
        Vector3 plane = Vector3.zero;
        for (int p = 0; p < Rim.Length; p++)
        {
            // The sum of cross products of neighbouring spokes, with the modulo closing the ring
            // from the last point to the first, gives a vector along the ring's normal.
            plane += Vector3.Cross(_world[p] - center, _world[(p + 1) % Rim.Length] - center);
        }
        plane.Normalize();

        // The winding is fixed by which way round the ring wraps; the hat faces up, not down,
        // whatever it does.
        if (Vector3.Dot(plane, Vector3.up) < 0f) { plane = -plane; }

        // Up the plane, facing the first rim point.
        Quaternion frame = Quaternion.LookRotation(Vector3.ProjectOnPlane(_world[0] - center, plane).normalized, plane);

        // The seat, learnt once: halfway between the plane and straight up, facing where the body
        // faces, taken relative to the ring's frame.
        if (!_seated)
        {
            _seated = true;
            Vector3 top = (plane + Vector3.up).normalized;
            // The seat is kept relative to the ring's frame, so later frames carry it as the head
            // turns and bends.
            _seat = Quaternion.Inverse(frame) * Quaternion.LookRotation(Vector3.ProjectOnPlane(Body.forward, top).normalized, top);
        }

        Quaternion tilt = frame * _seat;

        // The side and back offsets are negated in the seat's frame, so positive values move the
        // hat opposite to the frame's +X and +Z.
        transform.position = center + tilt * new Vector3(-Plugin.HatSide.Value, Plugin.HatRise.Value, -Plugin.HatBack.Value);
        transform.rotation = tilt * wear;

        // Kept in the body's frame, not the world's.
        LastTop = Body.InverseTransformPoint(center);
    }

    private Vector3 Carried(int bone, Vector3 point)
    {
        // The bone's current matrix times its bind pose takes a mesh-space vertex to where the
        // bone now holds it in the world.
        return (_bones[bone].localToWorldMatrix * _binds[bone]).MultiplyPoint3x4(point);
    }

    private void Learn()
    {
        Mesh mesh = Skin != null ? Skin.sharedMesh : null;
        if (mesh == null || !mesh.isReadable) { return; }

        Vector3[] vertices = mesh.vertices;
        BoneWeight[] weights = mesh.boneWeights;
        foreach (int rim in Rim)
        {
            // Any rim index past the vertex or weight arrays leaves the hat on its fixed point.
            if (rim >= vertices.Length || rim >= weights.Length) { return; }
        }

        _bones = Skin.bones;
        _binds = mesh.bindposes;
        foreach (Transform bone in _bones) { if (bone == null) { return; } }
        // A missing bone, or fewer bind poses than bones, also falls back.
        if (_binds.Length < _bones.Length) { return; }

        _weights = new BoneWeight[Rim.Length];
        Vector3[] points = new Vector3[Rim.Length];
        for (int p = 0; p < Rim.Length; p++)
        {
            points[p] = vertices[Rim[p]];
            _weights[p] = weights[Rim[p]];
        }
        // _points is set last and is what LateUpdate tests, so a Learn that stops early reads as
        // no mesh.
        _points = points;
    }

    /// <summary>
    /// The fitting keys, held to move the hat: arrows, PageUp/PageDown, = and -, Home/End,
    /// Insert/Delete, comma and period. Shift makes them faster. Each change is shown on screen.
    /// </summary>
    public static void Tick(ConfigFile config)
    {
        bool any = false;

        if (!Fitting || Player.m_localPlayer == null)
        {
            return;
        }

        // Not while the console or the chat has the keyboard.
        if (Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()) { return; }

        // Per second: 0.15 units, or 0.6 with Shift. Turns are 120 times that, 18° or 72° a
        // second. Size moves at twice the step.
        float step = Time.deltaTime * (ZInput.GetKey(KeyCode.LeftShift, true) ? 0.6f : 0.15f);
        float turn = step * 120f;

        any |= Nudge(Plugin.HatRise, KeyCode.UpArrow, KeyCode.DownArrow, step);
        any |= Nudge(Plugin.HatSide, KeyCode.LeftArrow, KeyCode.RightArrow, step);
        any |= Nudge(Plugin.HatBack, KeyCode.PageDown, KeyCode.PageUp, step);
        any |= Nudge(Plugin.HatSize, KeyCode.Equals, KeyCode.Minus, step * 2f);
        any |= Nudge(Plugin.HatLean, KeyCode.Home, KeyCode.End, turn);
        any |= Nudge(Plugin.HatRoll, KeyCode.Insert, KeyCode.Delete, turn);
        any |= Nudge(Plugin.HatTurn, KeyCode.Period, KeyCode.Comma, turn);

        if (!any) { return; }

        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            $"Hat: size {Plugin.HatSize.Value:0.00}  height {Plugin.HatRise.Value:0.00}  back {Plugin.HatBack.Value:0.00}  side {Plugin.HatSide.Value:0.00}\n"
            + $"lean {Plugin.HatLean.Value:0}  roll {Plugin.HatRoll.Value:0}  turn {Plugin.HatTurn.Value:0}");
    }

    private static bool Nudge(ConfigEntry<float> entry, KeyCode more, KeyCode less, float step)
    {
        // Holding both keys of a pair cancels out, and nothing changes.
        float change = (ZInput.GetKey(more, true) ? step : 0f) - (ZInput.GetKey(less, true) ? step : 0f);
        if (change == 0f) { return false; }
        entry.Value += change;
        return true;
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static class Command
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("hafvisir_hat", "Hafvisir: turn the captain's hat-fitting keys on or off", args =>
            {
                // Each use of the command flips the keys on or off.
                Fitting = !Fitting;
                args.Context.AddString(Fitting
                    ? "Hat fitting ON. Close the console, stand in front of the captain, then: arrows = up/down/left/right, PageUp/PageDown = forward/back, = and - = size, Home/End = lean, Insert/Delete = roll, comma and period = turn. Hold Shift to go faster. Type hafvisir_hat again when done."
                    : "Hat fitting OFF. The fit is saved in the config.");
            });
        }
    }
}
