/*
 * BepInEx entry point. Awake binds all config entries, runs a one-time upgrade to config version 7
 * that resets fuel and hat values, and then applies every Harmony patch. Update runs the
 * background ticks every frame. It then handles keys for the chart, the fleet window and the helm,
 * and runs the UI ticks. Without a local player or HUD, it closes the windows and stops after the
 * background ticks. OnDestroy unloads WorldNav.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string Guid = "melveza.hafvisir";
        public const string Name = "Hafvisir";
        public const string Version = "1.0.0";

        /// <summary>
        /// Assigned at the start of Awake. Other code that logs depends on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyCode> ChartKey;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<float> PreferredClearance;
        internal static ConfigEntry<float> ArrivalRadius;
        internal static ConfigEntry<float> HudOffsetX;
        internal static ConfigEntry<float> HudOffsetY;
        internal static ConfigEntry<bool> DevMode;

        internal static ConfigEntry<float> CurseChance;

        internal static ConfigEntry<int> BeaconPrice;
        internal static ConfigEntry<int> AntennaPrice;
        internal static ConfigEntry<float> AntennaRadius;
        internal static ConfigEntry<bool> BridgesPassable;
        internal static ConfigEntry<int> RegulatorPrice;
        internal static ConfigEntry<int> NetsPrice;
        internal static ConfigEntry<float> RegulatorSaving;
        internal static ConfigEntry<float> MetresPerFish;
        internal static ConfigEntry<int> RescueFee;
        internal static ConfigEntry<int> BaitPerFish;
        internal static ConfigEntry<int> TableWood;
        internal static ConfigEntry<int> TableCoins;
        internal static ConfigEntry<bool> NetsNeedBait;
        internal static ConfigEntry<bool> UnmannedInvulnerable;
        internal static ConfigEntry<float> HarborRadius;
        internal static ConfigEntry<float> TowSpeed;
        internal static ConfigEntry<float> KarveSpeed;

        internal static ConfigEntry<float> HatSize;
        internal static ConfigEntry<float> HatRise;
        internal static ConfigEntry<float> HatBack;
        internal static ConfigEntry<float> HatSide;
        internal static ConfigEntry<float> HatLean;
        internal static ConfigEntry<float> HatRoll;
        internal static ConfigEntry<float> HatTurn;
        internal static ConfigEntry<int> RescueFeePerKm;
        /// <summary>
        /// The order matters. Fuels.Init binds the fuel entries before the version check, because
        /// ResetToDefaults walks Fuels.All. The hat entries are bound before the second upgrade
        /// block resets them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            ChartKey = Config.Bind("Controls", "Chart key", KeyCode.N, "Opens and closes the sea chart.");
            ToggleKey = Config.Bind("Controls", "Helmsman key", KeyCode.H, "Engages, pauses and resumes the helm while a course is set.");

            Fuels.Init(Config);
            ConfigEntry<int> version = Config.Bind("General", "Config version", 0, "Used by the mod to carry settings over between versions. Leave as it is.");
            // A fresh config reads the default 0, so it is upgraded too. A stored 6 triggers the
            // resets, while a stored 7 leaves everything as set.
            bool upgrade = version.Value < 7;
            if (upgrade)
            {
                // Replaces any fuel values the user changed with their defaults.
                Fuels.ResetToDefaults();
            }
            MinDepth = Config.Bind("Routing", "Minimum depth", 2.5f, "Water shallower than this many metres is treated as land.");
            PreferredClearance = Config.Bind("Routing", "Preferred clearance", 48f, "Distance from shore the course keeps when there is room.");
            ArrivalRadius = Config.Bind("Routing", "Arrival radius", 14f, "The helm stops this close to the destination.");
            HudOffsetX = Config.Bind("HUD", "Offset X", 0f, "Horizontal nudge for the sailing readout, in pixels.");
            HudOffsetY = Config.Bind("HUD", "Offset Y", 0f, "Vertical nudge for the sailing readout, in pixels.");
            CurseChance = Config.Bind("Fleet", "Curse chance", 0.25f, "Chance, from 0 to 1, that an unmanned trip is struck by Aegir's Curse at its halfway point. 0 turns the curse off. Read by the game hosting the world.");
            UnmannedInvulnerable = Config.Bind("Fleet", "Unmanned ships take no damage", true, "Ships on an unmanned trip, and ships stopped at sea by the curse or an empty hold, cannot be damaged.");
            HarborRadius = Config.Bind("Fleet", "Harbor radius", 60f, "Metres around a harbor marker that count as that harbor. Ships sent to a harbor each take a free spot within it.");
            TowSpeed = Config.Bind("Fleet", "Tow speed", 0.75f, "Speed of a recovery tow, as a share of the same ship's speed on coal.");
            KarveSpeed = Config.Bind("Fleet", "Karve speed", 0.78f, "Speed of a Karve, as a share of a Longship's on the same fuel. Used for unmanned trips and for estimates.");
            RescueFee = Config.Bind("Fleet", "Recovery fee", 100, "Coins the captain asks to recover a stopped ship, before distance.");
            RescueFeePerKm = Config.Bind("Fleet", "Recovery fee per km", 50, "Extra coins per kilometre of tow.");
            TableWood = Config.Bind("Fleet", "Table wood cost", 20, "Wood needed to build the Captain's Table. Takes effect after a restart.");
            TableCoins = Config.Bind("Fleet", "Table coin cost", 50, "Coins needed to build the Captain's Table. Takes effect after a restart.");
            HatSize = Config.Bind("Captain", "Hat size", 1.15f, "Size of the captain's hat.");
            HatRise = Config.Bind("Captain", "Hat height", -0.05f, "How far above the rim of the stump on his head the hat sits, in metres. Below zero pushes it down over the stump.");
            HatBack = Config.Bind("Captain", "Hat back", 0f, "How far back from the middle of the stump the hat sits, in metres.");
            HatSide = Config.Bind("Captain", "Hat side", 0f, "How far to his left the hat sits, in metres.");
            HatLean = Config.Bind("Captain", "Hat lean", -6f, "Forward or backward tilt of the hat, in degrees.");
            HatRoll = Config.Bind("Captain", "Hat roll", 0f, "Sideways tilt of the hat, in degrees.");
            HatTurn = Config.Bind("Captain", "Hat turn", 180f, "Which way the hat faces, in degrees.");
            if (upgrade)
            {
                // The same reset for the seven hat entries. Writing version 7 afterwards makes
                // both resets run only once per config file.
                ConfigEntry<float>[] hatSettings = { HatSize, HatRise, HatBack, HatSide, HatLean, HatRoll, HatTurn };
                foreach (ConfigEntry<float> setting in hatSettings) setting.Value = (float)setting.DefaultValue;
                version.Value = 7;
            }
            BeaconPrice = Config.Bind("Modules", "Beacon price", 500, "Coins the captain asks for a Hafvisir Beacon.");
            AntennaPrice = Config.Bind("Modules", "Sonar Antenna price", 750, "Coins the captain asks for a Sonar Antenna.");
            AntennaRadius = Config.Bind("Modules", "Sonar Antenna map radius", 300f, "Metres of world map uncovered around a player aboard a ship that carries a Sonar Antenna. The game's own radius is 100.");
            RegulatorPrice = Config.Bind("Modules", "Fuel Regulator price", 900, "Coins the captain asks for a Fuel Regulator.");
            RegulatorSaving = Config.Bind("Modules", "Fuel Regulator saving", 0.25f, "Share of fuel a Fuel Regulator saves, from 0 to 0.9.");
            NetsPrice = Config.Bind("Modules", "Fishing Nets price", 600, "Coins the captain asks for Fishing Nets.");
            MetresPerFish = Config.Bind("Modules", "Fishing Nets metres per fish", 500f, "How far a ship with Fishing Nets sails under Hafvisir for each fish it lands.");
            NetsNeedBait = Config.Bind("Modules", "Fishing Nets need bait", true, "A fish is only landed if bait that fish takes in the unmodded game is in the ship's storage.");
            BaitPerFish = Config.Bind("Modules", "Fishing Nets bait per fish", 1, "Bait used up for each fish landed.");
            BridgesPassable = Config.Bind("Routing", "Ships pass through drawbridges", true, "A ship's hull does not collide with drawbridges or the build pieces framing them, so gated harbors can always be entered and left.");
            DevMode = Config.Bind("Developer", "DevMode", false, "Developer test driver. Leave off.");

            // Applies every [HarmonyPatch] class in the assembly. It runs last, so the config
            // entries the patches read are already bound.
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            // These ticks run every frame, even with no local player, because they come before the
            // early return.
            Net.Tick();
            FleetService.Tick();
            HarborBook.Tick();
            WorldNav.Tick();
            BridgePass.Tick();
            HatFit.Tick(Config);

            // Without a local player or HUD, all three windows are closed and no input or UI tick
            // runs this frame.
            if (Player.m_localPlayer == null || Hud.instance == null)
            {
                ChartWindow.Close();
                FleetWindow.Close();
                Shop.Close();
                return;
            }

            // While the shop is open, no keys are handled here. Validate and the UI ticks below
            // still run.
            if (!Shop.IsOpen)
            {
                if (FleetWindow.IsOpen)
                {
                    // Escape is ignored while a text field is up, so typing does not close the
                    // window.
                    if (!TextInput.IsVisible() && ZInput.GetKeyDown(KeyCode.Escape))
                    {
                        FleetWindow.Close();
                    }
                }
                else if (ChartWindow.IsOpen)
                {
                    // The chart closes on its own key or on Escape. The fleet window responds only
                    // to Escape.
                    if (!TextInput.IsVisible() && (ZInput.GetKeyDown(ChartKey.Value) || ZInput.GetKeyDown(KeyCode.Escape)))
                    {
                        ChartWindow.Close();
                    }
                }
                else if (Player.m_localPlayer.TakeInput())
                {
                    if (ZInput.GetKeyDown(ChartKey.Value))
                    {
                        // The chart opens only while Autopilot finds a ship for the player.
                        // Otherwise a centre message is shown.
                        if (Autopilot.CurrentShip(Player.m_localPlayer) != null)
                        {
                            ChartWindow.Open();
                        }
                        else
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Board a ship to use the chart");
                        }
                    }
                    else if (ZInput.GetKeyDown(ToggleKey.Value))
                    {
                        // Reached only if the chart key was not pressed in the same frame.
                        Autopilot.Toggle();
                    }
                }
            }

            // Runs every frame that has a local player and HUD, whatever window is open.
            Autopilot.Validate();
            ChartWindow.Tick();
            FleetWindow.Tick();
            Shop.Tick();
            ShipHud.Tick();
        }

        private void OnDestroy()
        {
            // Only WorldNav is released on destroy. The other services keep their static state.
            WorldNav.Unload();
        }
    }
}
