using BepInEx.Configuration;
using UnityEngine;

namespace Hafvisir;

/// <summary>
/// A fuel that can be loaded into a module: how much power it gives and for how long, per item.
///
/// The name and the icon come from the item itself, so the readouts show what the game shows.
/// </summary>
internal sealed class Fuel
{
    public string Prefab;
    public ConfigEntry<float> PowerConfig;
    public ConfigEntry<float> SecondsConfig;

    // Cruise is part of the fuel rather than one number shared by them all.
    public ConfigEntry<float> CruiseConfig;

    /// <summary>The configured pace, at least one.</summary>
    public float BaseCruise => Mathf.Max(1f, CruiseConfig.Value);

    /// <summary>
    /// The pace this fuel drives a module at: the configured pace, scaled by Fuels.Factor.
    /// </summary>
    public float Cruise => BaseCruise * Fuels.Factor(this);

    public string ItemName { get; private set; }
    public string DisplayName { get; private set; }
    public Sprite Icon { get; private set; }
    public bool Resolved { get; private set; }

    public float Power => PowerConfig.Value;
    /// <summary>
    /// Seconds is kept at one or more. Power is not clamped.
    /// </summary>
    public float Seconds => Mathf.Max(1f, SecondsConfig.Value);

    /// <summary>Metres an item lasts at cruise.</summary>
    public float MetresPerItem => Cruise * Seconds * Modules.Stretch(Fuels.Regulated);

    public void Resolve()
    {
        // Done once. It is tried again while the database is missing or lacks the item.
        if (Resolved || ObjectDB.instance == null) { return; }

        GameObject prefab = ObjectDB.instance.GetItemPrefab(Prefab);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { return; }

        // Read only: nothing of the item's own data is written.
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        ItemName = shared.m_name;
        // Without localization the prefab name is shown.
        DisplayName = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : Prefab;
        // The item's first icon, or null when it has none.
        Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        Resolved = true;
    }
}
