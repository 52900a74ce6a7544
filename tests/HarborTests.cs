using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Hafvisir.Tests;

public class HarborTests
{
    /// The host's output split at each `screen`, so each part is what one screen showed.
    static string[] Screens(string output) => output.Split("> screen").Skip(1).ToArray();

    static string Harbors(HostRun host) => File.ReadAllText(Path.Combine(host.WorldDir, "harbors.txt"));

    [Fact]
    public void SavedHarborIsListedMappedAndBackAfterRestart()
    {
        var host = new HostRun();
        string[] s = Screens(host.Run("until Sea chart 600; key N; helm; wait 0.5; click Save Harbor Here; screen; type Home; wait 0.5; screen; "
            + "click Harbors; wait 0.5; screen; restart; until Sea chart 600; key N; wait 0.5; screen"));
        Assert.Contains("None saved yet", s[0]);
        Assert.Contains("Text: Harbor name", s[0]);
        // In the column's list, and as the label of its marker on the map.
        Assert.Contains("Saved: 1", s[1]);
        Assert.DoesNotContain("None saved yet", s[1]);
        Assert.Contains("Button: Home", s[1]);
        Assert.Contains("Text: Home", s[1]);
        Assert.Contains("Button: Home", s[2]);
        Assert.Contains("Button: Delete Harbor", s[2]);
        Assert.Equal("Home\t0.0\t0.0", Harbors(host).Trim());
        Assert.Contains("Saved: 1", s[3]);
        Assert.Contains("Button: Home", s[3]);
    }

    [Fact]
    public void HarborIsChosenFromColumnAndTabAndDeletedWithItsCourse()
    {
        var host = new HostRun();
        // Two harbors at the longship, then the chart reopened from a karve 300 m south of them.
        string[] s = Screens(host.Run("until Sea chart 600; key N; helm; wait 0.5; click Save Harbor Here; type Home; click Save Harbor Here; type Away; "
            + "key N; spawn Karve 0 -300; goto 0 -300; helm; key N; wait 0.5; click Home; wait 5; screen; click Cancel Route; "
            // Selecting on the Harbors tab centres the map on the harbor: a click at the centre lands there.
            + "click Harbors; click Home; click Chart; click Map 0 0; wait 5; screen; click Cancel Route; "
            + "click Harbors; click Home; wait 0.3; click Set as Destination; wait 5; screen; "
            + "click Harbors; click Away; wait 0.3; click Delete Harbor; click Chart; wait 0.5; screen; "
            + "click Harbors; click Home; wait 0.3; click Delete Harbor; wait 0.5; screen; click Chart; wait 0.5; screen"));
        Assert.Matches(Near300("Home"), s[0]);
        Assert.Matches(Near300("Marked spot"), s[1]);
        // Back on the Chart tab, with the course to the harbor.
        Assert.Contains("Text: Route", s[2]);
        Assert.Matches(Near300("Home"), s[2]);
        // Deleting another harbor keeps the course; deleting its own clears it.
        Assert.Contains("Text: DestinationHome", s[3]);
        Assert.DoesNotContain("Button: Away", s[3]);
        Assert.Contains("Saved: 0", s[4]);
        Assert.DoesNotContain("Button: Home", s[4]);
        Assert.Contains("No route set", s[5]);
        Assert.Contains("None saved yet", s[5]);
        Assert.Equal("", Harbors(host).Trim());
    }

    /// The readout of a course to a place about 300 m off (the karve drifts a little while it waits).
    static Regex Near300(string place) => new("Text: Destination" + place + @" \| Distance(29\d|30\d) m");

