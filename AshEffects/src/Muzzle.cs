using System;
using Ascent.Entities;
using Godot;
using HarmonyLib;
using Dec;

namespace AshEffects;

/// <summary>
/// Muzzle flash per shot.
///
/// RangedAttack.FireShot is patched, so the flash is keyed off the weapon the shooter actually
/// holds: a per-gun size when one is configured, otherwise a default by animation type.
/// </summary>
internal static class Muzzle
{
    internal static int Flashes;

    /// <summary>
    /// Fallback size by animation type: pistols 0.32, foregrip 0.38, anything else or no type 0.46.
    /// </summary>
    static float Default(WeaponDec d) => d.AnimationType?.DecName switch
    {
        "Pistol" => 0.32f,
        "Foregrip" => 0.38f,
        _ => 0.46f,
    };

    /// <summary>
    /// Resolves the non-public attacker field once, instead of reflecting on every shot.
    /// </summary>
    static readonly AccessTools.FieldRef<Attack, Entity> Attacker =
        AccessTools.FieldRefAccess<Attack, Entity>("attacker");

    [HarmonyPatch(typeof(RangedAttack), "FireShot")]
    static class Fired
    {
        static void Postfix(RangedAttack __instance)
        {
            // Any failure is logged and swallowed, so the game's own firing never sees an
            // exception from here.
            try
            {
                var weapon = __instance.Weapon;
                var shooter = Attacker(__instance);
                if (weapon?.WeaponDec == null || shooter?.Map == null || shooter.Renderer == null) return;
                // Rockets have their own handling (exhaust, backblast); a flash here would be wrong.
                if (Rockets.For(weapon.WeaponDec.Ammo?.ProjectileDec?.DecName) != null) return;

                float size = Tracers.GunFor(weapon.WeaponDec.DecName)?.Flash ?? Default(weapon.WeaponDec);
                // A configured size of zero or less turns the flash off for that gun.
                if (size <= 0f) return;

                var muzzle = shooter.Renderer.GetWeaponMuzzle();
                Muzzle.Flash(shooter, muzzle.Origin, size);
            }
            catch (Exception e) { EffectsMod.Log("⚠ muzzle: " + e.Message); }
        }
    }

    internal static void Flash(Entity shooter, Vector3 at, float size)
    {
        // The root's 1.4 s life outlasts the longest child, the 1.1 s smoke.
        var root = Fx.Root(shooter.Map, at, 1.4f);

        // Hot bloom: a short, wide burst that gives the weapon its "fired" reading.
        root.AddChild(Fx.Particles(1, 0.06f, 1f, Vector3.Up, 0, 0, 0, Vector3.Zero,
            size * 1.6f, 0.7f, Fx.Ramp(new Color(1f, .92f, .7f, .95f), new Color(1, .6f, .25f, 0)),
            true, "Sprites/star_04", spin: true));

        // Soft warm halo behind it.
        root.AddChild(Fx.Particles(1, 0.09f, 1f, Vector3.Up, 0, 0, 0, Vector3.Zero,
            size * 2.4f, 0.6f, Fx.Ramp(new Color(1, .7f, .35f, .5f), new Color(1, .45f, .15f, 0)),
            true, "Sprites/light_01"));

        // A whisp of smoke rolling off the barrel.
        root.AddChild(Fx.Particles(3, 1.1f, 1f, Vector3.Up, 35, 0.2f, 0.6f, new Vector3(0, 0.25f, 0),
            size * 1.1f, 0.4f, Fx.Ramp(new Color(0.55f, 0.53f, 0.5f, .3f), new Color(0.6f, 0.58f, 0.55f, 0)),
            false, "Sprites/smoke_04", 1, 1, 1.5f, spin: true));

        // Registered after the particles are attached, so the registry receives the complete
        // effect.
        Fx.Manage(shooter.Map, root);
        Fx.Flash(root, new Color(1, .72f, .4f), 2.2f, 4.5f, 0.07f);
        Flashes++;
    }
}
