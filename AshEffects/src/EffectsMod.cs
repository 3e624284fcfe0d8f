using System.Linq;
using System.Reflection;
using Ascent.Worlds;
using RenriMex.ModLoader;
using Dec;
using Godot;
using HarmonyLib;

namespace AshEffects;

/// <summary>The services the other mods lean on are <c>AshEffects.Api</c>; the mod itself only
/// loads them, ticks them and offers the dev commands and a command file. Evidence lands in a log
/// in the temp folder.</summary>
public sealed class EffectsMod : IRenriMexModContext
{
    /// <summary>
    /// File errors are swallowed so logging never throws into a tick callback; the print to the
    /// console still happens.
    /// </summary>
    internal static void Log(string s)
    {
        try { System.IO.File.AppendAllText(LogFile, System.DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\n"); }
        catch { }
        GD.Print("[Effects] " + s);
    }

    public void Init(ModContext ctx)
    {
        try
        {
            new Harmony("renrimex.effects").PatchAll(Assembly.GetExecutingAssembly());
            // Status and Works share one try, so a throw in Status.Tick skips Works.Tick for that
            // tick. Flames has its own callback so a failure there never stops the others.
            ctx.ScheduleEvery(1, () => { try { Status.Tick(); Works.Tick(); } catch (System.Exception e) { Log("⚠ status: " + e.Message); } });
            ctx.ScheduleEvery(1, () => { try { Flames.Tick(); } catch (System.Exception e) { Log("⚠ flames: " + e.Message); } });
            // The command file is polled less often than the effects tick.
            ctx.ScheduleEvery(10, Poll);

            // The blast is set off to one side rather than on the colonist.
            ctx.AddDevCommand("Effects", "Explosion beside the first colonist (R-620 size)", () => OnFirstColonist(c =>
                Explosions.At(c.Map, c.PositionWorld + new Vector3(6, 0, 0), 4f)));
            ctx.AddDevCommand("Effects", "Big explosion beside the first colonist (R-760 size)", () => OnFirstColonist(c =>
                Explosions.At(c.Map, c.PositionWorld + new Vector3(7, 0, 0), 5f)));
            ctx.AddDevCommand("Effects", "Set the first colonist burning (10 s)", () => OnFirstColonist(c => Status.Burn(c, 10)));
            ctx.AddDevCommand("Effects", "Stun the first colonist (5 s)", () => OnFirstColonist(c => Status.Stun(c, 5)));
            ctx.AddDevCommand("Effects", "Report", () => Log(Report()));
            Log("ready: tracers, muzzle flashes, rockets, explosions, burning, stun");
        }
        catch (System.Exception e) { Log("⚠ init failed: " + e); }
    }

    private static void OnFirstColonist(System.Action<Ascent.Entities.Human> act)
    {
        // The first spawned human of the player's faction. A missing world or map gives null and
        // only a log line.
        var c = World.Active?.ActiveMap?.GetSpawnedEntities<Ascent.Entities.Human>()
            .FirstOrDefault(h => h.Faction?.IsPlayer == true);
        if (c == null) { Log("no colonist on this map"); return; }
        act(c);
    }

    internal static string Report() =>
        $"tracers {Tracers.Shown} ({Tracers.Streaked} with a streak), muzzle flashes {Muzzle.Flashes}, " +
        $"rockets {Rockets.Launches} launched / {Rockets.Bursts} burst, explosions {Explosions.Count}, " +
        $"burns {Status.Burns}, stuns {Status.Stuns}, spark bursts {Works.Bursts}, standing effects {Works.Made}, " +
        $"flames on pieces {Flames.Count}; " +
        $"data: {Database<EffectsTracerDec>.List.Length} tracers, {Database<EffectsGunDec>.List.Length} guns, " +
        $"{Database<EffectsRocketDec>.List.Length} rockets";

    private static readonly string CommandFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrimex_effects.txt");
    private static readonly string LogFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrimex_effects.log");

    private static void Poll()
    {
        try
        {
            if (!System.IO.File.Exists(CommandFile)) return;
            var lines = System.IO.File.ReadAllLines(CommandFile);
            // Deleted straight after reading so each command runs once. If there is no map, its
            // lines are logged and dropped, not kept for later.
            System.IO.File.Delete(CommandFile);
            var map = World.Active?.ActiveMap;
            foreach (var line in lines)
            {
                var a = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                if (map == null) { Log("no map: " + line); continue; }
                // A failing line is logged and the remaining lines still run.
                try { Run(map, a); } catch (System.Exception e) { Log(line + " → " + e.Message); }
            }
        }
        catch (System.Exception e) { Log("poll: " + e.Message); }
    }

    /// <summary>
    /// a[0] is the command. Number(i, d) parses with the invariant culture, so "2.5" is read the
    /// same everywhere; a missing argument gives d, a malformed one throws and Poll logs it.
    /// Colonist(i) matches ShortNameOrLabel ignoring case; with no name given, a[i] throws and is
    /// logged the same way.
    /// </summary>
    private static void Run(Ascent.Maps.Map map, string[] a)
    {
        float Number(int i, float d) => a.Length > i
            ? float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture) : d;
        Ascent.Entities.Human Colonist(int i) => map.GetSpawnedEntities<Ascent.Entities.Human>()
            .FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, a[i], System.StringComparison.OrdinalIgnoreCase));
        switch (a[0])
        {
            case "boom":
            {
                float x = Number(1, 0), z = Number(2, 0);
                // Coordinates are cast to int for the height lookup, so x 12.7 reads the height at
                // 12 while the blast stays at 12.7.
                var at = new Vector3(x, map.GetTerrainHeightAtPosition((int)x, (int)z) * 3f, z);
                Explosions.At(map, at, Number(3, 4));
                Log($"boom {x},{z} r{Number(3, 4)}");
                break;
            }
            case "burn": { var c = Colonist(1); if (c != null) { Status.Burn(c, Number(2, 10)); Log($"burn {a[1]}"); } else Log("no " + a[1]); break; }
            case "stun": { var c = Colonist(1); if (c != null) { Status.Stun(c, Number(2, 5)); Log($"stun {a[1]}"); } else Log("no " + a[1]); break; }
            // Logs the stop even when no one matched the name.
            case "stop": { var c = Colonist(1); if (c != null) Status.Stop(c); Log($"stop {a[1]}"); break; }
            case "report": Log(Report()); Log("live: " + Status.Dump()); break;
            case "sparks":
            {
                float x = Number(1, 0), z = Number(2, 0);
                // Argument 3 lifts the sparks above the ground (default 1), argument 4 scales them
                // (default 1).
                Works.Sparks(map, new Vector3(x, map.GetTerrainHeightAtPosition((int)x, (int)z) * 3f + Number(3, 1f), z), Number(4, 1f));
                Log($"sparks {x},{z}");
                break;
            }
            default: Log("unknown: " + a[0]); break;
        }
    }
}

