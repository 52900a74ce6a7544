/*
 * Builds and drives a full-screen fleet window over the game UI: a chart with ship and harbour
 * markers, a right-hand column for the selected ship, and tabbed sheets for the ships, the
 * harbours and a guide. Open builds the whole UI once, then shows the Table tab. Tick runs each
 * frame while the window is open: it closes the window when another game menu appears, fits the
 * chart to the ships once they are reported, redraws the chart, and every quarter second rebuilds
 * the markers and the active tab from FleetClient.Ships and HarborBook.All. All state is static
 * and shared: chart clicks, list rows and harbour buttons set one destination for the selected
 * ship and call Plan, whose asynchronous reply fills the route that Send hands to FleetClient.
 * Setting _refresh to 0 makes the next Tick rebuild at once.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Hafvisir;

/// <summary>
///     The ships full screen chart. Click the chart for a destination,
///     click a ship for its voyage, use Send Ship to sail it. The tabs along the top
///     open sheets for the Ships list, the Harbors and a Guide.
/// </summary>
static class FleetWindow
{
    /// <summary>
    /// Window size in UI units. Build centres the frame on its parent, and both pages fill the
    /// frame.
    /// </summary>
    const float Width = 1010;
    const float Height = 720;

    /// <summary>
    /// The chart rectangle and the right column's x and width, in window units measured from the
    /// top-left, as passed to the UIKit placement calls.
    /// </summary>
    const float MapX = 31;
    const float MapY = 67;
    const float MapH = 612;
    const float MapW = 634;
    const float ColX = 688;
    const float ColW = 294;
    /// <summary>
    /// Visible rows in the Table column's two lists. Longer lists scroll through _shipScroll and
    /// _harborScroll.
    /// </summary>
    const int ShipRows = 4;
    const int HarborRows = 3;
    const float RowH = 30;
    /// <summary>
    /// Item name that is counted in, and taken from, the player's inventory to pay the Recover fee.
    /// </summary>
    const string Coins = "$item_coins";

    // The screen has four sheets so nothing needs scrolling: TABLE is the sea chart with the
    // right hand column for the ships, the selected ship, its fuel, Send Ship, Clear,
    // Cancel Trip, Recover and the harbours. SHIPS and HARBORS hold the longer lists, GUIDE explains it.
    static GameObject _root;
    static GameObject _tablePage, _guidePage;
    const int TabTable = 0, TabShips = 1, TabHarbors = 2, TabGuide = 3;
    static readonly string[] TabNames = { "Table", "Ships", "Harbors", "Guide" };
    /// <summary>
    /// Indexed by the Tab constants. ShowTab dims the label of every button except the active
    /// tab's.
    /// </summary>
    static readonly Button[] TabButtons = new Button[4];
    /// <summary>
    /// The active tab. Tick picks its per-tab work from this value. UpdateMap hides ship markers on
    /// Harbors and harbour markers on Ships.
    /// </summary>
    static int _tab;
    static GameObject _column;
    static ListPanel _shipPanel, _harborPanel;
    static Button _pickShip, _useHarbor, _deleteHarbor;

    static MapView _view;
    static RectTransform _destMarker;
    static Sprite _shipSprite;
    /// <summary>
    /// Marker pools grow in UpdateMap to match the ship and harbour counts and never shrink;
    /// surplus entries are hidden. Build clears them because their objects belonged to the previous
    /// window.
    /// </summary>
    static readonly List<RectTransform> ShipMarkers = [];
    static readonly List<TMP_Text> ShipLabels = [];
    static readonly List<RectTransform> HarborMarkers = [];
    static readonly List<TMP_Text> HarborLabels = [];

    static TMP_Text _shipsNote, _nameText, _statusText, _helpText;
    static TMP_Text _harborsNote;
    static readonly Button[] ShipButtons = new Button[ShipRows], HarborButtons = new Button[HarborRows];
    static readonly Image[] ShipIcons = new Image[ShipRows];
    static Image _recoverCoin;
    static Button _clearButton, _renameButton, _sendButton, _cancelButton, _recoverButton;
    static readonly List<Image> FuelIcons = [];
    static readonly List<TMP_Text> FuelNames = [], FuelNeeded = [], FuelAboard = [];
    /// <summary>
    /// Index into Fuels.All of the fuel the selected ship burns next, or -1, set by UpdatePanel.
    /// While _short is true, Tick pulses that row's Needed text every frame.
    /// </summary>
    static int _flashRow = -1;

    // The storage of whichever ship is selected: four rows of six, a tooltip for each slot.
    const int CargoColumns = 6;
    /// <summary>
    /// 24 slots in 6 columns gives 4 rows in BuildCargo.
    /// </summary>
    const int CargoSlots = 24;
    static TMP_Text _cargoTitle, _cargoNote;
    static readonly GameObject[] CargoCells = new GameObject[CargoSlots];
    static readonly Image[] CargoIcons = new Image[CargoSlots];
    static readonly TMP_Text[] CargoCounts = new TMP_Text[CargoSlots];
    /// <summary>
    /// Tooltip text for each cargo cell. UpdateCargo fills it, the cell hover handlers read it, and
    /// empty cells hold null.
    /// </summary>
    static readonly string[] CargoNames = new string[CargoSlots];
    static string _cargoHover;

    /// <summary>
    /// Assigned in BuildTable. Only the first row index of each list is scrolled; UpdatePanel
    /// clamps it to the list length.
    /// </summary>
    static RectTransform _shipList = null!, _harborList = null!;
    static int _shipScroll, _harborScroll;
    /// <summary>
    /// Number of rows in the Ships sheet's ListPanel.
    /// </summary>
    const int ShipTabRows = 8;
    const float CargoSlot = 46;
    /// <summary>
    /// Seconds left until the next full refresh. Tick lowers it every frame; 0 forces a refresh on
    /// the next Tick.
    /// </summary>
    static float _refresh;
    /// <summary>
    /// Whether the chart has been fitted to the ships since the last Open.
    /// </summary>
    static bool _framed;
    static bool _short;
    static Sprite _curseSprite;

    /// <summary>
    /// The selected ship is stored by id rather than by index, so it survives the ship list being
    /// rebuilt or reordered. Selected() looks it up on every use.
    /// </summary>
    static ZDOID _selected = ZDOID.None;
    static bool _hasDestination;
    static Vector3 _destination;
    static string _destinationName;
    /// <summary>
    /// The route from the last Plan reply for the selected ship. It is null while a request is
    /// pending, after a failure, and after Send or Clear. _planning stays true from the request
    /// until the reply arrives.
    /// </summary>
    static Nav.Route _plan;
    static bool _planning;
    /// <summary>
    /// _hover holds the text of the hovered button and replaces the help text. _notice is shown
    /// until _noticeUntil.
    /// </summary>
    static string _problem, _hover, _notice;
    static float _noticeUntil;
    static Sprite _crewSprite;

    /// <summary>
    /// False until the first Build creates _root.
    /// </summary>
    public static bool IsOpen => _root != null && _root.activeSelf;

    public static void Open()
    {
        // Both game UIs must exist: Build reads the ship marker from the Minimap, and Tick closes
        // this window when either of them shows.
        if (Minimap.instance == null || InventoryGui.instance == null) return;
        if (_root == null) Build();
        _root!.SetActive(true);
        // Moves the window last among its siblings so it draws above them.
        _root.transform.SetAsLastSibling();
        ShowTab(TabTable);
        _view.Center = Player.m_localPlayer.transform.position;

        // The chart cannot be framed yet on the first open: the crews still need a frame or two to report.
        _framed = false;
        _refresh = 0;
        _view.Refresh();
    }

    /// <summary>
    /// Ignored while the window is closed. The text shows in the help area for 8 seconds, unless a
    /// button's hover text takes precedence, because Help checks _hover first.
    /// </summary>
    public static void Notice(string text)
    {
        if (!IsOpen) return;
        _notice = text;
        _noticeUntil = Time.time + 8;
        _refresh = 0;
    }

    public static void Close()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    public static void Tick()
    {
        if (!IsOpen) return;
        // Another game screen taking over closes this window instead of stacking on top of it.
        if (Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible())
        {
            Close();
            return;
        }

        FleetClient.Watch();

        // Frame every ship as soon as their crews report in once.
        if (!_framed && FleetClient.Ships.Count > 0)
        {
            _framed = true;
            List<Vector3> points = [Player.m_localPlayer.transform.position];
            foreach (ShipInfo ship in FleetClient.Ships) points.Add(ship.Position);
            _view.Frame(points, 400);
            _view.Refresh();
            // When nothing is selected, or the selected ship is no longer listed, the first ship
            // becomes the selection.
            if (Selected() == null) _selected = FleetClient.Ships[0].Id;
        }

        // The chart is redrawn every frame, while UpdateMap runs only on the throttled refresh
        // below.
        _view.Redraw();

        // The needed fuel of a ship that is short pulses, so it is set every frame.
        Color tint = UIKit.Shortfall(Time.unscaledTime);
        // UpdatePanel sets the other rows back to Parchment. Only the row of the next fuel is
        // tinted here.
        if (_flashRow >= 0 && _short) FuelNeeded[_flashRow].color = tint;

        // Throttle: after a refresh the next one comes 0.25 s later, which is about 15 frames at
        // 60 fps, unless some handler zeroes _refresh first.
        _refresh -= Time.deltaTime;
        if (_refresh > 0) return;
        _refresh = 0.25f;

        UpdateMap();
        switch (_tab)
        {
            case TabTable:
                UpdatePanel();
                break;
            case TabShips:
                // The Ships sheet mirrors the shared selection. FindIndex returns -1 when nothing
                // is selected, and that also turns off Open in Table.
                _shipPanel.Selected = FleetClient.Ships.FindIndex(ship => ship.Id == _selected);
                _shipPanel.Refresh();
                UIKit.SetEnabled(_pickShip, _shipPanel.Selected >= 0);
                UpdateCargo(Selected());
                break;
            case TabHarbors:
                _harborPanel.Refresh();
                // Setting a destination needs both a harbour and a ship; Delete needs only the
                // harbour.
                UIKit.SetEnabled(_useHarbor, _harborPanel.Selected >= 0 && Selected() != null);
                UIKit.SetEnabled(_deleteHarbor, _harborPanel.Selected >= 0);
                break;
        }
    }

    /// <summary>
    /// Linear search by id. Returns null when _selected is None or the ship has left
    /// FleetClient.Ships.
    /// </summary>
    static ShipInfo Selected()
    {
        foreach (ShipInfo ship in FleetClient.Ships) if (ship.Id == _selected) return ship;
        return null;
    }

    /// <summary>
    /// Creates the frame, the tab buttons and both pages, after resetting the pools and the hover
    /// state. BuildTable must run before any ShowTab call, because ShowTab touches _column and both
    /// ListPanels.
    /// </summary>
    static void Build()
    {
        ShipMarkers.Clear();
        ShipLabels.Clear();
        HarborMarkers.Clear();
        HarborLabels.Clear();
        FuelIcons.Clear();
        FuelNames.Clear();
        FuelNeeded.Clear();
        FuelAboard.Clear();
        _destMarker = null;
        _framed = false;
        _hover = null;
        _cargoHover = null;

        RectTransform frame = UIKit.Rect("HafvisirFleet", UIKit.WindowRoot, 0, 0, Width, Height);
        frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 0.5f);
        frame.anchoredPosition = Vector2.zero;
        _root = frame.gameObject;
        UIKit.Panel(frame);
        TMP_Text title = UIKit.Text(frame, true, 30f, TextAlignmentOptions.Center, UIKit.Gold);
        UIKit.Place(title.rectTransform, 28, 16, 420, 40);
        title.alignment = TextAlignmentOptions.Left;
        title.text = "Your Fleet";

        // The tab buttons are right-aligned, 84 apart and 80 wide. For example, i=0 sits at
        // 1010-28-4*84+4 = 650, and i=3 at 902, so the last one ends at 982 = Width-28.
        for (int i = 0; i < TabButtons.Length; i++)
        {
            // Copies the loop variable so each closure keeps its own tab index.
            int tab = i;
            TabButtons[i] = UIKit.Button(frame, TabNames[i],
                Width - 28 - (TabButtons.Length - i) * 84 + 4, 20, 80, 32,
                () => ShowTab(tab));
        }

        // The table page also hosts the Ships and Harbors sheets. ShowTab keeps it active on those
        // tabs, so the chart stays visible beside them.
        RectTransform table = UIKit.Rect("TablePage", frame, 0, 0, Width, Height);
        _tablePage = table.gameObject;
        BuildTable(table);
        RectTransform guide = UIKit.Rect("GuidePage", frame, 0, 0, Width, Height);
        _guidePage = guide.gameObject;
        BuildGuide(guide);
    }

    static void BuildTable(RectTransform page)
    {
        _view = new MapView(page, MapX, MapY, MapW, MapH) { Clicked = MapClicked };
        // Falls back to null when the Minimap has no large ship marker; the sprite choice below
        // then uses the player pin.
        Image shipMarker = Minimap.instance.m_largeShipMarker != null
            ? Minimap.instance.m_largeShipMarker.GetComponentInChildren<Image>(true) : null;

        // Every ship on the chart wears the game's own ship marker; the player pin is
        // only what it falls back to.
        _shipSprite = shipMarker != null ? shipMarker.sprite : MapView.PinSprite(Minimap.PinType.Player);
        _destMarker = _view.Marker("Destination", MapView.PinSprite(Minimap.PinType.Icon3), 30f, UIKit.Gold);

        TMP_Text hint = UIKit.Text(page, false, 14, TextAlignmentOptions.Left, new Color(1, 1, 1, 0.55f));
        UIKit.Place(hint.rectTransform, MapX, MapY + MapH + 8, MapW, 20);
        hint.text = "Click the chart to set a destination";

        // The right hand column, to the right of the chart: the ships, the selected ship,
        // the fuel list, Send Ship, Clear, Cancel Trip, Recover and the harbours.
        RectTransform column = UIKit.Rect("Column", page, 0, 0, 10, 10);
        _column = column.gameObject;

        Heading(column, "Ships", ColX, 60);
        _shipsNote = Note(column, ColX + 80, 66, ColW - 80, 18);
        _shipsNote.alignment = TextAlignmentOptions.TopRight;
        // Scrolling only shifts _shipScroll and forces a refresh. UpdatePanel clamps the value and
        // relabels the fixed rows.
        _shipList = UIKit.ListArea(column, ColX, 90, ColW, 132, step =>
        {
            _shipScroll += step;
            _refresh = 0;
        });
        for (int i = 0; i < ShipRows; i++)
        {
            int row = i;
            // Four row buttons, 30 apart from y=7. SelectShip adds the scroll offset to the row
            // number to find the ship.
            ShipButtons[i] = UIKit.Button(_shipList, "", 7, 7 + i * RowH, 266, 28, () => SelectShip(row));
            ShipIcons[i] = UIKit.Icon(ShipButtons[i].transform, 8, 4, 20);
        }

        UIKit.Box(column, ColX, 232, ColW, 124);
        _nameText = UIKit.Text(column, false, 16, TextAlignmentOptions.TopLeft, UIKit.Gold);
        UIKit.Place(_nameText.rectTransform, 698, 240, 190, 22);
        _nameText.overflowMode = TextOverflowModes.Ellipsis;
        _renameButton = UIKit.Button(column, "Rename", 894, 238, 80, 26, Rename);
        _statusText = UIKit.Text(column, false, 15, TextAlignmentOptions.TopLeft, UIKit.Parchment);
        UIKit.Place(_statusText.rectTransform, 698, 264, 274, 22);
        _statusText.overflowMode = TextOverflowModes.Ellipsis;
        _helpText = UIKit.Text(column, false, 14, TextAlignmentOptions.TopLeft, new Color(1, 1, 1, 0.8f));
        UIKit.Place(_helpText.rectTransform, 698, 290, 274, 60);
        _helpText.textWrappingMode = TextWrappingModes.Normal;

        UIKit.Box(column, ColX, 364, ColW, 136);
        Heading(column, "Fuel", 698, 368);
        TMP_Text legend = UIKit.Text(column, false, 13, TextAlignmentOptions.TopLeft, new Color(1, 1, 1, 0.55f));
        UIKit.Place(legend.rectTransform, 698, 376, 274, 18);
        legend.text = "<pos=58%>Needed<pos=82%>Aboard";
        // One row per fuel in Fuels.All, 24 apart from y=400. The Needed and Aboard cells sit at
        // 58% and 82% of the 274-wide inner area, lining up with the legend's pos tags: 698+158.9
        // and 698+224.7.
        for (int i = 0; i < Fuels.All.Count; i++)
        {
            float y = 400 + i * 24;
            const float inner = 274;
            FuelIcons.Add(UIKit.Icon(column, 698, y - 2, 22));
            FuelNames.Add(Cell(column, 726, y, inner * 0.58f - 28));
            FuelNeeded.Add(Cell(column, 698 + inner * 0.58f, y, inner * 0.24f));
            FuelAboard.Add(Cell(column, 698 + inner * 0.82f, y, inner * 0.18f));
        }

        const float half = 144;
        // Two buttons 144 wide with a 6-unit gap fill ColW exactly: 144*2+6 = 294.
        _sendButton = UIKit.Button(column, "Send Ship", ColX, 508, half, RowH, Send);
        _clearButton = UIKit.Button(column, "Clear", ColX + half + 6, 508, half, RowH, ClearDestination);
        _cancelButton = UIKit.Button(column, "Cancel Trip", ColX, 542, half, RowH, CancelTrip);
        _recoverButton = UIKit.Button(column, "Recover", ColX + half + 6, 542, half, RowH, Recover);
        // UpdatePanel fills this coin icon through SetPrice while the ship is stopped, and empties
        // it otherwise.
        _recoverCoin = UIKit.Icon(_recoverButton.transform, 0, 0, 20);
        Explain(_sendButton, UIKit.Key("Send Ship") + ": the ship sails to the destination with no one aboard, and stays there.");
        Explain(_clearButton, UIKit.Key("Clear") + ": removes the chosen destination and its route.");
        Explain(_cancelButton, UIKit.Key("Cancel Trip") + ": stops a sailing ship where it is now. Fuel for the part not sailed goes back into its storage.");
        Explain(_recoverButton, UIKit.Key("Recover") + ": pays for a stopped ship to be towed back to where its trip started.");

        Heading(column, "Harbors", ColX, 580);
        _harborsNote = Note(column, ColX + 96, 586, ColW - 96, 18);
        _harborsNote.alignment = TextAlignmentOptions.TopRight;
        // Same scrolling scheme as the ship list, with HarborRows rows 28 apart.
        _harborList = UIKit.ListArea(column, ColX, 608, ColW, 94, step =>
        {
            _harborScroll += step;
            _refresh = 0;
        });
        for (int i = 0; i < HarborRows; i++)
        {
            int row = i;
            HarborButtons[i] = UIKit.Button(_harborList, "", 6, 5 + i * 28, 268, 26, () => SelectHarbor(row));
        }

        // Ships sheet. Each lambda indexes FleetClient.Ships live, so the panel follows the list
        // at every Refresh. Picking a row selects that ship and centres the chart on it.
        _shipPanel = new ListPanel(page, "Ships", "Active beacons", ColX, 60, ColW, ShipTabRows)
        {
            Count = () => FleetClient.Ships.Count,
            Label = i => FleetClient.Ships[i].Name + "  /  " +
                         (FleetClient.Ships[i].Crewed ? "In use" : ShortStatus(FleetClient.Ships[i].State)),
            RowIcon = i => StateIcon(FleetClient.Ships[i]),
            RowTint = i => RowTint(FleetClient.Ships[i].State),
            OnSelect = i =>
            {
                _selected = FleetClient.Ships[i].Id;
                _view.Center = FleetClient.Ships[i].Position;
                _view.Refresh();
                _refresh = 0;
            },
        };
        // Placed below the panel's rows through Bottom(60); it returns to the Table tab with the
        // selection kept.
        _pickShip = UIKit.Button(_shipPanel.Root.transform, "Open in Table", ColX,
            _shipPanel.Bottom(60), ColW, 34, () => ShowTab(TabTable));
        // The cargo grid starts one CargoSlot below the button's row.
        BuildCargo(_shipPanel.Root.transform, _shipPanel.Bottom(60) + CargoSlot);

        // Harbors sheet with 16 rows. Picking a harbour only centres the chart on it; the buttons
        // below act on that pick.
        _harborPanel = new ListPanel(page, "Harbors", "Saved", ColX, 60, ColW, 16)
        {
            Count = () => HarborBook.All.Count,
            Label = i => HarborBook.All[i].Name,
            OnSelect = i =>
            {
                _view.Center = HarborBook.All[i].Position;
                _view.Refresh();
                _refresh = 0;
            },
        };
        float buttons = _harborPanel.Bottom(60);
        _useHarbor = UIKit.Button(_harborPanel.Root.transform, "Set as Destination", ColX,
            buttons, 194, 34, () =>
        {
            if (_harborPanel.Selected < 0) return;
            Harbor harbor = HarborBook.All[_harborPanel.Selected];
            _destination = harbor.Position;
            _destinationName = harbor.Name;
            _hasDestination = true;
            // Plan needs a selected ship. Without one, the destination is set but no route is
            // produced until a ship is picked.
            Plan();
            ShowTab(TabTable);
        });
        _deleteHarbor = UIKit.Button(_harborPanel.Root.transform, "Delete", ColX + 198,
            buttons, 96, 34, () =>
        {
            if (_harborPanel.Selected < 0) return;
            Harbor harbor = HarborBook.All[_harborPanel.Selected];
            // The destination is matched to the deleted harbour by name only.
            if (_hasDestination && _destinationName == harbor.Name) ClearDestination();
            HarborBook.Remove(harbor);
            // The old index would now point at a different harbour, so the pick is dropped.
            _harborPanel.Selected = -1;
            _refresh = 0;
        });
    }

    /// <summary>
    /// Short row label. None, and any state not listed, reads as Anchored.
    /// </summary>
    static string ShortStatus(VoyageState state) => state switch
    {
        VoyageState.Underway => "Sailing",
        VoyageState.Adrift => "Out of fuel",
        VoyageState.Cursed => "Cursed",
        VoyageState.Towed => "Under tow",
        _ => "Anchored"
    };

    static void Explain(Button button, string description) => Explain(button, () => description);

    /// <summary>
    /// Hovering records the description in both _hover and the local shown. On leave, _hover is
    /// cleared only if it still equals this button's text, so leaving one button after entering
    /// another keeps the newer text.
    /// </summary>
    static void Explain(Button button, Func<string> describe)
    {
        HoverText hover = button.gameObject.AddComponent<HoverText>();
        string shown = null;
        hover.Changed = over =>
        {
            if (over) _hover = shown = describe();
            else if (_hover == shown) _hover = null;
            _refresh = 0;
        };
    }

    /// <summary>
    /// Receiver that Rename hands to TextInput. GetText seeds the field with the current name.
    /// SetText trims the input and drops empty or null text, so a blank name never reaches done.
    /// </summary>
    sealed class NameBox(string current, Action<string> done) : TextReceiver
    {
        public string GetText() => current;

        public void SetText(string text)
        {
            text = text?.Trim();
            if (!string.IsNullOrEmpty(text)) done(text);
        }
    }

    /// <summary>
    /// Heading at y, then the grid box one RowH lower, 4*46+14 = 198 high. Cell i sits at column
    /// i%6 and row i/6; slot 13, for example, lands at x=11+46 = 57 and y=9+92 = 101. The note goes
    /// below the box.
    /// </summary>
    static void BuildCargo(Transform parent, float y)
    {
        Heading(parent, "Cargo", ColX, y);
        _cargoTitle = Note(parent, ColX + 80, y + 6, ColW - 80, 18);
        _cargoTitle.alignment = TextAlignmentOptions.TopRight;
        _cargoTitle.overflowMode = TextOverflowModes.Ellipsis;

        const int rows = CargoSlots / CargoColumns;
        y += RowH;
        float height = rows * CargoSlot + 14;
        RectTransform box = UIKit.Box(parent, ColX, y, ColW, height);
        const float first = 11;
        for (int i = 0; i < CargoSlots; i++)
        {
            int slot = i;
            RectTransform holder = UIKit.Rect("Slot", box,
                first + i % CargoColumns * CargoSlot, 9 + i / CargoColumns * CargoSlot,
                42, 42);
            UIKit.Fill(holder, new Color(0, 0, 0, 0.4f), true);
            CargoIcons[i] = UIKit.Icon(holder, 3, 3, 36);
            CargoCounts[i] = UIKit.Text(holder, false, 13, TextAlignmentOptions.BottomRight, Color.white);
            UIKit.Place(CargoCounts[i].rectTransform, 0, 24, 39, 18);
            HoverText hover = holder.gameObject.AddComponent<HoverText>();
            // Reads CargoNames when the pointer enters or leaves, so the text is whatever
            // UpdateCargo last wrote for this slot.
            hover.Changed = over =>
            {
                if (over) _cargoHover = CargoNames[slot];
                else if (_cargoHover == CargoNames[slot]) _cargoHover = null;
                _refresh = 0;
            };
            CargoCells[i] = holder.gameObject;
        }

        _cargoNote = UIKit.Text(parent, false, 14, TextAlignmentOptions.TopLeft,
            new Color(1, 1, 1, 0.8f));
        UIKit.Place(_cargoNote.rectTransform, 690, y + height + 8, 290, 40);
        _cargoNote.textWrappingMode = TextWrappingModes.Normal;
    }

    // What sits in a ship's storage: four rows of six cells, a tooltip
    // for each. Nothing shows when no ship is selected.
    static void UpdateCargo(ShipInfo ship)
    {
        Set(_cargoTitle, ship != null ? ship.Name : "");
        // Only the first 24 entries of Hold are drawn. With no ship, used is 0 and every cell is
        // blanked.
        int used = ship != null ? Mathf.Min(ship.Hold.Count, CargoSlots) : 0;
        for (int i = 0; i < CargoSlots; i++)
        {
            bool full = i < used;
            UIKit.SetIcon(CargoIcons[i], full ? UIKit.ItemIcon(ship.Hold[i].Key) : null);
            // A count of 1 is left blank, as is every empty cell.
            Set(CargoCounts[i], !full || ship.Hold[i].Value <= 1 ? "" : ship.Hold[i].Value.ToString());
            if (!full) { CargoNames[i] = null; continue; }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ship.Hold[i].Key) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Uses the localized item name when ObjectDB has a prefab with an ItemDrop, and falls
            // back to the raw key otherwise.
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : ship.Hold[i].Key;
            CargoNames[i] = $"{UIKit.Key(name)}: {ship.Hold[i].Value} aboard.";
        }

        // A cargo tooltip, when present, replaces the note. Otherwise the note reports an empty
        // hold, or how many kinds are hidden past 24.
        string note = ship != null
            ? _cargoHover ?? (ship.Hold.Count == 0
                ? "Nothing in this ship's storage."
                : ship.Hold.Count > CargoSlots ? $"Showing {CargoSlots} of {ship.Hold.Count} kinds of item." : "")
            : "";
        Set(_cargoNote, note);
    }

    // Stops a ship that is sailing or being towed, short of its destination. The part of the
    // route it did not sail goes back to the ship as fuel.
    static void CancelTrip()
    {
        ShipInfo ship = Selected();
        // Asks FleetClient to cancel only while Fleet.Moving holds for the state; otherwise it
        // only refreshes.
        if (ship != null && Fleet.Moving(ship.State)) FleetClient.Cancel(ship.Id);
        _refresh = 0;
    }

    static void BuildGuide(RectTransform page)
    {
        // Two rows of three cards, split by a rule.
        const float middle = 352;
        const float far = 676;
        UIKit.Divider(page, 28, 358, 954);
        Card(page, 28, 62, 306, 150, "fleet_ships", "Add a ship",
            "This table sends ships to sea with no one aboard and shows where they are. A ship is listed here while a Hafvisir Beacon, sold by Captain Mossbeard, is in its storage.");
        Card(page, middle, 62, 306, 150, "fleet_send", "Send it",
            "Select the ship, click the chart or a harbor, and press " + UIKit.Key("Send Ship") +
            ". It sails there with no one aboard and stays. Boarding it, or pressing " + UIKit.Key("Cancel Trip") + ", stops the trip.");
        Card(page, far, 62, 306, 150, "fleet_recover", "Recover a stopped ship",
            "A ship that runs out of fuel or is cursed stops at sea. Select it and press " + UIKit.Key("Recover") +
            " to pay for a tow back to where the trip started.");
        Card(page, 28, 378, 306, 150, "guide_fuel", "Fuel",
            "The fuel for a trip is taken from the ship's storage when it leaves, top-left slot first. With too little fuel, the ship stops when it runs out. A cancelled trip gives back the fuel it did not use.");
        Card(page, middle, 378, 306, 150, "fleet_harbors", "Harbors",
            "A harbor is a saved destination with room for several ships: each ship sent there stops in a spot of its own. To add one, sail there, hold the rudder, open the sea chart (" +
            UIKit.Key(Plugin.ChartKey.Value) + ") and press " + UIKit.Key("Save Harbor Here") + ".");
        Card(page, far, 378, 306, 150, "fleet_curse", "Aegir's Curse",
            "A ship with no crew is an insult to Aegir, the old sea jotunn. When he takes offence, he stops the ship halfway and keeps its fuel. A cursed ship is marked purple, with a skull, in the list of ships.");
    }

    /// <summary>
    /// A picture frame, then the heading 8 units below it, then the body 38 units below it. When no
    /// embedded texture is found, the frame stays an empty dark box.
    /// </summary>
    static void Card(Transform parent, float x, float y, float width, float imageHeight, string picture, string heading, string body)
    {
        RectTransform frame = UIKit.Rect("Picture", parent, x, y, width, imageHeight);
        UIKit.Fill(frame, new Color(0, 0, 0, 0.75f), false);
        Texture2D texture = UIKit.Embedded(picture);
        if (texture != null)
        {
            RawImage image = UIKit.Rect("Image", frame, 3, 3, width - 6, imageHeight - 6).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;

            // Crop the picture to the frame without stretching it.
            float frameAspect = (width - 6) / (imageHeight - 6);
            float pictureAspect = (float)texture.width / texture.height;
            // Keeps the picture's aspect by cropping the longer side evenly. With a 300x144 frame
            // (aspect 2.083) and a square picture, the second branch shows the middle 0.48 of its
            // height, starting at v = 0.26.
            image.uvRect = pictureAspect > frameAspect
                ? new Rect((1 - frameAspect / pictureAspect) * 0.5f, 0, frameAspect / pictureAspect, 1)
                : new Rect(0, (1 - pictureAspect / frameAspect) * 0.5f, 1, pictureAspect / frameAspect);
        }

        TMP_Text title = UIKit.Text(parent, true, 22, TextAlignmentOptions.Left, UIKit.Gold);
        UIKit.Place(title.rectTransform, x, y + imageHeight + 8, width, 28);
        title.text = heading;
        Paragraph(parent, x, y + imageHeight + 38, width, 110, body);
    }

    /// <summary>
    /// The table page stays active for Table, Ships and Harbors; only the column, and each sheet's
    /// root, follow the exact tab. Every call forces a refresh.
    /// </summary>
    static void ShowTab(int tab)
    {
        _tab = tab;
        _guidePage.SetActive(tab == TabGuide);
        _tablePage.SetActive(tab != TabGuide);
        _column.SetActive(tab == TabTable);
        _shipPanel.Root.SetActive(tab == TabShips);
        _harborPanel.Root.SetActive(tab == TabHarbors);
        for (int i = 0; i < TabButtons.Length; i++)
            TabButtons[i].GetComponentInChildren<TMP_Text>(true).alpha = i == tab ? 1 : 0.5f;
        _refresh = 0;
    }

    /// <summary>
    /// Switches to the guide when given true, and to the table otherwise.
    /// </summary>
    internal static void DevShowGuide(bool guide) => ShowTab(guide ? TabGuide : TabTable);

    internal static void DevTab(int tab) => ShowTab(tab);

    /// <summary>
    /// One 16-point text cell of a fuel row, 22 high.
    /// </summary>
    static TMP_Text Cell(Transform parent, float x, float y, float width)
    {
        TMP_Text text = UIKit.Text(parent, false, 16, TextAlignmentOptions.TopLeft, UIKit.Parchment);
        UIKit.Place(text.rectTransform, x, y, width, 22);
        return text;
    }

    static TMP_Text Note(Transform parent, float x, float y, float width, float height)
    {
        TMP_Text text = UIKit.Text(parent, false, 13, TextAlignmentOptions.TopLeft, new Color(1, 1, 1, 0.55f));
        UIKit.Place(text.rectTransform, x, y, width, height);
        return text;
    }

    /// <summary>
    /// Gold heading, as wide as the column.
    /// </summary>
    static void Heading(Transform parent, string label, float x, float y)
    {
        TMP_Text text = UIKit.Text(parent, true, 22, TextAlignmentOptions.Left, UIKit.Gold);
        UIKit.Place(text.rectTransform, x, y, ColW, 28);
        text.text = label;
    }

    static void Paragraph(Transform parent, float x, float y, float width, float height, string body)
    {
        TMP_Text text = UIKit.Text(parent, false, 15, TextAlignmentOptions.TopLeft, UIKit.Parchment);
        UIKit.Place(text.rectTransform, x, y, width, height);
        text.textWrappingMode = TextWrappingModes.Normal;
        text.lineSpacing = 4;
        text.text = UIKit.NoOrphan(body);
    }

    /// <summary>
    /// One colour per state, shared by the ship marker, its route line and the status text. Any
    /// other value is white.
    /// </summary>
    static Color StateColor(VoyageState state) => state switch
    {
        VoyageState.Underway => UIKit.Gold,
        VoyageState.Towed => new Color(0.55f, 0.8f, 1f),
        VoyageState.Cursed => new Color(0.5f, 0.24f, 0.8f),
        VoyageState.Adrift => new Color(0.6f, 0.6f, 0.6f),
        VoyageState.Anchored => new Color(0.6f, 1f, 0.6f),
        _ => Color.white
    };

    /// <summary>
    /// Rebuilds the list of chart lines on every refresh. It grows the marker pools to the current
    /// counts, then places or hides every pooled marker.
    /// </summary>
    static void UpdateMap()
    {
        List<ShipInfo> ships = FleetClient.Ships;
        _view.Lines.Clear();
        while (ShipMarkers.Count < ships.Count)
        {
            RectTransform marker = _view.Marker("Ship", _shipSprite, 30f, Color.white);
            TMP_Text label = UIKit.Text(_view.Overlay, false, 14, TextAlignmentOptions.Top, UIKit.Parchment);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            label.rectTransform.pivot = new Vector2(0.5f, 1f);
            label.rectTransform.sizeDelta = new Vector2(220, 20);
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.outlineWidth = 0.25f;
            ShipMarkers.Add(marker);
            ShipLabels.Add(label);
        }

        for (int i = 0; i < ShipMarkers.Count; i++)
        {
            // Ships are hidden on the Harbors tab, and pooled markers beyond the current count are
            // hidden too.
            bool shown = i < ships.Count && _tab != TabHarbors;
            ShipMarkers[i].gameObject.SetActive(shown);
            ShipLabels[i].gameObject.SetActive(shown);
            if (!shown) continue;

            ShipInfo ship = ships[i];
            Color colour = StateColor(ship.State);
            Vector2 at = _view.WorldToLocal(ship.Position.x, ship.Position.z);
            ShipMarkers[i].anchoredPosition = at;
            ShipMarkers[i].localRotation = Quaternion.Euler(0, 0, -ship.Yaw);
            // The selected ship's marker is drawn 1.25 times larger.
            ShipMarkers[i].localScale = Vector3.one * (ship.Id == _selected ? 1.25f : 1f);
            ShipMarkers[i].GetComponent<Image>().color = colour;
            // The label hangs 14 units below the marker's centre, using the top-centre pivot set
            // when it was made.
            ShipLabels[i].rectTransform.anchoredPosition = at + new Vector2(0, -14);
            // Only one suffix shows, in this order: cursed, then out of fuel, then in use.
            ShipLabels[i].text = ship.State == VoyageState.Cursed ? ship.Name + "  (cursed)"
                : ship.State == VoyageState.Adrift ? ship.Name + "  (out of fuel)"
                : ship.Crewed ? ship.Name + "  (in use)"
                : ship.Name;
            ShipLabels[i].color = ship.Id == _selected ? UIKit.Gold : UIKit.Parchment;
            // The selected ship always keeps its name; any other ship loses it when NameHidden
            // finds a crowding ship.
            ShipLabels[i].enabled = ship.Id == _selected || !NameHidden(ships, i);
            // Anchored ships draw no route. Adrift and cursed ships keep a still line, because
            // Flowing is set only while Fleet.Moving holds.
            if (ship.Route != null && ship.State != VoyageState.Anchored)
            {
                _view.Lines.Add(new MapLine
                {
                    Route = ship.Route, Sailed = ship.Sailed, Color = colour, Flowing = Fleet.Moving(ship.State)
                });
            }
        }

        // The pending route is drawn only on the Table tab, with nothing yet sailed.
        if (_plan != null && _tab == TabTable)
        {
            _view.Lines.Add(new MapLine { Route = _plan, Sailed = 0, Color = new Color32(232, 160, 60, 255), Flowing = true });
        }

        _destMarker.gameObject.SetActive(_hasDestination && _tab == TabTable);
        // The marker is repositioned whenever a destination exists, even on tabs where it is
        // hidden.
        if (_hasDestination) _destMarker.anchoredPosition = _view.WorldToLocal(_destination.x, _destination.z);

        List<Harbor> harbors = HarborBook.All;
        while (HarborMarkers.Count < harbors.Count)
        {
            RectTransform marker = _view.Marker("Harbor", MapView.HarborSprite(), 30f, Color.white);
            // Sibling index 1 draws each new harbour marker before the siblings that follow it.
            marker.SetSiblingIndex(1);
            TMP_Text label = UIKit.Text(marker, false, 14, TextAlignmentOptions.Top, UIKit.Parchment);
            label.alignment = TextAlignmentOptions.Bottom;
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.outlineWidth = 0.25f;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            label.rectTransform.pivot = new Vector2(0.5f, 0f);
            label.rectTransform.anchoredPosition = Vector2.zero;
            label.rectTransform.sizeDelta = new Vector2(200, 20);
            HarborMarkers.Add(marker);
            HarborLabels.Add(label);
        }

        for (int i = 0; i < HarborMarkers.Count; i++)
        {
            bool shown = i < harbors.Count && _tab != TabShips;
            HarborMarkers[i].gameObject.SetActive(shown);
            if (!shown) continue;
            HarborMarkers[i].anchoredPosition =
                _view.WorldToLocal(harbors[i].Position.x, harbors[i].Position.z) + new Vector2(0, 22);
            HarborLabels[i].text = harbors[i].Name;
            // The label turns off when ChartWindow.Crowded reports this marker as crowded.
            HarborLabels[i].enabled = !ChartWindow.Crowded(HarborMarkers, i, harbors.Count);
        }
    }

    // A name is hidden when an earlier ship, or the selected one, sits too close to it on the chart.
    static bool NameHidden(List<ShipInfo> ships, int index)
    {
        Vector2 at = _view.WorldToLocal(ships[index].Position.x, ships[index].Position.z);
        for (int i = 0; i < ships.Count; i++)
        {
            if (i == index) continue;
            // Later ships count only when they are the selected one. Of two unselected ships that
            // overlap, the earlier one keeps its name. The test is a squared distance under 3600,
            // which means closer than 60 units on the chart.
            if (i > index && ships[i].Id != _selected) continue;
            if ((_view.WorldToLocal(ships[i].Position.x, ships[i].Position.z) - at).sqrMagnitude < 3600) return true;
        }
        return false;
    }

    static string Dest(ShipInfo ship) =>
        !string.IsNullOrEmpty(ship.Destination) ? ship.Destination : "its destination";

    /// <summary>
    /// A crewed ship reads as In use unless it is moving, cursed or adrift. Every other status is
    /// coloured by StateColor, except the curse, which has its own purple.
    /// </summary>
    static string StatusText(ShipInfo ship)
    {
        if (ship.Crewed && !Fleet.Moving(ship.State) && ship.State != VoyageState.Cursed && ship.State != VoyageState.Adrift)
            return "<color=#FFA13C>In use</color>, a player is aboard";

        string colour = "#" + ColorUtility.ToHtmlStringRGB(StateColor(ship.State));
        switch (ship.State)
        {
            case VoyageState.Underway:
                // The time left is Remaining divided by Speed, floored at 1. For example, 1200
                // remaining at speed 8 passes 150 to Duration; a speed of 0 passes 1200 instead of
                // dividing by zero.
                return "<color=" + colour + ">Sailing</color>, " + UIKit.Distance(ship.Remaining) + " / " +
                       UIKit.Duration(ship.Remaining / Mathf.Max(1, ship.Speed)) + " left";
            case VoyageState.Adrift:
                return "<color=" + colour + ">Stopped</color>, out of fuel";
            case VoyageState.Cursed:
                return "<color=#9A6BE0>Cursed by Aegir</color>";
            case VoyageState.Towed:
                return "<color=" + colour + ">Under tow</color>, " + UIKit.Distance(ship.Remaining) + " left";
            default:
                // Reached for None and Anchored, and names the harbour whose area contains the
                // ship, if there is one.
                Harbor harbor = HarborBook.Containing(ship.Position);
                return harbor == null ? "Anchored, ready to send" : "Anchored at " + harbor.Name;
        }
    }

    /// <summary>
    /// Row icon by priority: a skull for cursed, the first fuel's icon for adrift, the player pin
    /// for crewed, and otherwise null, meaning no icon. The pin sprites are fetched once and
    /// cached.
    /// </summary>
    static Sprite StateIcon(ShipInfo ship)
    {
        VoyageState state = ship.State;
        if (state == VoyageState.Cursed)
        {
            if (_curseSprite == null) _curseSprite = MapView.PinSprite(Minimap.PinType.Death);
            return _curseSprite;
        }
        if (state == VoyageState.Adrift)
        {
            Fuels.ResolveAll();
            return Fuels.All[0].Icon;
        }
        if (ship.Crewed)
        {
            if (_crewSprite == null) _crewSprite = MapView.PinSprite(Minimap.PinType.Player);
            return _crewSprite;
        }
        return null;
    }

    /// <summary>
    /// Tint for the Table column's ship row buttons. Only cursed and adrift rows are coloured.
    /// </summary>
    static Color RowTint(VoyageState state)
    {
        if (state == VoyageState.Cursed) return new Color(0.82f, 0.55f, 1f);
        if (state == VoyageState.Adrift) return new Color(0.7f, 0.7f, 0.7f);
        return Color.white;
    }

    /// <summary>
    /// Base fee plus a charge per kilometre sailed, rounded up. For example, with a base of 50 and
    /// 10 per km, 2350 m sailed costs 50 + ceil(23.5) = 74.
    /// </summary>
    static int RecoverFee(ShipInfo ship) =>
        Plugin.RescueFee.Value + Mathf.CeilToInt(ship.Sailed / 1000f * Plugin.RescueFeePerKm.Value);

    static void UpdatePanel()
    {
        List<ShipInfo> ships = FleetClient.Ships;
        // Keeps the first visible row in range. With 6 ships and 4 rows it stays within 0..2, and
        // it is 0 when the list fits.
        _shipScroll = Mathf.Clamp(_shipScroll, 0, Mathf.Max(0, ships.Count - ShipRows));
        Set(_shipsNote, $"Active beacons: {ships.Count}");
        _shipList.GetComponent<ScrollBar>().Set(_shipScroll, ShipRows, ships.Count);
        for (int row = 0; row < ShipRows; row++)
        {
            int index = row + _shipScroll;
            bool used = index < ships.Count;
            ShipButtons[row].gameObject.SetActive(used);
            if (!used) continue;
            string name = ships[index].Name;
            if (ships[index].Id == _selected) name = "<color=#FFA13C>" + name + "</color>";
            UIKit.SetLabel(ShipButtons[row], name);
            UIKit.SetIcon(ShipIcons[row], StateIcon(ships[index]));
            ShipButtons[row].image.color = RowTint(ships[index].State);
        }

        ShipInfo ship = Selected();
        UIKit.SetEnabled(_renameButton, ship != null);
        bool crewed = ship != null && ship.Crewed;
        bool moving = ship != null && Fleet.Moving(ship.State);
        // Once a player boards the selected ship, its destination and plan are dropped on every
        // refresh.
        if (crewed && _hasDestination) ClearDestination();
        bool stopped = ship != null && (ship.State == VoyageState.Adrift || ship.State == VoyageState.Cursed);
        // Only None and Anchored count as ready. For any other state the length stays 0, so no
        // fuel shows as needed and Send stays off.
        bool ready = ship != null && (ship.State == VoyageState.None || ship.State == VoyageState.Anchored);

        Fuels.ResolveAll();
        // The route length counts only for a ready ship with a plan, so every Needed value falls
        // to 0 otherwise.
        float length = ready && _plan != null ? _plan.Length : 0;
        int next = ship != null ? ship.NextFuel : -1;
        Fuel fuel = next >= 0 && next < Fuels.All.Count ? Fuels.All[next] : null;
        int aboard = fuel != null ? ship.Fuel[next] : 0;
        bool regulator = ship != null && ship.Hold.Exists(kind => kind.Key == "HafvisirRegulator");
        // Items needed is the length over metres per item, rounded up. For example, 1000 m at 120
        // m per item gives ceil(8.33) = 9. The HafvisirRegulator found in the hold is passed
        // through to MetresPerItem.
        int needed = fuel != null && length > 0
            ? Mathf.CeilToInt(length / Fleet.MetresPerItem(fuel, ship.Prefab, regulator)) : 0;
        _flashRow = next;
        _short = fuel != null && length > 0 && aboard < needed;

        for (int i = 0; i < Fuels.All.Count; i++)
        {
            Fuel kind = Fuels.All[i];
            UIKit.SetIcon(FuelIcons[i], kind.Icon);
            // Shows what the ship carries of every fuel, not only the next one. Missing entries
            // count as 0.
            int carried = ship != null && i < ship.Fuel.Length ? ship.Fuel[i] : 0;
            int wanted = ship != null && length > 0
                ? Mathf.CeilToInt(length / Fleet.MetresPerItem(kind, ship.Prefab, regulator)) : 0;
            string name = kind.DisplayName ?? kind.Prefab;
            Set(FuelNames[i], i == next ? UIKit.Key(name) : name);
            Set(FuelNeeded[i], wanted > 0 ? wanted.ToString() : "-");
            Set(FuelAboard[i], ship != null ? carried.ToString() : "-");
            FuelAboard[i].color = carried == 0 ? new Color(1, 1, 1, 0.4f) : UIKit.Parchment;
            // Resets the colour of every row except a pulsing one, which Tick tints each frame.
            if (i != next || !_short) FuelNeeded[i].color = UIKit.Parchment;
        }

        Set(_nameText, ship != null ? ship.Name : "No ship selected");
        Set(_statusText, ship != null ? StatusText(ship) : "");
        Set(_helpText, UIKit.NoOrphan(Help(ship, fuel, aboard, needed)));
        // Send needs a ready, uncrewed ship with a route, a next fuel and at least one of it
        // aboard. A shortfall still allows sending, and Help warns that the ship would stop on the
        // way.
        UIKit.SetEnabled(_sendButton, ready && !crewed && _plan != null && fuel != null && aboard > 0);
        UIKit.SetEnabled(_clearButton, _hasDestination);
        UIKit.SetEnabled(_cancelButton, moving);
        // The fee is shown on the button only while the ship is stopped.
        int fee = stopped ? RecoverFee(ship) : 0;
        UIKit.SetPrice(_recoverButton, _recoverCoin, stopped ? $"Recover {fee}" : "Recover",
            stopped ? UIKit.ItemIcon("Coins") : null);
        // Mirrors the checks in Recover: a stopped, uncrewed ship with a route, and enough coins
        // to pay.
        UIKit.SetEnabled(_recoverButton, stopped && !crewed && ship.Route != null &&
                                         Player.m_localPlayer.GetInventory().CountItems(Coins, -1, true) >= fee);

        List<Harbor> harbors = HarborBook.All;
        // Same clamp as for the ships, with HarborRows rows.
        _harborScroll = Mathf.Clamp(_harborScroll, 0, Mathf.Max(0, harbors.Count - HarborRows));
        Set(_harborsNote, harbors.Count == 0 ? "None saved yet" : $"Saved: {harbors.Count}");
        _harborList.GetComponent<ScrollBar>().Set(_harborScroll, HarborRows, harbors.Count);
        for (int row = 0; row < HarborRows; row++)
        {
            int index = row + _harborScroll;
            bool used = index < harbors.Count;
            HarborButtons[row].gameObject.SetActive(used);
            if (used) UIKit.SetLabel(HarborButtons[row], harbors[index].Name);
        }
    }

    /// <summary>
    /// The first match wins: hover text, a live notice, a crewed ship, no ship, then the ship's
    /// state. For None and Anchored it then checks, in order, a pending route, a failed route, no
    /// route, and the fuel.
    /// </summary>
    static string Help(ShipInfo ship, Fuel fuel, int aboard, int needed)
    {
        if (_hover != null) return _hover;
        if (_notice != null && Time.time < _noticeUntil) return "<color=#FFD9A0>" + _notice + ".</color>";
        if (ship != null && ship.Crewed)
            return "A player is aboard this ship, so the table cannot move it. It can be sent from here again once no one is aboard.";
        if (ship == null)
        {
            return FleetClient.Ships.Count != 0
                ? "Select a ship in the list above."
                : "No ship carries a Hafvisir Beacon yet. Buy one from Captain Mossbeard and put it in a ship's storage.";
        }

        switch (ship.State)
        {
            case VoyageState.Underway:
                return "Sailing to " + Dest(ship) + " with no one aboard. Press " + UIKit.Key("Cancel Trip") + " to stop it where it is.";
            case VoyageState.Adrift:
                return "Out of fuel and stopped at sea. Press " + UIKit.Key("Recover") + " to have it towed back.";
            case VoyageState.Cursed:
                return "Stopped at sea by Aegir's Curse. Press " + UIKit.Key("Recover") + " to have it towed back.";
            case VoyageState.Towed:
                return "Being towed back. It can be sent again once it arrives, or press " + UIKit.Key("Cancel Trip") + " to leave it where it is.";
            default:
                if (_planning) return "Calculating route...";
                if (_problem != null) return "<color=#FF6A50>" + _problem + ".</color> Choose another destination.";
                if (_plan == null) return "Click the chart or a harbor to choose where this ship goes.";
                string target = string.IsNullOrEmpty(_destinationName) ? "marked spot" : _destinationName;
                // A null fuel means the ship has no next fuel to burn.
                if (fuel == null)
                    return "To " + target + ", " + UIKit.Distance(_plan.Length) + ". <color=#FF6A50>No fuel aboard.</color>";
                if (aboard < needed)
                    return "To " + target + ", " + UIKit.Distance(_plan.Length) + ". <color=#FF6A50>Not enough fuel: it would stop on the way.</color>";
                return "To " + target + ", " + UIKit.Distance(_plan.Length) + ". Press " + UIKit.Key("Send Ship") + " to send it there.";
        }
    }

    /// <summary>
    /// Writes only when the value differs, so unchanged text is not reassigned on every refresh.
    /// </summary>
    static void Set(TMP_Text text, string value)
    {
        if (text.text != value) text.text = value;
    }

    /// <summary>
    /// Clicking the row of the ship already selected deselects it and clears the destination.
    /// Picking another ship replans any existing destination for that ship.
    /// </summary>
    static void SelectShip(int row)
    {
        int index = row + _shipScroll;
        if (index >= FleetClient.Ships.Count) return;
        if (FleetClient.Ships[index].Id == _selected)
        {
            _selected = ZDOID.None;
            ClearDestination();
            return;
        }
        _selected = FleetClient.Ships[index].Id;
        _refresh = 0;
        if (_hasDestination) Plan();
    }

    internal static void DevSelect(int index)
    {
        if (index < FleetClient.Ships.Count)
        {
            _selected = FleetClient.Ships[index].Id;
            _refresh = 0;
        }
    }

    internal static void DevSelectId(ZDOID id)
    {
        _selected = id;
        _refresh = 0;
    }

    internal static void DevDestination(Vector3 point) => MapClicked(point);

    internal static void DevSend() => Send();

    internal static void DevCargo(bool show)
    {
    }

    internal static void DevHarbor(int index) => SelectHarbor(index - _harborScroll);

    /// <summary>
    /// Chart clicks count only on the Table tab. They give an unnamed destination, so Plan berths
    /// within 40 units and Help calls it the marked spot.
    /// </summary>
    static void MapClicked(Vector3 point)
    {
        if (_tab != TabTable) return;
        _destination = point;
        _destinationName = null;
        _hasDestination = true;
        Plan();
    }

    /// <summary>
    /// The row is offset by _harborScroll. The harbour's name goes with the destination, so Plan
    /// uses HarborBook.Radius.
    /// </summary>
    static void SelectHarbor(int row)
    {
        int index = row + _harborScroll;
        if (index >= HarborBook.All.Count) return;
        _destination = HarborBook.All[index].Position;
        _destinationName = HarborBook.All[index].Name;
        _hasDestination = true;
        Plan();
    }

    /// <summary>
    /// Leaves _planning as it is. A reply still pending is thrown away by Plan's callback, because
    /// _hasDestination is now false.
    /// </summary>
    static void ClearDestination()
    {
        _hasDestination = false;
        _destinationName = null;
        _plan = null;
        _problem = null;
        _refresh = 0;
    }

    // Asks for a route from the selected ship to a berth at the destination that keeps clear
    // of where every other ship is or is heading.
    static void Plan()
    {
        ShipInfo ship = Selected();
        _plan = null;
        _problem = null;
        _refresh = 0;
        // With no ship, or the navigation grid not ready, this returns with no plan and no
        // problem, and _planning is left untouched.
        if (ship == null || !WorldNav.Ready) return;

        _planning = true;
        // Captured so the callback can tell whether the selection changed while the request was
        // pending.
        ZDOID forShip = ship.Id;
        float clearance = Fleet.HullClearance(ship.Prefab);
        List<KeyValuePair<Vector3, float>> others = [];
        foreach (ShipInfo other in FleetClient.Ships)
        {
            if (other.Id == ship.Id) continue;
            Vector3 at = other.Position;
            // A moving ship is counted at the last point of its route, where it will end up,
            // rather than at its current position.
            if (Fleet.Moving(other.State) && other.Route != null)
                at = new Vector3(other.Route.X[other.Route.Count - 1], 0, other.Route.Z[other.Route.Count - 1]);
            others.Add(new KeyValuePair<Vector3, float>(at, Fleet.HullClearance(other.Prefab)));
        }

        // The berth is searched within HarborBook.Radius for a named harbour and within 40 for a
        // chart click, clear of the hulls listed in others.
        Vector3 goal = Fleet.Berth(WorldNav.Grid, _destination,
            _destinationName != null ? HarborBook.Radius : 40, clearance, others);
        WorldNav.RequestRoute(ship.Position, goal, clearance, false, (route, failure) =>
        {
            _planning = false;
            // A reply can arrive after the player has picked another ship or cleared the destination.
            // It clears the planning flag either way, but only fills the plan when the ship asked
            // about is still the one selected with a destination, so a stale route never shows.
            if (forShip != _selected || !_hasDestination) return;
            _plan = route;
            // A failure leaves _plan null and turns the failure reason into a sentence for Help.
            _problem = route == null ? Explain(failure) : null;
            _refresh = 0;
        });
    }

    /// <summary>
    /// Maps each route failure to the sentence Help shows in red; any other value gives the generic
    /// one.
    /// </summary>
    static string Explain(Nav.RouteFailure failure) => failure switch
    {
        Nav.RouteFailure.NotConnected => "That ship's water does not reach there",
        Nav.RouteFailure.NoWaterNearStart => "That ship is not in water deep enough to sail",
        Nav.RouteFailure.NoWaterNearGoal => "There is no water deep enough near that spot",
        Nav.RouteFailure.Blocked => "Charted obstacles close off every way there for a ship this size",
        _ => "No sea route there"
    };

    /// <summary>
    /// Sends the route under the destination's name, or an empty string for a chart click. The plan
    /// and the destination flag are then dropped, so Send turns off until a new destination is
    /// chosen.
    /// </summary>
    static void Send()
    {
        ShipInfo ship = Selected();
        if (ship == null || _plan == null) return;
        FleetClient.Dispatch(ship.Id, _plan, _destinationName ?? "");
        _plan = null;
        _hasDestination = false;
        _refresh = 0;
    }

    static void Recover()
    {
        ShipInfo ship = Selected();
        if (ship == null || ship.Route == null) return;
        int fee = RecoverFee(ship);
        Inventory inventory = Player.m_localPlayer.GetInventory();
        // Checks the coins again here, because the player's inventory can change between the last
        // refresh and the click.
        if (inventory.CountItems(Coins, -1, true) < fee) return;
        // The coins are removed before the rescue request is sent.
        inventory.RemoveItem(Coins, fee, -1, true);
        FleetClient.Rescue(ship.Id, true);
        Keeper keeper = Keeper.Nearest();
        // A keeper is not required: when none is found, only the voice line is skipped.
        if (keeper != null) keeper.Speak("recover", trader => trader.m_randomBuyFX);
        _refresh = 0;
    }

    static void Rename()
    {
        ShipInfo ship = Selected();
        if (ship == null || TextInput.instance == null) return;
        // The id is captured so the new name goes to the ship that was selected when the box
        // opened, even if the selection changes meanwhile. The name is limited to 24 characters.
        ZDOID id = ship.Id;
        TextInput.instance.RequestText(new NameBox(ship.Name, text => FleetClient.Rename(id, text)), "Ship name", 24);
    }
}
