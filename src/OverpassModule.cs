using System;
using UnityEngine;

namespace IxraTia {
// A road that climbs onto a bridge, loops round eight metres up and crosses back over
// itself, with steel beams under the bridge and a jump ramp where the roads cross.
public class OverpassModule : CourseModule {

	/// <summary>
	/// This matches the 8m rise of the ArcRise in Path.
	/// </summary>
	private const float Height = 8f;

	public override string Name {
		get { return "Overpass"; }
	}

	// Level ground around the overpass.
	public override bool LevelGround {
		get { return true; }
	}

	public override ModulePath Path(System.Random rng) {
		float turn = Side(rng);
		return new PathBuilder(0)
			.Straight(40f, 0f, 0f)
			.Straight(90f, 0f, 0f).With(ModuleFlags.Bridge)
			.ArcRise(42f, 270f * turn, Height, 0f, 5f)
			.Straight(27f, 0f, 0f).With(ModuleFlags.Bridge | ModuleFlags.NoBarrier)
			.Straight(30f, 0f, 0f).With(ModuleFlags.Bridge)
			.Straight(18f, 0f, 0f).ArcRise(60f, 90f * turn, 0f, 0f, 0f).With(ModuleFlags.None)
			.Straight(50f, 0f, 0f)
			.Build(16f, ModuleFlags.None);
	}

	public override void Decorate(ModuleSite site) {
		CourseData course = site.Course;
		PropBuilder props = new PropBuilder();

		// Beams under the bridge wherever it is off the ground.
		float beamOverhang = 0.5f;
		// The loop stops one short because each beam runs to sample k + 1.
		for (int k = 0; k < site.SampleCount - 1; k++) {
			int j = site.At(k), j2 = site.At(k + 1);
			if (!course.Has(j, ModuleFlags.Bridge) || course.Lift[j] < 1.5f) {
				continue;
			}
			// Beams along both edges, a little longer than the span so they overlap.
			foreach (float edge in new float[] { -1f, 1f }) {
				Vector3 p1 = course.Edge(j, edge * (site.Half(k) + beamOverhang * 0.5f))
					+ Vector3.down * 1.2f;
				Vector3 p2 = course.Edge(j2, edge * (site.Half(k + 1) + beamOverhang * 0.5f))
					+ Vector3.down * 1.2f;
				// The 0.3m extension past the next sample makes consecutive beams overlap, so no
				// gaps show.
				Scenery.Beam(props, p1, p2 + (p2 - p1).normalized * 0.3f, 1.1f, Scenery.Steel);
			}
			// Cross-braces between the beams now and then.
			if (k % 3 == 0) {
				Scenery.Beam(props, course.Edge(j, -site.Half(k)) + Vector3.down * 1.4f,
					course.Edge(j, site.Half(k)) + Vector3.down * 1.4f, 0.6f, Scenery.Steel);
			}
		}

		JumpRamp(site, props);

		// Leafy trees either side.
		ModuleScatter.Beside(site, 9f, 4f, 30f,
			(p, s) => Scenery.Leafy(props, p, site.Range(6f, 9f), site.Random, Scenery.LeafGreen), margin: 4f);

		site.Spawn(props, "props");
	}

