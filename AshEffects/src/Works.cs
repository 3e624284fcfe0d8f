/*
 * Builds fire and smoke particle effects under a map's render node: one-off spark bursts, and
 * standing effects of a few named kinds. Standing effects are built switched off and handed back
 * as a handle. Set turns them on or off, Move places them, and End stops and frees them. Each made
 * effect is kept in a shared list. Repeated Tick calls give lit effects their flickering light,
 * because Set only ever zeroes a light and never raises it. Tick also drops effects whose root
 * node is gone. Bursts and Made only ever count up.
 */
using System.Collections.Generic;
using Godot;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshEffects
{
	internal static class Works
	{
		/// <summary>
		/// Counts Sparks calls that got past the map guard; never reset here.
		/// </summary>
		internal static int Bursts;
		/// <summary>
		/// Counts standing effects that Make built and registered; unknown kinds and missing maps
		/// are not counted.
		/// </summary>
		internal static int Made;

		// SPARKS — one short throw, done when it's done, with a flash on top.
		internal static void Sparks(Map map, Vector3 at, float scale)
		{
			// With no map or no render node nothing is built and Bursts stays unchanged.
			if (map?.RenderNode == null) return;
			// Scale is clamped before use, so a scale of 10 gives g = 4 and 0.1 gives g = 0.2.
			float g = Mathf.Clamp(scale, 0.2f, 4f);
			Node3D root = Fx.Root(map, at, 2.5f);
			root.AddChild(Fx.Particles(2, 0.12f, 1f, Vector3.Up, 0f, 0f, 0f, Vector3.Zero, 0.9f * g, 0.6f,
				Fx.Ramp(new Color(1f, 0.95f, 0.8f, 0.9f), new Color(1f, 0.6f, 0.2f, 0f)), true, "Sprites/light_01", 1, 1, -1f, 0f, false, 1f, 1f, true));
			// The first argument is truncated to an int: at g = 0.2 it is 34 * 0.2 = 6.8, which
			// becomes 6, and at g = 4 it is 136.
			var burst = Fx.Particles((int)(34f * g), 0.7f, 1f, Vector3.Up, 80f, 1.5f * g, 5.5f * g,
			   new Vector3(0, -9f, 0), 0.05f, 1f, Fx.Ramp(
					new Color(1f, 0.9f, 0.6f, 1f), new Color(1f, 0.45f, 0.08f, 0.9f), new Color(0.8f, 0.2f, 0.02f, 0f)), true, null, 1, 1, -1f, 0f, false, 1f, 1f, true);
			root.AddChild(burst);
			// Same truncation here: 8 * 0.2 = 1.6 gives 1, so even the smallest burst keeps one.
			var heat = Fx.Particles((int)(8f * g), 1.1f, 1f, Vector3.Up, 60f, 0.8f * g, 2.5f * g, new Vector3(0f, -6f, 0f), 0.08f, 1f, Fx.Ramp(new Color(1f, 0.7f, 0.3f, 1f), new Color(0.9f, 0.25f, 0.03f, 0f)), true, null, 1, 1, -1f, 0f, false, 1f, 1f, true);
			root.AddChild(heat);
			Fx.Manage(map, root);
			Fx.Flash(root, new Color(1f, 0.7f, 0.35f, 1f), 3.5f * g, 4f * g, 0.18f, Vector3.Zero);
			Bursts++;
		}

		// A WORK IN PROGRESS — one standing effect, made switched off.
		// Kinds: "smoke", "pour", "heat", "flue", "arc"; anything else is reported and nothing is made.
		internal static Standing Make(Map map, string kind, Vector3 at, float scale)
		{
			// Returns null for a missing map; Set, Move and End all accept a null handle and do
			// nothing.
			if (map?.RenderNode == null) return null;
			float g = Mathf.Clamp(scale, 0.2f, 4f);
			Node3D root = Fx.Root(map, at, 0f);
			// Kind is kept on the handle because Tick gives "arc" lights their extra dropouts.
			Standing s = new Standing { Root = root, Kind = kind };

			switch (kind)
			{
			case "smoke":
				// Rising smoke and a low flame through it.
				root.AddChild(Fx.Particles(22, 6f, 0f, Vector3.Up, 12f, 0.7f, 1.3f,
					new Vector3(0.25f, 0.5f, 0f), 1.5f * g, 0.25f, Fx.Ramp(
						new Color(0.16f, 0.15f, 0.14f, 0f), new Color(0.2f, 0.19f, 0.18f, 0.5f),
						new Color(0.34f, 0.33f, 0.32f, 0.28f), new Color(0.45f, 0.45f, 0.45f, 0f)),
					false, "Flipbooks/WispySmoke_8x8", 8, 8, 0.25f, 0f, true, 0.7f, 1.3f));
				root.AddChild(Fx.Particles(6, 1.6f, 0f, Vector3.Up, 25f, 0.6f, 1.4f,
					new Vector3(0f, 0.5f, 0f), 0.05f, 1f, Fx.Ramp(new Color(1f, 0.6f, 0.2f, 1f), new Color(1f, 0.3f, 0.05f, 0f)), true));
				break;

			case "pour":
				// A fast pour of sparks down through it and heat coming off it.
				root.AddChild(Fx.Particles(16, 0.4f, 0f, Vector3.Up, 30f, 0.5f * g, 1.3f * g,
					new Vector3(0f, -7f, 0f), 0.04f, 1f, Fx.Ramp(
						new Color(1f, 0.9f, 0.55f, 1f), new Color(1f, 0.45f, 0.08f, 0.9f), new Color(0.7f, 0.15f, 0.02f, 0f)), true));
				root.AddChild(Fx.Particles(3, 0.5f, 0f, Vector3.Up, 10f, 0.05f, 0.2f, Vector3.Zero, 0.55f * g, 0.8f,
					Fx.Ramp(new Color(1f, 0.75f, 0.4f, 0.5f), new Color(1f, 0.45f, 0.12f, 0f)), true, "Sprites/light_01"));
				root.AddChild(Fx.Particles(5, 2.2f, 0f, Vector3.Up, 20f, 0.3f, 0.7f,
					new Vector3(0f, 0.4f, 0f), 0.6f * g, 0.4f, Fx.Ramp(new Color(0.3f, 0.28f, 0.26f, 0f), new Color(0.3f, 0.28f, 0.26f, 0.3f), new Color(0.45f, 0.45f, 0.45f, 0f)),
					false, "Flipbooks/DiscSmoke_16x4", 16, 4, 0.5f, 0f));
				// Each light starts at zero energy, so it stays dark until Tick runs while the
				// effect is on. Here the flicker range is 3.2 ± 0.9, that is 2.3 to 4.1.
				s.Light = new OmniLight3D { LightColor = new Color(1f, 0.55f, 0.2f, 1f), OmniRange = 4.5f * g, ShadowEnabled = false, LightEnergy = 0f };
				s.Light.Position = new Vector3(0, 0.3f, 0);
				s.Energy = 3.2f; s.Jitter = 0.9f;
				break;

			case "heat":
				// A low glow and a bed of sparks spread flat under a bench.
				root.AddChild(Fx.Particles(4, 1.1f, 0f, Vector3.Up, 10f, 0.02f, 0.08f, Vector3.Zero, 0.55f * g, 0.85f,
					Fx.Ramp(new Color(1f, 0.6f, 0.2f, 0f), new Color(1f, 0.62f, 0.22f, 0.5f), new Color(1f, 0.4f, 0.1f, 0f)), true, "Sprites/light_01", 1, 1, -1f, 0f, false, 0.7f, 1.2f));
				root.AddChild(Fx.Particles(12, 1.3f, 0f, Vector3.Up, 30f, 0.15f, 0.55f,
					new Vector3(0f, 0.35f, 0f), 0.03f, 1f, Fx.Ramp(new Color(1f, 0.75f, 0.35f, 1f), new Color(1f, 0.4f, 0.08f, 0.9f), new Color(0.8f, 0.2f, 0.03f, 0f)), true));
				// The emitters follow the bench: a flat wide box for each one.
				foreach (var node in root.GetChildren())
				{
					// The light is only added after the switch, so this loop reshapes just the two
					// emitters built above. At g = 2 their box extents are 0.4 by 0.03 by 0.2.
					if (node is GpuParticles3D em && em.ProcessMaterial is ParticleProcessMaterial pm)
					{
						pm.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
						pm.EmissionBoxExtents = new Vector3(0.2f * g, 0.03f, 0.1f * g);
					}
				}
				s.Light = new OmniLight3D { LightColor = new Color(1f, 0.5f, 0.2f, 1f), OmniRange = 5f * g, ShadowEnabled = false, LightEnergy = 0f };
				s.Energy = 2.2f; s.Jitter = 0.35f;
				break;

			// Flue and smoke get no light, so Tick never touches them beyond pruning.
			case "flue":
				// A big stack of dark rising smoke.
				root.AddChild(Fx.Particles(16, 4f, 0f, Vector3.Up, 12f, 0.7f, 1.3f,
					new Vector3(0.2f, 0.45f, 0f), 0.95f * g, 0.3f, Fx.Ramp(
						new Color(0.07f, 0.065f, 0.06f, 0f), new Color(0.08f, 0.075f, 0.07f, 0.62f),
						new Color(0.15f, 0.145f, 0.14f, 0.35f), new Color(0.25f, 0.25f, 0.25f, 0f)),
					false, "Flipbooks/WispySmoke_8x8", 8, 8, 0.3f, 0f, true, 0.7f, 1.25f));
				// A few flames at its foot.
				root.AddChild(Fx.Particles(4, 1.2f, 0f, Vector3.Up, 18f, 0.8f, 1.8f,
					new Vector3(0f, 0.5f, 0f), 0.035f, 1f, Fx.Ramp(new Color(1f, 0.7f, 0.3f, 1f), new Color(1f, 0.35f, 0.06f, 0f)), true));
				break;

			case "arc":
				// Blue-white sparks thrown every way, a flare and a flickering cold light.
				root.AddChild(Fx.Particles(18, 0.4f, 0f, Vector3.Up, 180f, 1.2f * g, 3.5f * g,
					new Vector3(0f, -5f, 0f), 0.04f, 1f, Fx.Ramp(
						new Color(0.9f, 0.97f, 1f, 1f), new Color(0.55f, 0.8f, 1f, 0.9f), new Color(1f, 0.6f, 0.2f, 0f)), true));
				root.AddChild(Fx.Particles(2, 0.1f, 0f, Vector3.Up, 0f, 0f, 0f, Vector3.Zero, 0.7f * g, 0.7f,
					Fx.Ramp(new Color(0.8f, 0.92f, 1f, 0.75f), new Color(0.5f, 0.75f, 1f, 0f)), true, "Sprites/flare_01"));
				s.Light = new OmniLight3D { LightColor = new Color(0.62f, 0.82f, 1f, 1f), OmniRange = 6f * g, ShadowEnabled = false, LightEnergy = 0f };
				s.Energy = 3.5f; s.Jitter = 3.2f;
				break;

			// An unknown kind frees the root it already made, is never registered and leaves Made
			// unchanged.
			default:
				EffectsMod.Log("⚠ no standing effect called " + kind);
				root.QueueFree();
				return null;
			}

			// The light joins the root last, after any reshaping of the emitters.
			if (s.Light != null) root.AddChild(s.Light);
			foreach (var node in root.GetChildren())
			{
				// Every emitter is switched off, so a new effect shows nothing until Set(s, true).
				if (node is GpuParticles3D em) em.Emitting = false;
			}
			Fx.Manage(map, root);
			Live.Add(s);
			Made++;
			return s;
		}

		internal static void Set(Standing s, bool on)
		{
			// Returning when the state already matches keeps On in step with the emitters and
			// makes repeat calls harmless.
			if (s == null || s.On == on || !GodotObject.IsInstanceValid(s.Root)) return;
			s.On = on;
			foreach (var node in s.Root.GetChildren())
			{
				if (node is GpuParticles3D em) em.Emitting = on;
			}
			// Switching on leaves the light at its current energy, zero after Make or an earlier
			// off, until the next Tick sets it.
			if (!on && s.Light != null && GodotObject.IsInstanceValid(s.Light))
				s.Light.LightEnergy = 0f;
		}

		internal static void Move(Standing s, Vector3 at)
		{
			// A freed root is ignored rather than moved.
			if (s != null && GodotObject.IsInstanceValid(s.Root))
				s.Root.GlobalPosition = at;
		}

		internal static void End(Standing s)
		{
			if (s == null) return;
			// Removal comes before the validity check, so an effect whose root is already freed
			// still leaves the list.
			Live.Remove(s);
			if (!GodotObject.IsInstanceValid(s.Root)) return;
			// Emitters stop and the light goes dark before the root is handed to Fx.Free. If the
			// effect was already off, Set returns at once.
			Set(s, false);
			Fx.Free(s.Root, 6.5f);
		}

		// Flickers the lights of the standing effects that are on, unless the world is paused.
		internal static void Tick()
		{
			if (Live.Count == 0) return;
			bool paused = false;
			// Any exception while reading the pause state is swallowed and counts as not paused.
			try { paused = World.Active?.Time?.IsPaused ?? false; } catch { }
			// Walking backwards lets RemoveAt drop dead entries without skipping the next one.
			for (int i = Live.Count - 1; i >= 0; i--)
			{
				Standing s = Live[i];
				if (!GodotObject.IsInstanceValid(s.Root)) { Live.RemoveAt(i); continue; }
				if (!s.On || paused || s.Light == null || !GodotObject.IsInstanceValid(s.Light)) continue;
				// The energy is base ± Jitter. For arc that is 3.5 ± 3.2, anywhere from 0.3 to
				// 6.7.
				float e = s.Energy + (float)GD.RandRange(-s.Jitter, s.Jitter);
				// An arc also drops to 0.2 on roughly a third of ticks, on top of the jitter.
				if (s.Kind == "arc" && GD.Randf() < 0.35f) e = 0.2f;
				// The floor at zero keeps the energy from going negative if Jitter ever exceeds
				// Energy.
				s.Light.LightEnergy = Mathf.Max(0f, e);
			}
		}

		/// <summary>
		/// Holds every registered standing effect. Only Tick prunes it, besides End removing its
		/// own handle.
		/// </summary>
		private static readonly List<Standing> Live = new List<Standing>();

		internal sealed class Standing
		{
			public Node3D Root;
			public OmniLight3D Light;
			/// <summary>
			/// Energy is the light's base brightness during flicker.
			/// </summary>
			public float Energy;
			/// <summary>
			/// Jitter is the largest random step above or below Energy that Tick applies.
			/// </summary>
			public float Jitter;
			public bool On;
			public string Kind;
		}
	}
}
