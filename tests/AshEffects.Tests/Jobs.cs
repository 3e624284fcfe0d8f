/*
 * Runs end-to-end xUnit tests of the effects mod against the host game inside this process, using
 * the Play helper. Most tests hand Game command lines to Play.Fresh, then run frames or game-time
 * waits, and inspect the Godot nodes under the map and the lines printed or logged. Counters such
 * as Explosions.Count and Tracers.Shown are static and keep counting across the whole test run, so
 * tests read them first and check only the rise. One test instead starts Game.dll as a separate
 * process with --no-loader and talks to it over standard input and output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Godot;
using HarmonyLib;
using Xunit;

namespace AshEffects.Tests;

/// <summary>One test a job, as the player or another mod starts it.</summary>
public class Jobs
{
    [Fact]
    public void ModStartPatchesTicksAndListsFiveDevCommands()
    {
        // The start-up line must reach both the printed output and the log file; in the log it
        // follows a time stamp and two spaces, as the last test pins down.
        Assert.Contains("[Effects] ready: tracers", Play.Started);
        Assert.Contains("  ready: tracers", File.ReadAllText(Play.Log));
        Assert.DoesNotContain("needs the RenriMex Mod Loader", Play.Started);
        // Each of the three game methods must carry a Harmony patch registered under the id
        // renrimex.effects.
        foreach (var m in new[] { AccessTools.Method(typeof(RangedAttack), "FireShot"),
                     AccessTools.Method(typeof(Projectile), "LaunchAt"), AccessTools.Method(typeof(Projectile), "Update") })
            Assert.Contains("renrimex.effects", Harmony.GetPatchInfo(m).Owners);
        // Game.Dev prints each loader dev command as "n. [Category] Label", numbered from 1, so
        // this counts the Effects lines; only one-digit numbers match the pattern.
        Assert.Equal(5, Regex.Matches(Play.Run("dev"), @"^\d\. \[Effects\] ", RegexOptions.Multiline).Count);
        Assert.Contains("live:", Play.Order("report"));
    }

    [Fact]
    public void WithoutTheLoaderTheModSaysSoOnceTheMenuIsOpenAndNeverStarts()
    {
        // Game.dll runs beside the test assembly as its own process, so nothing this test process
        // has patched or loaded carries over into it.
        var game = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --no-loader")
            { RedirectStandardInput = true, RedirectStandardOutput = true });
        game.StandardInput.WriteLine("dev");
        // Closing standard input lets the game's reader thread see end of input and complete its
        // line queue; Main then runs the queued dev line and leaves its loop, and only then can
        // ReadToEnd return instead of waiting forever.
        game.StandardInput.Close();
        var said = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        var needs = said.IndexOf("[Effects] Effects needs the RenriMex Mod Loader");
        // An InRange from 0 fails both when the notice is missing, since IndexOf gives -1, and
        // when it comes after the menu line.
        Assert.InRange(needs, 0, said.IndexOf("[Game] main menu"));
        // The dialog, unlike the printed notice, must wait until the menu has been shown; a
        // missing dialog gives -1 and fails this too.
        Assert.True(said.IndexOf("[Dialog] RenriMex Mod Loader required") > said.IndexOf("[Game] main menu"));
        Assert.Single(Regex.Matches(said, @"\[Dialog\]"));
        Assert.DoesNotContain("ready:", said);
        // Game.Command answers dev with this line when the loader is off, without touching the
        // loader's types.
        Assert.Contains("no dev commands", said);
    }

    [Fact]
    public void DevExplosionsBurstBesideTheFirstColonist()
    {
        // Read first, because the static count already includes explosions from earlier tests.
        var count = Explosions.Count;
        var said = Play.Fresh("spawn Colonist Ann 1 2", "dev 1", "dev 2");
        // Ann stands at x 1, z 2; the two bursts land at x 7 and x 8 on her z, 0.15 above the
        // ground.
        Assert.Equal(new[] { new Vector3(7, 0.15f, 2), new Vector3(8, 0.15f, 2) }, Play.Roots.Select(r => r.GlobalPosition));
        Assert.All(Play.Roots, r =>
        {
            // Each burst is ten particle emitters, one plane mesh and one omni light; the rocket
            // test picks out its explosion by the same count of ten.
            Assert.Equal(10, Play.Under<GpuParticles3D>(r).Length);
            Assert.IsType<PlaneMesh>(Play.Under<MeshInstance3D>(r).Single().Mesh);
            Assert.Single(Play.Under<OmniLight3D>(r));
        });
        var scorches = Play.Under<Decal>(Play.Game.Map.RenderNode);
        // The two scorches are 10.4 and 13 wide, in the ratio 4 to 5; Rules ties a width of 13 to
        // the R-760's radius-5 blast.
        Assert.Equal(10.4f, scorches[0].Size.X, 3);
        Assert.Equal(13f, scorches[1].Size.X, 3);
        Assert.Equal(2, Regex.Matches(said, @"\[Sound\] EffectsExplosion at").Count);
        Assert.Equal(count + 2, Explosions.Count);

        // A fresh map has no colonist, so dev 1 only prints its notice and adds no effect.
        Assert.Contains("[Effects] no colonist on this map", Play.Fresh("dev 1"));
        Assert.Empty(Play.Roots);
    }

    [Fact]
    public void DevBurnAndStunFollowTheColonistFlickerAndEndInGameTime()
    {
        // Ann is moved to (3, 0, 4) only after both effects exist, so the position checks below
        // show that they follow her.
        Play.Fresh("spawn Colonist Ann 0 0", "dev 3", "dev 4", "move Ann 3 4");
        var (burn, stun) = (Play.Roots[0], Play.Roots[1]);
        var glow = burn.GetNodeOrNull<OmniLight3D>("Glow");
        // Samples the burn's Glow light over five frames; more than one distinct energy means it
        // flickers.
        var seen = Enumerable.Range(0, 5).Select(_ => { Play.Game.Frame(); return glow.LightEnergy; }).ToList();
        Assert.True(seen.Distinct().Count() > 1);
        Assert.All(Play.Under<MeshInstance3D>(stun), arc => Assert.NotEqual(new Vector3(0, 0.9f, 0), arc.Position));
        Assert.Equal(new Vector3(3, 0, 4), burn.GlobalPosition);
        Assert.Equal(new Vector3(3, 0, 4), stun.GlobalPosition);
        // wait 5 is 300 frames through Game.Frames, so it counts game time: the stun has ended by
        // then, the burn has not.
        Play.Run("wait 5");
        Assert.False(Play.Emitting(stun));
        Assert.True(Play.Emitting(burn));
        // The repeat ends it ten seconds from now, not from the first.
        Play.Run("dev 3", "wait 9");
        // Fourteen seconds after the first burn it still emits, so its end at 10 no longer holds;
        // the repeat at 5 moved that end to 15.
        Assert.True(Play.Emitting(burn));
        Play.Run("wait 1.1");
        // Off at 15.1 seconds, just past the repeat's ten.
        Assert.False(Play.Emitting(burn));
    }

    [Fact]
    public void ReportLogsTheCountsAndDataAndTheFileLineAddsTheLiveEffects()
    {
        Play.Fresh("spawn Colonist Ann 0 0", "dev 3");
        // Runs dev 5, the report, and takes only what it logs: the counts line ends with the data
        // totals of two tracers, three guns and two rockets.
        Assert.Matches(@"  tracers \d+ .* burns \d+, .*; data: 2 tracers, 3 guns, 2 rockets\n$",
            Play.Logged(() => Play.Run("dev 5")));
        // The report sent as a command-file line also lists each live effect with its target and
        // its place to one decimal.
        Assert.Contains("  live: burn on Ann at (0.0, 0.0, 0.0) for ", Play.Order("report"));
    }

    [Fact]
    public void CommandFileLinesRunOnceAndTheFileGoes()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        // Each line runs once and in order; the stun comes after stop, so it is the only live
        // effect the report lists.
        var logged = Play.Order("boom 2 3 5", "burn ann 3", "stop Ann", "stun Ann", "sparks 1 1",
            "boom x", "jump", "burn Bob", "report");
        // Once its lines have run, the command file is deleted.
        Assert.False(File.Exists(Play.CommandFile));
        // Each line's result is logged after two spaces; a bad number, an unknown command and a
        // missing name each log a line without stopping the lines after them.
        foreach (var line in new[] { "boom 2,3 r5", "burn ann", "stop Ann", "stun Ann", "sparks 1,1",
                     "boom x → ", "unknown: jump", "no Bob", "live: stun on Ann" })
            Assert.Contains("  " + line, logged);
        Assert.Equal(4, Play.Roots.Length);
        // Twenty more frames log nothing, since no line runs twice.
        Assert.Empty(Play.Logged(() => Play.Game.Frames(20)));
    }

    [Fact]
    public void TracersLightTheRoundAndStreakEveryTailEverythShot()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        // Read first, so only this test's three shots are counted.
        var (shown, streaked) = (Tracers.Shown, Tracers.Streaked);
        // Three SMG shots: each shows a round, but only one is streaked.
        Play.Run("fire Ann SMG 20 0", "fire Ann SMG 20 0", "fire Ann SMG 20 0");
        Assert.Equal((shown + 3, streaked + 1), (Tracers.Shown, Tracers.Streaked));
        // Drops the mesh named after the colonist, leaving the three rounds.
        var rounds = Play.Under<MeshInstance3D>(Play.Game.Map.RenderNode).Where(n => n.Name != "Ann").ToArray();
        // A streak is a child whose type is exactly Node3D and whose name is empty; comparing
        // GetType() instead of using is keeps MeshInstance3D and other subclasses out.
        var streaks = rounds.Select(r => Play.Under<Node3D>(r)
            .SingleOrDefault(n => n.GetType() == typeof(Node3D) && n.Name == "")).ToArray();
        // Only the third round has a streak.
        Assert.Equal(new[] { false, false, true }, streaks.Select(s => s != null));
        Assert.All(rounds, r =>
        {
            Assert.IsType<StandardMaterial3D>(r.MaterialOverride);
            Assert.Contains(Play.Under<MeshInstance3D>(r), m => m.Mesh is QuadMesh);
            // The trail under each round's AttachedEffect must be both hidden and switched off.
            var trail = Play.Under<Trail3D>(Play.Under<Node3D>(r).Single(n => n.Name == "AttachedEffect")).Single();
            Assert.False(trail.Visible || trail.TrailEnabled);
        });
        Play.Game.Frame();
        // 120 m/s for a sixtieth of a second.
        Assert.Equal(2f, streaks[2].Scale.Z, 2);
    }

    [Fact]
    public void MuzzleFlashesAtTheWeaponsMuzzle()
    {
        // The fifth number turns Ann 90 degrees about Y, so the check depends on her rotation.
        Play.Fresh("spawn Colonist Ann 0 0 90");
        var flashes = Muzzle.Flashes;
        Play.Run("fire Ann Pistol 20 0");
        var flash = Play.Roots.Single();
        // The flash's root must sit exactly at the origin of the muzzle transform her renderer
        // reports.
        Assert.Equal(Play.Game.Map.GetSpawnedEntities<Human>().Single().Renderer.GetWeaponMuzzle().Origin, flash.GlobalPosition);
        // The pistol has no gun settings: its animation type gives 0.32, the bloom 1.6 times that.
        Assert.Equal(0.32f * 1.6f, ((QuadMesh)Play.Under<GpuParticles3D>(flash)[0].DrawPass1).Size.X, 4);
        Assert.Equal(flashes + 1, Muzzle.Flashes);
    }

    [Fact]
    public void RocketsFlySmokingAndBurstWhereTheyLand()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        var (launches, bursts, booms) = (Rockets.Launches, Rockets.Bursts, Explosions.Count);
        Play.Run("fire Ann R620 0 -20");
        var rocket = Play.Named<MeshInstance3D>("RocketR620");
        // The projectile's own AttachedEffect stays hidden, while the single emitter under the
        // rocket keeps emitting (OneShot off) and one light goes with it.
        Assert.False(Play.Under<Node3D>(rocket).Single(n => n.Name == "AttachedEffect").Visible);
        Assert.False(Play.Under<GpuParticles3D>(rocket).Single().OneShot);
        Assert.Single(Play.Under<OmniLight3D>(rocket));
        // The smoke lives under a separately named RocketTrail node and is checked again after
        // landing.
        var smoke = Play.Under<GpuParticles3D>(Play.Named<Node3D>("RocketTrail")).Single();
        // The backblast, behind the shooter: the rocket flies towards -Z.
        Assert.True(Play.Roots.Single().GlobalPosition.Z > 0);
        Play.Game.Frames(10);
        // Ten frames are a sixth of a second, so smoke already past z -3 has moved at more than 18
        // m/s.
        Assert.True(smoke.GlobalPosition.Z < -3);
        // 1.5 seconds of game time is 90 frames, enough for the rocket to reach its target 20 m
        // out.
        var said = Play.Run("wait 1.5");
        Assert.Contains("[Sound] EffectsRocketHit", said);
        // The burst is the root with ten emitters, as an explosion has.
        var boom = Play.Roots.Single(r => Play.Under<GpuParticles3D>(r).Length == 10);
        // A precision of 1 means the landing z must round to -20.0.
        Assert.Equal(-20f, boom.GlobalPosition.Z, 1);
        // Landing stops the trail's smoke.
        Assert.False(smoke.Emitting);
        Assert.Equal((launches + 1, bursts + 1, booms + 1), (Rockets.Launches, Rockets.Bursts, Explosions.Count));
    }

    [Fact]
    public void StandingFireComesWithItsPieceAndGoesWithIt()
    {
        // A brazier at (2, 2) and a firepit at (-2, 2); one frame is run before the roots are
        // read.
        Play.Fresh("spawn Brazier b 2 2", "spawn Firepit f -2 2");
        Play.Game.Frame();
        var (brazier, firepit) = (Play.Roots[0], Play.Roots[1]);
        // The brazier's fire sits 1 unit up; the brazier has two emitters, the firepit three.
        Assert.Equal(1f, brazier.GlobalPosition.Y, 4);
        Assert.Equal(2, Play.Under<GpuParticles3D>(brazier).Length);
        Assert.Equal(3, Play.Under<GpuParticles3D>(firepit).Length);
        Assert.All(Play.Roots, r => Assert.NotNull(r.GetNodeOrNull<OmniLight3D>("Glow")));
        Play.Run("despawn b");
        // Two frames are given for the node to be freed; afterwards only the brazier's fire is
        // gone.
        Play.Game.Frames(2);
        Assert.False(GodotObject.IsInstanceValid(brazier));
        Assert.True(GodotObject.IsInstanceValid(firepit));
    }

    [Fact]
    public void OtherModsMakeSwitchCarryAndEndEffectsThroughTheApi()
    {
        Play.Fresh("spawn Colonist Ann 0 0");
        var map = Play.Game.Map;
        var ann = map.GetSpawnedEntities<Human>().Single();
        // Five static counters, each expected to rise by exactly one.
        var counts = (Explosions.Count, Status.Burns, Status.Stuns, Works.Bursts, Works.Made);
        // Roots from here on: 0 the blast, 1 the burn, 2 the stun, 3 the sparks, so Stop is
        // checked on roots 1 and 2.
        Api.Blast(map, new Vector3(9, 0, 9), 4);
        Api.Burn(ann, 5);
        Api.Stun(ann, 5);
        Api.Sparks(map, new Vector3(2, 1, 2), 1);
        Api.Stop(ann);
        // One frame is run before the emitters are checked.
        Play.Game.Frame();
        Assert.False(Play.Emitting(Play.Roots[1]) || Play.Emitting(Play.Roots[2]));

        // A standing effect starts switched off: over three frames neither its emitters nor its
        // light come on until Set is called.
        var s = Api.Standing(map, "heat", new Vector3(3, 0, 3), 1);
        var root = Play.Roots.Last();
        var light = Play.Under<OmniLight3D>(root).Single();
        Play.Game.Frames(3);
        Assert.False(Play.Under<GpuParticles3D>(root).Any(g => g.Emitting) || light.LightEnergy > 0);
        Api.Set(s, true);
        // Ten frames after switching on; the light's energy must vary.
        var seen = Enumerable.Range(0, 10).Select(_ => { Play.Game.Frame(); return light.LightEnergy; }).ToList();
        Assert.True(Play.Emitting(root) && seen.Distinct().Count() > 1);
        Api.Move(s, new Vector3(5, 0, 5));
        // Move takes the root straight there, with no frame in between.
        Assert.Equal(new Vector3(5, 0, 5), root.GlobalPosition);
        // End stops emission and light at once; the node itself is gone only after game time
        // passes, here by 7 seconds.
        Api.End(s);
        Assert.False(Play.Emitting(root) || light.LightEnergy > 0);
        Play.Run("wait 7");
        Assert.False(GodotObject.IsInstanceValid(root));
        Assert.Equal((counts.Item1 + 1, counts.Item2 + 1, counts.Item3 + 1, counts.Item4 + 1, counts.Item5 + 1),
            (Explosions.Count, Status.Burns, Status.Stuns, Works.Bursts, Works.Made));

        // An unknown standing name gives null and logs a warning instead of throwing.
        Assert.Contains("⚠ no standing effect called fog",
            Play.Logged(() => Assert.Null(Api.Standing(map, "fog", Vector3.Zero, 1))));
    }

    [Fact]
    public void EveryReportedLineIsLoggedWithTheTimeAndPrinted()
    {
        Play.Fresh();
        string logged = null;
        // Capture collects what is printed while Order returns what is logged: the log line is an
        // hh:mm:ss time, two spaces and the text, and the printed line has the [Effects] prefix.
        var said = Play.Capture(() => logged = Play.Order("jump"));
        Assert.Matches(@"^\d\d:\d\d:\d\d  unknown: jump\n$", logged);
        Assert.Contains("[Effects] unknown: jump", said);
    }
}