    [Fact]
    public void MoreHarborsThanRowsScrollWithTheWheel()
    {
        var host = new HostRun();
        string names = "ABCDEFGHIJKLMNOP";
        string saves = string.Concat(names.Select(n => "click Save Harbor Here; type " + n + "; "));
        string[] s = Screens(host.Run("until Sea chart 600; key N; helm; wait 0.5; " + saves + "wait 0.5; screen; scroll List -1; wait 0.5; screen; "
            + "scroll List 1; scroll List 1; wait 0.5; screen; "
            + "click Harbors; wait 0.5; screen; scroll List -1; scroll List -1; scroll List -1; wait 0.5; screen; "
            + "click P; wait 0.3; click Set as Destination; wait 5; screen"));
        // The column shows three rows; a wheel step down moves one row, steps up stop at the top.
        Assert.Equal("ABC", Rows(s[0], names));
        Assert.Equal("BCD", Rows(s[1], names));
        Assert.Equal("ABC", Rows(s[2], names));
        // The Harbors tab shows fourteen rows and stops at the end; a row picked after scrolling is its own harbor.
        Assert.Equal("ABCDEFGHIJKLMN", Rows(s[3], names));
        Assert.Equal("CDEFGHIJKLMNOP", Rows(s[4], names));
        Assert.Contains("Text: DestinationP |", s[5]);
    }

    static string Rows(string screen, string names) =>
        string.Concat(screen.Split('\n').Select(l => l.Trim()).Where(l => l.Length == 9 && l.StartsWith("Button: ") && names.Contains(l[8])).Select(l => l[8]));

    [Fact]
    public void BlankNamesShallowWaterAndBadLinesSaveNothing()
    {
        var host = new HostRun();
        Directory.CreateDirectory(host.WorldDir);
        File.WriteAllText(Path.Combine(host.WorldDir, "harbors.txt"), "North\t10.5\t-20.0\nno tabs here\nMid\tx\t5\nToo\t1\t2\t3\nSouth\t0\t-100\n");
        string[] s = Screens(host.Run("until Sea chart 600; key N; helm; wait 0.5; screen; click Save Harbor Here; type; click Save Harbor Here; type    ; wait 0.5; screen; "
            + "key N; spawn Karve 0 400; goto 0 400; helm; key N; wait 0.5; click Save Harbor Here; wait 0.5; screen"));
        // Only the two good lines load.
        Assert.Contains("Saved: 2", s[0]);
        Assert.Contains("Button: North", s[0]);
        Assert.Contains("Button: South", s[0]);
        Assert.DoesNotContain("Button: Mid", s[0]);
        Assert.Contains("Saved: 2", s[1]);
        // The shoal is refused before any prompt opens.
        Assert.Contains("Text: This water is too shallow to save as a harbor", s[2]);
        Assert.DoesNotContain("Text: Harbor name", s[2]);
        Assert.Contains("Saved: 2", s[2]);
    }

    [Fact]
    public void ContainingFindsTheNearestHarborWithinTheClampedRadius()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("hafvisir").FullName, "radius.cfg");
        Plugin.HarborRadius = new ConfigFile(file, false).Bind("Fleet", "Harbor radius", 60f, "");
        HarborBook.All.Clear();
        var a = new Harbor { Name = "A", Position = Vector3.zero };
        var b = new Harbor { Name = "B", Position = new Vector3(100f, 0f, 0f) };
        HarborBook.All.Add(a);
        HarborBook.All.Add(b);
        try
        {
            // The edge counts, height does not, and the nearer of two wins.
            Assert.Same(a, HarborBook.Containing(new Vector3(0f, 0f, 60f)));
            Assert.Null(HarborBook.Containing(new Vector3(0f, 0f, 60.5f)));
            Assert.Same(a, HarborBook.Containing(new Vector3(0f, 500f, 30f)));
            Assert.Same(b, HarborBook.Containing(new Vector3(55f, 0f, 0f)));
            // The setting is held between 15 and 300 m.
            Plugin.HarborRadius.Value = 5f;
            Assert.Same(a, HarborBook.Containing(new Vector3(0f, 0f, 14f)));
            Assert.Null(HarborBook.Containing(new Vector3(0f, 0f, 16f)));
            Plugin.HarborRadius.Value = 1000f;
            Assert.Same(a, HarborBook.Containing(new Vector3(0f, 0f, 299f)));
            Assert.Null(HarborBook.Containing(new Vector3(0f, 0f, 310f)));
        }
        finally
        {
            HarborBook.All.Clear();
        }
    }
}
