/*
 * Pins down the smaller rules the jobs rest on, using the same Play helper and game commands. It
 * covers parsing and defaults of command-file lines, which guns streak or flash and how large,
 * when a rocket counts as landed, the clamp on explosion size, and how repeat, stop and pause act
 * on effects and lights. It also covers how flames follow their piece and the wording and timing
 * of the loader-required notice. Tests that change state shared by later tests (the active map, a
 * flame dec, the loader probe) put it back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;
using Godot;
using RenriMex.NativeKit;
using Xunit;

namespace AshEffects.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class Rules
{
    [Fact]
    public void CommandFileNumbersAreInvariantArgumentsDefaultAndLinesWithoutAMapAreDropped()
    {
        Play.Fresh();
        // boom without a radius gives the default scorch width of 10.4, and 1.5 keeps its dot
        // because numbers are read culture-invariant.
        Play.Order("boom 1.5 -2", "sparks 3 4", "sparks 3 4 2.5 2");
        var scorch = Play.Under<Decal>(Play.Game.Map.RenderNode).Single();
        Assert.Equal(new Vector3(1.5f, 0, -2), scorch.GlobalPosition);
        Assert.Equal(10.4f, scorch.Size.X, 3);
        var sparks = Play.Roots.Skip(1).ToArray();
        Assert.Equal(new[] { new Vector3(3, 1, 4), new Vector3(3, 2.5f, 4) }, sparks.Select(r => r.GlobalPosition));
        // sparks without a height sits at y 1; the fourth number, 2, doubles the second emitter
        // from 34 to 68, so its default is 1.
        Assert.Equal(new[] { 34, 68 }, sparks.Select(r => Play.Under<GpuParticles3D>(r)[1].Amount));

        var map = World.Active.ActiveMap;
        // With no active map the line cannot run; finally restores the map so later tests still
        // have one.
        World.Active.ActiveMap = null;
        string logged;
        try { logged = Play.Order("boom 1 1"); }
        finally { World.Active.ActiveMap = map; }
        // The line is logged as dropped, and the file is still deleted.
        Assert.Contains("  no map: boom 1 1", logged);
        Assert.False(File.Exists(Play.CommandFile));
        // Ten frames later there is still only one decal, so the dropped line is not kept for
        // later.
        Play.Game.Frames(10);
        Assert.Single(Play.Under<Decal>(map.RenderNode));
    }

    [Fact]
    public void WithoutGunSettingsEveryShotStreaksAndATracerWithoutTrailShowsOnlyAFaintHalo()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        var streaked = Tracers.Streaked;
        // The two pistol shots, from a gun with no settings, both streak; the rifle's shot does
        // not.
        Play.Run("fire Ann Pistol 20 0", "fire Ann Pistol 20 0", "fire Ann Rifle 20 0");
        Assert.Equal(streaked + 2, Tracers.Streaked);
        var rifle = Play.Named<MeshInstance3D>("Bullet556");
        // The rifle's round shows a single quad 0.14 wide, the faint halo.
        Assert.Equal(0.14f, Play.Under<MeshInstance3D>(rifle).Select(m => m.Mesh).OfType<QuadMesh>().Single().Size.X);
    }

    [Fact]
    public void FlashSizeComesFromTheGunSettingsOverItsAnimationTypeAndIsOffAtZeroAndForRockets()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        var flashes = Muzzle.Flashes;
        // Fires one shot and looks among the new roots for the flash, the root with three
        // emitters; dividing its quad by 1.6 undoes the bloom and gives the gun's flash size, or
        // null when no flash appeared.
        float? Flash(string gun)
        {
            var before = Play.Roots.Length;
            Play.Run($"fire Ann {gun} 0 -20");
            var flash = Play.Roots.Skip(before).FirstOrDefault(r => Play.Under<GpuParticles3D>(r).Length == 3);
            return flash == null ? null : ((QuadMesh)Play.Under<GpuParticles3D>(flash)[0].DrawPass1).Size.X / 1.6f;
        }
        // The rifle's settings give 0.6.
        Assert.Equal(0.6f, Flash("Rifle").Value, 4);
        // A Foregrip gun, but its settings leave Flash at the settings' own default.
        Assert.Equal(0.45f, Flash("SMG").Value, 4);
        // A flash size of zero and any rocket give no flash, so only two of the four shots count.
        Assert.Null(Flash("SuppressedCarbine"));
        Assert.Null(Flash("R620"));
        Assert.Equal(flashes + 2, Muzzle.Flashes);
    }

    [Fact]
    public void ARocketStillInAZeroLengthStepHasNotLanded()
    {
        Play.Fresh("spawn Colonist Ann 0 0", "fire Ann R760 0 -20");
        var bursts = Rockets.Bursts;
        // A step of zero seconds must not fire the burst; after two seconds of game time it has
        // burst exactly once.
        Play.Game.Map.GetSpawnedEntities<Projectile>().Single().Update(0);
        Assert.Equal(bursts, Rockets.Bursts);
        Play.Run("wait 2");
        Assert.Equal(bursts + 1, Rockets.Bursts);
        // The R-760's blast is radius 5.
        Assert.Equal(13f, Play.Under<Decal>(Play.Game.Map.RenderNode).Single().Size.X, 3);
    }

    [Fact]
    public void ExplosionScaleIsClampedBetweenAQuarterAndThreeTimes()
    {
        Play.Fresh();
        // Both blasts hit the clamp: 450 is three times 150, and 37 is a quarter of 150 rounded
        // down, 150 being the fifth emitter's amount at scale 1.
        Api.Blast(Play.Game.Map, Vector3.Zero, 0.5f);
        Api.Blast(Play.Game.Map, new Vector3(50, 0, 0), 40);
        Assert.Equal(new[] { 37, 450 }, Play.Roots.Select(r => Play.Under<GpuParticles3D>(r)[4].Amount));
    }

    [Fact]
    public void ARepeatBurnSetsANewEndStopEndsBothAndPausedTimeStandsStill()
    {
        Play.Fresh("spawn Colonist Ann 0 0", "spawn Colonist Bo 5 0");
        var (ann, bo) = (Play.Game.Map.GetSpawnedEntities<Human>()[0], Play.Game.Map.GetSpawnedEntities<Human>()[1]);
        // The second, shorter burn replaces the first one's end, so after 1.1 seconds it is out
        // even though the first asked for 10.
        Api.Burn(ann, 10);
        Api.Burn(ann, 1);
        var burn = Play.Roots.Single();
        Play.Run("wait 1.1");
        Assert.False(Play.Emitting(burn));

        Api.Burn(bo, 1);
        Api.Stun(bo, 1);
        // While paused, two seconds pass without ending Bo's one-second effects.
        Play.Run("pause", "wait 2");
        // Roots[0] is Ann's spent burn, so Bo's burn and stun are at 1 and 2.
        var (boBurn, boStun) = (Play.Roots[1], Play.Roots[2]);
        Assert.True(Play.Emitting(boBurn) && Play.Emitting(boStun));
        // Stop ends both of Bo's effects at once and hides every node of the stun except its
        // emitters.
        Api.Stop(bo);
        Assert.False(Play.Emitting(boBurn) || Play.Emitting(boStun));
        Assert.DoesNotContain(Play.Under<Node3D>(boStun), n => n.Visible && n is not GpuParticles3D);
    }

    [Fact]
    public void StandingLightsHoldStillWhilePaused()
    {
        Play.Fresh();
        var s = Api.Standing(Play.Game.Map, "pour", Vector3.Zero, 1);
        Api.Set(s, true);
        // Switching on twice must still leave one working effect.
        Api.Set(s, true);
        Play.Game.Frame();
        var light = Play.Under<OmniLight3D>(Play.Roots.Single()).Single();
        Play.Run("pause");
        // While paused, the light keeps its energy over ten frames and the emitters stay on.
        var held = light.LightEnergy;
        Play.Game.Frames(10);
        Assert.Equal(held, light.LightEnergy);
        Assert.True(Play.Emitting(Play.Roots.Single()));
        Play.Run("resume");
        // After resume, five frames are enough to change the energy again.
        Assert.NotEqual(held, Enumerable.Range(0, 5).Select(_ => { Play.Game.Frame(); return light.LightEnergy; }).Last());
    }

    [Fact]
    public void FlamesTurnWithTheirPieceAndGetNoLightAtZeroEnergy()
    {
        // The dec comes from the shared database; its LightEnergy is set to 0 below and restored
        // in finally, so other tests see the real value.
        var lamp = Database<EffectsFlameDec>.Get("FlameKeroseneLamp");
        var energy = lamp.LightEnergy;
        Play.Fresh("spawn KeroseneLamp k 0 0 90");
        Play.Game.Frame();
        var turned = Play.Roots.Single().GlobalPosition;
        // Spawned turned 90 degrees, the flame sits at x 0.02, z 0 after one frame.
        Assert.Equal(0.02f, turned.X, 4);
        Assert.Equal(0f, turned.Z, 4);
        lamp.LightEnergy = 0;
        try
        {
            Play.Fresh("spawn KeroseneLamp k 0 0");
            Play.Game.Frame();
        }
        finally { lamp.LightEnergy = energy; }
        // With zero energy the flame's root has no OmniLight3D at all.
        Assert.Empty(Play.Under<OmniLight3D>(Play.Roots.Single()));
    }

    [Fact]
    public void TheLoaderNoticeNamesEachModOnceWaitsForTheMenuAndComesOnceASession()
    {
        // One name takes "needs" and "it is"; several are joined with commas and "and" and take
        // "need" and "they are".
        Assert.StartsWith("Effects needs the RenriMex Mod Loader, which is not running, so it is off",
            LoaderRequired.Notice(new[] { "Effects" }).Body);
        Assert.StartsWith("A, B and C need the RenriMex Mod Loader, which is not running, so they are off",
            LoaderRequired.Notice(new[] { "A", "B", "C" }).Body);

        var probe = LoaderRequired.Probe;
        // The probe now reports the loader as absent.
        LoaderRequired.Probe = () => false;
        // Clears whatever LoaderRequired may hold under this AppDomain key, so the check starts as
        // in a new session.
        AppDomain.CurrentDomain.SetData("renrimex.nativekit.loaderRequired", null);
        try
        {
            var said = Play.Capture(() =>
            {
                // Before any menu the notice is printed at once, but no dialog appears.
                Play.Game.LoadData();
                LoaderRequired.Check("Lights", null);
                LoaderRequired.Check("Effects", null);
                Play.Game.Frames(5);
            });
            Assert.Contains("[Effects] Effects needs the RenriMex Mod Loader", said);
            Assert.DoesNotContain("[Dialog]", said);
            said = Play.Capture(() =>
            {
                // Two menus give one dialog, which names both mods, and not in the order they were
                // checked.
                Play.Game.ShowMainMenu();
                Play.Game.ShowMainMenu();
            });
            Assert.Single(Regex.Matches(said, @"\[Dialog\]"));
            Assert.Contains("Effects and Lights need", said);
        }
        finally
        {
            // Restores the real probe and reloads the data.
            LoaderRequired.Probe = probe;
            Play.Game.LoadData();
        }
    }
}