	// A jump ramp on the ground road where it passes under the bridge, with a walled landing
	// strip on stilts beyond it.  If the ground road comes after the bridge instead, just
	// walls along the bridge at the crossing.
	private void JumpRamp(ModuleSite site, PropBuilder props) {
		CourseData course = site.Course;
		int n = site.SampleCount;
		// The high bridge sample and the ground road sample closest beneath it.
		int bridgeK = -1, roadK = -1;
		// A point on the ground road the given distance before the crossing.
		Vector3 RoadBefore(float meters) {
			// This counts back meters / 2 samples and clamps at the first sample, so a crossing
			// near the start gets a shorter run-up.
			return course.Points[site.At(Mathf.Max(0, roadK - Mathf.RoundToInt(meters / 2f)))];
		}
		float closest = float.MaxValue;
		for (int k = 0; k < n; k++) {
			int j = site.At(k);
			// Only bridge samples within 2m of full Height are used.
			if (!course.Has(j, ModuleFlags.Bridge) || course.Lift[j] < Height - 2f) {
				continue;
			}
			for (int m = 0; m < n; m++) {
				int jm = site.At(m);
				// Ground samples must be lifted 0.5m or less and at least 20 samples away from k,
				// so the bridge's own ramp is never chosen.
				if (course.Lift[jm] > 0.5f || Mathf.Abs(m - k) < 20) {
					continue;
				}
				// Only horizontal distance counts; squared lengths are enough to compare.
				Vector3 gap = course.Points[j] - course.Points[jm];
				gap.y = 0f;
				if (gap.sqrMagnitude < closest) {
					closest = gap.sqrMagnitude;
					bridgeK = k;
					roadK = m;
				}
			}
		}
		if (bridgeK < 0) {
			return;
		}
		// The ground road is reached after the bridge, so no ramp is built and only walls go on
		// the bridge.
		if (roadK > bridgeK) {
			Vector3 at = course.Points[site.At(bridgeK)];
			Vector3 tan = course.Tangents[site.At(bridgeK)];
			tan.y = 0f;
			tan.Normalize();
			// The tangent is turned 90° in the xz plane, to its right.
			Vector3 sideways = new Vector3(tan.z, 0f, -tan.x);
			// Walls down both sides of the bridge at the crossing.
			foreach (float side in new float[] { -1f, 1f }) {
				Vector3 o = at + sideways * (side * (site.Half(bridgeK) + 0.25f));
				props.Box(new Vector3(o.x, course.Points[site.At(bridgeK)].y + 0.55f, o.z),
					Quaternion.LookRotation(tan, Vector3.up), new Vector3(0.6f, 1.1f, 30f), Scenery.Steel,
					collide: true);
			}
			return;
		}
		Vector3 rampStart = course.Points[site.At(roadK)];
		Vector3 along = course.Tangents[site.At(roadK)];
		along.y = 0f;
		along.Normalize();
		Vector3 across = new Vector3(along.z, 0f, -along.x);
		Vector3 bridgeDir = course.Tangents[site.At(bridgeK)];
		bridgeDir.y = 0f;
		bridgeDir.Normalize();
		Vector3 bridgeAcross = new Vector3(bridgeDir.z, 0f, -bridgeDir.x);
		float overpassHeight = course.Points[site.At(bridgeK)].y;
		float roadHalf = site.Half(bridgeK);
		// The sign of this dot product picks which side of the bridge gets the closing wall.
		float wallSide = Mathf.Sign(Vector3.Dot(-along, bridgeAcross));   // which side of the bridge
		float roadPast = 0.5f;

		// A 25 degree ramp, 7.1m long, beside the ground road 72m before the crossing.
		Color launch = new Color(0.95f, 0.78f, 0.15f);
		Color stands = Scenery.Steel;
		Vector3 rampBase = RoadBefore(72f);
		rampBase += across * 7f;
		// 0.43633232 radians is 25°. up3 runs up the slope and normal is square to it.
		Vector3 up3 = along * Mathf.Cos(0.43633232f) + Vector3.up * Mathf.Sin(0.43633232f);
		Vector3 normal = -along * Mathf.Sin(0.43633232f) + Vector3.up * Mathf.Cos(0.43633232f);
		// The box is centred half its 7.1m length up the slope and 0.5 below the surface, so its
		// top face lies on the slope.
		props.Box(rampBase + up3 * 3.55f - normal * 0.5f,
			Quaternion.LookRotation(up3, normal), new Vector3(6f, 1f, 7.1f), launch, collide: true);
		// The vertical face at the ramp's end, down to the road surface.
		Vector3 face = rampBase + along * (7.1f * Mathf.Cos(0.43633232f));
		// This is about 3.0m high, over a horizontal run of about 6.43m.
		float faceHeight = 7.1f * Mathf.Sin(0.43633232f);
		props.Box(face - along * 0.5f + Vector3.up * (faceHeight * 0.5f - 0.25f),
			Quaternion.LookRotation(along, Vector3.up),
			new Vector3(6f, faceHeight - 0.5f, 1f), stands, collide: true);
		// The landing strip, 14m wide, at the bridge's height behind the crossing.
		float planHalf = roadHalf;
		const float runway = 48f;
		// The centre is (runway + planHalf)/2 back and the length is runway − planHalf, so the
		// strip spans planHalf to 48m from rampStart. With planHalf 8 that is 40m long.
		float behind = runway - planHalf;
		Vector3 landing = rampStart - along * ((runway + planHalf) * 0.5f) + across * 5f;
		Quaternion landingRotation = Quaternion.LookRotation(along, Vector3.up);
		props.Box(new Vector3(landing.x, overpassHeight - 0.5f, landing.z),
			landingRotation, new Vector3(14f, 1f, behind), new Color(0.5f, 0.52f, 0.55f), collide: true);
		// A solid wall along both sides of the landing strip.
		foreach (float side in new float[] { -1f, 1f }) {
			// Walls 0.6m thick at ±6.7m have their outer faces flush with the 14m strip's edges.
			props.Box(new Vector3(landing.x, overpassHeight + 0.5f, landing.z) + across * (side * 6.7f),
				landingRotation, new Vector3(0.6f, 1.1f, behind), stands, collide: true);
		}
		// Stilts from the landing strip down to the ground, in three pairs.
		foreach (float gone in new float[] { planHalf + 4f, (runway + planHalf) * 0.5f, runway - 4f }) {
			foreach (float side in new float[] { -1f, 1f }) {
				Vector3 w = rampStart - along * gone + across * (5f + side * 5.8f);
				Vector3 groundAt = site.OnGround(w);
				Scenery.Beam(props, new Vector3(w.x, overpassHeight - 1f, w.z), groundAt,
					1f, stands, true);
			}
		}
		// A closing wall along the bridge's edge at the crossing.
		Vector3 wend = course.Points[site.At(bridgeK)] - bridgeAcross * (wallSide * (roadHalf + roadPast * 0.5f));
		props.Box(new Vector3(wend.x, overpassHeight + 0.55f, wend.z),
			Quaternion.LookRotation(bridgeDir, Vector3.up),
			new Vector3(0.6f, 1.1f, 30f), stands, collide: true);
	}
}
}
