using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Hafvisir.Tests;

public class HelmTests
{
    // A click 220 units above the chart's centre is 798 m north of the longship at the default zoom.
    const string Plot = "until Sea chart 600; key N; click Map 0 220; wait 30; ";
    const float DestZ = 220f * 0.08f * 2048f * 12f / 542f;

    /// The host's output split at each `screen`, so each part is what one screen showed.
    static string[] Screens(string output) => output.Split("> screen").Skip(1).ToArray();

    /// The centre messages in the order they came.
    static string[] Centers(string output) =>
        output.Split('\n').Where(l => l.StartsWith("[Center] ")).Select(l => l.Substring(9).Trim()).ToArray();

    static float Num(string text, string pattern) =>
        float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    /// The longship's position, speed and coal from the last `look`.
    static (float x, float z, float speed, int coal) Ship(string output)
    {
        Match m = Regex.Matches(output, @"Ship VikingShip \S+ at \(([-\d.]+), [-\d.]+, ([-\d.]+)\) heading \d+ speed ([\d.]+) storage: (.*)").Last();
        Match coal = Regex.Match(m.Groups[4].Value, @"Coal x(\d+)");
        return (Num(m.Groups[1].Value, "(.+)"), Num(m.Groups[2].Value, "(.+)"), Num(m.Groups[3].Value, "(.+)"),
                coal.Success ? int.Parse(coal.Groups[1].Value) : 0);
    }

    static float Distance(string screen) => Num(screen, @"Distance(\d+) m");

    [Fact]
    public void ChartOpensAboardAndClosesWithEscapeOrItsKey()
    {
        string[] s = Screens(HostRun.Once("until Sea chart 600; goto 800 0; key N; screen; goto 0 0; "
            + "key N; key Tab; wait 0.1; screen; key Escape; screen; key N; click Guide; screen; key N; screen"));
        Assert.DoesNotContain("Button: Chart", s[0]);
        Assert.Contains("Text: Board a ship to use the chart", s[0]);
        // Tab would open the inventory, which closes the chart: the chart answers StoreGui.IsVisible, so no input reaches it.
        foreach (string line in new[] { "Text: Hafvisir", "Button: Chart", "Button: Harbors", "Button: Guide",
            "Text: No route set. Click the chart or a harbor to choose a destination.", "Text: Coal", "Text: Surtling Core",
            "Text: Tar", "Text: Refined Eitr", "Button: Engage Hafvisir (disabled)", "Button: Cancel Route (disabled)", "Button: Save Harbor Here" })
        {
            Assert.Contains(line, s[1]);
        }
        Assert.DoesNotContain("Button: Chart", s[2]);
        // Each fuel's speed in knots, how long an item lasts and how many a kilometre takes.
        Assert.Contains("Text: Coal13 kn5 s30.8", s[3]);
        Assert.Contains("Text: Surtling Core18 kn18 s6.0", s[3]);
        Assert.Contains("Text: Tar23 kn6 s14.9", s[3]);
        Assert.Contains("Text: Refined Eitr33 kn6 s10.0", s[3]);
        Assert.DoesNotContain("Button: Chart", s[4]);
    }

    [Fact]
    public void ClickOnOpenWaterPlansACourse()
    {
        string[] s = Screens(HostRun.Once("until Sea chart 600; key N; click Map 0 220; screen; wait 30; screen"));
        Assert.Contains("Text: Calculating route...", s[0]);
        float metres = Distance(s[1]);
        Assert.InRange(metres, DestZ, DestZ + 60f);
        // 798 m or so at the 6.5 m/s of coal, the fuel planned on with an empty hold.
        Assert.Contains("Text: DestinationMarked spot | Distance" + metres + " m | Travel time2 min | HafvisirOff", s[1]);
        // Needed, then aboard: an item of coal lasts 6.5 m/s x 5 s, one of tar 12 m/s x 5.6 s.
        Assert.Contains("Text: Coal\nText: " + Math.Ceiling(metres / 32.5f) + "\nText: 0\n", s[1]);
        Assert.Contains("Text: Tar\nText: " + Math.Ceiling(metres / 67.2f) + "\nText: 0\n", s[1]);
        Assert.True(Num(s[1], @"Course \(RouteLine\): (\d+) vertices") > 0);
        Assert.Contains("Button: Cancel Route\n", s[1]);
    }

