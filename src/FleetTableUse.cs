/*
 * Gives the table a localized hover prompt and opens the fleet window when the local player uses
 * it; item use is always refused.
 */
using UnityEngine;

namespace Hafvisir;

/// <summary>The table itself: using it opens the fleet window.</summary>
internal sealed class FleetTableUse : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() { return Localization.instance.Localize("Captain's Table\n[<color=yellow><b>$KEY_Use</b></color>] Open"); }
    public string GetHoverName() { return "Captain's Table"; }
    public float GetHoverOffset() { return 0f; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held press, or any user other than the local player, returns false before the window
        // opens.
        if (hold || user != Player.m_localPlayer) { return false; }
        FleetWindow.Open();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
