using UnityEngine;

namespace Hafvisir;

/// <summary>Something that is found by hover and use, and answers neither.</summary>
internal sealed class NoUse : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Blank text and false from every call, so hovering or using the dressing on the table shows
    /// and does nothing.
    /// </summary>
    public string GetHoverText() { return ""; }
    public string GetHoverName() { return ""; }
    public float GetHoverOffset() { return 0f; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
