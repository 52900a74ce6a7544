/*
 * Runs scripted host sessions of the fleet feature and checks what they print, then calls the
 * fleet's rules directly. FleetRuns builds three worlds, each with its own harbor list and
 * settings file. It runs their command scripts on HostRun processes at the same time and keeps
 * each printed transcript. xUnit's class fixture shares one FleetRuns across every FleetTests
 * fact, so the sessions run only once and each fact parses the text with Screens and Looks. The
 * nested Rules class works on a bare in-process session instead, building ZDO records by hand and
 * resetting the shared clock and ZDO manager when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Hafvisir.Tests;

/// Three host sessions at the Captain's Table, started together and shared by the fleet's job tests.
public sealed class FleetRuns
{
    /// <summary>
    /// A format string whose {0} is the player's coin count, which decides what can be built and
    /// paid for later. Two runs pass 50 and the stops run passes 133. The stall it builds appears
    /// in later output as the Captain's Table.
    /// </summary>
    const string Setup = "until Sea chart 600; goto 700 0; give Wood 60; give Coins {0}; build HafvisirStall 700 0; ";
    /// <summary>
    /// Walks back to the stall and uses the table, with waits so its screen is up before the next
    /// click. Script steps are separated by "; ", which HostRun turns into input lines.
    /// </summary>
    const string Open = "goto 700 0; wait 2; use Captain's Table; wait 3; ";

    /// Two ships sent to one harbor: listed, renamed, planned, sent, arrived, the harbor deleted, one destroyed.
    public readonly string Voyage;
    /// <summary>
    /// The harbors.txt text read back once the voyage session has ended, so the Delete click at the
    /// end of that script can be checked.
    /// </summary>
    public readonly string VoyageHarbors;
    /// A cancelled trip, a ship that runs dry, a cursed one recovered for coins.
    public readonly string Stops;
    /// Trips stopped by a player at the rudder and a player coming aboard.
    public readonly string Crew;

    /// <summary>
    /// Prepares the three worlds, runs their scripts together on the thread pool and blocks until
    /// all are done. Each HostRun has its own temp folder, so the parallel hosts never share files.
    /// </summary>
    public FleetRuns()
    {
        // A harbor line is name, x and z separated by tabs. A curse chance of 0 keeps the voyage
        // free of curse stops, and the nets rate of 50 m per fish bounds the catch checked in
        // NetsLandFishOnTheWay.
        var voyage = Prepare("Bay\t100.0\t-200.0", "[Fleet]\nCurse chance = 0\n[Modules]\nFishing Nets metres per fish = 50\n");
        // A curse chance of 1 makes the trip certain to be cursed, and the fee settings produce
        // the Recover button price asserted later.
        var stops = Prepare("Bay\t100.0\t-200.0", "[Fleet]\nCurse chance = 1\nRecovery fee = 30\nRecovery fee per km = 10\n");
        // Two harbors, one for each crew trip: North for the first ship, West for the Longship.
        var crew = Prepare("North\t0.0\t250.0\nWest\t-200.0\t250.0", "[Fleet]\nCurse chance = 0\n");
        // The crew script splices its stows in front of Setup's first goto, so they happen at the
        // starting spot before the walk to the stall. In the stops script the coal stowed on each
        // ship is kept small so one runs dry and the cancel refund can be counted.
        Task<string>[] runs =
        {
            Task.Run(() => voyage.Run(string.Format(Setup, 50) +
                "spawn Karve 300 300; spawn VikingShip -300 300; goto 300 300; stow HafvisirBeacon 1; stow Coal 50; " +
                "goto -300 300; stow HafvisirBeacon 1; stow Coal 50; stow HafvisirNets 1; stow FishingBaitOcean 20; stow FishingBait 20; " +
                Open + "screen; click Rename; type Swift; wait 2; click Ships; wait 1; screen; " +
                "click Harbors; click Bay; click Set as Destination; wait 20; screen; click Send Ship; wait 1; " +
                "click Karve 170; click Bay; wait 20; click Send Ship; wait 1; hit Karve 50; wait 4; look; " +
                "until arrived 300; until arrived 300; wait 2; look; click Guide; screen; " +
                "click Harbors; click Bay; click Delete; wait 1; goto 100 -100; hit Karve 200; wait 3")),
            Task.Run(() => stops.Run(string.Format(Setup, 133) +
                "spawn Karve 300 300; spawn VikingShip -300 300; goto 300 300; stow HafvisirBeacon 1; stow Coal 2; stow Tar 20; " +
                "goto -300 300; stow HafvisirBeacon 1; stow Coal 5; " +
                Open + "click Karve 170; click Bay; wait 20; click Send Ship; click Bay; wait 3; click Cancel Trip; wait 0.1; screen; wait 1; look; wait 20; look; " +
                "click Bay; wait 20; click Send Ship; click Longship 701; click Bay; wait 20; click Send Ship; " +
                "until out of fuel 100; goto -300 300; hit VikingShip 50; goto 700 0; until Aegir 100; wait 2; " +
                "click Karve 170; wait 2; screen; click Recover 33; until towed 200; look; " +
                "build HafvisirStall 690 0; build HafvisirStall 680 0")),
            Task.Run(() => crew.Run(string.Format(Setup.Replace("goto 700 0; ", "stow HafvisirBeacon 1; stow Coal 30; goto 700 0; "), 50) +
                "spawn VikingShip -200 0; goto -200 0; stow HafvisirBeacon 1; stow Coal 30; " +
                Open + "click North; wait 20; click Send Ship; key Escape; wait 1; goto 0 0; helm; steer 1 0; wait 1; release; " +
                Open + "click Longship 170; click West; wait 20; click Send Ship; key Escape; wait 1; goto -200 0; wait 3")),
        };
        // If any run throws, WaitAll raises an AggregateException and the fixture fails before any
        // Result is read.
        Task.WaitAll(runs);
        Voyage = runs[0].Result;
        Stops = runs[1].Result;
        Crew = runs[2].Result;
        // Read only after the runs finish, because the host rewrites this file while its session
        // is running.
        VoyageHarbors = File.ReadAllText(Path.Combine(voyage.WorldDir, "harbors.txt"));
    }

    /// <summary>
    /// The world folder sits several levels inside the run's temp folder, so it is created first.
    /// The trailing newline ends the last harbor line, and both files are written before the host
    /// starts.
    /// </summary>
    static HostRun Prepare(string harbors, string settings)
    {
        var run = new HostRun();
        Directory.CreateDirectory(run.WorldDir);
        File.WriteAllText(Path.Combine(run.WorldDir, "harbors.txt"), harbors + "\n");
        File.WriteAllText(run.Config, settings);
        return run;
    }

    /// What each `screen` printed, in order.
    public static List<string> Screens(string output) =>
        output.Split("> screen\n").Skip(1).Select(s => s.Split("\n> ")[0]).ToList();

    /// Each `look`'s line for the ship record with that id: its position and storage.
    public static List<(Vector3 At, string Line)> Looks(string output, string id) =>
        Regex.Matches(output, @"Ship \w+ " + id + @" at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)[^\n]*").Select(m =>
            (new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 0f, float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)), m.Value)).ToList();
}

/// <summary>
/// The fixture is passed in by xUnit through the primary constructor, so every fact reads the same
/// three transcripts.
/// </summary>
public class FleetTests(FleetRuns runs) : IClassFixture<FleetRuns>
{
    /// <summary>
    /// Horizontal distance that ignores height, because harbor and berth positions are compared on
    /// the x–z plane. For example, (3, 9, 4) against the origin gives 5.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => (new Vector2(a.x - b.x, a.z - b.z)).magnitude;

    [Fact]
    public void TableListsTheShipsAndRenamesOne()
    {
        // screens[0] is the table right after opening. screens[1] comes after the rename and the
        // Ships tab, where Longship 701 now appears as Swift.
        List<string> screens = FleetRuns.Screens(runs.Voyage);
        Assert.Contains("Button: Longship 701", screens[0]);
        Assert.Contains("Button: Karve 170", screens[0]);
        Assert.Contains("Text: Anchored, ready to send", screens[0]);
        Assert.Contains("Text: 50", screens[0]);
        // The Ships tab: the renamed ship with its state, and its cargo.
        Assert.Contains("Button: Swift  /  Anchored", screens[1]);
        Assert.Contains("Button: Karve 170  /  Anchored", screens[1]);
        // Swift's cargo lines match what was stowed on the ship at -300 300: 50 coal and 20 of
        // each bait.
        Assert.Contains("Text: Cargo\nText: Swift\nText: 50\nText: 20\nText: 20", screens[1]);
    }

    [Fact]
    public void SentShipsSailUnmannedAndBerthApart()
    {
        string output = runs.Voyage;
        // screens[2] is printed after choosing Bay and waiting 20 s, while the route is planned
        // and not yet sent.
        Assert.Matches(@"Text: To Bay, \d+ m\. Press Send Ship to send it\sthere\.", FleetRuns.Screens(output)[2]);
        Assert.Contains("[TopLeft] Swift departed", output);
        Assert.Contains("[TopLeft] Karve 170 departed", output);
        // Under way: the Karve near the player loaded and sailing, the Longship far off moved on its record.
        var karve = FleetRuns.Looks(output, "1001:3");
        var swift = FleetRuns.Looks(output, "1001:4");
        Assert.Matches(@"speed [4-6]\.\d", karve[0].Line);
        Assert.Contains("(not loaded)", swift[0].Line);
        Assert.Contains("Karve 170 has arrived at Bay", output);
        // The pattern accepts 20 to 45 coal left of the 50 stowed, meaning some fuel was burned on
        // the trip.
        Assert.Matches(@"Coal x(2\d|3\d|4[0-5])\b", karve[1].Line);
        var bay = new Vector3(100f, 0f, -200f);
        // Both ships must end within 60 m of Bay at (100, -200).
        Assert.True(Flat(karve[1].At, bay) < 60f && Flat(swift[1].At, bay) < 60f, karve[1].Line + "\n" + swift[1].Line);
        Assert.True(Flat(karve[1].At, swift[1].At) > 15f, "both ships stopped in one spot");
    }

    [Fact]
    public void NetsLandFishOnTheWay()
    {
        Match arrived = Regex.Match(runs.Voyage, @"Swift has arrived at Bay with (\d+) fish in its nets");
        Assert.True(arrived.Success, "no catch announced");
        int fish = int.Parse(arrived.Groups[1].Value);
        // At 50 m of trip per fish, a catch from 1 to 14 is accepted.
        Assert.InRange(fish, 1, 14);
        // Each fish took one bait.
        Match bait = Regex.Match(FleetRuns.Looks(runs.Voyage, "1001:4")[1].Line, @"Heavy Fishing Bait x(\d+), Fishing Bait x(\d+)");
        // Forty baits were stowed (20 + 20), so the two counts left after arrival must add up to
        // 40 minus the catch.
        Assert.Equal(40 - fish, int.Parse(bait.Groups[1].Value) + int.Parse(bait.Groups[2].Value));
    }

    [Fact]
    public void GuideAndHarborsTabs()
    {
        // screens[3] is the Guide screen. Each card title must appear as a whole line, hence the
        // newline appended to it.
        string guide = FleetRuns.Screens(runs.Voyage)[3];
        foreach (string card in new[] { "Add a ship", "Send it", "Recover a stopped ship", "Fuel", "Harbors", "Aegir's Curse" })
            Assert.Contains("Text: " + card + "\n", guide);
        // Bay was chosen as the destination from the Harbors tab above, then deleted there.
        Assert.Equal("", runs.VoyageHarbors.Trim());
    }

    [Fact]
    public void UnmannedShipsTakeNoDamageButAnAnchoredOneIsLost()
    {
        // After a 50-point hit the reported health is still 100, for the sailing Karve and for the
        // stops run's Longship alike.
        Assert.Contains("Hit Karve for 50, health 100", runs.Voyage);
        Assert.Contains("Hit VikingShip for 50, health 100", runs.Stops);
        // This notice follows the 200-point hit on the Karve, which has been anchored at Bay since
        // it arrived.
        Assert.Contains("[TopLeft] Karve 170 was lost with its beacon", runs.Voyage);
    }

    [Fact]
    public void CancelStopsTheShipAndRefundsTheFuelNotSailed()
    {
        Assert.Contains("[TopLeft] Karve 170 stopped: cancelled at the Captain's Table", runs.Stops);
        // Stopped where it was, it can be sent on at once to the destination chosen while it sailed.
        Assert.Contains("Button: Send Ship\n", FleetRuns.Screens(runs.Stops)[0]);
        // Index 0 is the look 1 s after the cancel, and index 1 is the look 20 s later.
        var karve = FleetRuns.Looks(runs.Stops, "1001:3");
        // Two coal then ten tar were charged; about 15 m sailed used the first coal only.
        Assert.Contains("Coal x1", karve[0].Line);
        Assert.Contains("Tar x20", karve[0].Line);
        // Its sail is furled: it slows rather than sailing on.
        Assert.Matches(@"speed [0-2]\.\d", karve[1].Line);
    }

    [Fact]
    public void ShipRunsDryThenTheCursedOneIsRecoveredForCoins()
    {
        string output = runs.Stops;
        Assert.Contains("[TopLeft] Longship 701 ran out of fuel and stopped", output);
        Assert.Contains("[Center] Aegir's Curse", output);
        Assert.Contains("[TopLeft] Karve 170 was stopped by Aegir's Curse", output);
        // 30 coins and 10 a km, rounded up, for about 260 m towed.
        Assert.Contains("Button: Recover 33", output);
        Assert.Contains("Recovery started for Karve 170", output);
        Assert.Contains("[TopLeft] Karve 170 was towed back", output);
        var karve = FleetRuns.Looks(output, "1001:3");
        // karve[1] is where the cancelled ship rested, which is where its next trip began.
        // karve[2] is the look after the tow, and it must lie within 10 m of that spot.
        Assert.True(Flat(karve[2].At, karve[1].At) < 10f, "not towed back to where the trip began: " + karve[2].Line);
        // 133 coins less the table and the fee leave one more table's 50.
        Assert.Contains("Built Captain's Table at (690, 0)", output);
        Assert.Contains("Missing requirements: 50 Coins", output);
    }

    [Fact]
    public void PlayerAtTheRudderOrAboardStopsTheTrip()
    {
        // Both stops come from the crew run: the helm and steer at 0 0 for the first ship, and the
        // walk to -200 0 for the second.
        Assert.Contains("[TopLeft] Longship 712 stopped: a player took the rudder", runs.Crew);
        Assert.Contains("[TopLeft] Longship 170 stopped: a player came aboard", runs.Crew);
    }

    /// The fleet's rules called directly, on records of a bare session (world time is Time.time).
    [Collection("Fleet rules")]
    public sealed class Rules : IDisposable
    {
        /// <summary>
        /// The session object carries the network components. _notices collects every text sent
        /// through the Hafvisir_Notice RPC, so Order can return what the service told the sender.
        /// </summary>
        readonly GameObject _session = new("Session");
        readonly List<string> _notices = new();

        /// <summary>
        /// The handler is registered after the components are added, because it relies on
        /// ZRoutedRpc.instance being available then.
        /// </summary>
        public Rules()
        {
            _session.AddComponent<ZNet>();
            _session.AddComponent<ZNetScene>();
            ZRoutedRpc.instance.Register<string>("Hafvisir_Notice", (sender, text) => _notices.Add(text));
        }

        /// <summary>
        /// Resets the shared statics so the next fact starts with a fresh ZDO manager and a clock
        /// at zero.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(_session);
            ZDOMan.instance = null;
            Time.time = 0f;
        }

        /// <summary>
        /// Takes a flat list of alternating x and z values: even positions are x, odd positions are
        /// z. For example, Route(0, 0, 0, 300, 100, 300) gives X {0, 0, 100} and Z {0, 300, 300}.
        /// </summary>
        static Nav.Route Route(params float[] xz) =>
            new(xz.Where((_, i) => i % 2 == 0).ToList(), xz.Where((_, i) => i % 2 == 1).ToList());

        /// <summary>
        /// The departure time is stored as whole milliseconds, so departed 70 is stored as 70000. A
        /// null route leaves the route key unset.
        /// </summary>
        static ZDO Voyage(VoyageState state, Nav.Route route, float departed, float speed, float stopAt)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            if (route != null) zdo.Set(Fleet.RouteKey, Fleet.Encode(route));
            zdo.Set(Fleet.DepartKey, (long)(departed * 1000f));
            zdo.Set(Fleet.SpeedKey, speed);
            zdo.Set(Fleet.StopAtKey, stopAt);
            zdo.Set(Fleet.StateKey, (int)state);
            return zdo;
        }

        [Fact]
        public void TravelledAndSampleFollowTheClock()
        {
            // Legs of 300 m north then 100 m east, 400 m in total, departing at 70 s at 5 m/s and
            // stopping at 350 m. At 60 s the trip has not started yet, so 0 m has been travelled.
            ZDO zdo = Voyage(VoyageState.Underway, Route(0, 0, 0, 300, 100, 300), 70f, 5f, 350f);
            Time.time = 60f;
            Assert.Equal(0f, Fleet.Travelled(zdo));
            Time.time = 100f;
            // (100 − 70) × 5 = 150 m, which is halfway up the first leg, heading north.
            Assert.Equal(150f, Fleet.Travelled(zdo), 2);
            Assert.True(Fleet.Sample(zdo, out Vector3 at, out Vector3 heading, out bool done));
            Assert.Equal(new Vector3(0f, 0f, 150f), at);
            Assert.Equal(Vector3.forward, heading);
            Assert.False(done);
            // Held at the stop, short of the end; then at the very end it looks back along the last leg.
            Time.time = 200f;
            // (200 − 70) × 5 = 650 m, capped at the 350 m stop, which is 50 m along the east leg.
            Assert.Equal(350f, Fleet.Travelled(zdo));
            Assert.True(Fleet.Sample(zdo, out at, out _, out done) && done);
            Assert.Equal(new Vector3(50f, 0f, 300f), at);
            // Moving the stop to 400 m puts it at the route's very end, where the heading is that
            // of the last leg.
            zdo.Set(Fleet.StopAtKey, 400f);
            Fleet.Sample(zdo, out at, out heading, out _);
            Assert.Equal(new Vector3(100f, 0f, 300f), at);
            Assert.Equal(Vector3.right, heading);
            // A stopped ship stays where it stopped, whatever the clock.
            zdo.Set(Fleet.StateKey, (int)VoyageState.Adrift);
            // Adrift returns the stop distance, 400 m, even though the clock would now give 650 m.
            Assert.Equal(400f, Fleet.Travelled(zdo));
            // A record without a route gives no position, so Sample returns false.
            Assert.False(Fleet.Sample(Voyage(VoyageState.Underway, null, 0f, 5f, 10f), out _, out _, out _));
        }

        [Fact]
        public void CoursesSliceAndTravelAsBytes()
        {
            Nav.Route course = Route(0, 0, 0, 100, 100, 100);
            // The course runs (0,0) → (0,100) → (100,100). Cutting it from 50 m to 150 m gives
            // (0,50), (0,100), (50,100), which is 100 m long.
            Nav.Route part = Fleet.Slice(course, 50f, 150f, false);
            Assert.Equal(new float[] { 0, 0, 50 }, part.X);
            Assert.Equal(new float[] { 50, 100, 100 }, part.Z);
            Assert.Equal(100f, part.Length);
            // The reversed cut from 0 m to 100 m runs from (0,100) back to the start.
            Nav.Route back = Fleet.Slice(course, 0f, 100f, true);
            Assert.Equal(new float[] { 0, 0 }, back.X);
            Assert.Equal(new float[] { 100, 0 }, back.Z);

            byte[] bytes = Fleet.Encode(course);
            // 3 points × 2 floats × 4 bytes = 24 bytes.
            Assert.Equal(24, bytes.Length);
            // Five extra trailing bytes still decode to the same points.
            Nav.Route copy = Fleet.Decode(bytes.Concat(new byte[5]).ToArray());
            Assert.Equal(course.X, copy.X);
            Assert.Equal(course.Z, copy.Z);
            // Fifteen bytes is not a whole number of points and decodes to null, as does null
            // input.
            Assert.Null(Fleet.Decode(bytes.Take(15).ToArray()));
            Assert.Null(Fleet.Decode(null));
        }

        [Fact]
        public void BerthsKeepClearOfShipsAndLand()
        {
            // A 64 × 64 grid of 4 m cells with every cell's clearance set to 50, so all of it
            // counts as water.
            var grid = new Nav.NavGrid(64, 4f);
            Array.Fill(grid.Clear, (byte)50);
            var centre = new Vector3(10f, 0f, 10f);
            var taken = new List<KeyValuePair<Vector3, float>>();
            Assert.True(Flat(Fleet.Berth(grid, centre, 30f, 10f, taken), centre) < 3f);
            // A ship at the centre: the berth keeps both hulls and two metres apart.
            taken.Add(new(centre, 10f));
            Vector3 berth = Fleet.Berth(grid, centre, 30f, 10f, taken);
            // With ship and berth radius both 10 plus the 2 m gap, a berth needs at least 22 m
            // from the centre, and the 30 m search radius allows that.
            Assert.InRange(Flat(berth, centre), 22f, 30f);
            // With no room anywhere, the spot farthest from the ship is taken.
            berth = Fleet.Berth(grid, centre, 12f, 10f, taken);
            // A 12 m search cannot reach 22 m, so the berth falls at the search edge, between 10
            // and 12 m.
            Assert.InRange(Flat(berth, centre), 10f, 12f);
            // Land (too little clearance) is never a berth; with none clear the centre is given back.
            for (int i = 0; i < grid.Clear.Length; i++) if (grid.CellX(i % 64) < 12f) grid.Clear[i] = 3;
            Assert.True(Fleet.Berth(grid, centre, 30f, 10f, new()).x > 12f);
            Array.Fill(grid.Clear, (byte)0);
            Assert.Equal(centre, Fleet.Berth(grid, centre, 30f, 10f, new()));
        }

        /// <summary>
        /// Builds the packet as command number, record id, then any extra arguments, and clears old
        /// notices. It hands Handle a fresh package built from the bytes so reading starts at the
        /// beginning, then returns the notices joined with "|".
        /// </summary>
        string Order(FleetCommand command, ZDO zdo, Action<ZPackage> args = null)
        {
            var pkg = new ZPackage();
            pkg.Write((int)command);
            pkg.Write(zdo.m_uid);
            args?.Invoke(pkg);
            _notices.Clear();
            FleetService.Handle(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
            return string.Join("|", _notices);
        }

        [Fact]
        public void DispatchAndRescueRefuseWhatTheyCannotDo()
        {
            // Known and Players are private statics reached by reflection. Whatever the fact adds
            // to them is removed in finally, because they outlive the fact.
            var known = (Dictionary<ZDOID, KeyValuePair<string, Vector3>>)typeof(FleetService)
                .GetField("Known", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var players = (List<Vector3>)typeof(FleetService).GetField("Players", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Nav.Route course = Route(0, 0, 0, 300);
            ZDO ship = Voyage(VoyageState.Underway, course, 0f, 5f, 300f);
            // Dispatch arguments are the harbor name followed by the encoded route.
            Action<ZPackage> to(Nav.Route route) => pkg => { pkg.Write("Bay"); pkg.Write(Fleet.Encode(route)); };

            // The ship is not in Known yet, so it counts as gone.
            Assert.Equal("That ship is gone", Order(FleetCommand.Dispatch, ship, to(course)));
            known[ship.m_uid] = new("Drakkar", Vector3.zero);
            try
            {
                Assert.Equal("That ship is already sailing", Order(FleetCommand.Dispatch, ship, to(course)));
                Assert.Equal("That ship does not need recovery", Order(FleetCommand.Rescue, ship, pkg => pkg.Write(true)));
                ship.Set(Fleet.StateKey, (int)VoyageState.Cursed);
                Assert.Equal("That ship must be recovered first", Order(FleetCommand.Dispatch, ship, to(course)));
                Assert.Equal("That ship is not sailing", Order(FleetCommand.Cancel, ship));
                ship.Set(Fleet.StateKey, (int)VoyageState.None);
                // A 7 m route ends about where the ship already is, so dispatch is refused.
                Assert.Equal("That ship is already there", Order(FleetCommand.Dispatch, ship, to(Route(0, 0, 0, 7))));
                // A player position close to the ship's record at the origin counts as aboard,
                // both for dispatch and for rescue.
                players.Add(new Vector3(1f, 1f, 2f));
                Assert.Equal("A player is aboard that ship", Order(FleetCommand.Dispatch, ship, to(course)));
                ship.Set(Fleet.StateKey, (int)VoyageState.Adrift);
                Assert.Equal("A player is aboard that ship", Order(FleetCommand.Rescue, ship, pkg => pkg.Write(true)));
                players.Clear();
                // Four bytes cannot hold a point, so the stored course cannot be decoded.
                ship.Set(Fleet.RouteKey, new byte[4]);
                ship.Set(Fleet.DepartKey, 5L);
                Assert.Equal("Its course is lost", Order(FleetCommand.Rescue, ship, pkg => pkg.Write(true)));
            }
            finally
            {
                known.Remove(ship.m_uid);
                players.Clear();
            }
        }
    }
}

/// <summary>
/// Facts in this collection never run alongside other tests, because they replace the shared ZDO
/// manager and the clock.
/// </summary>
[CollectionDefinition("Fleet rules", DisableParallelization = true)]
public class FleetRulesCollection;