/// <summary>What other mods call; the implementation stays internal so we can retune it freely.</summary>
public static class Api
{
    public static void Blast(Ascent.Maps.Map map, Vector3 at, float radius) => Explosions.At(map, at, radius);
    public static void Burn(Ascent.Entities.Entity e, float seconds) => Status.Burn(e, seconds);
    public static void Stun(Ascent.Entities.Entity e, float seconds) => Status.Stun(e, seconds);
    public static void Stop(Ascent.Entities.Entity e) => Status.Stop(e);
    public static void Sparks(Ascent.Maps.Map map, Vector3 at, float scale) => Works.Sparks(map, at, scale);
    /// <summary>Sparks or smoke standing on a piece. Keep the object and Set it whenever
    /// what the piece is doing changes, End it when the piece does.</summary>
    public static object Standing(Ascent.Maps.Map map, string kind, Vector3 at, float scale)
        => Works.Make(map, kind, at, scale);
    /// <summary>
    /// Anything not made by Standing reaches Works as null, and so does null itself.
    /// </summary>
    public static void Set(object standing, bool on) => Works.Set(standing as Works.Standing, on);
    /// <summary>Carry the effect with what it belongs to.</summary>
    public static void Move(object standing, Vector3 at) => Works.Move(standing as Works.Standing, at);
    public static void End(object standing) => Works.End(standing as Works.Standing);
}
