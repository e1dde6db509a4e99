using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia {

// A tall mountain climbed by two switchbacks, then a long descent on the far side.
public class MountainPassModule : CourseModule {

	public override string Name {
		get { return "Mountain pass"; }
	}

	public override float Valley {
		get { return 40f; }
	}

	public override float Weight {
		get { return 1.2f; }
	}

	// Grey rock in the foothills, paling to snow near the summit.
	public override Color[] WallColors {
		get { return new Color[] { new Color(0.62f, 0.64f, 0.66f), new Color(0.78f, 0.79f, 0.8f) }; }
	}

	public override ModulePath Path(System.Random rng) {
		// dir is ±1 and mirrors the whole climb. The second hairpin turns by -dir so the two make
		// a zigzag up the slope.
		float dir = Side(rng);
		return new PathBuilder(0)
			.Straight(40f, 0f, 0f)
			.Rise(120f, 9f, 0f)
			.ArcRise(26f, 180f * dir, 12f, 4f, 7f)
			.Rise(120f, 22f, 0f)
			.ArcRise(26f, -180f * dir, 25f, 4f, 7f)
			.Rise(90f, 32f, 0f)
			.Straight(30f, 0f, 0f)
			.Arc(70f, 35f * dir, 0f, 0f)
			.Rise(150f, 15f, 0f)
			.Rise(140f, 0f, 0f)
			.Straight(40f, 0f, 0f)
			.Build(14f, ModuleFlags.None);
	}

	private static int Crest(CourseData c, CourseData.Placement p) {
		int peak = p.From;
		// The scan covers From through To inclusive, wrapping round the sample ring. Ties keep the
		// earliest sample, and if no sample is higher the result stays p.From.
		for (int i = 0; i <= c.Wrap(p.To - p.From); i++) {
			int s = c.Wrap(p.From + i);
			if (c.Lift[s] > c.Lift[peak]) {
				peak = s;
			}
		}
		return peak;
	}

	// Crags off to either side of the summit, away from the road.
	public override void Features(CourseData c, CourseData.Placement p,
			List<TerrainFeature> features) {
		int peak = Crest(c, p);

		// Away from the valley floor itself (which lies along the road).
		Vector3 valley = Vector3.zero;
		int known = 0;
		// The first third of the module is sampled, and only points lifted under 10m are averaged
		// to find the valley floor.
		for (int i = 0; i <= c.Wrap(p.To - p.From) / 3; i++) {
			int s = c.Wrap(p.From + i);
			if (c.Lift[s] < 10f) {
				valley += c.Points[s];
				known += 1;
			}
		}
		Vector3 peak3 = c.Points[peak];
		// outward points from that floor to the summit in the xz plane. If no low sample was
		// found, the road's right vector at the peak is used instead.
		Vector2 outward = known > 0
			? new Vector2(peak3.x - valley.x / known, peak3.z - valley.z / known).normalized
			: new Vector2(c.Right(peak).x, c.Right(peak).z);

		float top = c.Lift[peak];
		// Three crags around the summit: angle, distance, height above the peak, radius.
		float[,] crags = {
			{ 55f, 140f, 58f, 210f }, { -60f, 150f, 48f, 190f }, { 0f, 260f, 70f, 230f }
		};
		for (int j = 0; j < crags.GetLength(0); j++) {
			// Rotating about z turns the 2D outward vector by the crag's angle.
			Vector2 dir2 = (Vector2)(Quaternion.Euler(0f, 0f,
				crags[j, 0]) * (Vector3)outward);
			Vector2 at = new Vector2(peak3.x, peak3.z) + dir2 * crags[j, 1];
			features.Add(new TerrainFeature {
				Center = at, Radius = crags[j, 3], Height = top + crags[j, 2],
				Clearance = 30f, Flat = 0.04f, Rough = 0.75f, Seed = crags[j, 0]
			});
		}
	}

	// Grass below the snowline, bare rock above it, snow on the peak.
	public override Color? PaintAt(CourseData c, CourseData.Placement p, GroundQuery q) {
		// drop is the unlifted base height under the road, so up is the query's height above that
		// base.
		float drop = c.Points[q.Sample].y - c.Lift[q.Sample];
		float up = q.Height - drop;
		if (q.Edge < 2f) {
			return null;
		}
		if (up > 58f) {
			return Nature.SnowPaint;
		}
		if (up > 40f) {
			// Between 40 and 58 the paint blends rock into snow; at 49 it is half and half.
			return Color.Lerp(Nature.RockPaint, Nature.SnowPaint, (up - 40f) / 18f);
		}
		if (up > 26f) {
			// The third channel ramps from 0 at 26 to 1 at 40.
			return new Color(0f, 0f, (up - 26f) / 14f, 0f);   // grass to rock
		}
		return null;
	}

	public override void Decorate(ModuleSite site) {
		PropBuilder props = new PropBuilder();
		MeshBuild rocks = new MeshBuild();

		float baseHeight = site.BaseHeight(site.SampleCount / 2);

		// Pines on the slopes, thinning out above the treeline, and stone outcrops.
		for (int i = 0; i < 900; i++) {
			int k = site.Random.Next(site.SampleCount);
			// Trees land 2.5 to 110.5m beyond the road edge, on a random side.
			float lat = Side(site.Random) * (site.Half(k) + 0.5f + site.Range(2f, 110f));
			Vector3 p = site.Beside(k, lat);
			if (site.NearAnyRoad(p, 1.5f) || !site.HasGround(p)) {
				continue;
			}
			float up = p.y - baseHeight;
			// chance is 1 at or below 20m and 0 at 48m; at 34m it is 0.5. Pines shrink to 0.6
			// scale as chance falls.
			float chance = Mathf.InverseLerp(48f, 20f, up);   // no pines above the treeline
			if (site.Random.NextDouble() < chance * 0.85f) {
				Scenery.Pine(props, p, site.Range(8f, 15f) * Mathf.Lerp(0.6f, 1f, chance), site.Random,
					snowy: up > 30f);
			} else if (site.Random.NextDouble() < 0.35) {
				Nature.Outcrop(rocks, p, site.Range(3f, 9f), site.Random,
					Nature.RockPaint, up > 45f ? Nature.SnowPaint : (Color?)null);
			}
		}

		site.SpawnNature(rocks, "crags", hueSpread: true);
		site.Spawn(props, "props");
	}
}
}
