using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hafvisir;

/// The large chart drawn inside Valheim's own menu style.
///
/// The chart is the live world map itself, not a drawing: the window shows
/// the game's own map texture (`Minimap.m_mapTexture`) through a `RawImage`
/// that uses the large map's material.
///
/// The window is panned and zoomed by editing that `RawImage`'s `uvRect`.
/// The same view places our own markers through `WorldToLocal`, and
/// `LocalToWorld` turns a point on the chart back into the world, so both
/// have to describe the same rectangle.
internal static class ChartWindow
{
    const float Width = 1010f, Height = 650f;

    // Chart panel, in the window's own units.
    const float MapX = 31f, MapY = 67f, MapW = 634f, MapH = 542f;
    const float ColX = 688f, ColW = 294f;
    /// <summary>
    /// The number of harbor buttons in the Chart's column; more harbors scroll.
    /// </summary>
    const int HarborRows = 3;
    /// Metres per second to knots.
    const float Knots = 1.944f;

    // MARK: Page

    static GameObject _root;

    /// The two pages the tabs swap between. The Harbors tab shares the
    /// Chart's page and swaps only the column beside the map.
    static GameObject _chartPage, _guidePage;
    /// <summary>
    /// Indices into TabNames and TabButtons, so they must follow its order.
    /// </summary>
    const int TabChart = 0, TabHarbors = 1, TabGuide = 2;
    static readonly string[] TabNames = { "Chart", "Harbors", "Guide" };
    static readonly Button[] TabButtons = new Button[TabNames.Length];
    static int _tab;

    public static bool IsOpen => _root != null && _root.activeSelf;

    static GameObject _column;
    static ListPanel _harborPanel;
    static Button _useHarbor, _deleteHarbor;
    static RectTransform _harborList;
    static int _harborScroll;

    // MARK: Pieces of the window

    static RawImage _map;
    static Material _mapMaterial;
    static RouteLine _line;
    static RectTransform _overlay, _shipMarker, _destMarker;
    static TMP_Text _info;
    static TMP_Text _harborsNote;
    static Button _helmButton, _clearButton, _harborButton;

    const string HintText = "Click the chart to set a destination";
    static TMP_Text _hint;

    /// Harbor markers and their labels, in the overlay so they follow the
    /// view and are clipped to the chart. Grown on demand.
    static readonly List<RectTransform> HarborMarkers = new List<RectTransform>();
    static readonly List<TMP_Text> HarborLabels = new List<TMP_Text>();

    // The Chart's fuel table, one row per fuel.
    static readonly List<Image> FuelIcons = new List<Image>();
    static readonly List<TMP_Text> FuelTexts = new List<TMP_Text>();
    static readonly List<TMP_Text> FuelNeeded = new List<TMP_Text>();
    static readonly List<TMP_Text> FuelAboard = new List<TMP_Text>();
    /// <summary>
    /// One flag per fuel row, indexed like FuelAboard.
    /// </summary>
    static readonly bool[] FuelShort = new bool[8];

    // The Guide's fuel table uses the same icons, names and speeds as the
    // Chart's readout, so both always agree about what the water needs.
    static readonly List<Image> GuideIcons = new List<Image>();
    static readonly List<TMP_Text> GuideRows = new List<TMP_Text>();
    static readonly Button[] HarborButtons = new Button[HarborRows];

    // The view: the world point at the center, and the height of the shown
    // part of the map texture as a fraction of it. Its width follows the
    // chart panel's aspect.
    static Vector3 _center;
    /// <summary>
    /// The fraction of the map texture's height that is shown.
    /// </summary>
    static float _zoom = 0.08f;
    static float _refresh;

    // MARK: Open and close

    /// Opens the chart: builds it the first time and shows it, centred on
    /// the ship (or the player when not aboard one).
    public static void Open()
    {
        // Build reads both instances, so nothing happens before they exist.
        if (Minimap.instance == null || InventoryGui.instance == null) return;
        if (_root == null) Build();
        _root.SetActive(true);
        PlaceInCanvas();
        // Start on the Chart, whichever page was open when the window closed.
        ShowTab(TabChart);
        Player player = Player.m_localPlayer;
        Ship ship = Autopilot.CurrentShip(player);
        _center = ship != null ? ship.transform.position
                               : player.transform.position;
        // Zero makes the next Tick refresh at once.
        _refresh = 0f;
        UpdateView();
    }

    /// Stacks this window above whatever it was opened over. Opening the name
    /// prompt from the Chart would otherwise draw it underneath, since both
    /// are children of the shared window root.
    static void PlaceInCanvas()
    {
        Transform windowRoot = _root.transform.parent;
        _root.transform.SetAsLastSibling();

        if (TextInput.instance == null) return;

        // Walks up from the prompt's panel to its ancestor that is a direct child of the shared
        // root. Only siblings can be ordered against each other.
        for (Transform t = TextInput.instance.m_panel.transform; t != null; t = t.parent)
        {
            if (t.parent == windowRoot)
            {
                // Inserting this window at the prompt's index pushes the prompt up one place, so
                // the prompt draws above the chart. With the prompt at index 4 and the chart last,
                // the chart moves to 4 and the prompt to 5.
                _root.transform.SetSiblingIndex(Mathf.Max(0, t.GetSiblingIndex()));
                return;
            }
        }
    }

