// Stand-in for the game's own program, the host. It loads the mods, the mod loader (unless started
// with --no-loader) and then the game's data and the mods' with Dec; shows the main menu for a
// while; starts a map; then runs frames at 60 a second and takes typed commands, one a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.ModLoader;

namespace Ascent;

public sealed class Game
{
    // The mods installed beside the game.
    private static readonly string[] Mods = { "AshEffects" };
    // Where the data files' dec classes are looked up.
    private static readonly string[] DecNamespaces = { "", "Ascent.Entities", "Ascent.Audio" };
    private const double FrameSeconds = 1 / 60.0;

    public readonly SceneTree Tree = new();
    public bool RealTime;
    private readonly bool _loader;
    private readonly Dictionary<(Entity, WeaponDec), Weapon> _held = new();
    private DateTime _next = DateTime.UtcNow;

    public Game(bool loader)
    {
        _loader = loader;
        World.Active = new World();
    }

    public Map Map => World.Active.ActiveMap;

    public static void Main(string[] args)
    {
        var game = new Game(!args.Contains("--no-loader")) { RealTime = true };
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        game.Start();
        while (!lines.IsCompleted)
        {
            game.Frame();
            while (lines.TryTake(out var line))
                if (!game.Command(line)) return;
        }
    }

    public void Start()
    {
        var mods = Mods.Select(Assembly.Load).ToList();
        if (_loader) StartLoader();
        LoadData();
        if (_loader) InitMods(mods);
        ShowMainMenu();
        NewMap();
    }

    // The loader's types are only named in these two, so --no-loader never loads its assemblies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartLoader() => Loader.Start();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitMods(List<Assembly> mods) => Loader.InitMods(mods);

    public void LoadData() => Dec.Parser.Load(
        Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Decs"), "*.xml"),
        DecNamespaces, m => GD.Print("[Dec] " + m));

    public void ShowMainMenu()
    {
        GD.Print("[Game] main menu");
        MainMenu.IsOpen = true;
        Frames(60);
        MainMenu.IsOpen = false;
    }

    public void NewMap()
    {
        Map?.RenderNode.QueueFree();
        World.Active.ActiveMap = new Map();
        Tree.Root.AddChild(Map.RenderNode);
        GD.Print("[Game] map started");
    }

    public void Frame()
    {
        if (RealTime)
        {
            _next += TimeSpan.FromSeconds(FrameSeconds);
            var wait = _next - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            else _next = DateTime.UtcNow;
        }
        World.Active.Time.Advance(FrameSeconds);
        if (!World.Active.Time.IsPaused) Map?.Update(FrameSeconds);
        Tree.Step(FrameSeconds);
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++) Frame();
    }

    /// <summary>Runs one typed command; false once the game should end.</summary>
    public bool Command(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        try
        {
            switch (a[0])
            {
                case "spawn":
                    var dec = Dec.Database<EntityDec>.Get(a[1]) ?? throw new ArgumentException("no dec called " + a[1]);
                    var e = dec is HumanDec ? new Human { Faction = Faction.Player } : new Entity();
                    e.Dec = dec;
                    e.ShortNameOrLabel = a[2];
                    e.Rotation = new Vector3(0, Mathf.DegToRad(a.Length > 5 ? F(5) : 0), 0);
                    Map.Spawn(e, new Vector3(F(3), 0, F(4)));
                    break;
                case "move": Find(a[1]).PositionWorld = new Vector3(F(2), 0, F(3)); break;
                case "despawn": Map.Despawn(Find(a[1])); break;
                case "fire":
                    var shooter = Find(a[1]);
                    var gun = Dec.Database<WeaponDec>.Get(a[2]) ?? throw new ArgumentException("no weapon called " + a[2]);
                    if (!_held.TryGetValue((shooter, gun), out var weapon))
                        _held[(shooter, gun)] = weapon = new Weapon { Dec = gun, ShortNameOrLabel = gun.DecName };
                    new RangedAttack(shooter, weapon, new Vector3(F(3), 0, F(4))).FireShot();
                    break;
                case "dev":
                    if (_loader) Dev(a.Length > 1 ? int.Parse(a[1]) : 0);
                    else GD.Print("no dev commands: the mod loader is not running");
                    break;
                case "pause": World.Active.Time.IsPaused = true; break;
                case "resume": World.Active.Time.IsPaused = false; break;
                case "wait": Frames((int)Math.Round(F(1) * 60)); break;
                case "scene": Print(Map.RenderNode, 0); break;
                case "quit": return false;
                default: GD.Print("unknown command: " + a[0]); break;
            }
        }
        catch (Exception ex) { GD.Print($"can't {line}: {ex.Message}"); }
        return true;
    }

    private Entity Find(string name) => Map.GetSpawnedEntities<Entity>()
        .FirstOrDefault(x => x.ShortNameOrLabel == name) ?? throw new ArgumentException("nothing called " + name);

    /// <summary>0 lists the loader's dev commands, numbered from 1; a number runs that one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Dev(int n)
    {
        var list = Loader.DevCommands;
        if (n > 0) list[n - 1].Run();
        else for (var i = 0; i < list.Count; i++) GD.Print($"{i + 1}. [{list[i].Category}] {list[i].Label}");
    }

    private static void Print(Node n, int depth)
    {
        var s = new string(' ', depth * 2) + n.GetType().Name + " " + n.Name;
        if (n is Node3D n3) s += " at " + n3.GlobalPosition.ToString("0.##") + (n3.Visible ? "" : " hidden");
        if (n is GpuParticles3D g) s += $" emitter {(g.Emitting ? "on" : "off")} x{g.Amount}";
        if (n is Light3D l) s += $" light {l.LightEnergy:0.##}";
        GD.Print(s);
        foreach (var c in n.GetChildren()) Print(c, depth + 1);
    }
}
