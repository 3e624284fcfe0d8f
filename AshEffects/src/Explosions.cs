using Ascent.Audio;
using Ascent.Maps;
using Dec;
using Godot;

namespace AshEffects;

/// <summary>An explosion: a flash, fire, smoke, sparks, rubble, a shockwave ring, a scorch on
/// the ground and a bang. Size follows the radius the weapon declares.</summary>
internal static class Explosions
{
    internal static int Count;

    /// <summary>
    /// A map without a render node gets nothing: no sound, no scorch, and the count does not rise.
    /// </summary>
    internal static void At(Map map, Vector3 at, float radius)
    {
        if (map?.RenderNode == null) return;
        // Radius 4 gives k 1; radius 2 gives 0.5; radius 0 clamps to 0.25 and radius 20 to 3.
        float k = Mathf.Clamp(radius / 4f, 0.25f, 3f); // scale the whole burst to the blast
        var root = Fx.Root(map, at + new Vector3(0, 0.15f, 0), 12f);

        // One emitter for the lot would read as a single puff; several with their own lives
        // turn into a fireball that swells and the smoke that follows.
        void Add(GpuParticles3D g, float y) { g.Position = new Vector3(0, y * k, 0); root.AddChild(g); }

        Add(Fx.Particles(3, 0.2f, 1, Vector3.Up, 0, 0, 0, Vector3.Zero, 8f * k, 0.5f,
            Fx.Ramp(new Color(1, .97f, .85f, 1), new Color(1, .6f, .25f, 0)),
            true, "Sprites/light_01", 1, 1, -1f, 0f, false, 1f, 1f, true, -1f), 1.6f);
        Add(Fx.Particles(4, 1.7f, 1, Vector3.Up, 35, 0.4f, 1.4f, new Vector3(0, .7f, 0), 5.5f * k, 0.6f,
            Fx.Ramp(new Color(1, 1, 1, 1), new Color(1, 1, 1, 1), new Color(1, 1, 1, 0)),
            false, "Flipbooks/Explosion_5x5", 5, 5, -1f, 0f, true, 0.8f, 1.15f, true, -1f), 1.5f); // the flower, as authored
        Add(Fx.Particles(7, 1.3f, 1, Vector3.Up, 90, 1.5f * k, 4.5f * k, new Vector3(0, .4f, 0), 2.8f * k, 0.5f,
            Fx.Ramp(new Color(1, 1, 1, 1), new Color(1, 1, 1, 0)),
            false, "Flipbooks/ExplosionLight_5x5", 5, 5, -1f, 0f, true, 0.7f, 1.2f, true, -1f), 1.1f); // its body of flame, the part
        // that reads as a blast rather than a bonfire
        Add(Fx.Particles(5, 0.9f, 1, Vector3.Up, 180, 0.5f, 2.5f * k, new Vector3(0, 1, 0), 3.6f * k, 0.5f,
            Fx.Ramp(new Color(1, 0.85f, 0.55f, .9f), new Color(1, .45f, .12f, .5f), new Color(.6f, .15f, .03f, 0)),
            true, "Flipbooks/FireBall_8x8", 8, 8, -1f, 0f, true, 1f, 1f, true, -1f), 1.4f);         // the body behind it
        // Counts follow k: 150 sparks at radius 4, 450 at radius 12 or more, 37 at radius 1 or
        // less.
        Add(Fx.Particles((int)(150 * k), 1.4f, 1, Vector3.Up, 85, 9 * k, 30 * k, new Vector3(0, -12, 0), 0.17f, 1,
            Fx.Ramp(new Color(1, .85f, .45f, 1), new Color(1, .35f, .05f, 0)),
            true, null, 1, 1, -1f, 0f, false, 1f, 1f, true, -1f), 0.5f);                           // sparks
        Add(Fx.Particles((int)(40 * k), 1.7f, 1, Vector3.Up, 70, 6 * k, 20 * k, new Vector3(0, -14, 0), 0.3f, 1,
            Fx.Ramp(new Color(.06f, .05f, .05f, 1), new Color(.06f, .05f, .05f, .9f), new Color(.06f, .05f, .05f, 0)),
            false, "Sprites/dirt_01", 1, 1, 0.3f, 0f, true, 1f, 1f, true, -1f), 0.5f);              // earth and rubble
        Add(Fx.Particles((int)(26 * k), 2.6f, 1, Vector3.Right, 180, 7 * k, 18 * k, new Vector3(0, .3f, 0), 3.4f * k, 0.4f,
            Fx.Ramp(new Color(0.46f, 0.39f, 0.31f, 0.45f), new Color(0.46f, 0.4f, 0.33f, 0)),
            false, "Sprites/smoke_04", 1, 1, 4, 1, true, 1f, 1f, true, -1f), 0.4f);                // a ring of dust close to the ground
        Add(Fx.Particles((int)(26 * k), 8, 0.85f, Vector3.Up, 40, 1, 5 * k, new Vector3(0, .9f, 0), 6.5f * k, 0.3f,
            Fx.Ramp(new Color(0.12f, 0.11f, 0.1f, 0.75f), new Color(0.26f, 0.25f, 0.24f, 0.5f), new Color(0.36f, 0.35f, 0.34f, 0f)),
            false, "Flipbooks/LitSmoke_8x8", 8, 8, 0.8f, 0f, true, 0.8f, 1.3f, true, -1f), 1.6f);  // the cloud, which rises and opens
        Add(Fx.Particles((int)(12 * k), 6, 0.7f, Vector3.Up, 70, 0.5f, 2 * k, new Vector3(0, .35f, 0), 4f * k, 0.5f,
            Fx.Ramp(new Color(0.40f, 0.37f, 0.33f, 0.4f), new Color(0.45f, 0.43f, 0.40f, 0f)),
            false, "Flipbooks/WispySmoke_8x8", 8, 8, 1f, 0f, true, 1f, 1f, true, -1f), 0.8f);      // its thin tail
        Add(Fx.Particles((int)(40 * k), 4.5f, 0.9f, Vector3.Up, 60, 0.5f, 2.5f, new Vector3(0, .6f, 0), 0.07f, 1,
            Fx.Ramp(new Color(1, 0.6f, 0.2f, 1), new Color(1, 0.3f, 0.05f, 0.7f), new Color(0.5f, 0.1f, 0.02f, 0f)),
            true, null, 1, 1, 0.6f, 0f, false, 1f, 1f, true, -1f), 1.2f);                          // embers

        Fx.Manage(map, root);
        Ring(root, k);
        Fx.Flash(root, new Color(1, 0.65f, 0.3f, 1), 40f, 36f * k, 0.6f, new Vector3(0, 3f * k, 0));

        // The ground, burnt where it stood.
        Fx.Decal(map, at, "Sprites/scorch_02", 2.6f * radius, new Color(0.08f, 0.07f, 0.06f, 0.85f), 90f);

        // A missing sound def is skipped and the blast still counts.
        Database<SoundDec>.Get("EffectsExplosion")?.PlayAt(at);
        Count++;
    }