    public static void Close()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    /// Per-frame upkeep while open. Closes itself when Valheim takes the
    /// screen for another window.
    public static void Tick()
    {
        if (!IsOpen) return;
        // Closes whenever the game's large map, inventory or menu is up.
        if (Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible())
        {
            Close();
            return;
        }

        // The route is a UI graphic plotted against the map, so has to be
        // redrawn whenever the view changes. Cheap enough to do every frame
        // rather than track that.
        _line.SetVerticesDirty();

        // A short fuel pulses in the shortfall colour.
        Color pulse = UIKit.Shortfall(Time.unscaledTime);
        for (int i = 0; i < FuelAboard.Count; i++)
            if (FuelShort[i]) FuelAboard[i].color = pulse;

        // The view and panels refresh about five times a second, while the pulse above runs every
        // frame. Setting `_refresh` to 0 elsewhere forces the next Tick to refresh.
        _refresh -= Time.deltaTime;
        if (_refresh > 0f) return;
        _refresh = 0.2f;

        UpdateView();
        if (_tab == TabChart) UpdatePanel();
        else if (_tab == TabHarbors)
        {
            _harborPanel.Refresh();
            // Setting a destination also needs the navigator ready; deleting does not.
            UIKit.SetEnabled(_useHarbor, _harborPanel.Selected >= 0 && WorldNav.Ready);
            UIKit.SetEnabled(_deleteHarbor, _harborPanel.Selected >= 0);
        }
        else UpdateGuide();
    }

    /// Builds every widget once, empty and styled.
    static void Build()
    {
        // Build runs again whenever `_root` is gone. These lists are filled by index alongside
        // Fuels.All, so they have to start empty each time.
        HarborMarkers.Clear();
        HarborLabels.Clear();
        FuelIcons.Clear();
        FuelTexts.Clear();
        FuelNeeded.Clear();
        FuelAboard.Clear();
        GuideIcons.Clear();
        GuideRows.Clear();

        RectTransform root = UIKit.Rect("HafvisirChart", UIKit.WindowRoot,
                                        0f, 0f, Width, Height);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = Vector2.zero;
        _root = root.gameObject;
        UIKit.Panel(root);

        TMP_Text title = UIKit.Text(root, true, 30f, TextAlignmentOptions.Center, UIKit.Gold);
        UIKit.Place(title.rectTransform, 28f, 16f, 420f, 40f);
        title.alignment = TextAlignmentOptions.Left;
        title.text = "Hafvisir";

        // The tab buttons, right-aligned in the title bar.
        for (int i = 0; i < TabNames.Length; i++)
        {
            // A copy per pass, since a lambda would otherwise capture the shared loop variable and
            // see its final value.
            int tab = i;
            // Three 88-wide buttons on a 92 pitch, counted back from 982, the column's right edge
            // (688 + 294). They start at 710, 802 and 894, and the last one ends at 982.
            TabButtons[i] = UIKit.Button(root, TabNames[i],
                982f - (TabButtons.Length - i) * 92f + 4f, 20f, 88f, 32f,
                () => ShowTab(tab));
        }

        RectTransform chartPage = UIKit.Rect("ChartPage", root, 0f, 0f, Width, Height);
        _chartPage = chartPage.gameObject;
        BuildChart(chartPage);

        // Shown on its own page rather than under the buttons: the buttons
        // belong to navigation on the Chart.
        RectTransform guidePage = UIKit.Rect("GuidePage", root, 0f, 0f, Width, Height);
        _guidePage = guidePage.gameObject;
        BuildGuide(guidePage);
    }

