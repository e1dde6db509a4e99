using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia {

// A slot canyon: rock walls rising either side of a dirt road, with mesas standing in the
// slot and boulders in the desert around it.
public class CanyonModule : CourseModule {

	public override string Name {
		get { return "Canyon"; }
	}

	public override float Valley {
		get { return 35f; }
	}

	public override float GroundReach {
		get { return 130f; }
	}

	private const float Rim = 26f;
	private const float Widen = 34f;
	private const float Lip = 16f;
	/// <summary>
	/// A scratch list that Mesas clears and refills for each sample.
	/// </summary>
	private readonly List<Vector2> mesas = new List<Vector2>();

	public override ModulePath Path(System.Random rng) {
		float dir = Side(rng);
		return new PathBuilder(rng.Next())
			.Straight(45f, 0f, 0f)
			.Rise(30f, -3f, Widen)
			// The road angles away from the line and comes all the way back, twice.
			.Toward(15f * dir)
			.Arc(Range(rng, 120f, 180f), 30f * dir, Widen, 0f)
			.Straight(60f, Widen, 0f)
			.Toward(0f)
			.Straight(40f, Widen, 0f)
			.Toward(-5f * dir)
			.Arc(Range(rng, 120f, 180f), -45f * dir, Widen, 0f)
			.Straight(50f, Widen, 0f)
			.Toward(0f)
			.Rise(40f, 0f, Widen)
			.Straight(45f, 0f, 0f)
			.Build(Lip, ModuleFlags.NoRoad | ModuleFlags.NoWalls | ModuleFlags.Dirt);
	}

	// How much of the rim is up: none near either end of the module, all of it in the middle.
	private static float RimAt(int step, int steps) {
		// toEnd is twice the number of samples to the nearer end. The rim is 0 within 15 samples
		// of either end and full from 40 samples in; at step 25 it is about 0.35.
		float toEnd = Mathf.Min(step, steps - 1 - step) * 2f;
		return Mathf.SmoothStep(0f, 1f, (toEnd - 30f) / 50f);
	}

	// Layered bands up the walls, 3.2m each, alternating between two paints.
	private static Color Band(float up) {
		// Every 3.2m of height alternates paint, so a height of 5m (1.56 bands) is rock.
		return Mathf.Repeat(up / 3.2f, 2f) < 1f ? new Color(0f, 0.65f, 0.35f, 0f) : Nature.RockPaint;
	}

	// Mesas standing in the slot at a sample, as (lateral offset, height) pairs.
	private static void Mesas(CourseData c, int sample, List<Vector2> into) {
		into.Clear();
		int wide = 8;
		float center = c.Line[sample];
		// None where the line is still swinging.
		if (Mathf.Abs(c.Line[c.Wrap(sample - wide)] - c.Line[c.Wrap(sample + wide)]) > 1.5f) {
			return;
		}
		float offset = Mathf.Abs(center);
		if (offset > 13f) {
			// The mesa sits 17m back across the centre from the line. Its height ramps from 0 to 8
			// as the offset goes from 13 to 14.5.
			into.Add(new Vector2(center - Mathf.Sign(center) * 17f,
				8f * Mathf.Clamp01((offset - 13f) / 1.5f)));             // one on the inner side
		} else if (offset > 3.5f && offset < 6.5f) {
			// The height peaks at 5 at an offset of 5 and falls to 0 at 3.5 and at 6.5.
			float h = 5f * Mathf.Clamp01(1f - Mathf.Abs(offset - 5f) / 1.5f);
			into.Add(new Vector2(center + Mathf.Sign(center) * 12f, h));  // one either side
			into.Add(new Vector2(center - Mathf.Sign(center) * 12f, h));
		}
	}

	public override float Ground(CourseData c, CourseData.Placement p, GroundQuery q) {
		float rim = RimAt(q.Step, q.Steps);
		if (q.Edge < 0f) {
			// The slot floor goes a little rough: noise rising from zero at the edge.
			return ((Mathf.PerlinNoise(q.Point.x * 0.11f, q.Point.y * 0.11f) - 0.5f) * 1.4f
				+ (Mathf.PerlinNoise(q.Point.x * 0.31f + 7f, q.Point.y * 0.31f) - 0.5f) * 0.5f)
				* Mathf.Clamp01(-q.Edge / 3f) * rim;
		}
		// Plateau: rising over the first 14m past the edge, falling away again from 70m out.
		float inEdge = Mathf.SmoothStep(0f, 1f, q.Edge / 14f) * Mathf.SmoothStep(1f, 0f, (q.Edge - 70f) / 60f);
		// Fading out towards the other edge.
		float across = Mathf.Clamp01((q.OtherEdge - 2f) / 12f);
		// Gritty noise on top, from nothing at the lip rising over 14m.
		float grit = (Mathf.PerlinNoise(q.Point.x * 0.02f + 3f, q.Point.y * 0.02f) - 0.3f) * 8f
			* Mathf.Clamp01((q.Edge - Lip) / 14f);
		// Everything is scaled by rim, so the ground stays flat near both ends of the module. For
		// example, 30m out at full rim gives 26 plus grit.
		return (Rim * inEdge + grit) * rim * across;
	}

	public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q) {
		// Beyond GroundReach the rise is taken as 0. At 130m out inEdge is already 0 (70 + 60), so
		// the two agree.
		float rise = q.Edge < GroundReach ? Ground(c, p, q) : 0f;
		float floor = c.Points[q.Sample].y;
		float up = q.Height + rise - floor;
		if (q.Edge < 0f && up < 1.5f) {
			return new Color(0.12f, 0.1f, 0.78f, 0f);               // the slot floor
		}
		if (q.Edge > 18f) {
			return Nature.SandPaint;                                // sand out on the plateau
		}
		// These are the same 3.2m bands as in Band, but noise shifts them by up to 0.6 of a band
		// so the lines waver.
		return Mathf.Repeat(up / 3.2f + Mathf.PerlinNoise(q.Point.x * 0.03f, q.Point.y * 0.03f) * 0.6f, 2f) < 1f
			? new Color(0f, 0.65f, 0.35f, 0f) : Nature.RockPaint;
	}

	public override void Decorate(ModuleSite site) {
		CourseData course = site.Course;
		MeshBuild rocks = new MeshBuild();
		PropBuilder props = new PropBuilder();
		int steps = site.SampleCount;

		// Rock walls either side of the slot.
		MeshBuild cliffMesh = new MeshBuild();
		// The wall height follows the same RimAt curve as Ground, so the walls sink away at both
		// ends together with the plateau.
		Cliffs.Walls(site, cliffMesh, k => Rim * RimAt(k, steps), Lip, Band, Nature.SandPaint);
		site.SpawnNature(cliffMesh, "cliffs", hueSpread: true);

		// Mesas standing in the slot.
		for (int k = 0; k < site.SampleCount; k += 4) {
			Mesas(course, site.At(k), mesas);
			float rim = Rim * RimAt(k, site.SampleCount);
			foreach (Vector2 mesa in mesas) {
				// Mesas lower than 1.5m are skipped, and so is any sample where the rim is under
				// 4m.
				if (mesa.y < 1.5f || rim < 4f) {
					continue;
				}
				float yaw = site.Facing(k).eulerAngles.y + site.Range(-8f, 8f);
				Nature.Rock(rocks, site.Point(k, mesa.x, rim * 0.35f),
					new Vector3(mesa.y * 2.2f, rim * 1.45f, 13f), yaw,
					site.Range(0f, 100f), Nature.RockPaint, 0.22f, Nature.SandPaint);
			}
		}

		// Boulders and outcrops around it, kept off the line.
		for (int i = 0; i < 70; i++) {
			int k = site.Random.Next(site.SampleCount);
			// Boulders are kept 2m inside the half-width and at least 9m from the line.
			if (site.InTunnel(k) || site.Ease(k, 40f) < 0.8f) {
				continue;
			}
			int j = site.At(k);
			float lat = site.Range(-site.Half(k) + 2f, site.Half(k) - 2f);
			if (Mathf.Abs(lat - course.Line[j]) < 9f) {
				continue;
			}
			Vector3 p = site.OnGround(site.Point(k, lat, 0f));
			if (site.NearOtherRoad(p, 3f)) {
				continue;
			}
			if (site.Random.NextDouble() < 0.25) {
				Nature.Rock(rocks, p + Vector3.up * 3f,
					new Vector3(site.Range(2.5f, 4f), site.Range(7f, 12f), site.Range(2.5f, 4f)),
					site.Range(0f, 360f), site.Range(0f, 100f), Nature.RockPaint, 0.35f);
			} else {
				Nature.Outcrop(rocks, p, site.Range(1.5f, 4.5f), site.Random, Nature.RockPaint);
			}
		}
		ModuleScatter.Beside(site, 9f, 1f, 14f,
			(q, h) => Scenery.Bush(props, q, site.Range(0.5f, 1.1f), site.Random,
				new Color(0.45f, 0.45f, 0.25f)), margin: 1f);

		site.SpawnNature(rocks, "boulders", hueSpread: true);
		site.Spawn(props, "props");
	}
}
}
