/*
 * Gives its scenery subclasses one shared path: a 45 m straight, a wiggle of random length between
 * 140 and 220, then another 45 m straight. Subclasses shape that path by overriding TrackFlags and
 * WidthChange rather than Path itself. ForestModule and AutumnModule both narrow the road by 6 and
 * lay packed dirt as a ground road. They differ in name, paint and decoration. The forest scatters
 * pines, bushes and outcrops, while the autumn woods scatter leafy trees and flat leaf patches in
 * four registered leaf colours.
 */
using System;
using UnityEngine;

namespace IxraTia {
// Open trees either side of the road for a couple of hundred metres.
public abstract class SceneryModule : CourseModule {

	public override float Weight {
		get { return 0.8f; }
	}

	public override ModulePath Path(System.Random rng) {
		// WidthChange is read for all three segments, so one override narrows the whole module
		// evenly.
		return new PathBuilder(0).Straight(45f, WidthChange, 0f)
			.Wiggle(rng, Range(rng, 140f, 220f), 40f, 80f, WidthChange)
			.Straight(45f, WidthChange, 0f).Build(14f, TrackFlags);
	}

	protected virtual ModuleFlags TrackFlags {
		get { return ModuleFlags.None; }
	}

	protected virtual float WidthChange {
		get { return 0f; }
	}
}

// A packed-dirt road under the pines, with bushes and rocks beside it.
public class ForestModule : SceneryModule {

	public override string Name {
		get { return "Pine forest"; }
	}

	public override float Valley {
		get { return 45f; }
	}

	public override Color? GroundPaint {
		get { return new Color(0.3f, 0f, 0f, 0f); }
	}

	protected override ModuleFlags TrackFlags {
		get { return ModuleFlags.Dirt | ModuleFlags.GroundRoad; }
	}

	// A narrower road through the forest.
	protected override float WidthChange {
		get { return -6f; }
	}

	public override void Decorate(ModuleSite site) {
		PropBuilder props = new PropBuilder();
		MeshBuild rocks = new MeshBuild();
		// The two pine calls cover adjoining ranges, 3–12 and 12–50, and give the nearer band
		// shorter trees.
		ModuleScatter.Beside(site, 3f,  3f, 12f,
			(p, s) => Scenery.Pine(props, p, site.Range(9f, 15f), site.Random), margin: 2f);
		ModuleScatter.Beside(site, 2.5f, 12f, 50f,
			(p, s) => Scenery.Pine(props, p, site.Range(11f, 18f), site.Random), margin: 2f);
		ModuleScatter.Beside(site, 4f,  0f, 30f,
			(p, s) => Scenery.Bush(props, p, site.Range(0.6f, 1.3f), site.Random,
				new Color(0.2f, 0.36f, 0.16f)), margin: 1f);
		ModuleScatter.Beside(site, 14f, 3f, 30f,
			(p, s) => Nature.Outcrop(rocks, p, site.Range(1.5f, 4f), site.Random, Nature.RockPaint),
			margin: 2f);
		// Rocks and props are built into separate buffers and spawned separately, the rocks
		// through SpawnNature with a hue spread.
		site.SpawnNature(rocks, "rocks", hueSpread: true);
		site.Spawn(props, "props");
	}
}

// Autumn woods: orange and red leaf clouds along the road.
public class AutumnModule : SceneryModule {

	private static readonly Color[] Leaves = {
		new Color(0.85f, 0.35f, 0.1f), new Color(0.9f, 0.6f, 0.12f),
		new Color(0.7f, 0.18f, 0.12f), new Color(0.8f, 0.7f, 0.2f)
	};

	/// <summary>
	/// Registering every entry in Leaves lets all four leaf colours count as SurfaceKind.Leaves.
	/// </summary>
	static AutumnModule() {
		foreach (Color leaf in Leaves) {
			Surfaces.Register(leaf, SurfaceKind.Leaves);
		}
	}

	public override string Name {
		get { return "Autumn woods"; }
	}

	public override float Valley {
		get { return 45f; }
	}

	public override Color? GroundPaint {
		get { return new Color(0.4f, 0f, 0f, 0f); }
	}

	// Plain packed dirt.
	protected override ModuleFlags TrackFlags {
		get { return ModuleFlags.Dirt | ModuleFlags.GroundRoad; }
	}

	// A narrower road through the woods.
	protected override float WidthChange {
		get { return -6f; }
	}

	public override void Decorate(ModuleSite site) {
		PropBuilder props = new PropBuilder();
		// Each leafy tree takes two independent colour draws, so both may be the same colour.
		ModuleScatter.Beside(site, 3f,  3f, 45f,
			(p, s) => Scenery.Leafy(props, p, site.Range(6f, 11f), site.Random,
				Leaves[site.Random.Next(Leaves.Length)],
				Leaves[site.Random.Next(Leaves.Length)]), margin: 2f);
		// Leaf patches are thin boxes, 0.1 thick, raised 0.05, each with its own random size, yaw
		// and leaf colour.
		ModuleScatter.Beside(site, 2f, 0f, 14f,
			(p, s) => props.Box(p + Vector3.up * 0.05f,
				Quaternion.Euler(0f, site.Range(0f, 90f), 0f),
				new Vector3(site.Range(1f, 2.5f), 0.1f, site.Range(1f, 2.5f)),
				Leaves[site.Random.Next(Leaves.Length)]), margin: 0.5f);
		site.Spawn(props, "props");
	}
}
}