    static void BuildChart(RectTransform page)
    {
        RectTransform frame = UIKit.Rect("Frame", page, MapX - 3f, MapY - 3f,
                                         MapW + 6f, MapH + 6f);
        UIKit.Fill(frame, new Color(0f, 0f, 0f, 0.75f), false);

        // The chart itself.
        RectTransform mapRect = UIKit.Rect("Map", page, MapX, MapY, MapW, MapH);
        _map = mapRect.gameObject.AddComponent<RawImage>();
        // A copy of the large map's material, so the uniforms set in UpdateView do not change the
        // game's own large map.
        _mapMaterial = Object.Instantiate(Minimap.instance.m_mapLargeShader);
        _map.material = _mapMaterial;
        _map.texture = Minimap.instance.m_mapTexture;

        mapRect.gameObject.AddComponent<MapInput>();

        // Everything that sits over the chart is clipped to its rectangle, so
        // a route drawn under a long course cannot reach the column or footer.
        _overlay = UIKit.Rect("Overlay", page, MapX, MapY, MapW, MapH);
        _overlay.gameObject.AddComponent<RectMask2D>();

        // A child of the overlay, so it is clipped by it.
        RectTransform lineRect = UIKit.Rect("Course", _overlay, 0f, 0f, MapW, MapH);
        UIKit.Stretch(lineRect);
        _line = lineRect.gameObject.AddComponent<RouteLine>();
        _line.raycastTarget = false;

        // Created after the course line and before the ship marker, so the sibling order is
        // course, destination, ship, and the ship draws on top.
        _destMarker = Marker("Destination", PinSprite(Minimap.PinType.Icon3),
                             30f, UIKit.Gold);

        // The ship's own sprite from the large map, or the player pin.
        Image shipSprite = Minimap.instance.m_largeShipMarker != null
            ? Minimap.instance.m_largeShipMarker.GetComponentInChildren<Image>(true)
            : null;
        _shipMarker = Marker("Ship",
                             shipSprite != null ? shipSprite.sprite
                                                : PinSprite(Minimap.PinType.Player),
                             30f, Color.white);

        // The footer hint, which gives way to the route's warning when there
        // is one (see UpdatePanel).
        TMP_Text hint = UIKit.Text(page, false, 14f, TextAlignmentOptions.Left,
                                   new Color(1f, 1f, 1f, 0.55f));
        UIKit.Place(hint.rectTransform, MapX, 617f, MapW, 20f);
        hint.text = HintText;
        _hint = hint;

        // The right column swaps with the harbor list, so it sits in its own
        // group and the footer is shared.
        RectTransform right = UIKit.Rect("Column", page, 0f, 0f, 10f, 10f);
        _column = right.gameObject;

        // ------------------------------------------------------------ Route
        Heading(right, "Route", ColX, 62f);
        _info = UIKit.Text(right, false, 16f, TextAlignmentOptions.TopLeft,
                           UIKit.Parchment);
        UIKit.Place(_info.rectTransform, ColX, 92f, ColW, 100f);
        _info.lineSpacing = 8f;

        // The fuel table: for each fuel, how much this course needs and how
        // much is actually aboard.
        UIKit.Box(right, ColX, 186f, ColW, 136f);
        Heading(right, "Fuel", ColX + 10f, 190f);
        TMP_Text fuelHead = UIKit.Text(right, false, 13f, TextAlignmentOptions.TopLeft,
                                       new Color(1f, 1f, 1f, 0.55f));
        UIKit.Place(fuelHead.rectTransform, ColX + 10f, 198f, ColW - 20f, 18f);
        // The 58% and 82% stops line up with the Needed and Aboard cells, placed at 0.58 and 0.82
        // of the inner width.
        fuelHead.text = "<pos=58%>Needed<pos=82%>Aboard";

        for (int i = 0; i < Fuels.All.Count; i++)
        {
            float y = 222f + i * 24f;
            float inner = ColW - 20f;
            FuelIcons.Add(UIKit.Icon(right, ColX + 10f, y - 2f, 22f));
            // Starts 28 units right of the icon, so it gives up 28 of its width. With an inner
            // width of 274, it ends at ColX + 168.92, where the Needed cell begins.
            FuelTexts.Add(Cell(right, ColX + 38f, y, inner * 0.58f - 28f));
            FuelNeeded.Add(Cell(right, ColX + 10f + inner * 0.58f, y, inner * 0.24f));
            FuelAboard.Add(Cell(right, ColX + 10f + inner * 0.82f, y, inner * 0.18f));
        }

        _helmButton = UIKit.Button(right, "Engage Hafvisir", ColX, 334f, ColW, 34f,
                                   () => Autopilot.Toggle());
        _clearButton = UIKit.Button(right, "Cancel Route", ColX, 372f, ColW, 34f,
                                    () => Autopilot.ClearCourse());
        _harborButton = UIKit.Button(right, "Save Harbor Here", ColX, 410f, ColW, 34f,
                                     () => MarkHarbor());

        // Past `HarborRows` the list scrolls with the wheel.
        Heading(right, "Harbors", ColX, 458f);
        _harborsNote = UIKit.Text(right, false, 13f, TextAlignmentOptions.TopRight,
                                  new Color(1f, 1f, 1f, 0.55f));
        UIKit.Place(_harborsNote.rectTransform, ColX + 100f, 464f, ColW - 100f, 18f);

        _harborList = UIKit.ListArea(right, ColX, 488f, ColW, 110f,
                                     (d) => ScrollHarbors(-d));
        for (int i = 0; i < HarborRows; i++)
        {
            // A copy per pass for the lambda, as with the tabs above.
            int row = i;
            // Rows sit 34 apart, so the third ends at 103, inside the 110-high list.
            HarborButtons[i] = UIKit.Button(_harborList, "", 5f, 5f + i * 34f,
                                            270f, 30f,
                                            () => SelectHarbor(row));
        }

        // The Harbors page: every saved harbor in a list. Selecting one
        // centres the chart on it.
        _harborPanel = new ListPanel(page, "Harbors", "Saved", ColX, 62f, ColW, 14)
        {
            Count = () => HarborBook.All.Count,
            Label = (i) => HarborBook.All[i].Name,
            OnSelect = (i) =>
            {
                // Selecting only centres the view; the destination is set with the button below.
                _center = HarborBook.All[i].Position;
                UpdateView();
            }
        };

        float after = _harborPanel.Bottom(62f);
        _useHarbor = UIKit.Button(_harborPanel.Root.transform, "Set as Destination",
                                  ColX, after, ColW, 34f, () =>
        {
            if (_harborPanel.Selected < 0) return;
            Harbor harbor = HarborBook.All[_harborPanel.Selected];
            Autopilot.SetDestination(harbor.Position, harbor.Name);
            // Back to the Chart so the new course shows.
            ShowTab(TabChart);
        });

        // Deleting the harbor the course leads to also cancels the course.
        _deleteHarbor = UIKit.Button(_harborPanel.Root.transform, "Delete Harbor",
                                     ColX, after + 38f, ColW, 34f, () =>
        {
            if (_harborPanel.Selected < 0) return;
            Harbor harbor = HarborBook.All[_harborPanel.Selected];
            // Both the name and the position must match, the position to within 2 m (2 × 2 = 4),
            // since names alone may repeat.
            if (Autopilot.Route != null && Autopilot.DestinationName == harbor.Name &&
                (Autopilot.Destination - harbor.Position).sqrMagnitude < 4f)
                Autopilot.ClearCourse();
            HarborBook.Remove(harbor);
            // Indices shift after a removal, so the old selection would point at another harbor.
            _harborPanel.Selected = -1;
            _refresh = 0f;
        });
    }

