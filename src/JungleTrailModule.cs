/*
 * Builds a bumpy dirt trail that wiggles between two straights and has no walls, then dresses it
 * with decorations. Decorate runs in order: it fills both verges with vine prisms or fern boxes,
 * scatters jungle trees and bushes in adjoining lateral bands, hangs canopy boxes with dangling
 * strands overhead, spawns every prop in one batch, and finally lays fog over the trail. The
 * static constructor registers both fern colours as SurfaceKind.Leaves before the class is first
 * used.
 */
using System;
using UnityEngine;

namespace IxraTia {
// A muddy dirt trail through the jungle, wiggling left and right.  No walls, and leafy
// prisms and fern leaves hanging in along both sides.
public class JungleTrailModule : CourseModule {

	private static readonly Color Fern = new Color(0.16f, 0.45f, 0.14f);
	private static readonly Color FernLight = new Color(0.32f, 0.55f, 0.16f);
	private static readonly Color Haze = new Color(0.55f, 0.66f, 0.5f);

	static JungleTrailModule() {
		Surfaces.Register(Fern, SurfaceKind.Leaves);
		Surfaces.Register(FernLight, SurfaceKind.Leaves);
	}

	public override string Name {
		get { return "Jungle trail"; }
	}

	public override float Valley {
		get { return 35f; }
	}

	public override Color? GroundPaint {
		get { return new Color(0.45f, 0f, 0f, 0f); }
	}

	public override ModulePath Path(System.Random rng) {
		return new PathBuilder(rng.Next())
			.Bumpy(0.35f, 9f)
			.Straight(55f, -4f, 0f)
			.Wiggle(rng, Range(rng, 220f, 280f), 28f, 55f, -4f)
			.Straight(55f, -4f, 0f)
			.Build(12f, ModuleFlags.NoWalls | ModuleFlags.Dirt);
	}

	public override void Decorate(ModuleSite site) {
		PropBuilder props = new PropBuilder();
		CourseData course = site.Course;

		// Curtains of vine and fern along both verges.
		for (int k = 0; k < site.SampleCount; k++) {
			if (site.InTunnel(k)) {
				continue;
			}
			foreach (float side in new float[] { -1f, 1f }) {
				// Each piece sits on or just past the verge: with Half 6 the offset from centre
				// runs from 5.4 to 8.5 on either side.
				float lat = side * (site.Half(k) + site.Range(-0.6f, 2.5f));
				Vector3 vine = site.Point(k, lat, 0f);
				if (site.NearOtherRoad(vine, 1f)) {
					continue;
				}
				// About 60% of verge points get a vine prism. The rest get three fern boxes at the
				// same point, each tilted 20–50 degrees and turned to a random heading, always in
				// the darker Fern colour.
				if (site.Random.NextDouble() < 0.6) {
					// A vine curtain: prisms hanging down.
					props.Prism(vine + Vector3.down * 0.3f, site.Range(0.7f, 1.6f),
						site.Range(0.7f, 1.4f), site.Random.NextDouble() < 0.5 ? Fern : FernLight,
						sides: 6, topRadius: 0.15f);
				} else {
					// Fern leaves drooping outward.
					for (int k2 = 0; k2 < 3; k2++) {
						props.Box(vine + Vector3.up * 0.3f,
							Quaternion.Euler(site.Range(-50f, -20f), site.Range(0f, 360f), 0f),
							new Vector3(0.6f, 0.05f, 1.6f), Fern);
					}
				}
			}
		}

		// The first three calls cover adjoining bands (0.5–5, 5–18, 18–45), and tree heights grow
		// with distance.
		ModuleScatter.Beside(site, 4f, 0.5f, 5f,
			(p, s) => Scenery.Jungle(props, p, site.Range(9f, 14f), site.Random), margin: 1f);
		ModuleScatter.Beside(site, 3f, 5f, 18f,
			(p, s) => Scenery.Jungle(props, p, site.Range(11f, 17f), site.Random), margin: 2f);
		ModuleScatter.Beside(site, 3.5f, 18f, 45f,
			(p, s) => Scenery.Jungle(props, p, site.Range(13f, 20f), site.Random), margin: 2f);
		ModuleScatter.Beside(site, 2f, 1f, 25f,
			(p, s) => Scenery.Bush(props, p, site.Range(1f, 2.4f), site.Random,
				site.Random.NextDouble() < 0.5 ? Scenery.JungleGreen : Scenery.JungleLight), margin: 1f);

		// Canopy bundles high overhead, with vines hanging down into the trail.
		for (int k = 0; k < site.SampleCount; k += 3) {
			// Canopy is tried on every third sample, skipping tunnels and samples where Ease(k,
			// 20) is below 0.5.
			if (site.InTunnel(k) || site.Ease(k, 20f) < 0.5f) {
				continue;
			}
			float height = site.Range(9f, 13f);
			float lat = site.Range(-site.Half(k), site.Half(k));
			Vector3 top = site.Point(k, lat, height);
			if (site.NearOtherRoad(top, 4f)) {
				continue;
			}
			props.Box(top, Quaternion.Euler(0f, site.Range(0f, 360f), 0f),
				new Vector3(site.Range(6f, 10f), site.Range(1f, 2f), site.Range(6f, 10f)),
				site.Random.NextDouble() < 0.5 ? Scenery.JungleGreen : Scenery.JungleLight);
			// Next(1, 4) excludes its upper bound, so each canopy gets one to three strands.
			int trails = site.Random.Next(1, 4);
			for (int t = 0; t < trails; t++) {
				float length = site.Range(2f, 5f);
				// Each strand's centre is lowered by half its length plus 0.5, so its top sits 0.5
				// below the canopy centre. A 4 m strand spans 4.5 to 0.5 below it.
				props.Box(top + new Vector3(site.Range(-3f, 3f), -length * 0.5f - 0.5f, site.Range(-3f, 3f)),
					Quaternion.identity, new Vector3(0.1f, length, 0.1f), Scenery.JungleLight);
			}
		}

		// The fog radius is half the width at the middle sample plus 35, so a 12 m wide road gives
		// 41.
		site.Spawn(props, "props");
		// Thick green haze over the trail.
		site.Fog(site.Along(6), course.Widths[site.At(site.SampleCount / 2)] * 0.5f + 35f,
			Haze, density: 0.009f);
	}
}
}
