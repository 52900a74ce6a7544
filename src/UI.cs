/*
 * Builds game-styled interface pieces by cloning the inventory window's own backgrounds, texts and
 * buttons, or by drawing plain tinted rectangles. It also formats labels, distances and durations,
 * and loads images embedded in the assembly. Most builders go through Rect and Place, which use
 * top-left anchoring, so every x and y here is measured from a parent's top-left corner with y
 * counting downwards. Cloned templates are passed through StripBehaviours before they are reused,
 * and the helpers that set text or icons only write values that have changed. ScrollBar sits on
 * lists made by ListArea and builds its track the first time it is told the list's scroll state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static System.Math;

namespace Hafvisir;

internal static class UIKit
{
    /// <summary>
    /// Rich-text form of Gold: FF, A1 and 3C over 255 give about 1, 0.63 and 0.24.
    /// </summary>
    public const string GoldHex = "#FFA13C";
    public static readonly Color Gold = new(1f, 0.63f, 0.24f);
    public static readonly Color Parchment = new(0.93f, 0.89f, 0.78f);
    /// <summary>
    /// Shared by Box, for its fill and its 2-pixel edges, and by the two rules in Divider.
    /// </summary>
    private static readonly Color BoxFill = new(0f, 0f, 0f, 0.26f);
    private static readonly Color BoxEdge = new(0.85f, 0.62f, 0.3f, 0.3f);

    /// <summary>
    /// The root canvas above the inventory container, so new windows can be parented at the top of
    /// that canvas hierarchy.
    /// </summary>
    public static Transform WindowRoot => InventoryGui.instance.m_container.GetComponentInParent<Canvas>().rootCanvas.transform;

    public static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
    {
        // The new object takes the parent's layer so it renders with the rest of that UI.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        Place(rt, x, y, width, height);
        return rt;
    }

    /// Top-left anchored; y grows downwards.
    public static void Place(RectTransform rt, float x, float y, float width, float height)
    {
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        // The y argument is negated because a top-left pivot needs negative anchored y to move
        // down, so y = 10 places the rect 10 units below the parent's top edge.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(width, height);
        rt.localScale = Vector3.one;
    }

    /// <summary>
    /// Fills the parent completely: anchors at both corners with zero offsets.
    /// </summary>
    public static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        rt.localScale = Vector3.one;
    }

    /// Copies the look of the inventory background, with a dark fallback when none is found.
    public static Image Panel(RectTransform target)
    {
        var image = target.gameObject.AddComponent<Image>();

        Image source = null;
        // The first choice is a direct child named "Bkg"; when it is missing or has no Image, the
        // first Image anywhere under the container, inactive ones included, is used instead.
        var bkg = InventoryGui.instance.m_container.Find("Bkg");
        if (bkg != null) source = bkg.GetComponent<Image>();
        if (source == null) source = InventoryGui.instance.m_container.GetComponentInChildren<Image>(true);

        // Sprite, slicing type, material, tint and pixels-per-unit are all copied so that sliced
        // borders scale the way the original's do.
        if (source != null && source.sprite != null)
        {
            image.sprite = source.sprite;
            image.type = source.type;
            image.material = source.material;
            image.color = source.color;
            image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }
        else
        {
            image.color = new Color(0.16f, 0.12f, 0.09f, 0.96f);
        }
        return image;
    }

    public static Image Fill(RectTransform target, Color color, bool raycast)
    {
        var image = target.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// Clones the container title or a button label so the text matches the game's own fonts.
    public static TMP_Text Text(Transform parent, bool header, float size, TextAlignmentOptions align, Color color)
    {
        // A header clones the container title; any other text clones the take-all button's label
        // and falls back to the title when the button has none.
        var template = header ? InventoryGui.instance.m_containerName : InventoryGui.instance.m_takeAllButton.GetComponentInChildren<TMP_Text>(true);
        if (template == null) template = InventoryGui.instance.m_containerName;

        var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        go.name = "Text";
        go.SetActive(true);
        StripBehaviours(go);

        var text = go.GetComponent<TMP_Text>();
        // Settings copied from the template are overwritten: fixed size, no wrapping, no raycasts
        // and empty text, so callers start from a known state.
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.alignment = align;
        text.color = color;
        text.raycastTarget = false;
        text.richText = true;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.text = "";
        return text;
    }

    public static Button Button(Transform parent, string label, float x, float y, float width, float height, Action onClick)
    {
        var go = UnityEngine.Object.Instantiate(InventoryGui.instance.m_takeAllButton.gameObject, parent, false);
        go.name = "Button";
        go.SetActive(true);
        StripBehaviours(go);
        Place((RectTransform)go.transform, x, y, width, height);

        var button = go.GetComponent<Button>();
        // A fresh event object drops any listeners that came with the cloned button, so only
        // onClick runs.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => onClick());
        button.interactable = true;

        SetLabel(button, label);
        return button;
    }

    public static void SetEnabled(Button button, bool enabled)
    {
        button.interactable = enabled;
        var text = button.GetComponentInChildren<TMP_Text>(true);
        // A disabled button's label is drawn at 35% opacity.
        if (text != null) text.alpha = enabled ? 1f : 0.35f;
    }

    /// <summary>
    /// Sets a label with an optional icon drawn just after the text. The icon's width is reserved
    /// in the text's right margin, and the icon is positioned from the measured text width.
    /// </summary>
    public static void SetPrice(Button button, Image icon, string label, Sprite sprite)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return;

        var size = icon.rectTransform.sizeDelta.x;
        var hasIcon = sprite != null;
        SetIcon(icon, sprite);

        var margin = text.margin;
        // Reserving size + 4 on the right makes the centred text shift left to leave room for the
        // icon; without an icon the margin goes back to zero.
        margin.z = hasIcon ? size + 4f : 0f;
        if (text.margin != margin) text.margin = margin;
        if (text.text != label) text.text = label;
        if (!hasIcon) return;

        var width = ((RectTransform)button.transform).sizeDelta.x;
        var height = ((RectTransform)button.transform).sizeDelta.y;
        // The mesh is rebuilt now so that textBounds reflects the label that was just set.
        text.ForceMeshUpdate();

        var textWidth = text.textBounds.size.x;
        // Example: button 120 by 30, icon 20, text 40 wide. The text centres in 96 units, so it
        // ends at 48 + 20 = 68, and the icon goes at x 71 and y -(10 × 0.5) - 3.2 = -8.2.
        var x = (width - size - 4f) * 0.5f + textWidth * 0.5f;
        icon.rectTransform.anchoredPosition = new Vector2(x + 3f, -(height - size) * 0.5f - size * 0.16f);
    }

    /// Dark panel with a thin gold border.
    public static RectTransform Box(Transform parent, float x, float y, float width, float height)
    {
        // The four edges lie inside the box bounds, so the outer size stays width by height.
        var box = Rect("Box", parent, x, y, width, height);
        Fill(box, BoxFill, false);
        Fill(Rect("Top", box, 0f, 0f, width, 2f), BoxEdge, false);
        Fill(Rect("Bottom", box, 0f, height - 2f, width, 2f), BoxEdge, false);
        Fill(Rect("Left", box, 0f, 0f, 2f, height), BoxEdge, false);
        Fill(Rect("Right", box, width - 2f, 0f, 2f, height), BoxEdge, false);
        return box;
    }

    public static void Divider(Transform parent, float x, float y, float width)
    {
        // Each rule stops 14 units short of the centre, which leaves a 28-unit gap for the
        // diamond. At width 200, the rules cover 0–86 and 114–200.
        var half = width * 0.5f - 14f;
        Fill(Rect("RuleLeft", parent, x, y, half, 1f), BoxEdge, false);
        Fill(Rect("RuleRight", parent, x + width - half, y, half, 1f), BoxEdge, false);

        var diamond = Rect("Diamond", parent, x + width * 0.5f - 4f, y - 4f, 8f, 8f);
        // The rect is re-centred on its own pivot at the middle of the rule, half a unit down, so
        // the 45° turn spins it in place and it straddles the 1-pixel line.
        diamond.pivot = new Vector2(0.5f, 0.5f);
        diamond.anchoredPosition = new Vector2(x + width * 0.5f, -(y + 0.5f));
        diamond.localRotation = Quaternion.Euler(0f, 0f, 45f);
        Fill(diamond, new Color(0.85f, 0.62f, 0.3f, 0.7f), false);
    }

    /// Dark list panel with scroll handling and a thin gold scrollbar.
    public static RectTransform ListArea(Transform parent, float x, float y, float width, float height, Action<int> scrolled)
    {
        var list = Rect("List", parent, x, y, width, height);
        // This fill is a raycast target so that pointer events land on the list area itself.
        Fill(list, new Color(0f, 0f, 0f, 0.55f), true);
        list.gameObject.AddComponent<ListScroll>().Scrolled = scrolled;
        list.gameObject.AddComponent<ScrollBar>();
        return list;
    }

    /// Joins the last two words of every line with a non-breaking space.
    public static string NoOrphan(string text)
    {
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var space = lines[i].LastIndexOf(' ');
            if (space > 0) lines[i] = lines[i].Substring(0, space) + '\u00A0' + lines[i].Substring(space + 1);
        }
        return string.Join("\n", lines);
    }

    /// Wraps a key name in the gold accent colour.
    public static string Key(object name) => "<color=#FFA13C>" + name + "</color>";

    public static void SetLabel(Button button, string label)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null && text.text != label) text.text = label;
    }

    /// Removes gamepad hints and localisers that come along with a cloned template.
    private static void StripBehaviours(GameObject go)
    {
        foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null) pad.m_hint.SetActive(false);
            UnityEngine.Object.DestroyImmediate(pad);
        }
        foreach (var localize in go.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.DestroyImmediate(localize);
    }

    public static Image Icon(Transform parent, float x, float y, float size)
    {
        // The icon never takes raycasts, so clicks pass through it to the button underneath.
        var image = Rect("Icon", parent, x, y, size, size).gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        return image;
    }

    /// Item icons come from the ObjectDB templates; null while ObjectDB or the item is missing.
    public static Sprite ItemIcon(string prefab)
    {
        // Each lookup step returns null when an earlier one did, so a missing ObjectDB, prefab,
        // ItemDrop or icon array all end in null.
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = item != null ? item.GetComponent<ItemDrop>() : null;
        var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }

    /// Only reassigns the sprite when it changed.
    public static void SetIcon(Image image, Sprite sprite)
    {
        if (image.sprite != sprite) image.sprite = sprite;
        // The image is hidden while it has no sprite, so no blank white square is drawn.
        image.enabled = sprite != null;
    }

    /// Pulses between red and rose.
    public static Color Shortfall(float time) =>
        Color.Lerp(new Color(0.75f, 0.2f, 0.15f), new Color(1f, 0.5f, 0.4f), 0.5f + 0.5f * Mathf.Sin(time * 6f));

    public static Texture2D Embedded(string name)
    {
        // Looks up the resource named "Hafvisir.assets.<name>.png" and returns null when it is
        // absent.
        using var stream = typeof(UIKit).Assembly.GetManifestResourceStream("Hafvisir.assets." + name + ".png");
        if (stream == null) return null;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);

        var texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
        // LoadImage is found by reflection through ImageConversionModule and not called directly.
        // If the type or method cannot be found, the result is null.
        var load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        // LoadImage replaces the 2×2 placeholder with the decoded image's size. A false result
        // from decoding also gives null.
        return load != null && (bool)load.Invoke(null, new object[] { texture, bytes }) ? texture : null;
    }

    /// Metres for short hops, kilometres beyond.
    public static string Distance(float metres) =>
        metres >= 1000f ? (metres / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(metres) + " m";

    /// Estimated time in whole minutes, at least one; hours and minutes from an hour on.
    public static string Duration(float seconds)
    {
        // Rounds to the nearest minute with a floor of one: 20 s gives "1 min", and 3900 s gives
        // 65 min, shown as "1 h 05".
        var minutes = Mathf.Max(1, Mathf.RoundToInt(seconds / 60f));
        return minutes >= 60 ? (minutes / 60) + " h " + (minutes % 60).ToString("00") : minutes + " min";
    }
}

/// Thin gold scrollbar on the inner edge of a scrollable list, hidden while everything fits.
internal sealed class ScrollBar : MonoBehaviour
{
    /// <summary>
    /// Created lazily by Build. Both stay null until the first Set call.
    /// </summary>
    private RectTransform _track, _thumb;
    public const float Width = 8f;

    private void Build()
    {
        var list = (RectTransform)transform;
        // The track is inset 3 units from the list's right edge and 4 from its top and bottom,
        // sized from the list's size at the time of the first Set.
        _track = UIKit.Rect("ScrollTrack", list, list.sizeDelta.x - Width - 3f, 4f, Width, list.sizeDelta.y - 8f);
        UIKit.Fill(_track, new Color(0f, 0f, 0f, 0.5f), false);

        _thumb = UIKit.Rect("ScrollThumb", _track, 0f, 0f, Width, 20f);
        UIKit.Fill(_thumb, new Color(0.85f, 0.62f, 0.3f, 0.9f), false);
    }

    public void Set(int offset, int visible, int total)
    {
        if (_track == null) Build();

        // The track is shown only when there are more rows than fit. When it is hidden, the thumb
        // is not updated.
        var active = total > visible;
        if (_track.gameObject.activeSelf != active) _track.gameObject.SetActive(active);
        if (!active) return;

        var height = _track.sizeDelta.y;
        // The thumb's share of the track matches the visible share, with a minimum of 14 units.
        // With a track of 100, 5 visible and 20 total, it is 25 tall.
        var thumb = Max(14f, height * visible / total);
        _thumb.sizeDelta = new Vector2(Width, thumb);
        // The offset is scaled over the travel left by the thumb. In that example, offset 15 out
        // of the maximum 15 puts it at -75, the bottom; Max(1, …) guards the division.
        _thumb.anchoredPosition = new Vector2(0f, -(height - thumb) * offset / Max(1, total - visible));
    }
}
