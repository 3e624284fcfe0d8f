using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace AshEffects;

static class Tracers
{
    /// <summary>
    /// Harmony field refs looked up by name; the strings must match the fields on MeshRenderer.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MeshRenderer, MeshInstance3D> Node =
        AccessTools.FieldRefAccess<MeshRenderer, MeshInstance3D>("RenderNode");
    internal static readonly AccessTools.FieldRef<MeshRenderer, Node3D> Attached =
        AccessTools.FieldRefAccess<MeshRenderer, Node3D>("AttachedEffect");

    /// <summary>
    /// Built on the first lookup and never rebuilt. Two decs naming the same projectile make
    /// ToDictionary throw.
    /// </summary>
    static Dictionary<string, EffectsTracerDec> _tracers;
    static Dictionary<string, EffectsGunDec> _guns;

    internal static EffectsTracerDec TracerFor(string projectile)
        => projectile != null && (_tracers ??= Dec.Database<EffectsTracerDec>.List
            .Where(d => d.Projectile != null).ToDictionary(d => d.Projectile)).TryGetValue(projectile, out var t)
            ? t : null;

    internal static EffectsGunDec GunFor(string gun)
        => gun != null && (_guns ??= Dec.Database<EffectsGunDec>.List
            .Where(d => d.Gun != null).ToDictionary(d => d.Gun)).TryGetValue(gun, out var g) ? g : null;

    // the round being fired now, set by the FireShot prefix for the LaunchAt postfix to read
    [ThreadStatic] internal static Weapon Firing;
    /// <summary>
    /// Shot count per weapon, held in a one-element array so it can be bumped in place. The weak
    /// table lets weapons be collected.
    /// </summary>
    static readonly ConditionalWeakTable<Weapon, int[]> Rounds = new();

    // which shot should carry the streak; the halo carries every shot
    static bool HasTail()
    {
        // A gun without settings, or with TailEvery of 0 or 1, streaks every shot.
        var every = GunFor(Firing?.WeaponDec?.DecName)?.TailEvery ?? 1;
        // Launches outside FireShot have no Firing and always streak.
        if (every <= 1 || Firing == null) return true;
        // The prefix counts the shot before the launch, so with TailEvery 3 the third, sixth and
        // ninth shots streak.
        return Rounds.GetValue(Firing, _ => new int[] { 0 })[0] % every == 0;
    }

    internal static int Shown, Streaked;

    // each flight is its own node, stretched along its own path every frame
    const float StreakAlpha = 0.38f; // streaks render faint

    /// <summary>
    /// Built once on first use and shared by every streak material.
    /// </summary>
    static ImageTexture _streakTex;

    static ImageTexture StreakTex()
    {
        if (_streakTex != null) return _streakTex;
        var img = Image.CreateEmpty(32, 128, false, Image.Format.Rgba8);
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 32; x++)
            {
                var across = 1f - Mathf.Abs(x / 31f * 2f - 1f); // bright in the middle
                var along = 1f - y / 127f; // bright at the head
                // Alpha is (y/127)^1.5 times across^1.6. Near the middle column that is about 0.34
                // at row 64 and 0.95 at row 127, and it is 0 at row 0 and at both side edges.
                img.SetPixel(x, y, new Color(1, 1, 1,
                    Mathf.Pow(across, 1.6f) * Mathf.Pow(1f - along, 1.5f)));
            }
        return _streakTex = ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// One material per exact color, shared by every tracer of that color and never evicted.
    /// </summary>
    static readonly Dictionary<Color, StandardMaterial3D> Core = new();
    static readonly Dictionary<Color, StandardMaterial3D> Halo = new();
    static readonly Dictionary<Color, StandardMaterial3D> FaintHalo = new();
    static readonly Dictionary<Color, StandardMaterial3D> StreakMat = new();