    /// The Guide: what the mod does and how to drive it, on its own page so
    /// the Chart's buttons keep to navigation.
    static void BuildGuide(RectTransform page)
    {
        // Read once when the window is built, so the Guide keeps the key names bound at that time.
        string chartKey = Plugin.ChartKey.Value.ToString();
        string helmKey = Plugin.ToggleKey.Value.ToString();

        // Three cards across the usable width.
        Card(page, 28f, 64f, 306f, 172f, "guide_course", "Set a course",
             "Board a ship, press " + UIKit.Key(chartKey) + " to open the chart and click where you want to go. The gold line is the course the ship will follow.");
        Card(page, 352f, 64f, 306f, 172f, "guide_fuel", "Load fuel",
             "Put fuel in the boat's storage. The Fuel table shows how much the trip needs and how much is aboard. Fuel in the top-left slot of the boat's storage is burned first.");
        // The cards at 28, 352 and 676 are 306 wide with 18 between them, and end at 982.
        Card(page, 676f, 64f, 306f, 172f, "guide_helm", "Engage Hafvisir",
             "Hold the rudder and press " + UIKit.Key(helmKey) + " to engage Hafvisir, the autopilot. You can then walk the deck. To pause or resume, press " + UIKit.Key(helmKey) + " at the rudder. If you leave the ship, it stops.");

        UIKit.Divider(page, 28f, 374f, 954f);

        // The mechanics, in three columns below the cards.
        float paraW = 306f, fuelW = 286f, keysW = 286f;
        float x1 = 28f, x2 = 352f, x3 = 676f;
        UIKit.Box(page, x1, 390f, paraW, 150f);
        Heading(page, "Fuels", x1 + 10f, 396f);
        TMP_Text fuelHead = UIKit.Text(page, false, 13f, TextAlignmentOptions.TopLeft,
                                       new Color(1f, 1f, 1f, 0.55f));
        UIKit.Place(fuelHead.rectTransform, x1 + 10f + 30f, 404f, fuelW - 30f, 18f);
        // These stops must match the ones in UpdateGuide's format string.
        fuelHead.text = "<pos=50%>Speed<pos=71%>Lasts<pos=88%>/ km";

        for (int i = 0; i < Fuels.All.Count; i++)
        {
            float y = 430f + i * 26f;
            GuideIcons.Add(UIKit.Icon(page, x1 + 10f, y - 3f, 24f));
            GuideRows.Add(Cell(page, x1 + 10f + 30f, y, fuelW - 30f));
        }
        Paragraph(page, x1, 548f, paraW, 44f,
                  "Speed is the average over a trip. Hafvisir runs faster in wide water and slows near land.");

        Heading(page, "Harbors", x2, 396f);
        Paragraph(page, x2, 426f, paraW, 70f,
                  "A harbor is a saved destination. Hold the rudder and press "
                  + UIKit.Key("Save Harbor Here") + " to store the ship's position under a name.");

        Heading(page, "Lakes and closed bays", x2, 508f);
        Paragraph(page, x2, 538f, paraW, 70f,
                  "A ship can only reach places on the water it floats on. The chart tells you when a destination is out of reach.");

        UIKit.Box(page, x3, 390f, paraW, 102f);
        Heading(page, "Keys", x3 + 10f, 396f);
        Paragraph(page, x3 + 10f, 426f, keysW, 64f,
                  UIKit.Key(chartKey) + "<pos=18%>Open or close the sea chart\n"
                  + UIKit.Key(helmKey) + "<pos=18%>Engage, pause or resume\n"
                  + UIKit.Key("Esc") + "<pos=18%>Close this window");

        Heading(page, "Even more to discover", x3, 508f);
        Paragraph(page, x3, 538f, paraW, 70f,
                  "Build the " + UIKit.Key("Captain's Table") + " with the hammer ("
                  + Stall.WoodCost + " Wood, " + Stall.CoinCost
                  + " Coins) to send ships to sea with no one aboard.");
    }

