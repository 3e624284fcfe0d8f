// Stand-in for the RenriMex Mod Loader's AshLoader assembly: it starts the mods it finds, runs
// their scheduled actions one tick a frame, and keeps their dev commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;

namespace RenriMex.ModLoader;

public interface IRenriMexModContext
{
    void Init(ModContext ctx);
}

public sealed class ModContext
{
    internal readonly List<(int Every, Action Run)> Scheduled = new();

    public void ScheduleEvery(int ticks, Action action) => Scheduled.Add((ticks, action));

    public void AddDevCommand(string category, string label, Action action)
        => Loader.DevCommands.Add((category, label, action));
}

public static class Loader
{
    public static readonly List<(string Category, string Label, Action Run)> DevCommands = new();
    private static readonly List<ModContext> Contexts = new();
    private static long _tick;

    /// <summary>Loads the loader's Harmony and ticks on the game's frames.</summary>
    public static void Start()
    {
        Assembly.Load("AshHarmony");
        ((SceneTree)Engine.GetMainLoop()).ProcessFrame += Tick;
        GD.Print("[RenriMex] mod loader started");
    }

    /// <summary>Creates each mod context found in the mods and calls its Init.</summary>
    public static void InitMods(IEnumerable<Assembly> mods)
    {
        foreach (var type in mods.SelectMany(a => a.GetTypes())
                     .Where(t => typeof(IRenriMexModContext).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var ctx = new ModContext();
            Contexts.Add(ctx);
            ((IRenriMexModContext)Activator.CreateInstance(type)).Init(ctx);
        }
    }

    private static void Tick()
    {
        _tick++;
        foreach (var (every, run) in Contexts.SelectMany(c => c.Scheduled))
            if (_tick % every == 0) run();
    }
}
