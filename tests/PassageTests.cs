/*
 * Tests drawbridges, pass-through hulls and learned obstacles. The first facts script whole host
 * sessions through HostRun and read ship positions and notices from the transcript. The rest call
 * the Bridges, BridgePass and GhostHull rules directly, reaching private members by reflection and
 * undoing whatever they add to shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hafvisir.Tests;

/// Drawbridges worked by the helm, hulls passing through, and obstacles met at sea.
public class PassageTests
{
    // A course about 800 m north, planned on the chart and sailed under the helm on coal.
    private const string Sail = "key N; click Map 0 220; wait 3; key N; helm; stow Coal 50; key H; ";

    /// <summary>
    /// Returns every VikingShip look line as a position, in the order printed, so index 0 is the
    /// first look.
    /// </summary>
    private static List<Vector3> Ships(string output) => Regex.Matches(output, @"Ship VikingShip \S+ at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")
        .Select(m => new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value))).ToList();

    /// <summary>
    /// The host prints a dot as the decimal point, so parsing is fixed to the invariant culture
    /// whatever the machine's locale.
    /// </summary>
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static int IndexOf(string output, string text) => output.IndexOf(text, StringComparison.Ordinal);

    [Fact]
    public void DrawbridgeOnTheCourseIsRaisedAheadAndLoweredOnceThePassIsMade()
    {
        // The deck spans the course (turned 90 degrees), so raised it stands clear beside the channel.
        string output = HostRun.Once("until Sea chart 120; spawn piece_drawbridge 40 160 90; " + Sail
            + "until was state 0 60; look; until was state 1 90; look");
        int said = IndexOf(output, "[Center] Hafvisir: raising the drawbridge");
        int raised = IndexOf(output, "Drawbridge at 40,160 worked by the helm (was state 0)");
        // The announcement must come before the bridge is worked.
        Assert.True(said >= 0 && raised > said, output);
        Assert.Single(Regex.Matches(output, "raising the drawbridge"));
        List<Vector3> at = Ships(output);
        // at[0] is the look after the bridge was first worked, and the deck lies at z 160.
        Assert.True(at[0].z < 130f, "raised well ahead: " + at[0]);
        Assert.Contains("Drawbridge at 40,160 worked by the helm (was state 1)", output);
        // at[1] is the look after it was lowered again, at least 25 m past the deck.
        Assert.True(at[1].z > 185f, "lowered only once well past: " + at[1]);
    }

    [Fact]
    public void KeyLockedDrawbridgePausesTheHelmShortOfIt()
    {
        string output = HostRun.Once("until Sea chart 120; spawn piece_drawbridge_locked 40 160 90; " + Sail + "until paused 90; wait 5; look");
        Assert.Contains("[Center] Hafvisir paused: a closed drawbridge is in the way and cannot be raised from here", output);
        Assert.DoesNotContain("worked by the helm", output);
        Vector3 at = Ships(output).Last();
        // The locked deck is at z 160, so the ship must hold more than 20 m short of it with no
        // speed.
        Assert.True(at.z < 140f, "stopped short of the deck: " + at);
        Assert.Contains("speed 0.0", output);
    }

    [Fact]
    public void HullInADrawbridgeFrameIsGhostedAndRestoredOnceNothingSolidOverlapsIt()
    {
        // The ship starts inside the bridge's gate and paddles north over a rock that reaches above the water.
        string output = HostRun.Once("spawn piece_drawbridge 0 20 90; spawn Rock 0 62; wait 4; look; helm; steer 0 1; "
            + "wait 31; look; wait 15; look; restart; wait 1");
        // The spare layer is reported once in the whole transcript, even across the restart.
        Assert.Single(Regex.Matches(output, @"Pass-through hulls use collision layer 31\b"));
        string[] ships = output.Split('\n').Where(l => l.StartsWith("Ship VikingShip")).ToArray();
        List<Vector3> at = Ships(output);
        // The first look is taken while the hull still sits inside the bridge's gate.
        Assert.EndsWith("hull layer 31", ships[0].TrimEnd());
        // Out of the gate, but the rock still overlaps the hull.
        Assert.True(at[1].z > 52f && at[1].z < 70f, at[1].ToString());
        Assert.EndsWith("hull layer 31", ships[1].TrimEnd());
        // Once the hull is past the rock it is back on the vehicle layer.
        Assert.True(at[2].z > 76f, at[2].ToString());
        Assert.EndsWith("hull layer vehicle", ships[2].TrimEnd());
    }

    [Fact]
    public void RockAndLeviathanOnTheCourseAreLearnedSavedAndSailedRound()
    {
        // The course runs through (32, 124); the Leviathan lies by the way round the rock.
        var rock = new Vector3(32f, 0f, 124f);
        var leviathan = new Vector3(-90f, 0f, 330f);
        var host = new HostRun();
        // A look every 2 s, 90 times, records the track that is measured against the rock and the
        // Leviathan.
        string output = host.Run("until Sea chart 120; spawn Leviathan -90 330; spawn Rock 32 124; " + Sail
            + string.Concat(Enumerable.Repeat("wait 2; look; ", 90)) + "until Arrived 60; restart; until Sea chart 300");
        Assert.Contains("[Center] Arrived at destination", output);
        List<Vector3> track = Ships(output);
        // Finds the shortest distance from a point to the track's segments by clamping its
        // projection onto each segment. For a segment from (0,0) to (10,0) and the point (5,3), t
        // is 0.5 and the distance is 3.
        float Nearest(Vector3 p) => track.Zip(track.Skip(1), (a, b) =>
        {
            Vector3 ab = new Vector3(b.x - a.x, 0f, b.z - a.z), ap = new Vector3(p.x - a.x, 0f, p.z - a.z);
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            return (ap - ab * t).magnitude;
        }).Min();
        Assert.True(Nearest(rock) > 20f, "rock passed at " + Nearest(rock));
        Assert.True(Nearest(leviathan) > 30f, "Leviathan passed at " + Nearest(leviathan));

        // Saved: the rock's cells and the Leviathan's disc (8 m grid, 2625 a side, centred on the world's middle).
        byte[] learned = File.ReadAllBytes(Path.Combine(host.WorldDir, "learned.bin"));
        // The file is an 8-byte header followed by 4-byte cell indices.
        int count = (learned.Length - 8) / 4, byRock = 0, byLeviathan = 0;
        for (int i = 0; i < count; i++)
        {
            int index = BitConverter.ToInt32(learned, 8 + 4 * i);
            // Column is index % Size and row is index / Size. The offset 10500 is half of 2625
            // cells × 8 m.
            var cell = new Vector3((index % ChartFixture.Size + 0.5f) * ChartFixture.Cell - 10500f, 0f, (index / ChartFixture.Size + 0.5f) * ChartFixture.Cell - 10500f);
            // Every learned cell must lie near one of the two obstacles, and any other cell fails
            // the test.
            if ((cell - rock).magnitude < 12f) byRock++;
            else if ((cell - leviathan).magnitude < 40f) byLeviathan++;
            else Assert.Fail("learned cell at " + cell);
        }
        Assert.True(byRock > 0 && byLeviathan > 0, byRock + " by the rock, " + byLeviathan + " by the Leviathan");
        // After the restart, the last chart-ready line must report the same count loaded from the
        // file.
        Assert.EndsWith("(loaded from cache, " + count + " learned obstacles)", output.Split('\n').Last(l => l.Contains("Sea chart ready")).TrimEnd());
    }

    [Fact]
    public void ObstacleLearnedJustBeforeTheGameClosesIsSaved()
    {
        // Learned about 15 s in, so the save that each new block puts 20 s out is not yet due when the input ends.
        var host = new HostRun();
        host.Run("until Sea chart 120; spawn Rock 32 124; " + Sail + "wait 22");
        // A file longer than its 8-byte header holds at least one learned cell.
        Assert.True(new FileInfo(Path.Combine(host.WorldDir, "learned.bin")).Length > 8);
    }

    // ----- the rules -----

    private static Door NewDoor(string name, bool networked = true)
    {
        // Makes sure a ZDO manager exists before a ZNetView is created. The unnetworked variant
        // builds a door without a view.
        if (ZDOMan.instance == null) new ZDOMan();
        var go = networked ? new GameObject(name, typeof(ZNetView), typeof(Door)) : new GameObject(name, typeof(Door));
        return go.GetComponent<Door>();
    }

    /// <summary>
    /// Calls a private static method of Bridges by name and casts its result.
    /// </summary>
    private static T Rule<T>(string name, params object[] args) =>
        (T)typeof(Bridges).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void DrawbridgesAreKnownByNameAndWorkedOnlyWhenLoweredAndFreeToUse()
    {
        // The "(Clone)" names match spawned pieces. The bare door differs both in name and in
        // having no view, and it is rejected.
        Door bridge = NewDoor("piece_drawbridge(Clone)"), door = NewDoor("wood_door(Clone)"), bare = NewDoor("piece_drawbridge", false);
        GameObject ward = null;
        try
        {
            Assert.True(Bridges.IsDrawbridge(bridge));
            Assert.False(Bridges.IsDrawbridge(door));
            Assert.False(Bridges.IsDrawbridge(bare));
            Assert.False(Bridges.IsDrawbridge(null));

            // A slab is lowered while its height is under three quarters of its longest side.
            Assert.True(Rule<bool>("Lowered", new Bounds(Vector3.zero, new Vector3(12f, 0.5f, 8f))));
            Assert.True(Rule<bool>("Lowered", new Bounds(Vector3.zero, new Vector3(3f, 2.9f, 4f))));
            Assert.False(Rule<bool>("Lowered", new Bounds(Vector3.zero, new Vector3(3f, 3f, 4f))));
            Assert.False(Rule<bool>("Lowered", new Bounds(Vector3.zero, new Vector3(8f, 12f, 0.5f))));

            Assert.True(Rule<bool>("MayUse", bridge));
            ward = new GameObject("guard_stone", typeof(PrivateArea));
            // Once a guard stone exists the bridge may not be used. Turning its guard check off
            // allows use again, and a required key item forbids it.
            Assert.False(Rule<bool>("MayUse", bridge));
            bridge.m_checkGuardStone = false;
            Assert.True(Rule<bool>("MayUse", bridge));
            bridge.m_keyItem = new GameObject("CryptKey", typeof(ItemDrop)).GetComponent<ItemDrop>();
            Assert.False(Rule<bool>("MayUse", bridge));
        }
        finally
        {
            // The key item is created inside the try, so the cleanup reads it from the bridge.
            foreach (Component made in new Component[] { bridge, door, bare, ward?.transform, bridge.m_keyItem }) { if (made != null) Object.DestroyImmediate(made.gameObject); }
        }
    }

    [Fact]
    public void GatesCountOnlyHorizontalDistanceAndCoverOnlyPiecesInside()
    {
        // Builds a private Gate by reflection centred at (100, 30, 100) with radius 16, and
        // removes it in finally because the list is static.
        var gates = (IList)typeof(BridgePass).GetField("Gates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Type kind = typeof(BridgePass).GetNestedType("Gate", BindingFlags.NonPublic);
        object gate = Activator.CreateInstance(kind);
        kind.GetField("Centre").SetValue(gate, new Vector3(100f, 30f, 100f));
        kind.GetField("Radius").SetValue(gate, 16f);
        gates.Add(gate);
        try
        {
            // The offset (10, 10) is 14.1 m across, inside the radius whatever the height.
            Assert.True(BridgePass.InGate(new Vector3(110f, 500f, 110f)));
            // Exactly 16 m away does not count as inside.
            Assert.False(BridgePass.InGate(new Vector3(116f, 30f, 100f)));
            // The extra margin widens the reach to 26 m: 25 m is inside and 30 m is not.
            Assert.True(BridgePass.InGate(new Vector3(125f, 30f, 100f), 10f));
            Assert.False(BridgePass.InGate(new Vector3(130f, 30f, 100f), 10f));

            var post = new GameObject("post", typeof(Piece));
            post.transform.position = new Vector3(104f, 33f, 100f);
            var rock = new GameObject("rock");
            rock.transform.position = post.transform.position;
            // Only a collider on a Piece inside the gate is covered. A plain rock is not, and
            // neither is the post once moved 30 m away.
            Assert.True(BridgePass.Covers(post.AddComponent<BoxCollider>()));
            Assert.False(BridgePass.Covers(rock.AddComponent<BoxCollider>()));
            post.transform.position = new Vector3(130f, 33f, 100f);
            Assert.False(BridgePass.Covers(post.GetComponent<BoxCollider>()));
            Object.DestroyImmediate(post);
            Object.DestroyImmediate(rock);
        }
        finally
        {
            gates.Remove(gate);
        }
    }

    /// <summary>
    /// Mixes fields that see ships with fields that do not: static and instance, int and LayerMask.
    /// TeachMasks is checked against these.
    /// </summary>
    private sealed class Sights
    {
        public static int s_shipMask = LayerMask.GetMask("vehicle");
        public const int c_vehicleMask = 1 << 20;
        public int m_rayMask = LayerMask.GetMask("Default", "vehicle");
        public int m_groundMask = LayerMask.GetMask("Default", "terrain");
        public LayerMask m_blockers = LayerMask.GetMask("piece", "vehicle");
        public LayerMask m_water = LayerMask.GetMask("Water");
        public int m_layers = LayerMask.GetMask("vehicle");
    }

    [Fact]
    public void TeachMasksAddsTheSpareLayerOnlyToMasksThatSeeShips()
    {
        // TeachMasks writes to the plugin log, so a logger must exist.
        Plugin.Log ??= new ManualLogSource(Plugin.Name);
        // Bit 31 is the spare layer, the same layer 31 the ghosted hull uses in the host test.
        int spare = 1 << 31, vehicle = LayerMask.GetMask("vehicle");
        var sights = new Sights();
        // With no instance, only static fields change and instance masks stay as they were.
        GhostHull.TeachMasks(null, typeof(Sights));
        Assert.Equal(vehicle | spare, Sights.s_shipMask);
        Assert.Equal(LayerMask.GetMask("Default", "vehicle"), sights.m_rayMask);

        // On an instance, only the masks that already hold the vehicle bit gain the spare bit.
        GhostHull.TeachMasks(sights, typeof(Sights));
        Assert.Equal(LayerMask.GetMask("Default", "vehicle") | spare, sights.m_rayMask);
        Assert.Equal(LayerMask.GetMask("piece", "vehicle") | spare, sights.m_blockers.value);
        Assert.Equal(LayerMask.GetMask("Default", "terrain"), sights.m_groundMask);
        Assert.Equal(LayerMask.GetMask("Water"), sights.m_water.value);
        // An int that is not named as a mask is left alone, whatever its bits.
        Assert.Equal(vehicle, sights.m_layers);
        // The static mask keeps its single spare bit after the second call.
        Assert.Equal(vehicle | spare, Sights.s_shipMask);
    }
}
