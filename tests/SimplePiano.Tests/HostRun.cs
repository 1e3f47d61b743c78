using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Starts the host (stubs/Host) as the game would start the plug-in, each run its own process and so
// its own world, types the commands (then quit) and returns everything it printed.
static class HostRun
{
    // A new config folder, with the plug-in's .cfg when settings are given
    public static string Config(string cfg = null)
    {
        string dir = Directory.CreateTempSubdirectory("piano-").FullName;
        if (cfg != null) File.WriteAllText(Path.Combine(dir, "brametia.SimplePiano.cfg"), cfg);
        return dir;
    }

    public static string SongFolder(string config) => Directory.CreateDirectory(Path.Combine(config, "SimplePiano", "Songs")).FullName;

    public static string Run(string options, params string[] commands) => RunIn(Config(), options, commands);

    public static string RunIn(string config, string options, params string[] commands)
    {
        ProcessStartInfo start = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(config);
        foreach (string option in options.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(option);
        using Process host = Process.Start(start)!;
        host.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    // What the n-th typed `command` printed, up to the next command
    public static string After(string output, string command, int n = 0)
    {
        string[] lines = output.Split('\n');
        int at = -1;
        for (int seen = -1; seen < n; seen++) at = Array.IndexOf(lines, "> " + command, at + 1);
        Assert.True(at >= 0, "not typed: " + command);
        return string.Join("\n", lines.Skip(at + 1).TakeWhile(l => !l.StartsWith("> ") && !l.StartsWith("[Host] quit")));
    }
}