    /// One subject: a picture in a dark frame, its caption, and a paragraph
    /// beneath.
    static void Card(Transform parent, float x, float y, float width, float imageHeight,
                     string picture, string heading, string body)
    {
        RectTransform img = UIKit.Rect("Picture", parent, x, y, width, imageHeight);
        UIKit.Fill(img, new Color(0f, 0f, 0f, 0.75f), false);

        // Cropped to the panel's own ratio rather than squashed.
        Texture2D pic = UIKit.Embedded(picture);
        if (pic != null)
        {
            RawImage raw = UIKit.Rect("Image", img, 3f, 3f, width - 6f, imageHeight - 6f)
                                .gameObject.AddComponent<RawImage>();
            raw.texture = pic;
            raw.raycastTarget = false;

            // Keeps the centre of the picture and crops the longer side. A 300 × 166 panel has a
            // target of about 1.807. A 2:1 picture then shows 1.807 / 2 ≈ 0.904 of its width,
            // starting at 0.048.
            float target = (width - 6f) / (imageHeight - 6f);
            float source = (float)pic.width / pic.height;
            raw.uvRect = source > target
                ? new Rect((1f - target / source) * 0.5f, 0f, target / source, 1f)
                : new Rect(0f, (1f - source / target) * 0.5f, 1f, source / target);
        }

        TMP_Text title = UIKit.Text(parent, true, 22f, TextAlignmentOptions.Left, UIKit.Gold);
        UIKit.Place(title.rectTransform, x, y + imageHeight + 8f, width, 28f);
        title.text = heading;

        Paragraph(parent, x, y + imageHeight + 38f, width, 90f, body);
    }

    static void Paragraph(Transform parent, float x, float y, float width,
                          float height, string body)
    {
        TMP_Text text = UIKit.Text(parent, false, 15f, TextAlignmentOptions.TopLeft,
                                   UIKit.Parchment);
        UIKit.Place(text.rectTransform, x, y, width, height);
        text.textWrappingMode = TextWrappingModes.Normal;
        text.lineSpacing = 4f;
        text.text = UIKit.NoOrphan(body);
    }

    /// Switches the page over and dims the tab buttons of the other pages.
    static void ShowTab(int tab)
    {
        _tab = tab;

        // The Harbors tab keeps the Chart page, and so the map, and swaps only the column for the
        // harbor list.
        _guidePage.SetActive(tab == TabGuide);
        _chartPage.SetActive(tab != TabGuide);
        _column.SetActive(tab == TabChart);
        _harborPanel.Root.SetActive(tab == TabHarbors);

        for (int i = 0; i < TabButtons.Length; i++)
            TabButtons[i].GetComponentInChildren<TMP_Text>(true).alpha = i == tab ? 1f : 0.5f;

        // The Guide's fuel table is filled as soon as it shows.
        if (tab == TabGuide) UpdateGuide();

        _refresh = 0f;
    }

    /// Fills the Guide's fuel table from the registered fuels. A cell's text
    /// is only rewritten when it changes.
    static void UpdateGuide()
    {
        Fuels.ResolveAll();
        for (int i = 0; i < Fuels.All.Count; i++)
        {
            Fuel fuel = Fuels.All[i];
            UIKit.SetIcon(GuideIcons[i], fuel.Icon);

            // Mathf.Max keeps a zero or negative MetresPerItem from dividing by zero. 250 m per
            // item gives 4.0 per km.
            float perKm = 1000f / Mathf.Max(1f, fuel.MetresPerItem);
            // Cruise is in metres per second, so 5 m/s shows as 10 kn (9.72 rounded).
            string text = string.Format("{0}<pos=50%>{1:0} kn<pos=71%>{2:0} s<pos=88%>{3:0.0}",
                                         fuel.DisplayName ?? fuel.Prefab, fuel.Cruise * Knots,
                                         fuel.Seconds, perKm);
            if (GuideRows[i].text != text) GuideRows[i].text = text;
        }
    }

    /// One cell of a fuel table.
    static TMP_Text Cell(Transform parent, float x, float y, float width)
    {
        TMP_Text text = UIKit.Text(parent, false, 16f, TextAlignmentOptions.TopLeft,
                                   UIKit.Parchment);
        UIKit.Place(text.rectTransform, x, y, width, 22f);
        return text;
    }

    /// A section title.
    static void Heading(Transform parent, string label, float x, float y)
    {
        TMP_Text heading = UIKit.Text(parent, true, 22f, TextAlignmentOptions.Left,
                                      UIKit.Gold);
        UIKit.Place(heading.rectTransform, x, y, ColW, 28f);
        heading.text = label;
    }

    /// A sprite marker in the overlay, centred on its position.
    static RectTransform Marker(string name, Sprite sprite, float size, Color color)
    {
        RectTransform t = UIKit.Rect(name, _overlay, 0f, 0f, size, size);
        t.pivot = new Vector2(0.5f, 0.5f);
        t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
        Image img = t.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        return t;
    }

    /// Valheim's sprite for a vanilla pin type, from the same list its own
    /// minimap reads (`m_icons`).
    static Sprite PinSprite(Minimap.PinType type)
    {
        foreach (Minimap.SpriteData data in Minimap.instance.m_icons)
            if (data.m_name == type) return data.m_icon;
        return null;
    }

    static float WorldSpan => Minimap.instance.m_textureSize
                            * Minimap.instance.m_pixelSize;

    static void SetZoom(float zoom)
    {
        _zoom = Mathf.Clamp(zoom, Minimap.instance.m_minZoom, Minimap.instance.m_maxZoom);
    }