    /// <summary>A shockwave laid along the ground: a flat ring drawn from a radial gradient
    /// that spreads and fades out.</summary>
    private static void Ring(Node3D root, float k)
    {
        // Additive, unshaded and not depth tested, so the ring brightens whatever it crosses and
        // is not hidden by the terrain it cuts through. Culling is off so it also shows from
        // below.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = new Color(1, 0.8f, 0.55f, 0.5f), NoDepthTest = true,
            AlbedoTexture = new GradientTexture2D
            {
                Gradient = new Gradient { Offsets = new float[]{0, .8f, .92f, 1}, Colors = new[]{
                    new Color(1, 1, 1, 0), new Color(1, 1, 1, 0), new Color(1, 1, 1, .6f), new Color(1, 1, 1, 0)}},
                Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(.5f, .5f), FillTo = new Vector2(.5f, 0),
                Width = 256, Height = 256
            }
        };
        var d = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = Vector2.One }, MaterialOverride = mat,
            Scale = new Vector3(2f * k, 1, 2f * k), Position = new Vector3(0, 0.6f * k, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        root.AddChild(d);
        // Parallel, so the ring spreads and fades over the same 0.45 s instead of one after the
        // other. The tween is bound to the ring node and stops if the node goes first.
        var tw = d.CreateTween().SetParallel();
        // The ring grows twelvefold, from 2k to 24k across.
        tw.TweenProperty(d, "scale", new Vector3(24f * k, 1, 24f * k), 0.45f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        tw.TweenProperty(mat, "albedo_color:a", 0f, 0.45f);
    }
}
