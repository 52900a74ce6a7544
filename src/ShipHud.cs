using TMPro;
using UnityEngine;

namespace Hafvisir;

/// The sailing readout on the HUD while the ship the player is aboard has Hafvisir engaged or
/// paused. It reads the state and the metres left from the ship's record, which the helmsman's
/// Autopilot publishes, so everyone aboard sees it, not only the one at the rudder.
internal static class ShipHud
{
    static TMP_Text _text;

    public static void Tick()
    {
        string line = Line();
        if (line == null)
        {
            if (_text != null && _text.gameObject.activeSelf) _text.gameObject.SetActive(false);
            return;
        }

        // Built on first need, and again after a world reload destroyed the canvas it was in.
        if (_text == null)
        {
            if (InventoryGui.instance == null) return;
            _text = UIKit.Text(UIKit.WindowRoot, false, 20f, TextAlignmentOptions.Center, UIKit.Parchment);
            _text.gameObject.name = "HafvisirHud";
            RectTransform rt = _text.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(600f, 30f);
        }

        if (!_text.gameObject.activeSelf) _text.gameObject.SetActive(true);
        // Read every frame, so a changed setting moves it at once; 60 below the top by default.
        _text.rectTransform.anchoredPosition = new Vector2(Plugin.HudOffsetX.Value, -60f + Plugin.HudOffsetY.Value);
        if (_text.text != line) _text.text = line;
    }

    /// The readout for the ship aboard, or null when there is none to show.
    static string Line()
    {
        Player player = Player.m_localPlayer;
        // The deck stood on or the rudder held; Autopilot.CurrentShip would also reset the fuel
        // planning every frame.
        Ship ship = player == null ? null : player.GetControlledShip() ?? player.GetStandingOnShip();
        ZNetView view = ship != null ? ship.m_nview : null;
        if (view == null || !view.IsValid()) return null;

        ZDO zdo = view.GetZDO();
        PilotState state = (PilotState)zdo.GetInt(Autopilot.StateKey, 0);
        if (state != PilotState.Sailing && state != PilotState.Paused) return null;
        string left = UIKit.Distance(zdo.GetFloat(Autopilot.RemainingKey, 0f));
        return "Hafvisir: " + (state == PilotState.Sailing ? "sailing" : "paused") + " — " + left + " left";
    }
}