    /// Moves the view by a drag, in the chart's own units, and re-points
    /// the map at the result. Grab-and-drag moves the world with the mouse:
    /// the view's centre goes against the drag, scaled by how far a pixel of
    /// the chart currently reaches.
    public static void Pan(Vector2 deltaPixels)
    {
        // World metres per chart unit: the panel's 542 units show `_zoom` of a texture spanning
        // WorldSpan. With a 20000 m span at zoom 0.08, one unit is about 2.95 m.
        float perPixel = _zoom * WorldSpan / MapH;
        // Chart y is world z.
        _center -= new Vector3(deltaPixels.x, 0f, deltaPixels.y) * perPixel;

        float half = WorldSpan * 0.5f;
        // Keeps the centre on the map texture's world square, from -span/2 to +span/2 on each
        // axis.
        _center.x = Mathf.Clamp(_center.x, -half, half);
        _center.z = Mathf.Clamp(_center.z, -half, half);

        UpdateView();
    }

    /// Zooms about the world point under the cursor: the point picked by
    /// `local` (in the window's own units) is left over the same piece of
    /// the chart as the view narrows or widens around it.
    public static void Zoom(float scroll, Vector2 local)
    {
        Vector3 under = LocalToWorld(local);
        // 0.8 and 1.25 are reciprocals, so one step in and one step out return to the same zoom
        // unless a clamp intervened.
        SetZoom(_zoom * (scroll > 0f ? 0.8f : 1.25f));
        // Shifts the centre by however far the cursor's world point drifted, so that point stays
        // under the cursor. When the zoom is already at a limit, the two points match and the view
        // does not move.
        _center += under - LocalToWorld(local);
        UpdateView();
    }

    /// A world position in the window's own units: origin at the view's
    /// center, up being north (the map shows +z upward).
    public static Vector2 WorldToLocal(float x, float z)
    {
        float perPixel = _zoom * WorldSpan / MapH;
        return new Vector2((x - _center.x) / perPixel,
                           (z - _center.z) / perPixel);
    }

    /// The world point under a point in the window's own units: the same
    /// rectangle `UpdateView` draws, run in the other direction.
    public static Vector3 LocalToWorld(Vector2 local)
    {
        // Same scale as Pan and UpdateView, and the exact inverse of WorldToLocal, so a click
        // lands where a marker at that point would be drawn.
        float perPixel = _zoom * WorldSpan / MapH;
        return new Vector3(_center.x + local.x * perPixel, 0f,
                           _center.z + local.y * perPixel);
    }

    /// Points the map and its markers at the current view. `uvRect.height` is
    /// the zoom and its width follows the chart panel's aspect, and the same
    /// numbers place the markers, which is what keeps a pin under the cursor
    /// where it was placed.
    static void UpdateView()
    {
        Minimap map = Minimap.instance;
        if (map == null || _map == null) return;

        // Follow the game's map texture if it has been replaced.
        if (_map.texture != map.m_mapTexture) _map.texture = map.m_mapTexture;

        map.WorldToMapPoint(_center, out float cu, out float cv);
        // The shown part's height is the zoom, and its width follows the panel's aspect. At 0.08
        // the uv rect is 0.08 high and 0.08 × 634 / 542 ≈ 0.094 wide, so a chart unit covers the
        // same world distance across and up.
        Rect uv = new Rect(0f, 0f, _zoom * MapW / MapH, _zoom);
        uv.center = new Vector2(cu, cv);
        _map.uvRect = uv;

        // The large map's shader uniforms. `_pixelSize` grows as the view
        // narrows, so the map's icons keep their size on screen.
        _mapMaterial.SetFloat("_zoom", _zoom);
        // At zoom 0.08 this is 200 / 0.08 = 2500.
        _mapMaterial.SetFloat("_pixelSize", 200f / _zoom);
        _mapMaterial.SetVector("_mapCenter", _center);

        Player player = Player.m_localPlayer;
        Ship ship = Autopilot.CurrentShip(player);
        Transform craft = ship != null ? ship.transform : player.transform;
        _shipMarker.anchoredPosition = WorldToLocal(craft.position.x, craft.position.z);
        // The heading is applied on top of whatever rotation the sprite's
        // texture carries.
        _shipMarker.localRotation = Quaternion.Euler(0f, 0f, -craft.eulerAngles.y);

        // The course and destination belong to the Chart tab; the Harbors tab shows the same map
        // without them.
        _line.enabled = _tab == TabChart;
        // Shown while a route is still being planned as well as once it is set.
        bool plotted = _tab == TabChart && (Autopilot.Route != null || Autopilot.Planning);
        _destMarker.gameObject.SetActive(plotted);
        if (plotted)
            _destMarker.anchoredPosition = WorldToLocal(Autopilot.Destination.x,
                                                        Autopilot.Destination.z);

        UpdateHarbors();
    }

