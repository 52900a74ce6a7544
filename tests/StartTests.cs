/*
 * Runs the plug-in in a host through HostRun, then reads the host's log and config file. The
 * checks are that the plug-in loads with its patches applied and writes every settings section. A
 * version-6 config must be migrated to version 7, while a version-7 config keeps the values
 * written into it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Hafvisir.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsInTheHost()
    {
        var host = new HostRun();
        string output = host.Run("wait 1");
        Assert.Contains("[Info   :Hafvisir] Hafvisir 1.0.0 loaded", output);
        // Written by the postfix on Player.Awake, so the patches are in.
        Assert.Contains("Pass-through hulls use collision layer", output);
        // Each section is matched as its bracketed header, e.g. "[Fuel: Coal]". The file is only
        // read after the run, so these headers must come from the plug-in.
        string settings = File.ReadAllText(host.Config);
        foreach (string section in new[] { "Controls", "General", "Routing", "HUD", "Fleet", "Captain", "Modules", "Developer", "Fuel: Coal", "Fuel: Eitr" })
        {
            Assert.Contains("[" + section + "]", settings);
        }
    }

    [Fact]
    public void OldSettingsAreUpgradedAndCurrentOnesKept()
    {
        var old = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(old.Config)!);
        // A version-6 file with hat size 2.5 and coal power 3. The upgrade must turn these into
        // 1.15 and 0.42 and leave the routing radius of 20 as it was.
        File.WriteAllText(old.Config, "[General]\nConfig version = 6\n[Captain]\nHat size = 2.5\n[Fuel: Coal]\nPower = 3\n[Routing]\nArrival radius = 20\n");
        old.Run("wait 1");
        string upgraded = File.ReadAllText(old.Config);
        // The \b keeps a longer number that starts with 7 from passing as version 7.
        Assert.Matches(new Regex(@"Config version = 7\b"), upgraded);
        Assert.Contains("Hat size = 1.15", upgraded);
        Assert.Contains("Power = 0.42", upgraded);
        Assert.Contains("Arrival radius = 20", upgraded);

        var current = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(current.Config)!);
        // The same values under version 7 must survive the run untouched.
        File.WriteAllText(current.Config, "[General]\nConfig version = 7\n[Captain]\nHat size = 2.5\n[Fuel: Coal]\nPower = 3\n");
        current.Run("wait 1");
        string kept = File.ReadAllText(current.Config);
        Assert.Contains("Hat size = 2.5", kept);
        Assert.Contains("Power = 3", kept);
    }
}
