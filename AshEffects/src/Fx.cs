using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using Dec;

namespace AshEffects;

/// <summary>
/// Effect plumbing: textures, spawning roots, timed cleanup and handing effects to the map's
/// managed-effects registry.
/// </summary>
internal static class Fx
{
    /// <summary>
    /// Keyed by relative path. A missing texture is cached as null too, so its warning is logged
    /// once per path and later calls return null without loading again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new();
    private static GradientTexture2D _soft;

    /// <summary>A soft circular dot used for glows, flashes and additive sprites.</summary>
    internal static GradientTexture2D SoftDot
    {
        get
        {
            // Built once on first use and shared by every emitter that has no sprite sheet.
            if (_soft != null) return _soft;
            // Fills radially from the centre to almost the top edge, so alpha falls from 1 to 0.38
            // at 45% of the radius and reaches 0 at the rim.
            _soft = new GradientTexture2D
            {
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(0.5f, 0.02f),
                Width = 64,
                Height = 64,
                Gradient = new Gradient
                {
                    Offsets = new[] { 0f, 0.45f, 1f },
                    Colors = new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.38f), new Color(1, 1, 1, 0f) },
                },
            };
            return _soft;
        }
    }

    /// <summary>
    /// Loads a texture from the effects pack and caches it by its relative path.
    /// </summary>
    internal static Texture2D Tex(string rel)
    {
        if (Cache.TryGetValue(rel, out var t)) return t;
        // Reuse mode lets Godot's own resource cache return an already loaded texture.
        t = ResourceLoader.Load<Texture2D>("res://renrimex.effects/" + rel + ".png",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (t == null) EffectsMod.Log("⚠ texture missing: " + rel);
        return Cache[rel] = t;
    }

    /// <summary>
    /// A world-space spawn root under the map's render node, freed after its life when that is positive.
    /// </summary>
    internal static Node3D Root(Map map, Vector3 at, float life)
    {
        var n = new Node3D { Name = "AshEffect" };
        map.RenderNode.AddChild(n);
        // Set after AddChild because a global position needs the node to be inside the tree.
        n.GlobalPosition = at;
        // A life of zero or less schedules no cleanup, so the caller must free the root itself.
        if (life > 0) Free(n, life);
        return n;
    }

    /// <summary>
    /// Registers the effect with the map's VFX spawn manager as a managed effect.
    /// </summary>
    internal static void Manage(Map map, Node3D root)
    {
        // Registration failures are ignored, so the effect still plays without the registry. A
        // null map or manager skips registration.
        try { map?.VFXSpawnManager?.AddManagedEffect(root); }
        catch { }
    }

    internal static void Free(Node n, float seconds)
    {
        // A node outside the tree has no timer source, so no cleanup is scheduled for it.
        if (n?.GetTree() == null) return;
        n.GetTree().CreateTimer(seconds).Timeout += () =>
        {
            // The node may already be gone by the time the timer fires, for example when the map
            // is torn down.
            if (GodotObject.IsInstanceValid(n)) n.QueueFree();
        };
    }

    /// <summary>
    /// Spreads the colours evenly: three colours sit at 0, 0.5 and 1. A single colour sits at 0,
    /// which avoids dividing by zero.
    /// </summary>
    internal static Gradient Ramp(params Color[] c) => new() { Offsets = Enumerable.Range(0, c.Length)
        .Select(i => c.Length == 1 ? 0f : i / (c.Length - 1f)).ToArray(), Colors = c };

    /// <summary>
    /// A billboard particle emitter drawn with a texture (or the soft dot) and a colour gradient.
    /// </summary>
    internal static GpuParticles3D Particles(int amount, float life, float explode, Vector3 dir,
        float spread, float v0, float v1, Vector3 gravity, float size, float grow,
        Gradient ramp, bool add, string sheet = null, int cols = 1, int rows = 1,
        float damp = -1, float flat = 0, bool spin = false, float scaleMin = 1, float scaleMax = 1,
        bool oneShot = true, float fade = -1, float rand = 0)
    {
        // Size runs from grow to full size over the particle's life. A grow of 0.4 starts at 40%.
        var sizeCurve = new Curve();
        sizeCurve.AddPoint(new Vector2(0, grow));
        sizeCurve.AddPoint(new Vector2(1, 1));
        // A negative damp means no damping. Otherwise it ranges from damp to 1.6 times damp, so
        // 1.5 gives 1.5–2.4.
        var mat = new ParticleProcessMaterial
        {
            Direction = dir,
            Spread = spread,
            InitialVelocityMin = v0,
            InitialVelocityMax = v1,
            Gravity = gravity,
            Flatness = flat,
            Damping = damp >= 0 ? new Vector2(damp, damp * 1.6f) : Vector2.Zero,
            ColorRamp = new GradientTexture1D { Gradient = ramp },
            ScaleCurve = new CurveTexture { Curve = sizeCurve },
            ScaleMin = scaleMin,
            ScaleMax = scaleMax,
        };
        // Gives each particle a random start angle so repeated sprites don't line up.
        if (spin) { mat.AngleMin = 0; mat.AngleMax = 360; }
        // Only multi-frame sheets animate. Speed 1 with looping off plays the sheet exactly once
        // across each particle's life.
        bool anim = cols * rows > 1;
        if (anim) { mat.AnimSpeedMin = 1; mat.AnimSpeedMax = 1; }
        // For fade, negative means automatic (on for quads of 0.6 or larger, at 0.6), zero turns
        // it off, and a positive value is the distance.
        var draw = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = add ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = sheet != null ? Tex(sheet) : SoftDot,
            // Without this every large sprite billboard clips into the camera as it passes,
            // showing square cut-off edges. Fade distance near the quad size gives a soft edge.
            ProximityFadeEnabled = fade < 0 ? size >= 0.6f : fade > 0,
            ProximityFadeDistance = fade < 0 ? 0.6f : fade,
        };
        if (anim)
        {
            draw.ParticlesAnimHFrames = cols;
            draw.ParticlesAnimVFrames = rows;
            draw.ParticlesAnimLoop = false;
        }
        // Godot needs at least one particle. World coordinates keep emitted particles where they
        // spawned while the emitter moves, which lets the rocket exhaust and wake streak behind.
        // The large fixed box, spanning 120 by 60 by 120 (y −20 to 40), stops far-travelling
        // particles from being culled with the emitter.
        return new GpuParticles3D
        {
            Amount = Math.Max(1, amount),
            Lifetime = life,
            OneShot = oneShot,
            Explosiveness = explode,
            Randomness = rand,
            LocalCoords = false,
            ProcessMaterial = mat,
            DrawPass1 = new QuadMesh { Size = new Vector2(size, size), Material = draw },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-60, -20, -60), new Vector3(120, 60, 120)),
            Emitting = true,
            FixedFps = 0,
            Interpolate = false,
        };
    }

    /// <summary>
    /// A transient point light that fades out over its own life. Tweened rather than animated
    /// in a method so it needs no per-frame bookkeeping.
    /// </summary>
    internal static OmniLight3D Flash(Node3D parent, Color c, float energy, float range, float seconds, Vector3 at = default)
    {
        // The light is not freed here. It ends at zero energy and lives as long as its parent.
        var light = new OmniLight3D
        {
            LightColor = c,
            LightEnergy = energy,
            OmniRange = range,
            Position = at,
            ShadowEnabled = false, // cheap
        };
        parent.AddChild(light);
        var tween = light.CreateTween();
        tween.TweenProperty(light, "light_energy", 0f, seconds);
        return light;
    }

    /// <summary>
    /// A ground decal with a random rotation that fades out over the last part of its life.
    /// </summary>
    internal static void Decal(Map map, Vector3 at, string tex, float size, Color tint, float life)
    {
        // The Y size of 3 is the projection depth, so the decal still lands on slightly uneven
        // ground.
        var d = new Decal
        {
            TextureAlbedo = Tex(tex),
            Size = new Vector3(size, 3f, size),
            Modulate = tint,
            AlbedoMix = 1f,
            RotationDegrees = new Vector3(0, GD.RandRange(0, 360), 0),
        };
        map.RenderNode.AddChild(d);
        d.GlobalPosition = at;
        var tween = d.CreateTween();
        // Steps run in sequence: with a life of 10 the decal holds for 8 s, fades over 2 s, and is
        // freed at 10 s.
        tween.TweenInterval(life * 0.8f);
        tween.TweenProperty(d, "modulate:a", 0f, life * 0.2f);
        Free(d, life);
    }

    /// <summary>
    /// Null or empty gives white. The alpha argument replaces any alpha parsed from the string.
    /// </summary>
    internal static Color Hex(string h, float a = 1) => string.IsNullOrEmpty(h)
        ? Colors.White : new Color(Color.FromHtml(h), a);
}