    /// Plots the saved harbors, one marker and label each.
    static void UpdateHarbors()
    {
        List<Harbor> all = HarborBook.All;

        // Grown on demand: there are as many markers as there have been
        // harbors at once.
        while (HarborMarkers.Count < all.Count)
        {
            // Markers are never destroyed; the surplus ones are hidden in the loop below.
            RectTransform t = Marker("Harbor", MapView.HarborSprite(),
                                     30f, Color.white);
            // Just above the course, so the route stays beneath every harbor
            // and the destination and ship markers stay on top.
            t.SetSiblingIndex(1);

            TMP_Text label = UIKit.Text(t, false, 14f, TextAlignmentOptions.Bottom,
                                        UIKit.Parchment);
            // Anchored to the marker's top centre with a bottom pivot, so the label sits above its
            // marker.
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            label.rectTransform.pivot = new Vector2(0.5f, 0f);
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.outlineWidth = 0.25f;
            label.rectTransform.anchoredPosition = Vector2.zero;
            label.rectTransform.sizeDelta = new Vector2(200f, 20f);
            HarborMarkers.Add(t);
            HarborLabels.Add(label);
        }

        for (int i = 0; i < HarborMarkers.Count; i++)
        {
            bool used = i < all.Count;
            HarborMarkers[i].gameObject.SetActive(used);
            if (!used) continue;

            // Raised above the harbor's position, with its label on top.
            HarborMarkers[i].anchoredPosition = WorldToLocal(all[i].Position.x, all[i].Position.z)
                                              + new Vector2(0f, 22f);
            HarborLabels[i].text = all[i].Name;

            // Of markers that overlap, only the first keeps its label.
            HarborLabels[i].enabled = !Crowded(HarborMarkers, i, all.Count);
        }
    }

    /// Whether the harbor at `index` sits within 46 units of an earlier one,
    /// so that naming it would only confuse the two.
    internal static bool Crowded(List<RectTransform> markers, int index, int count)
    {
        Vector2 here = markers[index].anchoredPosition;
        // Relies on the earlier markers having already been moved this pass, since UpdateHarbors
        // places them in order. All markers share the +22 offset, so it cancels out. The test is
        // squared to skip a root: 46 × 46 = 2116. A marker whose own label is hidden still hides
        // the labels of later markers near it.
        for (int j = 0; j < index && j < count; j++)
            if ((markers[j].anchoredPosition - here).sqrMagnitude < 46f * 46f)
                return true;
        return false;
    }

    static void UpdatePanel()
    {
        // The hint line and the route's limits warning share this bar: the
        // hint stands whenever there is no route with a warning.
        string hint = Autopilot.Route != null && Autopilot.Warning != null
            ? "<color=#FFB060>" + Autopilot.Warning + ".</color>"
            : HintText;
        if (_hint != null && _hint.text != hint) _hint.text = hint;
        Player player = Player.m_localPlayer;
        Ship ship = Autopilot.CurrentShip(player);
        Inventory hold = Autopilot.Hold(ship);

        // The fuel the readout and the table below are planned on.
        Fuel fuel = Autopilot.PlanningFuel(ship);

        bool routed = Autopilot.Route != null;
        float left = Autopilot.Remaining;

        string text;
        // The order matters. The chart build comes first, then a plan in progress, then a problem,
        // and only a set route shows the full readout.
        if (!WorldNav.Ready)
        {
            // The navigator's own progress first: without it there is no
            // route to show.
            text = "Building the sea chart for this world: "
                 + Mathf.RoundToInt(WorldNav.BuildProgress * 100f) + "%";
        }
        else if (Autopilot.Planning && !routed)
        {
            text = "Calculating route...";
        }
        else if (!routed && Autopilot.Problem != null)
        {
            text = "<color=#FF6A50>" + Autopilot.Problem + ".</color>";
        }
        else if (!routed)
        {
            text = "No route set. Click the chart or a harbor to choose a destination.";
        }
        else
        {
            // A clicked point carries a null name (see MapClicked) and is shown as "Marked spot".
            string place = string.IsNullOrEmpty(Autopilot.DestinationName)
                ? "Marked spot" : Autopilot.DestinationName;
            // Remaining metres over cruise speed in m/s gives seconds: 3000 m at 5 m/s is 600 s.
            text = $"<color={UIKit.GoldHex}>Destination</color><pos=45%>{place}\n"
                 +  $"<color={UIKit.GoldHex}>Distance</color><pos=45%>{UIKit.Distance(left)}\n"
                 +  $"<color={UIKit.GoldHex}>Travel time</color><pos=45%>{UIKit.Duration(left / fuel.Cruise)}\n"
                 +  $"<color={UIKit.GoldHex}>Hafvisir</color><pos=45%>{StateText()}";
        }
        if (_info.text != text) _info.text = text;

        // The route readout keeps one line per item; messages wrap.
        _info.textWrappingMode = routed ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;

        Fuels.ResolveAll();
        for (int i = 0; i < Fuels.All.Count; i++)
        {
            Fuel f = Fuels.All[i];
            UIKit.SetIcon(FuelIcons[i], f.Icon);

            int aboard = Fuels.Count(hold, f);
            int needed = routed ? Fuels.Needed(f, left) : 0;

            string label = f.DisplayName ?? f.Prefab;

            // The fuel the route is planned on gets the readout's colour.
            if (f == fuel && aboard > 0) label = "<color=" + UIKit.GoldHex + ">" + label + "</color>";

            Set(FuelTexts[i], label);
            Set(FuelNeeded[i], routed ? needed.ToString() : "-");
            Set(FuelAboard[i], aboard.ToString());

            // A short fuel pulses (see Tick); the others are dimmed when
            // none is aboard.
            FuelShort[i] = routed && aboard > 0 && aboard < needed;
            // Short means some aboard but fewer than needed. None aboard is dimmed instead of
            // pulsing. A short cell's colour is left to Tick.
            if (!FuelShort[i])
                FuelAboard[i].color = aboard == 0 ? new Color(1f, 1f, 1f, 0.4f)
                                                  : UIKit.Parchment;
        }

        // The helm and the harbor button answer only to a player at the
        // controls of a ship.
        bool sailing = Autopilot.State == PilotState.Sailing;
        // True at the controls of any ship, which is what the helm and harbor buttons require.
        bool here = player.GetControlledShip() != null;

        UIKit.SetLabel(_helmButton,
            sailing ? "Pause Hafvisir" : Autopilot.State == PilotState.Paused ? "Resume Hafvisir"
                                                         : "Engage Hafvisir");
        UIKit.SetEnabled(_helmButton, routed && here);
        UIKit.SetEnabled(_clearButton, routed || Autopilot.Planning);
        UIKit.SetEnabled(_harborButton, WorldNav.Ready && here);

        string saved = HarborBook.All.Count == 0 ? "None saved yet"
            : "Saved: " + HarborBook.All.Count;
        if (_harborsNote.text != saved) _harborsNote.text = saved;

        _harborList.GetComponent<ScrollBar>().Set(_harborScroll, HarborRows, HarborBook.All.Count);

        List<Harbor> harbors = HarborBook.All;

        // The list may have shrunk since it scrolled: clamped here rather
        // than in the handler, so the wheel over a short list does nothing.
        _harborScroll = Mathf.Clamp(_harborScroll, 0, Mathf.Max(0, harbors.Count - HarborRows));

        for (int i = 0; i < HarborRows; i++)
        {
            // With five harbors and three rows, `_harborScroll` runs from 0 to 2, so row 0 shows
            // harbor 0, 1 or 2.
            int harbor = i + _harborScroll;
            bool exists = harbor < harbors.Count;
            HarborButtons[i].gameObject.SetActive(exists);
            if (!exists) continue;

            UIKit.SetLabel(HarborButtons[i], harbors[harbor].Name);
        }
    }

