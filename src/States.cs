namespace Hafvisir
{
    /// Where an unmanned trip stands, as kept in the ship's record; a record without one reads None.
    internal enum VoyageState
    {
        None = 0,
        Underway,
        Towed,
        Anchored,
        Adrift,
        Cursed,
    }

    /// The helm's state, published into the ship's record for everyone aboard.
    internal enum PilotState
    {
        Idle = 0,
        Plotted = 1,
        Sailing = 2,
        Paused = 3,
    }

    /// The orders FleetClient sends to the fleet on the host.
    internal enum FleetCommand
    {
        Dispatch,
        Rename,
        Rescue,
        Cancel,
    }
}