    // a small lit slug at the round's tip, in the tracer's own color
    static StandardMaterial3D CoreOf(Color c) => Core.TryGetValue(c, out var m) ? m
        : Core[c] = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = c.Lerp(Colors.White, 0.35f), EmissionEnabled = true, Emission = c,
            EmissionEnergyMultiplier = 3f };

    // a soft halo around the tip, so the color reads without hiding anything
    static StandardMaterial3D HaloOf(Color c, bool faint) =>
        (faint ? FaintHalo : Halo).TryGetValue(c, out var m) ? m
        : (faint ? FaintHalo : Halo)[c] = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            AlbedoColor = new Color(c.R, c.G, c.B, faint ? 0.3f : 0.8f),
            AlbedoTexture = Fx.SoftDot,
        };

    // the fading trail behind it
    static StandardMaterial3D StreakOf(Color c) => StreakMat.TryGetValue(c, out var m) ? m
        : StreakMat[c] = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = new Color(c.Lerp(Colors.White, 0.1f), StreakAlpha),
            AlbedoTexture = StreakTex(),
        };

    /// <summary>
    /// Shared by all tracers, so changing it changes every live round.
    /// </summary>
    static readonly CapsuleMesh Slug = new() { Radius = 0.022f, Height = 0.34f, RadialSegments = 6, Rings = 1 };
    static readonly QuadMesh Quad = new() { Size = new Vector2(0.2f, 0.2f) };
    static readonly QuadMesh FaintQuad = new() { Size = new Vector2(0.14f, 0.14f) };
    /// <summary>
    /// Unit size with this offset spans z 0 to -1, so the holder's Z scale is the streak length.
    /// </summary>
    static readonly PlaneMesh StreakMesh = new()
        { Size = new Vector2(1f, 1f), Orientation = PlaneMesh.OrientationEnum.Y,
          CenterOffset = new Vector3(0f, 0f, -0.5f) }; // grows toward -Z, away from the muzzle

    /// <summary>
    /// Keyed weakly by projectile, so an entry goes with its round. Only streaked rounds get one.
    /// </summary>
    static readonly ConditionalWeakTable<Projectile, Streak> Streaks = new();

    sealed class Streak
    {
        public Node3D Node;
        public Vector3 From;
        public float Length, Width;
    }

    /// <summary>
    /// Length is the distance flown from launch, clamped to 0.01..Length. With Length 4, a round
    /// 1.5 out gives 1.5 and one 10 out gives 4. Width scales X and Y.
    /// </summary>
    static void Stretch(Projectile p, Streak s)
    {
        if (GodotObject.IsInstanceValid(s.Node))
            s.Node.Scale = new Vector3(s.Width, s.Width,
                Mathf.Clamp(p.PositionWorld.DistanceTo(s.From), 0.01f, s.Length));
    }

    // a round's own mesh shows nothing that flies that fast: light it as a slug,
    // add a halo around its tip, and a fading streak behind it
    static void Tracer(Projectile p, MeshRenderer r, EffectsTracerDec t)
    {
        var node = Node(r);
        // A renderer without its node gets no tracer and counts nothing.
        if (node == null) return;
        var c = Fx.Hex(t.Core);
        // only some shots carry the streak, as the gun's settings say;
        // the halo is on every one
        var withTail = t.Trail && HasTail();

        node.MaterialOverride = CoreOf(c); // the round's own mesh becomes a lit slug
        // Rotated so the capsule, built along Y, lies along Z like the streak.
        node.AddChild(new MeshInstance3D { Mesh = Slug, MaterialOverride = CoreOf(c),
            RotationDegrees = new Vector3(90f, 0f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        // Halo-only shots get a smaller, fainter dot: 0.14 at alpha 0.3, against 0.2 at 0.8.
        node.AddChild(new MeshInstance3D { Mesh = withTail ? Quad : FaintQuad,
            MaterialOverride = HaloOf(c, !withTail), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        Shown++;

        var trail = Attached(r);
        if (trail != null) // the game's own bullet trail goes
            foreach (var x in trail.GetChildren(false).OfType<Trail3D>())
                if (x.Name == "BulletTrail") { x.TrailEnabled = false; x.Visible = false; }

        // Halo-only rounds stop here and get no Streaks entry, so Flying leaves them alone.
        if (!withTail) return;
        // the streak belongs to the flying node, not the world: re-stretched every
        // frame as it flies, and gone with it
        var g = new Node3D { Scale = new Vector3(t.Width, t.Width, 0.01f) };
        // Starts at the clamp floor of 0.01 until Update first stretches it.
        node.AddChild(g);
        foreach (var yaw in new[] { 0f, 90f }) // two planes cross into a cheap ribbon
            g.AddChild(new MeshInstance3D { Mesh = StreakMesh, MaterialOverride = StreakOf(c),
                RotationDegrees = new Vector3(0f, 0f, yaw), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        // From is the launch point. Add throws if this projectile already has a streak, and
        // Launched's catch reports it.
        Streaks.Add(p, new Streak { Node = g, From = p.PositionWorld, Length = t.Length, Width = t.Width });
        Streaked++;
    }

    [HarmonyPatch(typeof(RangedAttack), nameof(RangedAttack.FireShot))]
    static class Fired
    {
        static void Prefix(RangedAttack __instance)
        {
            // Set before FireShot runs, so LaunchAt postfixes inside it can read the weapon on
            // this thread. Postfix clears it.
            Firing = __instance.Weapon;
            // Counted once per FireShot call.
            if (Firing != null) Rounds.GetValue(Firing, _ => new int[] { 0 })[0]++;
        }
        static void Postfix() => Firing = null;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.LaunchAt))]
    static class Launched
    {
        static void Postfix(Projectile __instance)
        {
            // A tracer failure is reported and never breaks the launch.
            try
            {
                var t = TracerFor(__instance.Dec?.DecName);
                // Only mesh-rendered rounds get a tracer.
                if (t != null && __instance.Renderer is MeshRenderer r) Tracer(__instance, r, t);
            }
            catch (Exception ex) { EffectsMod.Log("⚠ tracer: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Update))]
    static class Flying
    {
        static void Postfix(Projectile __instance)
        {
            // Runs after the game's own Update has moved the round.
            if (Streaks.TryGetValue(__instance, out var s)) Stretch(__instance, s);
        }
    }
}