    [Fact]
    public void EngagedHelmSailsTheCourseBurningCoalAndArrives()
    {
        string output = HostRun.Once(Plot + "key N; helm; stow Coal 50; key H; wait 20; look; until Arrived 400; wait 10; look");
        Assert.Contains("[Center] Hafvisir engaged", output);
        var underway = Ship(output.Substring(0, output.IndexOf("> until Arrived")));
        Assert.True(underway.z > 60f && underway.speed > 4f);
        Assert.InRange(underway.coal, 44, 47);
        Assert.Contains("[Center] Arrived at destination", output);
        var stopped = Ship(output);
        Assert.Equal(0f, stopped.speed);
        Assert.True(Math.Sqrt(stopped.x * stopped.x + (stopped.z - DestZ) * (stopped.z - DestZ)) <= 14.0);
        Assert.InRange(stopped.coal, 20, 30);
    }

    [Fact]
    public void ReadoutShowsWhileEngagedOrPausedAndGoesWithThePilot()
    {
        string output = HostRun.Once(Plot + "key N; wait 2; screen; helm; stow Coal 10; key H; wait 5; screen; key H; wait 2; screen; "
            + "key N; click Cancel Route; key N; wait 2; screen; key N; click Map 0 220; wait 30; key N; key H; wait 5; key N; click Map 220 0; key N; wait 10; screen; look");
        string[] s = Screens(output);
        Assert.DoesNotContain("Hafvisir:", s[0]);
        Assert.Matches(@"Text: Hafvisir: sailing — \d+ m left", s[1]);
        Assert.Matches(@"Text: Hafvisir: paused — \d+ m left", s[2]);
        Assert.DoesNotContain("Hafvisir:", s[3]);
        // A new destination with no sea route drops the course while sailing, and the ship is brought to rest.
        Assert.Contains("[Center] No sailable water near that spot", output);
        Assert.DoesNotContain("Hafvisir:", s[4]);
        Assert.Equal(0f, Ship(output).speed);
    }

    [Fact]
    public void ChartRefusesLandAndItsViewPansZoomsAndCancels()
    {
        string[] s = Screens(HostRun.Once("until Sea chart 600; key N; click Map 220 0; wait 30; screen; click Map 0 220; wait 30; screen; "
            + "drag Map 100 0; click Map 0 220; wait 30; screen; scroll Map 1; click Map 0 220; wait 30; screen; click Cancel Route; wait 1; screen"));
        // The middle of the island at (800, 0).
        Assert.Contains("Text: No sailable water near that spot.", s[0]);
        Assert.Contains("Button: Cancel Route (disabled)", s[0]);
        Assert.InRange(Distance(s[1]), DestZ, DestZ + 60f);
        // Dragged 100 units right, the chart shows 363 m further west; a wheel step in shows 0.8 as much.
        float west = 100f * DestZ / 220f;
        Assert.InRange(Distance(s[2]), Math.Sqrt(west * west + DestZ * DestZ) - 5, Math.Sqrt(west * west + DestZ * DestZ) + 15);
        Assert.InRange(Distance(s[3]), Math.Sqrt(west * west + 0.64 * DestZ * DestZ) - 5, Math.Sqrt(west * west + 0.64 * DestZ * DestZ) + 15);
        Assert.Contains("Text: No route set.", s[4]);
        Assert.Contains("Course (RouteLine): 0 vertices", s[4]);
        Assert.Contains("Button: Cancel Route (disabled)", s[4]);
    }

    [Fact]
    public void HelmRefusesAndPausesForEachReason()
    {
        string output = HostRun.Once("until Sea chart 600; helm; key H; key N; click Map 0 220; key Escape; key H; wait 30; release; key H; "
            + "helm; key H; stow Coal 2; key H; wait 2; key H; wait 5; look; key H; steer 1 0; key H; until out of fuel 60; key H; "
            + "stow Coal 5; key H; release; wait 1; goto 200 -200; wait 1");
        Assert.Equal(new[]
        {
            "No route set. Open the chart and click a destination.",
            "The route is still being calculated",
            "Hold the rudder to engage or pause Hafvisir",
            "No fuel in the ship's storage",
            "Hafvisir engaged", "Hafvisir paused",
            "Hafvisir engaged", "Hafvisir paused: manual steering",
            "Hafvisir engaged", "Hafvisir paused: out of fuel",
            "No fuel in the ship's storage",
            "Hafvisir engaged", "Hafvisir paused: no one aboard",
        }, Centers(output));
        // Paused by its key, the ship comes to rest.
        Assert.Equal(0f, Ship(output).speed);
    }

    [Fact]
    public void CourseIsPlannedOnTheTopLeftFuelAboard()
    {
        // 943 m south: 1 min at the 12 m/s of tar, the first of the fuels aboard.
        string screen = Screens(HostRun.Once("until Sea chart 600; key N; click Map 0 -260; wait 30; stow Tar 5; stow SurtlingCore 3; wait 1; screen"))[0];
        Assert.Contains("Travel time1 min", screen);
        Assert.Contains("Text: Tar\nText: " + Math.Ceiling(Distance(screen) / 67.2f) + "\nText: 5\n", screen);
    }
}
