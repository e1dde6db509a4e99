using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// A suspension's moving parts: the wheel mount, the swing arm from its pivot to the mount, and the
    /// spring with the damper rod inside it, from the arm up to the spring top.
    /// Created by BlockVisuals; SetOffset poses all of them from one offset of the wheel mount.
    /// </summary>
    public class SuspensionRig : MonoBehaviour
    {
        private Transform mount, arm, coil, rod;
        /// <summary>
        /// Block-local rest points, fixed in Build. Only the offset changes them later.
        /// </summary>
        private Vector3 mountRest, pivot, armEndRest, springTop;

        static readonly Vector3 ArmTip = new(0.03f, 0f, 0f);    // the arm reaches slightly past its end point

        public static SuspensionRig Build(Transform block, Vector3Int size, Color color, Material overrideMaterial)
        {
            // The rig sits on the block object itself, next to its renderer.
            var rig = block.gameObject.AddComponent<SuspensionRig>();
            // Half extents: the default (3,2,1) gives (0.375, 0.25, 0.125).
            var ext = (Vector3)size * BlockCatalog.Cell * 0.5f;
            rig.mountRest = BlockMeshes.SuspMountCenter(ext);
            rig.pivot = BlockMeshes.SuspPivot(ext);
            rig.armEndRest = BlockMeshes.SuspArmEnd(ext);
            rig.springTop = BlockMeshes.SuspSpringTop(ext);
            Material M(Color c) => overrideMaterial ? overrideMaterial : BlockVisuals.ForColor(c);
            // Only the mount follows the block's shown colour. The other parts keep fixed colours.
            // An override replaces all four.
            rig.mount = Part(block, "Wheel mount", BlockMeshes.SuspensionPart(BlockMeshes.SuspPart.Mount, size), M(color));
            rig.arm = Part(block, "Swing arm", BlockMeshes.SuspensionPart(BlockMeshes.SuspPart.Arm, size), M(BlockMeshes.DarkArm));
            rig.coil = Part(block, "Spring", BlockMeshes.SuspensionPart(BlockMeshes.SuspPart.Coil, size), M(BlockMeshes.SpringColor));
            rig.rod = Part(block, "Damper", BlockMeshes.SuspensionPart(BlockMeshes.SuspPart.Rod, size), M(BlockMeshes.DarkArm));
            // Poses the parts at rest now. Without it they sit at the block origin, unrotated and
            // at unit scale.
            rig.SetOffset(Vector3.zero);
            return rig;
        }

        private static Transform Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go.transform;
        }

        /// <summary>Pose the parts for an offset of the wheel mount from its rest position.</summary>
        public void SetOffset(Vector3 offset)
        {
            // Only the mount and the arm's end move. The pivot and spring top stay fixed.
            mount.localPosition = mountRest + offset;

            var armEnd = armEndRest + offset;
            Span(arm, pivot, armEnd + ArmTip, Vector3.right);

            // The spring bottom is derived from the arm, so the spring and damper follow its
            // swing.
            var bottom = BlockMeshes.SuspSpringBottom(pivot, armEnd);
            Span(coil, bottom, springTop, Vector3.up);
            Span(rod, bottom, springTop, Vector3.up);
        }

        /// <summary>Places a part at from, turns its axis toward to and stretches it along that axis to the distance.</summary>
        private static void Span(Transform part, Vector3 from, Vector3 to, Vector3 axis)
        {
            // The part's mesh spans one unit along the axis from its origin. Scaling by the
            // distance makes it reach exactly: 0.3 m gives scale 0.3. Any axis other than right
            // stretches Y.
            var delta = to - from;
            part.localPosition = from;
            part.localRotation = Quaternion.FromToRotation(axis, delta);
            part.localScale = axis == Vector3.right ? new Vector3(delta.magnitude, 1f, 1f) : new Vector3(1f, delta.magnitude, 1f);
        }
    }
}
