using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using HarmonyLib;
using Dec;

namespace AshEffects;

/// <summary>
/// Rocket exhaust, backblast and detonation.
///
/// Every launch of a configured rocket gets a hot exhaust pointing back from the nozzle, a
/// nozzle light, a smoke wake and, for rounds fired from the hands, a backblast. On impact
/// it sets off an explosion and, when configured, a sound.
/// </summary>
internal static class Rockets
{
    static Dictionary<string, EffectsRocketDec> _decs;
    internal static int Launches, Bursts;

    internal static EffectsRocketDec For(string projectile)
    {
        // Built once on first lookup. ToDictionary throws if two decs name the same projectile.
        _decs ??= Dec.Database<EffectsRocketDec>.List.Where(d => d.Projectile != null)
            .ToDictionary(d => d.Projectile);
        return projectile != null && _decs.TryGetValue(projectile, out var d) ? d : null;
    }

    static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
        AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

    // Smoke wake per rocket in flight, and rockets already detonated. A landing shows as the
    // position no longer changing across an update.
    static readonly Dictionary<Projectile, GpuParticles3D> Trail = new();
    /// <summary>
    /// Landed.Clear at the cap is harmless because a landed rocket has already left Trail, and the
    /// Update patch ignores projectiles not in Trail.
    /// </summary>
    static readonly HashSet<Projectile> Landed = new();

    [HarmonyPatch(typeof(Projectile), "LaunchAt")]
    static class Launched
    {
        static void Postfix(Projectile __instance, Entity launcher)
        {
            try
            {
                var d = For(__instance.Dec?.DecName);
                // Only mesh-rendered projectiles can host the exhaust and nozzle light.
                if (d == null || __instance.Renderer is not MeshRenderer r) return;
                Launch(__instance, r, d, launcher is Weapon);
            }
            catch (Exception e) { EffectsMod.Log("⚠ rocket launch: " + e.Message); }
        }
    }

    static void Launch(Projectile p, MeshRenderer r, EffectsRocketDec d, bool fromHands)
    {
        var node = Tracers.Node(r);
        var model = Tracers.Attached(r);
        // Bail out before hiding the model, so a rocket is never left invisible with no exhaust.
        if (node == null) return;
        if (model != null) model.Visible = false;

        // Hot exhaust: short-lived bright particles snapping out behind the nozzle.
        var exhaust = Fx.Particles(30, 0.09f, 0, Vector3.Back, 8, 0.5f, 1.0f, Vector3.Zero,
            0.18f, 1f, Fx.Ramp(new Color(1, .75f, .4f, .9f), new Color(1, .35f, .08f, 0)), true,
            oneShot: false);
        exhaust.Position = new Vector3(0, 0, d.Nozzle);
        node.AddChild(exhaust);

        // A light at the nozzle sells the rocket as a jet rather than a thrown shell.
        node.AddChild(new OmniLight3D
        {
            LightColor = new Color(1, .6f, .3f), LightEnergy = 1.2f, OmniRange = 4f,
            Position = new Vector3(0, 0, d.Nozzle - 0.3f),
        });

        // The smoke wake lives on a managed world-space root that follows the rocket.
        var map = p.Map;
        // 240 particles over 3.2 s is a steady 75 per second. The 0.8 quad gets automatic
        // proximity fade.
        var smoke = Fx.Particles(240, 3.2f, 0, Vector3.Up, 50f, 0.05f, 0.25f, new Vector3(0, 0.18f, 0),
            0.8f, 0.35f,
            Fx.Ramp(new Color(0.62f, .62f, .62f, .2f), new Color(0.45f, .45f, .45f, .1f),
                    new Color(0.4f, .4f, .4f, 0)),
            false, "Flipbooks/WispySmoke_8x8", 8, 8, spin: true, oneShot: false);
        // Life 0 means the trail is not timed. It is freed only once the rocket lands.
        var root = Fx.Root(map, p.PositionWorld, 0);
        root.Name = "RocketTrail";
        root.AddChild(smoke);
        Fx.Manage(map, root);
        Trail[p] = smoke;
        Launches++;

        if (d.Backblast && fromHands) Backblast(map, p.PositionWorld, Velocity(p).Normalized());
    }

