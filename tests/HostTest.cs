using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// The mod, the engine stand-in and the menu hold static state: one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the example host with its commands, from default settings, and reads what it prints.
public abstract class HostTest : IDisposable
{
    protected const string Menu = "menu Ultimate Ragdoll";
    protected static readonly string SettingsFile = Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _out = new StringWriter();
    protected ExampleHost Host;

    protected HostTest()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        Console.SetOut(_out);
        Host = new ExampleHost();
    }

    protected string Output => _out.ToString();

    protected void Run(params string[] lines)
    {
        foreach (string line in lines) Host.Execute(line);
    }

    // Runs past the 3 s grace that follows the level load.
    protected void PastGrace() => Run("frames 160");

    protected Dictionary<string, string> Status()
    {
        Run("status");
        string line = Output.TrimEnd().Split('\n').Last();
        return line.Split(' ').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1].Trim());
    }

    protected bool Ragdolled => Status()["ragdolled"] == "True";
    protected float Number(string name) => float.Parse(Status()[name].Split('/')[0], CultureInfo.InvariantCulture);
    protected float[] Vector(string name) => Status()[name].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(_console);
    }
}
