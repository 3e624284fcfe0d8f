// Stand-in for the Godot engine's C# API: objects, the node tree, the scene tree that the game
// steps once a frame, tweens, output, random numbers and rays against the ground.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class GodotObject
{
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject o) => o != null && !o.Freed;
}

public class Node : GodotObject
{
    public string Name = "";
    private Node _parent;
    private readonly List<Node> _children = new();
    // Held by the scene tree's root only.
    internal SceneTree Tree;
    private static int _serial;

    public void AddChild(Node child)
    {
        // As in Godot, a name that a sibling already holds gives way to a made-up one with '@'.
        if (child.Name != "" && _children.Any(c => c.Name == child.Name))
            child.Name = $"@{child.GetType().Name}@{++_serial}";
        child._parent = this;
        _children.Add(child);
    }

    public List<Node> GetChildren(bool includeInternal = false) => _children.ToList();
    public Node GetParent() => _parent;
    public T GetNodeOrNull<T>(string name) where T : Node => _children.FirstOrDefault(c => c.Name == name) as T;
    public SceneTree GetTree() => Tree ?? _parent?.GetTree();
    public Tween CreateTween() => new();

    /// <summary>Leaves the tree, children and all, at the end of the frame; outside a tree at once.</summary>
    public void QueueFree()
    {
        if (GetTree() is { } tree) tree.Queued.Add(this);
        else Free();
    }

    internal void Free()
    {
        foreach (var c in _children.ToList()) c.Free();
        _parent?._children.Remove(this);
        _parent = null;
        Freed = true;
    }
}

public class Node3D : Node
{
    public Vector3 Position, Rotation, Scale = Vector3.One;
    public bool Visible = true;

    public Vector3 RotationDegrees
    {
        get => Rotation * (180f / MathF.PI);
        set => Rotation = value * (MathF.PI / 180f);
    }

    /// <summary>The parent's global position plus this node's own; the parents' turn and scale are left out.</summary>
    public Vector3 GlobalPosition
    {
        get => GetParent() is Node3D p ? p.GlobalPosition + Position : Position;
        set => Position = GetParent() is Node3D p ? value - p.GlobalPosition : value;
    }

    public bool IsVisibleInTree() => Visible && (GetParent() is not Node3D p || p.IsVisibleInTree());
    public World3D GetWorld3D() => World3D.Ground;
}

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    public readonly Node Root = new() { Name = "root" };
    internal readonly List<Node> Queued = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private double _time;

    public event Action ProcessFrame;

    public SceneTree()
    {
        Root.Tree = this;
        Engine.MainLoop = this;
    }

    public SceneTreeTimer CreateTimer(double timeSec)
    {
        var t = new SceneTreeTimer { At = _time + timeSec };
        _timers.Add(t);
        return t;
    }

    /// <summary>One frame: the frame event, the timers that are due, then what was queued to free.</summary>
    public void Step(double delta)
    {
        _time += delta;
        ProcessFrame?.Invoke();
        foreach (var t in _timers.Where(t => t.At <= _time).ToList())
        {
            _timers.Remove(t);
            t.Fire();
        }
        foreach (var n in Queued.ToList()) n.Free();
        Queued.Clear();
    }
}

public class SceneTreeTimer : GodotObject
{
    internal double At;
    public event Action Timeout;
    internal void Fire() => Timeout?.Invoke();
}

public static class Engine
{
    internal static MainLoop MainLoop;
    public static MainLoop GetMainLoop() => MainLoop;
}

/// <summary>Takes the steps it is given and plays none of them: nothing here draws.</summary>
public class Tween : GodotObject
{
    public enum EaseType { Out }
    public enum TransitionType { Cubic }

    public Tween SetParallel(bool parallel = true) => this;
    public PropertyTweener TweenProperty(GodotObject obj, string property, object finalVal, double duration) => new();
    public void TweenInterval(double time) { }
}

public class PropertyTweener : GodotObject
{
    public PropertyTweener SetEase(Tween.EaseType ease) => this;
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
}

public static class GD
{
    private static readonly Random Rng = new();

    public static void Print(string what) => Console.WriteLine(what);
    public static double RandRange(double from, double to) => from + Rng.NextDouble() * (to - from);
    public static int RandRange(int from, int to) => Rng.Next(from, to + 1);
    public static float Randf() => Rng.NextSingle();
}

public class World3D : GodotObject
{
    internal static readonly World3D Ground = new();
    public PhysicsDirectSpaceState3D DirectSpaceState { get; } = new();
}

public class PhysicsDirectSpaceState3D : GodotObject
{
    /// <summary>The ground is the plane at height 0: the answer holds the point where the ray
    /// meets it, and is empty where the ray stays on one side.</summary>
    public Dictionary<string, object> IntersectRay(PhysicsRayQueryParameters3D q)
    {
        float a = q.From.Y, b = q.To.Y;
        if (a * b > 0) return new();
        return new() { ["position"] = q.From + (q.To - q.From) * (a == b ? 0 : a / (a - b)) };
    }
}

public class PhysicsRayQueryParameters3D : GodotObject
{
    public Vector3 From, To;
    public uint CollisionMask;
    public bool CollideWithAreas;

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue)
        => new() { From = from, To = to, CollisionMask = collisionMask };
}