    /// Sets a label only when it changed: TMP rebuilds its mesh on every
    /// assignment, which at 5 Hz across a dozen cells is 60 rebuilds a
    /// second for text that is usually the same.
    static void Set(TMP_Text text, string value)
    {
        if (text.text != value) text.text = value;
    }

    static string StateText()
    {
        switch (Autopilot.State)
        {
            case PilotState.Sailing:
                return "<color=#6FD35A>" + (Autopilot.Backing ? "Reversing clear" : "Engaged") + "</color>";
            case PilotState.Paused:
                return "<color=#A0A0A0>Paused</color>";
            default:
                return "<color=#E0503C>Off</color>";
        }
    }

    /// Scrolls the harbors column's list by one row per wheel step.
    public static void ScrollHarbors(float scroll)
    {
        // One row per wheel step whatever its size, and a positive scroll moves up. The limit is
        // applied in UpdatePanel.
        _harborScroll += scroll > 0 ? -1 : 1;
        _refresh = 0f;
    }

    /// Points the destination at the harbor in a row of the list.
    static void SelectHarbor(int row)
    {
        int index = row + _harborScroll;
        // Rows past the end of the list do nothing.
        if (index >= HarborBook.All.Count) return;

        Harbor harbor = HarborBook.All[index];
        Autopilot.SetDestination(harbor.Position, harbor.Name);
    }

    /// Saves the helmsman's standpoint under a typed name. The prompt is the
    /// game's own (`TextInput.RequestText`).
    static void MarkHarbor()
    {
        Player player = Player.m_localPlayer;
        Ship ship = player.GetControlledShip();
        if (ship == null || !WorldNav.Ready || TextInput.instance == null) return;

        Vector3 point = ship.transform.position;
        // A point with no clearance (zero or less) is refused.
        if (WorldNav.Grid.ClearAt(point.x, point.z) <= 0f)
        {
            player.Message(MessageHud.MessageType.Center,
                "This water is too shallow to save as a harbor");
            return;
        }

        // The point is fixed now, before the prompt opens. Names are limited to 24 characters.
        TextInput.instance.RequestText(new HarborName(point), "Harbor name", 24);
    }

    internal static void DevMarkHarbor() => MarkHarbor();
    internal static void DevShowGuide(bool guide) => ShowTab(guide ? TabGuide : TabChart);
    internal static void DevTab(int tab) => ShowTab(tab);

    /// Sets the destination to the point that was clicked on the chart.
    public static void MapClicked(Vector2 local)
    {
        // Clicks on the Harbors tab's map do nothing here.
        if (!WorldNav.Ready || _tab != TabChart) return;
        Autopilot.SetDestination(LocalToWorld(local), null);
        _refresh = 0f;
    }

    // MARK: Naming a harbor

    /// The name prompt's receiver. Carries the world point taken when the
    /// prompt was opened, so the harbor is saved where the ship was then.
    sealed class HarborName : TextReceiver
    {
        readonly Vector3 _point;

        /// `point` is the world position the harbor is saved at.
        public HarborName(Vector3 point) => _point = point;

        /// Empty pre-fill.
        public string GetText() => "";

        /// Trims the name and saves the harbor unless the name is empty.
        public void SetText(string text)
        {
            // A null or whitespace-only name becomes empty, and nothing is saved.
            text = text?.Trim();
            if (!string.IsNullOrEmpty(text)) HarborBook.Add(text, _point);
        }
    }
}
