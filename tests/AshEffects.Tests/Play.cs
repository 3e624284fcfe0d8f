using System;
using System.IO;
using System.Linq;
using Ascent;
using Godot;
using Xunit;

// The game, the mod's counts and its Harmony patches are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshEffects.Tests;

/// <summary>The game stand-in, started once with the loader as its program starts it; each test
/// takes a new map and gives its commands as the player does.</summary>
internal static class Play
{
    public static readonly string Log = Path.Combine(Path.GetTempPath(), "renrimex_effects.log");
    public static readonly string CommandFile = Path.Combine(Path.GetTempPath(), "renrimex_effects.txt");
    public static readonly Game Game = new(loader: true);
    public static readonly string Started;

    static Play()
    {
        File.Delete(Log);
        File.Delete(CommandFile);
        Started = Capture(Game.Start);
    }

    public static string Capture(Action act)
    {
        var was = Console.Out;
        var into = new StringWriter();
        Console.SetOut(into);
        try { act(); }
        finally { Console.SetOut(was); }
        return into.ToString();
    }

    /// <summary>A new running map, then the typed commands; what they printed.</summary>
    public static string Fresh(params string[] commands)
    {
        Game.Command("resume");
        Game.NewMap();
        Game.Frame();
        return Run(commands);
    }

    public static string Run(params string[] commands) => Capture(() =>
    {
        foreach (var c in commands) Game.Command(c);
    });

    /// <summary>What the log gained while the action ran.</summary>
    public static string Logged(Action act)
    {
        var from = File.ReadAllText(Log).Length;
        act();
        return File.ReadAllText(Log)[from..];
    }

    /// <summary>Lines written to the command file, then frames to its next poll; what was logged.</summary>
    public static string Order(params string[] lines) => Logged(() =>
    {
        File.WriteAllLines(CommandFile, lines);
        Game.Frames(10);
    });

    /// <summary>The effects' roots on the map, oldest first; Godot renames each beside another "AshEffect".</summary>
    public static Node3D[] Roots => Under<Node3D>(Game.Map.RenderNode)
        .Where(n => n.Name == "AshEffect" || n.Name.StartsWith("@Node3D@")).ToArray();

    public static T[] Under<T>(Node n) => n.GetChildren().OfType<T>().ToArray();

    public static T Named<T>(string name) where T : Node => Under<T>(Game.Map.RenderNode).Single(n => n.Name == name);

    public static bool Emitting(Node root) => Under<GpuParticles3D>(root).All(g => g.Emitting);
}
