/*
 * Launches Host.dll from the test assembly's folder as a dotnet child process inside a fresh temp
 * folder. It feeds the script on standard input and returns standard output followed by standard
 * error. Config and WorldDir point inside that folder, so tests write settings before Run and read
 * saved files after it.
 */
using System.Diagnostics;
using System.IO;

namespace Hafvisir.Tests;

/// Starts the host as the README does, in a folder of its own, types the commands and gives back what it printed.
internal sealed class HostRun
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("hafvisir").FullName;
    public string Config => Path.Combine(Dir, "BepInEx", "config", "melveza.hafvisir.cfg");
    public string WorldDir => Path.Combine(Dir, "BepInEx", "config", "Hafvisir", "Testbay_1234");

    public string Run(string commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(Path.GetDirectoryName(typeof(HostRun).Assembly.Location)!, "Host.dll"))
        {
            WorkingDirectory = Dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var host = Process.Start(start)!;
        // Standard error is drained asynchronously so that neither pipe can fill and stall the
        // host while the other is read.
        var error = host.StandardError.ReadToEndAsync();
        // A final quit line, then closing input, lets the host finish so ReadToEnd can return.
        host.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output + error.Result;
    }

    public static string Once(string commands) => new HostRun().Run(commands);
}
