using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshEffects;

/// <summary>Standing fire over pieces named by an EffectsFlameDec: a brazier, a
/// kerosene lamp, a firepit. The particles ride the thing itself, not the ground, and any
/// piece that meets the def gets its fire when it arrives, saved game or built here.</summary>
internal static class Flames
{
    /// <summary>
    /// One root per piece; a piece already here is never lit again, so the tick can scan every
    /// piece each time.
    /// </summary>
    private static readonly Dictionary<Entity, Node3D> Lit = new();
    internal static int Count => Lit.Count;

    internal static void Tick()
    {
        // What is gone is parted from its fire.
        foreach (var kv in Lit.Where(kv => !kv.Key.IsSpawned || !GodotObject.IsInstanceValid(kv.Value)
                                           || kv.Key.Map != World.Active?.ActiveMap).ToList())
        {
            if (GodotObject.IsInstanceValid(kv.Value)) kv.Value.QueueFree();
            Lit.Remove(kv.Key);
        }

        var map = World.Active?.ActiveMap;
        var decs = Database<EffectsFlameDec>.List;
        // Placed after the cleanup, so stale fires are cleared even when there is no map or no
        // def.
        if (map == null || decs.Length == 0) return;
        foreach (var dec in decs)
            foreach (var e in map.GetSpawnedEntities<Entity>().Where(x => x.Dec?.DecName == dec.Entity && !Lit.ContainsKey(x)))
                Lit[e] = Light(map, e, dec);
    }

    private static Node3D Light(Map map, Entity e, EffectsFlameDec d)
    {
        // Where the piece stands, plus its mesh offset and the def's offset, turned with the piece.
        var root = Fx.Root(map, e.PositionWorld + Quaternion.FromEuler(e.Rotation)
            * (e.Dec.MeshOffset + d.Offset), 0f);
        float k = d.Size;
        if (d.Style == "ember") return Ember(map, root, d);
        // A brazier: flames with a glow around them.
        root.AddChild(Fx.Particles(4, 0.6f, 0, Vector3.Up, 5f, 0.02f * k / 0.05f, 0.05f * k / 0.05f,
            Vector3.Zero, k, 0.8f,
            Fx.Ramp(new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.9f), new Color(1, 1, 1, 0)),
            false, "Flipbooks/Flame_16x4", 16, 4, -1f, 0f, false, 0.85f, 1.1f, false, 0f));
        root.AddChild(Fx.Particles(2, 0.5f, 0, Vector3.Up, 5f, 0f, 0.01f, Vector3.Zero, k * 1.6f, 1,
            Fx.Ramp(new Color(1, 0.7f, 0.35f, 0.45f), new Color(1, 0.45f, 0.15f, 0f)), true, "Sprites/light_01",
            1, 1, -1f, 0f, false, 1f, 1f, false, 0f));
        // Lift the flames a little above the emitter.
        foreach (var g in root.GetChildren(false).OfType<GpuParticles3D>())
            g.Position = new Vector3(0, k * 0.4f, 0);
        if (d.LightEnergy > 0)
            root.AddChild(new OmniLight3D { Name = "Glow", LightColor = Fx.Hex(d.Light, 1f), LightEnergy = d.LightEnergy,
                OmniRange = d.LightRange, Position = new Vector3(0, k, 0) });
        Fx.Manage(map, root);
        EffectsMod.Log($"flame on {d.Entity} at {root.GlobalPosition} " +
            $"(the piece at {e.PositionWorld}, mesh offset {e.Dec.MeshOffset}, " +
            $"turned {Mathf.RadToDeg(e.Rotation.Y):0}°, offset {d.Offset})");
        return root;
    }

    /// <summary>A glowing fire bed: coals close to the ground with a low halo around them
    /// and sparks rising off them.</summary>
    private static Node3D Ember(Map map, Node3D root, EffectsFlameDec d)
    {
        // A Rise of zero or less is raised to 0.02 so the sparks still lift.
        float k = d.Size, rise = Mathf.Max(0.02f, d.Rise);
        root.AddChild(Fx.Particles(3, 2.0f * 0.7f, 0, Vector3.Up, 0f, 0f,
            0.002f, Vector3.Zero, k * 0.9f, 0.7f,
            Fx.Ramp(new Color(1, 0.45f, 0.12f, 0), new Color(1, 0.55f, 0.18f, 0.95f), new Color(1, 0.35f, 0.08f, 0)),
            true, null, 1, 1, -1f, 0f, false, 1f, 1f, false, 0f));
        root.AddChild(Fx.Particles(2, 1.8f, 0, Vector3.Up, 0f, 0f, 0.002f, Vector3.Zero, k * 2.6f, 0.8f,
            Fx.Ramp(new Color(1, .6f, .25f, 0), new Color(1, .55f, .2f, .35f), new Color(1, .45f, .15f, 0)),
            true, "Sprites/light_01", 1, 1, -1f, 0f, false, 1f, 1f, false, 0f));
        // With life 1.6 this works out to gust equal to rise: the default 0.15 gives launch speeds
        // of 0.105 to 0.165.
        float life = 1.6f, gust = rise / life * 1.6f;
        root.AddChild(Fx.Particles(7, life, 0, Vector3.Up, 12f, gust * 0.7f, gust * 1.1f,
            Vector3.Zero, k * 0.14f, 1f,
            Fx.Ramp(new Color(1, 0.9f, 0.6f, 1), new Color(1, 0.55f, 0.15f, 0.9f), new Color(1, 0.3f, 0.05f, 0)),
            true, null, 1, 1, gust * 0.5f, 0f, false, 1f, 1f, false, 0f));
        if (d.LightEnergy > 0)
            root.AddChild(new OmniLight3D { Name = "Glow", LightColor = Fx.Hex(d.Light, 1f), LightEnergy = d.LightEnergy,
                OmniRange = d.LightRange, Position = new Vector3(0, k, 0) });
        Fx.Manage(map, root);
        EffectsMod.Log($"ember on {d.Entity} at {root.GlobalPosition}");
        return root;
    }
}