    /// <summary>
    /// Flames, sparks, soot and smoke erupting behind the shooter, with a short flash.
    /// </summary>
    static void Backblast(Map map, Vector3 muzzle, Vector3 ahead)
    {
        var back = -ahead;
        // The blast origin sits 1.15 behind the launch point, opposite the flight direction.
        var root = Fx.Root(map, muzzle - ahead * 1.15f, 3.5f);
        root.AddChild(Fx.Particles(10, 0.14f, 1f, back, 16f, 3f, 9f, Vector3.Zero, 1.1f, 0.5f,
            Fx.Ramp(new Color(1, .9f, .6f, .95f), new Color(1, .45f, .1f, 0)),
            true, "Sprites/muzzle_02"));
        root.AddChild(Fx.Particles(30, 0.5f, 1f, back, 14f, 6f, 16f, new Vector3(0, -5, 0), 0.08f, 1f,
            Fx.Ramp(new Color(1, .8f, .4f), new Color(1, .3f, .05f, 0)), true));
        root.AddChild(Fx.Particles(16, 1.6f, 0.95f, back, 18f, 2.5f, 9f, new Vector3(0, 0.5f, 0), 1f, 0.35f,
            Fx.Ramp(new Color(.3f, .29f, .27f, .5f), new Color(.42f, .41f, .39f, .25f),
                    new Color(.5f, .5f, .48f, 0)),
            false, "Flipbooks/LitSmoke_8x8", 8, 8, 4.5f, spin: true));
        // Soot spray low on the ground behind the tube.
        var soot = Fx.Particles(10, 1.2f, 1f, Vector3.Right, 180f, 1f, 3f, new Vector3(0, 0.2f, 0),
            1f, 0.4f, Fx.Ramp(new Color(.46f, .39f, .31f, .28f), new Color(.46f, .4f, .33f, 0)),
            false, "Sprites/smoke_04", 1, 1, 3f, 1f, spin: true, oneShot: true);
        root.AddChild(soot);
        // Placed after AddChild because a global position needs the node in the tree. The height
        // is fixed at world Y 0.25, and the position is 1.2 further back horizontally.
        soot.GlobalPosition = new Vector3(root.GlobalPosition.X + back.X * 1.2f, 0.25f,
            root.GlobalPosition.Z + back.Z * 1.2f);
        Fx.Manage(map, root);
        Fx.Flash(root, new Color(1, .65f, .3f), 5f, 6f, 0.2f);
    }

    /// <summary>Per-frame: the trail follows, and a stop is a landing.</summary>
    [HarmonyPatch(typeof(Projectile), "Update")]
    static class Flying
    {
        /// <summary>
        /// Records the position before Update, so the postfix can tell whether the rocket moved
        /// this frame.
        /// </summary>
        static void Prefix(Projectile __instance, out Vector3 __state)
            => __state = __instance.PositionWorld;

        static void Postfix(Projectile __instance, double deltaTime, Vector3 __state)
        {
            if (!Trail.ContainsKey(__instance)) return;
            try { Fly(__instance, __state, deltaTime); }
            catch (Exception e) { EffectsMod.Log("⚠ rocket: " + e.Message); }
        }
    }

    static void Fly(Projectile p, Vector3 before, double dt)
    {
        // A zero-length step would show no movement and be misread as a landing.
        if (dt <= 0 || Landed.Contains(p)) return;
        var v = Velocity(p);
        Trail.TryGetValue(p, out var smoke);
        var pos = p.PositionWorld;
        if (pos != before)
        {
            // The emitter sits a little behind the motion so particles lag the warhead.
            if (GodotObject.IsInstanceValid(smoke)) smoke.GlobalPosition = pos - v.Normalized() * 0.3f;
            return;
        }

        Landed.Add(p);
        if (Landed.Count > 64) Landed.Clear();
        var rd = For(p.Dec?.DecName);
        var map = p.Map;

        // Find the hit point with a ray along the motion, falling back to where the rocket stopped.
        const uint mask = 1 | 2 | 4;
        // The ray covers 1.5 times this step's travel to reach the surface. At 40 m/s and 0.016 s
        // that is 0.64 × 1.5 = 0.96 m. It checks collision layers 1–3 and areas.
        var q = PhysicsRayQueryParameters3D.Create(before, before + v * (float)dt * 1.5f, mask);
        q.CollideWithAreas = true;
        var hit = map.RenderNode.GetWorld3D().DirectSpaceState.IntersectRay(q);
        var at = hit.Count > 0 ? (Vector3)hit["position"] : before;

        // Removed first so later updates for this projectile return early.
        Trail.Remove(p);
        if (GodotObject.IsInstanceValid(smoke))
        {
            // The column outlives the warhead by design; let what it holds finish.
            smoke.Emitting = false;
            // 3.5 s is longer than the 3.2 s particle life, so the last puffs fade before the root
            // goes.
            Fx.Free(smoke.GetParent(), 3.5f);
        }

        Explosions.At(map, at, rd?.Blast ?? 4f);
        // Sound errors are caught separately, so the explosion and the burst count still happen.
        try
        {
            rd?.Sound?.PlayAt(at);
        }
        catch (Exception e) { EffectsMod.Log("⚠ explosion sound: " + e.Message); }
        Bursts++;
    }
}
