/*
 * Attaches burning and stunned visuals to entities and keeps them alive until they expire. Burn
 * and Stun each build a node tree of particles, quads and a light through Fx and record it as a
 * Look in Live. Calling either again for the same entity and kind only pushes back its expiry.
 * Tick must run regularly: it moves each effect onto its entity, jitters the lights and arcs, and
 * ends effects that expired or lost their entity or node. End hides the effect and hands the node
 * to Fx.Free for delayed removal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace AshEffects;

static class Status
{
    /// <summary>
    /// Shared by every method here; Burn and Stun add to it only when the entity has no live effect
    /// of that kind, so each entity holds at most one burn and one stun.
    /// </summary>
    static readonly List<Look> Live = new();

    sealed class Look
    {
        public Entity On;
        public Node3D Root;
        public double Until;
        public bool Stun;
        /// <summary>
        /// Read only for stuns; it starts at zero, so the first Tick after a stun begins flickers
        /// at once.
        /// </summary>
        public double NextFlicker;
    }

    /// <summary>
    /// Counts only newly built effects; refreshing an existing one does not add to these.
    /// </summary>
    internal static int Burns, Stuns;

    // a burning fx with flames, a glow, smoke, embers and a warm light
    internal static void Burn(Entity e, float seconds)
    {
        // Refresh replaces the expiry rather than adding to it: a burn with 3 left, hit by Burn(e,
        // 2), now ends 2 after now.
        var live = Live.FirstOrDefault(l => l.On == e && !l.Stun);
        if (live != null)
        {
            live.Until = Now() + seconds;
            return;
        }

        var map = e?.Map;
        // A null entity or one without a map gets no effect and no Look.
        if (map == null) return;
        var root = Fx.Root(map, e.PositionWorld, 0);
        root.AddChild(Fx.Particles(14, 0.8f, 0f, Vector3.Up, 20f, 0.3f, 0.9f, new Vector3(0f, 0.6f, 0f), 0.95f, 0.6f,
            Fx.Ramp(new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0.9f), new Color(1f, 1f, 1f, 0f)),
            false, "Flipbooks/Flame_16x4", cols: 16, rows: 4, scaleMin: 0.7f, scaleMax: 1.25f));
        root.AddChild(Fx.Particles(5, 0.6f, 0f, Vector3.Up, 25f, 0.2f, 0.6f, new Vector3(0f, 0.4f, 0f), 0.9f, 0.7f,
            Fx.Ramp(new Color(1f, 0.7f, 0.35f, 0.55f), new Color(1f, 0.45f, 0.15f, 0f)), true, "Sprites/light_01"));
        root.AddChild(Fx.Particles(10, 2.2f, 0f, Vector3.Up, 25f, 0.4f, 1.2f, new Vector3(0f, 0.7f, 0f), 0.9f, 0.4f,
            Fx.Ramp(new Color(0.15f, 0.13f, 0.12f, 0.5f), new Color(0.3f, 0.29f, 0.28f, 0.25f), new Color(0.4f, 0.4f, 0.4f, 0f)),
            false, "Flipbooks/DiscSmoke_16x4", cols: 16, rows: 4, rand: 0.6f));
        root.AddChild(Fx.Particles(16, 1.6f, 0f, Vector3.Up, 40f, 0.5f, 1.6f, new Vector3(0f, 0.8f, 0f), 0.05f, 1f,
            Fx.Ramp(new Color(1f, 0.65f, 0.25f, 1f), new Color(1f, 0.3f, 0.05f, 0f)), true));
        // Runs before the light is added, so it touches just the four emitters above: lifted 0.85
        // up, emitting from a box 0.44 wide and 1.2 tall.
        foreach (var p in root.GetChildren(false).OfType<GpuParticles3D>())
        {
            p.Position = new Vector3(0f, 0.85f, 0f);
            if (p.ProcessMaterial is ParticleProcessMaterial pm)
            {
                pm.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
                pm.EmissionBoxExtents = new Vector3(0.22f, 0.6f, 0.22f);
            }
        }

        // Tick looks this light up by the name Glow, so renaming it stops the flicker.
        root.AddChild(new OmniLight3D
        {
            Name = "Glow", LightColor = new Color(1f, 0.55f, 0.25f), LightEnergy = 2.5f, OmniRange = 5f,
            Position = new Vector3(0f, 1f, 0f),
        });
        Fx.Manage(map, root);
        Live.Add(new Look { On = e, Root = root, Until = Now() + seconds });
        Burns++;
    }

    // an electrified fx: lightning arcs, sparks and a cyan flickering light
    internal static void Stun(Entity e, float seconds)
    {
        var live = Live.FirstOrDefault(l => l.On == e && l.Stun);
        if (live != null)
        {
            live.Until = Now() + seconds;
            return;
        }

        var map = e?.Map;
        if (map == null) return;
        var root = Fx.Root(map, e.PositionWorld, 0);
        // One cyan drives the arc tint, the spark fade and the light.
        var col = new Color(0.25f, 0.75f, 0.81f);

        // crossing lightning bolts flickering around the body
        foreach (var spr in new[] { "spark_05", "spark_06", "spark_07" })
        {
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
                AlbedoColor = new Color(col.Lerp(Colors.White, 0.3f), 0.9f),
                AlbedoTexture = Fx.Tex($"Sprites/{spr}"),
            };
            // Tick picks the arcs by a name starting with Arc, so other quads here would not
            // flicker. Each has its own name, since Godot renames one that a sibling holds.
            root.AddChild(new MeshInstance3D
            {
                Name = "Arc_" + spr, Mesh = new QuadMesh { Size = new Vector2(0.9f, 1.6f) }, MaterialOverride = mat,
                Position = new Vector3(0f, 0.9f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }

        root.AddChild(Fx.Particles(20, 0.35f, 0f, Vector3.Up, 180f, 1f, 3f, new Vector3(0f, -4f, 0f), 0.04f, 1f,
            Fx.Ramp(new Color(0.8f, 0.97f, 1f, 1f), new Color(col, 0f)), true));
        root.AddChild(new OmniLight3D
        {
            Name = "Glow", LightColor = col, LightEnergy = 2f, OmniRange = 4f,
            Position = new Vector3(0f, 1f, 0f),
        });
        Fx.Manage(map, root);
        Live.Add(new Look { On = e, Root = root, Until = Now() + seconds, Stun = true });
        Stuns++;
    }

    // what's glowing
    internal static string Dump()
        => string.Join(" | ", Live.Select(l => $"{(l.Stun ? "stun" : "burn")} on {l.On?.ShortNameOrLabel} at {(GodotObject.IsInstanceValid(l.Root) ? l.Root.GlobalPosition.ToString("0.0") : "freed")} for {l.Until - Now():0.0}s; emitters " +
            (GodotObject.IsInstanceValid(l.Root) ? string.Join(",", l.Root.GetChildren(false).OfType<GpuParticles3D>().Select(g => $"{(g.Emitting ? "on" : "off")}/{g.Amount}{(g.IsVisibleInTree() ? "" : " hidden")}")) : "-")));

    // end effects on an entity
    internal static void Stop(Entity e)
    {
        // Copied first because End removes entries from Live during the loop.
        foreach (var l in Live.Where(l => l.On == e).ToList()) End(l);
    }

    static void End(Look l)
    {
        // The Look is dropped even when its node was already freed elsewhere.
        Live.Remove(l);
        if (GodotObject.IsInstanceValid(l.Root))
        {
            // particles stop emitting so they die off; lights and the lightning quads just go
            foreach (var g in l.Root.GetChildren(false).OfType<GpuParticles3D>()) g.Emitting = false;
            foreach (var n in l.Root.GetChildren(false).OfType<Node3D>().Where(n => n is not GpuParticles3D))
                n.Visible = false;
            Fx.Free(l.Root, 2.5f);
        }
    }

    static double Now()
    {
        // Divides world seconds by 100, so Burn(e, 5) lasts 500 world seconds; with no active
        // world, or if reading the clock throws, it yields 0.
        try { return World.Active?.Time?.CurrentTime.TotalSeconds / 100.0 ?? 0; }
        catch { return 0; }
    }

    // follow the characters, expire, and flicker
    internal static void Tick()
    {
        if (Live.Count == 0) return;
        var now = Now();

        // Iterates a copy since End can remove from Live mid-loop.
        foreach (var l in Live.ToList())
        {
            // Ends on timeout, a null or despawned entity, or a freed root node.
            if (now >= l.Until || l.On == null || !l.On.IsSpawned || !GodotObject.IsInstanceValid(l.Root))
            {
                End(l);
                continue;
            }
            l.Root.GlobalPosition = l.On.PositionWorld;

            var glow = l.Root.GetNodeOrNull<OmniLight3D>("Glow");
            // Burns land between 1.6 and 3.0, stuns between 0.8 and 2.2.
            if (glow != null) glow.LightEnergy = (l.Stun ? 1.4f : 2.2f) + (float)GD.RandRange(-0.6, 0.8);

            if (l.Stun && now >= l.NextFlicker)
            {
                // Arcs are reshuffled again after 0.05 to 0.12 clock units, not every frame.
                l.NextFlicker = now + GD.RandRange(0.05, 0.12);
                foreach (var arc in l.Root.GetChildren(false).OfType<MeshInstance3D>()
                             .Where(n => n.Name.ToString().StartsWith("Arc")))
                {
                    // Each arc shows about 55% of the time, so the three rarely appear together.
                    arc.Visible = GD.Randf() < 0.55f;
                    arc.RotationDegrees = new Vector3(0f, 0f, GD.RandRange(-35, 35));
                    // Arcs wander within 0.25 sideways and between 0.6 and 1.2 up around the body.
                    arc.Position = new Vector3((float)GD.RandRange(-0.25, 0.25), (float)GD.RandRange(0.6, 1.2),
                        (float)GD.RandRange(-0.25, 0.25));
                }
            }
        }
    }
}
