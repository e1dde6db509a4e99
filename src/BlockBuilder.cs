using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxraTia
{
    /// <summary>
    /// The build mode: blocks in the catalogue's shape and colour, dropped onto the car by
    /// dragging them from the menu, by moving blocks already on it, or by mirroring what's built.
    /// </summary>
    public class BlockBuilder : MonoBehaviour
    {
        /// <summary>
        /// Grid cell edge in metres. Block positions and sizes all count whole cells.
        /// </summary>
        private const float Cell = BlockCatalog.Cell;
        private const int UndoLimit = 200;
        private const int ThumbnailLayer = 31;
        /// <summary>
        /// Screen pixels, not scaled by MenuScale.
        /// </summary>
        private const float DragThreshold = 6f;

        public VehicleDesign Design { get; private set; }
        public string Status { get; private set; } = "";
        public List<string> Issues { get; private set; } = new List<string>();
        public int Selected { get; private set; } = -1;

        public BlockType CurrentType { get { return brush.type; } }
        public int Orientation { get { return brush.orientation; } }
        public Vector3Int CurrentSize { get { return brush.RotatedSize; } }
        public bool Mirror { get; private set; }
        public bool CanDrive { get; private set; }

        /// <summary>True when the player's aiming at the pad with a headset, not a desktop mouse.</summary>
        public bool UsingXR { get; set; }

        /// <summary>
        /// Camera used to aim with the mouse when there's no headset.
        /// </summary>
        [Tooltip("Camera used to aim with the mouse when there's no headset.")]
        public Camera DesktopCamera;

        /// <summary>Right controller transform, used to aim in VR.</summary>
        [Tooltip("Right controller transform, used to aim in VR.")]
        public Transform RightController;

        /// <summary>When set, aiming uses this ray instead of the mouse or the controller.</summary>
        public Ray? AimOverride;

        /// <summary>
        /// The pad, preview blocks, handles and arrows sit on this layer, and every pointer raycast
        /// is masked to it.
        /// </summary>
        [Tooltip("Layer for the pad and preview blocks the pointer can hit.")]
        public int BuildLayer = 8;

        private BlockData brush;
        private readonly List<string> undo = new List<string>();
        private readonly List<string> redo = new List<string>();

        private Transform preview;       // the car as built
        private Transform ghost;         // where the brush would go
        private Transform mirrorGhost;
        private Transform selectionBox;
        private readonly List<Transform> handles = new List<Transform>();   // corner handles, then the height handle
        private bool ghostDirty = true;
        private bool active = true;
        private int hoveredBlock = -1;
        private Color? paint;

        private Material ghostOk, ghostBad, looseMaterial, selectionMaterial, handleMaterial;
        private InputAction xrPlace, xrRemove, xrNextBlock, xrRotate;

        // ---- drag & drop ----

        private enum DragKind { None, Pending, Brush, Move, Handle, Arrow }

        private Vector2 pointerAt;
        private bool pointerDown;       // mouse button or trigger held
        private bool pointerPressed;    // went down this frame
        private bool pointerSecondary;  // right button / grip clicked this frame: cancels
        private bool fingerPointer;     // touch input instead of mouse
        private DragKind drag = DragKind.None;
        private Vector2 pressPosition;
        private Vector3 pressPoint;
        private Vector3Int? grab;
        private bool moveHadTwin;
        private string dragStartJson;

        // Phones send touch instead of mouse: finger down = left button, up = released, second
        // finger = the right button, which cancels a drag the way Esc does.
        public void TouchPointer(Vector2 screenPosition, bool down, bool pressed, bool secondary = false)
        {
            // While set, ReadPointer stops polling the mouse and AimRay aims from pointerAt, until
            // ClearTouchPointer.
            fingerPointer = true;
            pointerAt = screenPosition;
            pointerDown = down;
            pointerPressed = pressed;
            pointerSecondary = secondary;
        }

        public void ClearTouchPointer()
        {
            fingerPointer = false;
            pointerDown = pointerPressed = pointerSecondary = false;
        }

        // Where the pointer is, from finger or mouse. False when neither's around.
        private bool ReadPointer()
        {
            if (fingerPointer) return true;
            var m = Mouse.current;
            if (m == null) return false;
            pointerAt = m.position.ReadValue();
            pointerDown = m.leftButton.isPressed;
            pointerPressed = m.leftButton.wasPressedThisFrame;
            pointerSecondary = m.rightButton.wasPressedThisFrame;
            return true;
        }
        private int pressBlock = -1;

        // Where the aimed block would go, when the pointer's over the build area.
        private bool hasTarget;
        private BlockData target;

        // ---- resizing ----

        private int handle = -1;
        private int handleTwin = -1;
        private BlockData handleStart;
        private Vector3Int handleSize;
        private Plane handlePlane;

        /// <summary>
        /// Pending isn't counted: nothing has been picked up yet.
        /// </summary>
        public bool Dragging { get { return drag == DragKind.Brush || drag == DragKind.Move || drag == DragKind.Handle || drag == DragKind.Arrow; } }

        private void Awake()
        {
            brush = NewBrush(BlockType.Box);
            ghostOk = TintedGhost(new Color(0.3f, 1f, 0.45f, 0.45f));
            ghostBad = TintedGhost(new Color(1f, 0.25f, 0.2f, 0.45f));
            looseMaterial = TintedGhost(new Color(1f, 0.35f, 0.3f, 0.7f));
            selectionMaterial = TintedGhost(new Color(1f, 0.85f, 0.2f, 0.28f));
            handleMaterial = TintedGhost(new Color(0.25f, 0.8f, 1f, 0.95f));

            // Made here; OnEnable turns them on and OnDisable off.
            xrPlace = new InputAction("Place", InputActionType.Button, "<XRController>{RightHand}/{TriggerButton}");
            xrRemove = new InputAction("Remove", InputActionType.Button, "<XRController>{RightHand}/{GripButton}");
            xrNextBlock = new InputAction("Next block", InputActionType.Button, "<XRController>{RightHand}/{PrimaryButton}");
            xrRotate = new InputAction("Rotate", InputActionType.Button, "<XRController>{RightHand}/{SecondaryButton}");

            CreatePad();
            // Design must exist before RebuildPreview, which reads it.
            Design = new VehicleDesign();
            RebuildPreview();
        }

        /// <summary>
        /// Unity runs a Start that returns IEnumerator as a coroutine.
        /// </summary>
        private IEnumerator Start()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                yield break;                   // the headless server can't render

            yield return RenderThumbnails();
        }
        private readonly Dictionary<BlockType, RenderTexture> thumbnails = new Dictionary<BlockType, RenderTexture>();

        /// <summary>
        /// A picture of every block for the menu: each block goes alone onto a hidden layer,
        /// far from the race, with its own camera shooting into its own small picture.
        /// </summary>
        private IEnumerator RenderThumbnails()
        {
            var root = new GameObject("Thumbnail studio").transform;
            root.position = new Vector3(0, 500, 0);   // far from the race
            var cameras = new List<Camera>();

            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                var type = BlockCatalog.All[i];
                var data = NewBrush(type);
                var holder = new GameObject(type.ToString()).transform;
                holder.SetParent(root, false);
                holder.localPosition = new Vector3(i * 6f, 0, 0);
                var visual = BlockVisuals.Create(data, holder, null, null, LocalPlayerName);
                visual.localPosition = Vector3.zero;
                // The thumbnail cameras render only this layer.
                foreach (var t in holder.GetComponentsInChildren<Transform>()) t.gameObject.layer = ThumbnailLayer;

                var target = new RenderTexture(128, 128, 16) { name = "Thumbnail " + type, antiAliasing = 4 };
                thumbnails[type] = target;

                var cam = new GameObject("Thumbnail camera").AddComponent<Camera>();
                cam.transform.SetParent(root, false);
                cam.cullingMask = 1 << ThumbnailLayer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.16f, 0.18f, 0.22f, 1);
                cam.fieldOfView = 30;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 20;
                cam.targetTexture = target;
                // Half the block's diagonal in metres, the radius of a sphere around it. It is
                // never under 0.2 m, so the camera never comes closer than about 0.81 m.
                float size = Mathf.Max(0.2f, ((Vector3)data.RotatedSize * Cell).magnitude * 0.5f);
                var look = Quaternion.Euler(28, 220, 0);
                cam.transform.rotation = look;
                // Backed off along the view by radius / sin(15°), half the 30° field of view, plus
                // 5%, so the sphere fits the frame. Example: one cube cell gives a radius of about
                // 0.22 m and a distance of about 0.88 m.
                cam.transform.position = holder.position
                    - look * Vector3.forward * (size / Mathf.Sin(15 * Mathf.Deg2Rad) * 1.05f);
                cameras.Add(cam);
            }

            yield return null;      // render once, with everything in place
            yield return null;      // and once more
            foreach (var cam in cameras) cam.targetTexture = null;     // the image stays; no more coming
            // The RenderTextures stay in thumbnails, so the pictures outlive the studio.
            Destroy(root.gameObject);
        }

        private static Material TintedGhost(Color color)
        {
            var m = new Material(BlockVisuals.Ghost);
            m.SetColor("_BaseColor", color);
            return m;
        }

        private static BlockData NewBrush(BlockType type)
        {
            return BlockData.Create(type, Vector3Int.zero, BlockCatalog.DefaultSize(type), 0);
        }

        private void OnEnable()
        {
            xrPlace.Enable();
            xrRemove.Enable();
            xrNextBlock.Enable();
            xrRotate.Enable();
        }

        private void OnDisable()
        {
            xrPlace.Disable();
            xrRemove.Disable();
            xrNextBlock.Disable();
            xrRotate.Disable();
        }

        /// <summary>Checks the build again: Issues tell the player what's wrong with it;
        /// CanDrive tells the menu whether the car can leave.</summary>
        public void Revalidate()
        {
            Issues = Design.Validate(out bool drivable);
            CanDrive = drivable;
        }

        public void SetActive(bool value)
        {
            active = value;
            // A move in progress is put back before hiding, so the lifted block isn't lost.
            CancelDrag();
            if (preview) preview.gameObject.SetActive(value);
            HideGhosts();
            Select(-1);
        }

        private void CreatePad()
        {
            var pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pad.name = "Build pad";
            pad.layer = BuildLayer;
            pad.transform.SetParent(transform, false);
            const float size = 6f;
            pad.transform.localScale = new Vector3(size, 0.04f, size);
            // Half its 0.04 m thickness down, so the top face sits at y = 0, the grid's floor.
            pad.transform.localPosition = new Vector3(0, -0.02f, 0);

            var tex = new Texture2D(2, 2);
            // Point filtering keeps the squares sharp instead of blending them to one grey.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels(new[] { new Color(.34f, .37f, .42f), new Color(.40f, .43f, .48f),
                                  new Color(.40f, .43f, .48f), new Color(.34f, .37f, .42f) });
            tex.Apply();
            var mat = new Material(BlockVisuals.ForColor(Color.white)) { name = "Pad" };
            mat.SetTexture("_BaseMap", tex);
            // The 2 x 2 checker repeated 12 times makes 24 squares across the 6 m pad, 0.25 m
            // each: one square per Cell.
            mat.SetTextureScale("_BaseMap", Vector2.one * 12f);
            pad.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // ---- saving between runs ----

        private const string SaveKey = "IxraTia.Car";

        /// <summary>The car saved last time. Null when there's nothing saved.</summary>
        public static VehicleDesign LoadSaved()
        {
            try
            {
                string json = PlayerPrefs.GetString(SaveKey, "");
                if (string.IsNullOrEmpty(json)) return null;
                var design = VehicleDesign.FromJson(json);
                // A saved car with no blocks counts as nothing saved.
                return design != null && design.Count > 0 ? design : null;
            }
            catch (System.Exception e)
            {
                // Unreadable save data is logged and treated as no save.
                Debug.LogWarning("Couldn't read the saved car: " + e.Message);
                return null;
            }
        }

        public void SaveCar()
        {
            try
            {
                PlayerPrefs.SetString(SaveKey, Design.ToJson());
                // Writes to disk now rather than waiting for the game to quit.
                PlayerPrefs.Save();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Couldn't save the car: " + e.Message);
            }
        }

        // ---- undo and redo ----

        /// <summary>
        /// Replaces the build with another (the last race's car, or one sent over the net).
        /// The undo history is reset: there's nothing sensible to step back from.
        /// </summary>
        public void UseDesign(VehicleDesign design)
        {
            Design = design;
            undo.Clear();
            redo.Clear();
            Selected = -1;
            Changed();
        }

        /// <summary>
        /// The undo history belongs to one car. Going back to the build after a run leaves the last
        /// race's build behind as Undo's target, and pressing Undo then would quietly wipe the car
        /// the player's just driven.
        /// </summary>
        public void ClearForNewRound()
        {
            undo.Clear();
            redo.Clear();
            Selected = -1;
            Changed();
        }

        private void PushUndo(string json)
        {
            undo.Add(json);
            // Past 200 snapshots the oldest is dropped, so undo reaches back at most 200 edits.
            if (undo.Count > UndoLimit) undo.RemoveAt(0);
            redo.Clear();   // a new edit throws away the redo history
        }

        private void Remember() { PushUndo(Design.ToJson()); }

        /// <summary>Goes up with every change to the car, so others can tell it has changed.</summary>
        public int Revision { get; private set; }

        private void Changed()
        {
            Revision++;
            RebuildPreview();
        }

        public void Undo()
        {
            if (undo.Count == 0) { Status = "Nothing to undo"; return; }
            // The current car goes onto redo before the snapshot replaces it.
            redo.Add(Design.ToJson());
            Design = VehicleDesign.FromJson(undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
            // Indices from the old design mean nothing in the restored one.
            Selected = -1;
            Status = "Undone";
            Changed();
        }

        public void Redo()
        {
            if (redo.Count == 0) { Status = "Nothing to redo"; return; }
            // Added directly rather than through PushUndo, so the rest of the redo list survives a
            // redo.
            undo.Add(Design.ToJson());
            Design = VehicleDesign.FromJson(redo[redo.Count - 1]);
            redo.RemoveAt(redo.Count - 1);
            Selected = -1;
            Status = "Redone";
            Changed();
        }

        public void NewDesign()
        {
            // Snapshotted first, so Undo brings the old car back.
            Remember();
            Design = new VehicleDesign();
            Selected = -1;
            Status = "Started a new design (Ctrl+Z brings the old one back)";
            Changed();
        }

        /// <summary>The colour the preview blocks are painted in; null for their own colours.</summary>
        public Color? Paint
        {
            get { return paint; }
            set
            {
                // Nullable comparison: null against null counts as unchanged.
                if (paint == value) return;
                paint = value;
                // Design is still null before Awake.
                if (Design != null) RebuildPreview();
            }
        }

        // ---- selection ----

        public void Select(int index)
        {
            // Anything out of range clears the selection. That includes -1 from a click on the
            // bare pad.
            Selected = index >= 0 && Design != null && index < Design.Count ? index : -1;
            if (Selected >= 0)
                Status = BlockCatalog.DisplayName(Design.blocks[Selected].type) + " selected";
            UpdateSelectionVisuals();
        }

        private void RebuildPreview()
        {
            if (preview) Destroy(preview.gameObject);

            preview = new GameObject("Preview").transform;
            preview.SetParent(transform, false);

            var connected = Design.ConnectedToRoot();
            for (int i = 0; i < Design.Count; i++)
            {
                var data = Design.blocks[i];
                // Blocks not connected to the root get the loose material, to set them apart.
                var instance = BlockVisuals.Create(data, preview, connected.Contains(i) ? null : looseMaterial, paint, LocalPlayerName);
                instance.gameObject.layer = BuildLayer;

                // One box per block, so a block can be grabbed without poking a neighbour.
                var box = instance.gameObject.AddComponent<BoxCollider>();
                box.size = (Vector3)data.size * Cell;

                var tag = instance.gameObject.AddComponent<BlockTag>();
                // The index is valid only until the next rebuild. Pointer hits use it to find the
                // block.
                tag.Index = i;
            }
            preview.gameObject.SetActive(active);
            Issues = Design.Validate(out bool drivable);
            CanDrive = drivable;
            // A shorter design, after an undo for example, can leave the selection past the end.
            if (Selected >= Design.Count) Selected = -1;
            UpdateSelectionVisuals();
        }

        private void RebuildGhost()
        {
            ghostDirty = false;
            if (ghost) Destroy(ghost.gameObject);
            if (mirrorGhost) Destroy(mirrorGhost.gameObject);
            ghost = MakeGhost(brush);
            mirrorGhost = MakeGhost(brush);
        }

        private Transform MakeGhost(BlockData data)
        {
            var holder = new GameObject("Ghost").transform;
            holder.SetParent(transform, false);
            var visual = BlockVisuals.Create(data, holder, ghostOk, null, LocalPlayerName);
            visual.localPosition = Vector3.zero;
            foreach (var r in holder.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            holder.gameObject.SetActive(false);
            return holder;
        }

        private void ShowGhost(Transform g, BlockData data, bool ok)
        {
            g.gameObject.SetActive(true);
            g.localPosition = data.Center;
            g.GetChild(0).localRotation = data.Rotation;   // the instance sits below its ghost
            var material = ok ? ghostOk : ghostBad;
            foreach (var r in g.GetComponentsInChildren<Renderer>())
                r.sharedMaterial = material;
        }

        private void HideGhosts()
        {
            if (ghost) ghost.gameObject.SetActive(false);
            if (mirrorGhost) mirrorGhost.gameObject.SetActive(false);
        }

        /// <summary>Builds the brush ghosts, or hides them. Move and Handle manage their own.</summary>
        private void ShowBrushGhosts(bool visible)
        {
            if (ghostDirty) RebuildGhost();
            if (!visible || !hasTarget) { HideGhosts(); return; }

            bool ok = Design.CheckPlacement(target) == null;
            ShowGhost(ghost, target, ok);

            var twin = Mirrored(target);
            // No twin ghost when the reflection lands on the block itself, or when the moved block
            // had no twin to carry. The twin ghost turns red when either spot is refused.
            if (Mirror && !SameSpot(twin, target) && (drag != DragKind.Move || moveHadTwin))
                ShowGhost(mirrorGhost, twin, ok && Design.CheckPlacement(twin) == null);
            else mirrorGhost.gameObject.SetActive(false);
        }

        private void UpdateSelectionVisuals()
        {
            if (Selected < 0 || !active)
            {
                if (selectionBox) selectionBox.gameObject.SetActive(false);
                foreach (var h in handles) h.gameObject.SetActive(false);
                foreach (var a in arrows) a.gameObject.SetActive(false);
                return;
            }

            var data = Design.blocks[Selected];
            var rotated = (Vector3)data.RotatedSize * Cell;

            if (!selectionBox)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(d.GetComponent<Collider>());
                d.name = "Selection";
                d.GetComponent<MeshRenderer>().sharedMaterial = selectionMaterial;
                d.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                selectionBox = d.transform;
                selectionBox.SetParent(transform, false);
            }
            selectionBox.gameObject.SetActive(true);
            selectionBox.localPosition = data.Center;
            selectionBox.localScale = rotated + Vector3.one * 0.03f;   // poking out around it

            const int blockHandleCount = 5;   // four corners lying down, one standing at the top
            while (handles.Count < blockHandleCount)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                d.name = "Resize handle";
                d.layer = BuildLayer;
                d.transform.SetParent(transform, false);
                d.transform.localScale = Vector3.one * 0.09f;
                d.GetComponent<MeshRenderer>().sharedMaterial = handleMaterial;
                d.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var tag = d.AddComponent<HandleTag>();
                tag.Index = handles.Count;
                handles.Add(d.transform);
            }
            bool resizable = BlockCatalog.IsResizable(data.type);
            var back = (Vector3)data.min * Cell;
            var fore = back + rotated;
            for (int i = 0; i < handles.Count; i++)
            {
                // Hidden while an arrow drag runs, so nothing else is there to grab by mistake.
                handles[i].gameObject.SetActive(resizable && drag != DragKind.Arrow);
                // Bit 0 of the index picks the x side and bit 1 the z side, matching
                // UpdateHandleDrag.
                if (i < 4)
                {
                    // Four corners lying at the bottom of the block.
                    handles[i].localPosition = new Vector3(
                        (i & 1) != 0 ? fore.x : back.x,
                        back.y + 0.02f,
                        (i & 2) != 0 ? fore.z : back.z);
                }
                else
                {
                    // And one standing above it at the top.
                    handles[i].localPosition = new Vector3((back.x + fore.x) * 0.5f,
                                                           fore.y + 0.08f,
                                                           (back.z + fore.z) * 0.5f);
                }
            }

            // Three pairs of arrows, one pair per axis, around the block.
            const int arrowCount = 6;   // one per direction, matching ArrowDirs below
            while (arrows.Count < arrowCount)
            {
                int dir = arrows.Count;
                var o = new GameObject("Move arrow");
                o.layer = BuildLayer;
                o.transform.SetParent(transform, false);
                o.transform.localScale = Vector3.one * 1.4f;
                o.AddComponent<MeshFilter>().sharedMesh = ArrowMesh;
                var r = o.AddComponent<MeshRenderer>();
                // Arrows 0 and 1 are red (x), 2 and 3 green (y), 4 and 5 blue (z).
                r.sharedMaterial = ArrowMaterial(dir / 2);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var col = o.AddComponent<BoxCollider>();
                // The box covers the mesh from 0 to its 0.22 tip, before the 1.4 scale.
                col.center = new Vector3(0, 0, 0.11f);
                col.size = new Vector3(0.1f, 0.1f, 0.22f);
                // 100 plus the direction keeps arrows apart from the resize handles 0 to 4 in
                // PointerTarget and UpdateMouse.
                o.AddComponent<HandleTag>().Index = HandleTag.Arrow + dir;
                arrows.Add(o.transform);
            }
            var blockCenter = (back + fore) * 0.5f;
            for (int i = 0; i < arrowCount; i++)
            {
                var w = (Vector3)ArrowDirs[i];
                float push = 0.05f + (i == 2 && resizable ? 0.14f : 0);   // the top one clears the up handle
                // Centre of the face the arrow points out of.
                var at = blockCenter + Vector3.Scale(w, rotated * 0.5f);
                arrows[i].gameObject.SetActive(true);
                arrows[i].localPosition = at + w * push;
                // A vertical arrow needs an up hint that isn't parallel to it, so forward is used.
                arrows[i].localRotation = Quaternion.LookRotation(w,
                    Mathf.Abs(w.y) > 0.5f ? Vector3.forward : Vector3.up);
            }
        }

        /// <summary>Red, green or blue arrows: the usual convention for the three axes.</summary>
        private Material ArrowMaterial(int axis)
        {
            if (!arrowMaterials[axis])
            {
                Color[] colors = { new Color(1f, 0.3f, 0.25f, 0.95f), new Color(0.35f, 0.9f, 0.3f, 0.95f), new Color(0.3f, 0.55f, 1f, 0.95f) };
                arrowMaterials[axis] = TintedGhost(colors[axis]);
            }
            return arrowMaterials[axis];
        }
        private readonly Material[] arrowMaterials = new Material[3];
        private int arrowDir = -1;
        private int arrowTwin = -1;

        private static readonly Vector3Int[] ArrowDirs =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
            new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
        };
        private readonly List<Transform> arrows = new List<Transform>();

        private static Mesh arrowMesh;

        /// <summary>
        /// An arrow along +Z: a square shaft with a capped end, and a four-sided point at the
        /// far end showing the way.
        /// </summary>
        private static Mesh ArrowMesh
        {
            get
            {
                // Built once and shared by every builder.
                if (arrowMesh) return arrowMesh;
                var verts = new List<Vector3>();
                var tris = new List<int>();
                void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
                {
                    int i = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
                    tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                    tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
                }
                void Tri(Vector3 a, Vector3 b, Vector3 c)
                {
                    int i = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(c);
                    tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                }

                const float t = 0.018f;   // half shaft width
                const float len = 0.13f;  // shaft length, before the point
                const float plateHalfW = 0.05f;
                const float finTip = 0.22f;

                // The shaft: four sides along Z.
                Vector3[] z = { new Vector3(-t, -t, 0), new Vector3(t, -t, 0), new Vector3(t, t, 0), new Vector3(-t, t, 0) };
                var zFront = new Vector3[4];
                for (int i = 0; i < 4; i++) zFront[i] = z[i] + new Vector3(0, 0, len);
                for (int i = 0; i < 4; i++) Quad(z[i], zFront[i], zFront[(i + 1) % 4], z[(i + 1) % 4]);
                Quad(z[3], z[2], z[1], z[0]);   // the end cap

                // The point at the tip: a square base narrowing to one vertex.
                Vector3[] baseFin = { new Vector3(-plateHalfW, -plateHalfW, len), new Vector3(plateHalfW, -plateHalfW, len),
                                      new Vector3(plateHalfW, plateHalfW, len), new Vector3(-plateHalfW, plateHalfW, len) };
                var tip = new Vector3(0, 0, finTip);
                for (int i = 0; i < 4; i++) Tri(baseFin[i], tip, baseFin[(i + 1) % 4]);
                // The point's base faces back down the shaft and closes the point underneath.
                Quad(baseFin[3], baseFin[2], baseFin[1], baseFin[0]);

                arrowMesh = new Mesh { name = "Move arrow" };
                arrowMesh.SetVertices(verts);
                arrowMesh.SetTriangles(tris, 0);
                arrowMesh.RecalculateNormals();
                arrowMesh.RecalculateBounds();
                return arrowMesh;
            }
        }

        // How far along the arrow's line (through origin, in the builder's space) the pointer's
        // ray passes closest, or null when the ray's running along, not across.
        private float? AlongArrow(Vector3 origin, Vector3 dir)
        {
            var ray = AimRay();
            if (!ray.HasValue) return null;
            var o1 = transform.TransformPoint(origin);
            var d1 = transform.TransformDirection(dir);
            var o2 = ray.Value.origin;
            var d2 = ray.Value.direction;

            // Closest approach of two lines. Both directions are unit length: the ray's is
            // normalised and TransformDirection only rotates. So d1·d1 = d2·d2 = 1, and cos is the
            // cosine of the angle between them.
            float cos = Vector3.Dot(d1, d2);
            float denom = 1 - cos * cos;
            // denom is the squared sine of that angle. Below 0.02 the lines are within about 8
            // degrees of parallel and the answer would swing wildly, so null is returned.
            if (denom < 0.02f) return null;

            var w = o1 - o2;
            // The usual solution for the parameter on the arrow's line: t1 = (cos·(d2·w) − d1·w) /
            // (1 − cos²). It is in world units, measured from origin.
            float t1 = (cos * Vector3.Dot(d2, w) - Vector3.Dot(d1, w)) / denom;
            return t1;
        }

        private void BeginArrowDrag(int dir)
        {
            if (Selected < 0) return;
            dragStartJson = Design.ToJson();
            arrowDir = dir;
            arrowStart = Design.blocks[Selected];
            arrowTwin = TwinOf(Selected);
            arrowSteps = 0;
            arrowMoved = false;
            // Steps are counted from where the pointer starts along the line, so grabbing anywhere
            // along the arrow makes no jump. The start is 0 when the ray begins nearly parallel to
            // the arrow.
            arrowStartAlong = AlongArrow(arrowStart.Center, ArrowDirs[dir]) ?? 0;
            drag = DragKind.Arrow;
            foreach (var h in handles) h.gameObject.SetActive(false);   // nothing else's worth grabbing now
        }

        private int arrowSteps;
        private BlockData arrowStart;
        private bool arrowMoved;
        private float arrowStartAlong;

        private void UpdateArrowDrag()
        {
            // Always measured along the line through the block's starting centre, not its current
            // one, so steps stay absolute.
            var along = AlongArrow(arrowStart.Center, ArrowDirs[arrowDir]);
            if (!along.HasValue) return;
            // Half a cell rounds to a step. With Cell at 0.25 m, 0.13 m along gives 1 step and
            // 0.12 m gives 0.
            int steps = Mathf.RoundToInt((along.Value - arrowStartAlong) / Cell);
            if (steps != 0) arrowMoved = true;
            if (steps != arrowSteps) MoveByArrow(steps);
        }

        /// <summary>Moves the block to where it was plus <paramref name="steps"/> cells along the
        /// grabbed arrow, refusing the step the same way any other edit is refused.</summary>
        private void MoveByArrow(int steps)
        {
            var changed = arrowStart;
            changed.min = arrowStart.min + ArrowDirs[arrowDir] * steps;
            // Every step is rebuilt from the snapshot taken at the grab. A refused step leaves the
            // block at the last accepted step and arrowSteps unchanged.
            var work = VehicleDesign.FromJson(dragStartJson);
            string problem = work.CheckReplace(Selected, changed);
            if (problem == null)
            {
                work.Replace(Selected, changed);
                if (arrowTwin >= 0)
                {
                    var twinMoved = Mirrored(changed);
                    problem = work.CheckReplace(arrowTwin, twinMoved);
                    if (problem == null) work.Replace(arrowTwin, twinMoved);
                }
            }
            if (problem != null) { Status = problem; return; }
            arrowSteps = steps;
            Design = work;
            Status = steps == 0 ? "Move with the arrows"
                : "Moved " + Mathf.Abs(steps) + (Mathf.Abs(steps) == 1 ? " cell" : " cells");
            RebuildPreview();
        }

        private void EndArrowDrag()
        {
            // A press and release without moving a cell still has to move one,
            // otherwise clicking an arrow does nothing at all.
            if (!arrowMoved) MoveByArrow(1);
            drag = DragKind.None;
            // Compared as JSON, so a drag that ends where it started adds nothing to undo.
            if (Design.ToJson() != dragStartJson)
            {
                PushUndo(dragStartJson);
                Changed();
            }
            else UpdateSelectionVisuals();
            arrowDir = -1;
        }

        // ---- aiming ----

        private Ray? AimRay()
        {
            if (AimOverride.HasValue) return AimOverride;
            if (UsingXR)
            {
                if (!RightController) return null;
                return new Ray(RightController.position, RightController.forward);
            }
            if (!DesktopCamera) return null;
            if (fingerPointer) return DesktopCamera.ScreenPointToRay(new Vector3(pointerAt.x, pointerAt.y, 0));
            var mouse = Mouse.current;
            if (mouse == null) return null;
            return DesktopCamera.ScreenPointToRay(mouse.position.ReadValue());
        }

        /// <summary>
        /// Works out what the aimed-at spot means: the block it would join (and from which side),
        /// or, over the bare pad, a spot to set it down on.
        ///
        /// A block picked up off the car stays held at the cell it was grabbed by.
        /// </summary>
        public void Aim()
        {
            hasTarget = false;
            hoveredBlock = -1;
            var ray = AimRay();
            if (ray == null) return;

            if (!RaycastBuild(ray.Value, out var hit)) return;

            var localPoint = transform.InverseTransformPoint(hit.point);
            var localNormal = transform.InverseTransformDirection(hit.normal);

            Vector3Int face;
            Vector3Int cell;
            var tag = hit.collider.GetComponent<BlockTag>();
            if (tag)
            {
                hoveredBlock = tag.Index;
                face = Vector3Int.RoundToInt(localNormal);
                // The hit point is pushed half a cell out along the face normal, so it lands in
                // the neighbouring cell rather than on the boundary, where flooring could go
                // either way. Example: the top of a one-cell block at y = 0.25 m becomes 0.375 m,
                // which is cell 1.
                cell = Vector3Int.FloorToInt((localPoint + (Vector3)face * Cell * 0.5f) / Cell);
            }
            else
            {
                face = Vector3Int.up;
                cell = Vector3Int.FloorToInt(localPoint / Cell);
                // Over the bare pad the block always starts on the floor, whatever height the hit
                // came from.
                cell.y = 0;
            }

            var size = brush.RotatedSize;
            var min = Vector3Int.zero;
            // Along the face normal the block is stacked against the surface. Across it, the block
            // is placed so the held cell, or else the middle one, lies under the pointer.
            for (int axis = 0; axis < 3; axis++)
            {
                if (face[axis] > 0) min[axis] = cell[axis];                       // above: its base
                else if (face[axis] < 0) min[axis] = cell[axis] - size[axis] + 1; // below: it ends on the cell under the pointer
                else
                {
                    // The grab is clamped into the brush because a resize keeps it while the brush
                    // may have shrunk. Without a grab, (size − 1) / 2 picks the middle cell, the
                    // lower middle for an even size: 4 cells gives 1.
                    min[axis] = cell[axis] - (grab.HasValue ? Mathf.Clamp(grab.Value[axis], 0, size[axis] - 1) : (size[axis] - 1) / 2);
                    // Kept inside the build area, where it fits there.
                    int lo = axis == 1 ? 0 : -VehicleDesign.Half;
                    int hi = axis == 1 ? VehicleDesign.Height : VehicleDesign.Half;
                    if (hi - lo >= size[axis]) min[axis] = Mathf.Clamp(min[axis], lo, hi - size[axis]);
                }
            }

            target = brush;
            target.min = min;
            hasTarget = true;
        }

        /// <summary>The closest build surface along the ray, with what it is.</summary>
        private bool RaycastBuild(Ray ray, out RaycastHit best, bool handlesToo = false)
        {
            best = new RaycastHit();
            // RaycastAll returns hits in no set order, so the nearest is picked by distance.
            // Triggers are ignored, and so are handles and arrows unless asked for.
            var hits = Physics.RaycastAll(ray, 30f, 1 << BuildLayer, QueryTriggerInteraction.Ignore);
            float closest = float.MaxValue;
            bool found = false;
            foreach (var h in hits)
            {
                if (!handlesToo && h.collider.GetComponent<HandleTag>()) continue;
                if (h.distance < closest) { closest = h.distance; best = h; found = true; }
            }
            return found;
        }

        /// <summary>
        /// The handle or arrow, else the block, under the pointer.
        /// </summary>
        private void PointerTarget(out int handleIndex, out int blockIndex)
            => PointerTarget(out handleIndex, out blockIndex, out _);

        private void PointerTarget(out int handleIndex, out int blockIndex, out Vector3 blockPoint)
        {
            handleIndex = -1;
            blockIndex = -1;
            blockPoint = Vector3.zero;
            var r = AimRay();
            if (r == null) return;
            // Any visible handle or arrow along the ray wins, even one behind a block.
            foreach (var hit in Physics.RaycastAll(r.Value, 30f, 1 << BuildLayer, QueryTriggerInteraction.Ignore))
            {
                var handleTag = hit.collider.GetComponent<HandleTag>();
                if (handleTag && handleTag.gameObject.activeInHierarchy) { handleIndex = handleTag.Index; return; }
            }
            if (RaycastBuild(r.Value, out var buildHit))
            {
                var tag = buildHit.collider.GetComponent<BlockTag>();
                if (tag)
                {
                    blockIndex = tag.Index;
                    // Stepping 0.0625 m (a quarter cell) back into the surface puts the point
                    // inside the block that was hit, for CellWithin.
                    blockPoint = transform.InverseTransformPoint(buildHit.point - buildHit.normal * 0.0625f);
                }
            }
        }

        /// <summary>The cell of the block that <paramref name="point"/> (inside the build's
        /// space) falls in, clamped into the block.</summary>
        private static Vector3Int CellWithin(BlockData b, Vector3 point)
        {
            var cell = Vector3Int.FloorToInt(point / Cell) - b.min;
            var size = b.RotatedSize;
            // Clamped so a point on an edge still gives one of the block's own cells.
            for (int axis = 0; axis < 3; axis++) cell[axis] = Mathf.Clamp(cell[axis], 0, size[axis] - 1);
            return cell;
        }

        // ---- mirroring ----

        /// <summary>Twice the seat's centre line, in grid cells, so a line through the middle of
        /// a cell stays a whole number. 0 when there's no seat.</summary>
        private int MirrorLine2()
        {
            int seat = Design.SeatIndex();
            if (seat < 0) return 0;
            var b = Design.blocks[seat];
            // Example: a seat with min.x = -1, three cells wide, spans -1 to 2 and is centred at
            // 0.5, so this returns 1.
            return b.min.x * 2 + b.RotatedSize.x;
        }

        /// <summary>The block reflected in the mirror line, spun to match.</summary>
        private BlockData Mirrored(BlockData b)
        {
            var m = b;
            m.orientation = GridOrientation.MirrorX(b.orientation, BlockCatalog.SymmetryAxis(b.type));
            // Reflects the span [min, min + width) about the line. With the line value 1 (centre
            // 0.5), a block at min.x = 2, two wide (spanning 2 to 4), lands at 1 − 4 = −3,
            // spanning −3 to −1.
            m.min.x = MirrorLine2() - (b.min.x + b.RotatedSize.x);
            return m;
        }

        private void UpdateMirrorLine()
        {
            bool show = Mirror && active;
            if (!mirrorLine)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(d.GetComponent<Collider>());
                d.name = "Mirror line";
                d.GetComponent<MeshRenderer>().sharedMaterial = TintedGhost(new Color(1f, 0.85f, 0.2f, 0.6f));
                d.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mirrorLine = d.transform;
                mirrorLine.SetParent(transform, false);
                mirrorLine.localScale = new Vector3(0.025f, 0.006f, 6f);
            }
            mirrorLine.gameObject.SetActive(show);
            if (show)
                mirrorLine.localPosition = new Vector3(MirrorLine2() * 0.5f * Cell, 0.004f, 0);
        }
        private Transform mirrorLine;

        private static bool SameSpot(BlockData a, BlockData b)
        {
            return a.min == b.min && a.RotatedSize == b.RotatedSize;
        }

        /// <summary>The block's mirror-image partner (index), or -1 when there isn't one.</summary>
        private int TwinOf(int index)
        {
            if (!Mirror) return -1;
            var b = Design.blocks[index];
            var mine = Mirrored(b);
            // A block straddling the mirror line reflects onto itself and has no twin.
            if (SameSpot(mine, b)) return -1;
            // A twin is a block of the same type that exactly fills the reflected spot. Its
            // orientation isn't compared.
            for (int i = 0; i < Design.Count; i++)
                if (i != index && Design.blocks[i].type == b.type && SameSpot(Design.blocks[i], mine))
                    return i;
            return -1;
        }

        // ---- placing / removing ----

        public int Place() { return Place(true); }

        private int Place(bool withMirror)
        {
            if (!hasTarget) return -1;
            string problem = Design.CheckPlacement(target);
            if (problem != null) { Status = problem; return -1; }

            Remember();
            Design.Add(target);
            // The main block's index is returned. Any twin follows it.
            int addedIndex = Design.Count - 1;

            if (Mirror && withMirror)
            {
                var twin = Mirrored(target);
                // The twin is added only where it fits. A refused twin still leaves the main block
                // placed.
                if (!SameSpot(twin, target) && Design.CheckPlacement(twin) == null)
                    Design.Add(twin);
            }

            Status = "Placed " + BlockCatalog.DisplayName(target.type);
            Changed();
            return addedIndex;
        }

        public void Remove()
        {
            if (Selected >= 0) { RemoveBlock(Selected); return; }
            if (hoveredBlock >= 0) RemoveBlock(hoveredBlock);
        }

        private void RemoveBlock(int index)
        {
            if (index < 0 || index >= Design.Count) return;
            Remember();
            var removed = Design.blocks[index];

            // Its mirror twin goes too, found before the first removal shifts the indices.
            int twin = TwinOf(index);
            Design.RemoveAt(index);
            // Removing index moved every later block down by one.
            if (twin >= 0) Design.RemoveAt(twin > index ? twin - 1 : twin);

            Selected = -1;
            Status = "Removed " + BlockCatalog.DisplayName(removed.type);
            Changed();
        }

        /// <summary>
        /// Applies an edit to the selected block (the mirror twin keeping up with it), refusing
        /// the whole thing if either the block itself or its twin breaks the size/overlap rules.
        /// </summary>
        private void EditSelected(BlockData changed, string message)
        {
            if (Selected < 0) return;
            int twin = TwinOf(Selected);
            // Edits are tried on a clone, so a refused twin leaves the real design untouched. The
            // twin is checked after the block itself has changed.
            var trial = Design.Clone();
            string problem = trial.CheckReplace(Selected, changed);
            if (problem == null)
            {
                trial.Replace(Selected, changed);
                if (twin >= 0)
                {
                    var twinChanged = Mirrored(changed);
                    problem = trial.CheckReplace(twin, twinChanged);
                    if (problem == null) trial.Replace(twin, twinChanged);
                }
            }
            if (problem != null) { Status = problem; return; }

            Remember();
            Design = trial;
            Status = message;
            Changed();
        }

        public void SelectType(BlockType type)
        {
            brush = NewBrush(type);
            ghostDirty = true;
            Status = BlockCatalog.DisplayName(type);
        }

        public void SetMirror(bool on)
        {
            Mirror = on;
            Status = on ? "Mirror on" : "Mirror off";
        }

        /// <summary>
        /// Spins the selected block (when nothing's being dragged) or else the brush, about one
        /// of the three world axes.
        /// </summary>
        public void Turn(int worldAxis, bool reverse)
        {
            if (Selected >= 0 && !Dragging)
            {
                var b = Design.blocks[Selected];
                var m = b;
                m.orientation = GridOrientation.Turn(b.orientation, worldAxis, reverse);
                // It turns about its own middle, kept off the ground's underside.
                var c = b.min * 2 + b.RotatedSize;
                var rs = m.RotatedSize;
                // New min = floor((c − new size) / 2). Example: min (0,0,0) and size 4 x 1 x 2
                // turned to 2 x 1 x 4 give c = (4,1,2) and min (1,0,−1). When the difference is
                // odd, the block ends up half a cell toward the lower side.
                for (int i = 0; i < 3; i++) m.min[i] = Mathf.FloorToInt((c[i] - rs[i]) * 0.5f);
                m.min.y = Mathf.Max(0, m.min.y);
                EditSelected(m, "Turned");
                return;
            }
            brush.orientation = GridOrientation.Turn(brush.orientation, worldAxis, reverse);
            grab = null;
            ghostDirty = true;
        }

        /// <summary>
        /// Makes the selected block (when nothing's being dragged) or else the brush bigger or
        /// smaller along one world axis in whole cells, between 1 and 12. Its corner stays put.
        /// </summary>
        public void Resize(int worldAxis, int delta)
        {
            var b = Selected >= 0 && !Dragging ? Design.blocks[Selected] : brush;
            if (!BlockCatalog.IsResizable(b.type))
            {
                Status = BlockCatalog.DisplayName(b.type) + " has a fixed size";
                return;
            }
            var rotated = b.RotatedSize;
            rotated[worldAxis] = Mathf.Clamp(rotated[worldAxis] + delta, 1, BlockCatalog.MaxSize);
            b.size = LocalSize(b.orientation, rotated);
            string message = "Size " + rotated.x + " x " + rotated.y + " x " + rotated.z;
            if (Selected >= 0 && !Dragging) { EditSelected(b, message); return; }

            brush = b;
            ghostDirty = true;
            Status = message;
        }

        /// <summary>Turns a size back into the block's own three lengths, given how it's spun.</summary>
        private static Vector3Int LocalSize(int orientation, Vector3Int rotated)
        {
            var size = Vector3Int.one;
            for (int i = 0; i < 3; i++)
            {
                // Axis(orientation, i) is the world direction of the block's own axis i. The world
                // axis it has a nonzero component on supplies that length. Example: if local x
                // lies along world z, size.x = rotated.z.
                var axis = GridOrientation.Axis(orientation, i);
                for (int j = 0; j < 3; j++)
                    if (axis[j] != 0) size[i] = rotated[j];
            }
            return size;
        }

        // ---- drag and drop ----

        /// <summary>Picks up a brush from the menu, where the drop's going to be.</summary>
        private void BeginBrushDrag(BlockData block)
        {
            brush = block;
            grab = null;
            ghostDirty = true;
            Select(-1);
            drag = DragKind.Brush;
            Status = "Drop the " + BlockCatalog.DisplayName(block.type).ToLowerInvariant() + " on the pad or the car";
        }

        /// <summary>
        /// Picks up a block already on the car, to move it or, holding Ctrl, to set a copy of it
        /// down: either way held by the cell it was grabbed at.
        /// </summary>
        private void BeginMoveDrag(int index, bool copy, Vector3 clickPoint)
        {
            var b = Design.blocks[index];
            var from = CellWithin(b, clickPoint);

            if (copy)
            {
                BeginBrushDrag(b);
                grab = from;   // carry on from where the original was picked up from
                return;
            }

            grab = from;
            // This snapshot is taken before the block is lifted out. Undo, a refused drop and a
            // cancel all go back to it.
            dragStartJson = Design.ToJson();
            int twin = TwinOf(index);
            moveHadTwin = twin >= 0;
            // The higher index goes first, so the lower one still points at the right block.
            if (twin > index) { Design.RemoveAt(twin); Design.RemoveAt(index); }
            else if (twin >= 0) { Design.RemoveAt(index); Design.RemoveAt(twin); }
            else Design.RemoveAt(index);

            // The lifted block is gone from the design while it's held, so its own old spot
            // doesn't count against where it's dropped.
            Select(-1);
            RebuildPreview();
            brush = b;      // the thing following the pointer, until it's dropped
            ghostDirty = true;
            drag = DragKind.Move;
        }

        // Drops the dragged block where the pointer is; a refused or cancelled move puts it back.
        private void EndBrushDrag(bool overMenu)
        {
            bool placed = false;
            Aim();
            if (!overMenu && hasTarget)
            {
                string problem = Design.CheckPlacement(target);
                if (problem == null)
                {
                    // A move's undo point is the snapshot from before the lift, not the design
                    // with the block missing.
                    if (drag == DragKind.Move) PushUndo(dragStartJson);
                    else Remember();
                    Design.Add(target);
                    int addedIndex = Design.Count - 1;

                    // With Mirror on, a brush always tries a twin. A move only does when the moved
                    // block had one, so moving a lone block never spawns a copy.
                    if (Mirror && (drag == DragKind.Brush || moveHadTwin))
                    {
                        var twin = Mirrored(target);
                        if (!SameSpot(twin, target) && Design.CheckPlacement(twin) == null)
                            Design.Add(twin);
                    }
                    placed = true;
                    Status = (drag == DragKind.Move ? "Moved " : "Placed ") + BlockCatalog.DisplayName(target.type);
                    // The dropped block stays selected. Its twin, if added, sits right after it.
                    Selected = addedIndex;
                    Changed();
                }
                else Status = problem;
            }

            // This also covers a drop over the menu, which places nothing.
            if (!placed && drag == DragKind.Move)
            {
                // Put it (and its twin) back exactly where it was picked up from.
                Design = VehicleDesign.FromJson(dragStartJson);
                RebuildPreview();
            }

            drag = DragKind.None;
            grab = null;
            HideGhosts();
        }

        // ---- resizing via the corner handles ----

        /// <summary>Picks up a resize handle on the selected block: 0-3 are the four corners lying down, 4 stands at the top.</summary>
        private void BeginHandleDrag(int index)
        {
            if (Selected < 0) return;
            dragStartJson = Design.ToJson();
            handle = index;
            handleStart = Design.blocks[Selected];
            handleTwin = TwinOf(Selected);
            handleSize = handleStart.RotatedSize;

            var back = (Vector3)handleStart.min * Cell;
            var fore = back + (Vector3)handleStart.RotatedSize * Cell;
            if (index == HandleTag.Top)
            {
                // The height handle targets a fixed y, so it drags through a plane facing the camera.
                var facing = DesktopCamera ? DesktopCamera.transform.forward : transform.forward;
                var onSurface = Vector3.ProjectOnPlane(facing, transform.up);
                // Looking straight down leaves almost nothing after projection, so the builder's
                // forward is used instead.
                if (onSurface.sqrMagnitude < 1e-3f) onSurface = transform.forward;
                // A vertical plane through the top's centre, its normal pointing back toward the
                // camera.
                handlePlane = new Plane(-onSurface.normalized,
                    transform.TransformPoint(new Vector3((back.x + fore.x) * 0.5f, fore.y, (back.z + fore.z) * 0.5f)));
            }
            else
            {
                // Corner handles slide on the horizontal plane at the block's base.
                handlePlane = new Plane(transform.up, transform.TransformPoint(new Vector3(0, back.y, 0)));
            }
            drag = DragKind.Handle;
        }

        private void UpdateHandleDrag()
        {
            var ray = AimRay();
            if (ray == null || !handlePlane.Raycast(ray.Value, out var d)) return;

            // The pointer's spot on the drag plane, in cells of the builder's space.
            var point = transform.InverseTransformPoint(ray.Value.GetPoint(d)) / Cell;
            var lo = handleStart.min;
            var hi = lo + handleStart.RotatedSize;
            // Longest block side in cells, the same as Resize's clamp.
            int max = BlockCatalog.MaxSize;
            if (handle == HandleTag.Top)
            {
                // Moving the top: the base stays where it is.
                hi.y = Mathf.Clamp(Mathf.RoundToInt(point.y), lo.y + 1, lo.y + max);
            }
            else
            {
                // Bit 0 of a corner index picks the x side (1 moves the high end) and bit 1 the z
                // side. The opposite edge stays put, and each length stays between 1 and 12 cells.
                int px = Mathf.RoundToInt(point.x), pz = Mathf.RoundToInt(point.z);
                if ((handle & 1) != 0) hi.x = Mathf.Clamp(px, lo.x + 1, lo.x + max);
                else lo.x = Mathf.Clamp(px, hi.x - max, hi.x - 1);
                if ((handle & 2) != 0) hi.z = Mathf.Clamp(pz, lo.z + 1, lo.z + max);
                else lo.z = Mathf.Clamp(pz, hi.z - max, hi.z - 1);
            }

            var size = hi - lo;
            var changed = handleStart;
            changed.min = lo;
            changed.size = LocalSize(handleStart.orientation, size);
            // Same size as the last accepted one and the same corner, so there is nothing new to
            // try this frame.
            if (changed.RotatedSize == handleSize && changed.min == Design.blocks[Selected].min) return;

            // Each try starts from the design as it was at the grab. The twin is mirrored from
            // there, and a refused size leaves the last good one in place.
            var work = VehicleDesign.FromJson(dragStartJson);
            string problem = work.CheckReplace(Selected, changed);
            if (problem == null)
            {
                work.Replace(Selected, changed);
                if (handleTwin >= 0)
                {
                    var mirrored = Mirrored(changed);
                    problem = work.CheckReplace(handleTwin, mirrored);
                    if (problem == null) work.Replace(handleTwin, mirrored);
                }
            }
            if (problem != null) { Status = problem; return; }

            Design = work;
            handleSize = size;
            Status = "Size " + size.x + " x " + size.y + " x " + size.z;
            RebuildPreview();
        }

        private void EndHandleDrag()
        {
            bool changed = Design.ToJson() != dragStartJson;
            if (changed) PushUndo(dragStartJson);
            drag = DragKind.None;
            handle = -1;
            if (changed) Changed();
        }

        private void CancelDrag()
        {
            bool wasEditing = drag == DragKind.Move || drag == DragKind.Handle || drag == DragKind.Arrow;
            drag = DragKind.None;
            // Only these change the design mid-drag. A brush drag hasn't touched it.
            if (wasEditing)
            {
                Design = VehicleDesign.FromJson(dragStartJson);
                RebuildPreview();
            }
            grab = null;
            handle = -1;
            arrowDir = -1;
        }

        // ---- frame update ----

        private void Update()
        {
            // Runs even while the builder is inactive, so the line gets hidden.
            UpdateMirrorLine();
            if (!active) return;
            ReadKeys();

            // An aim override only steers while no mouse drag runs. Once one has begun,
            // UpdateMouse keeps control until it ends.
            if (UsingXR || (AimOverride.HasValue && drag == DragKind.None))
            {
                if (UsingXR) ReadXR();
                Aim();
                ShowBrushGhosts(true);
                return;
            }

            UpdateMouse();
        }

        private void UpdateMouse()
        {
            if (!ReadPointer()) return;
            var keyboard = Keyboard.current;
            bool removeMode = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            bool copyMode = keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);
            Vector2 at = pointerAt;
            // Anywhere inside the menu's box counts as the menu, gaps included: no aiming or
            // dropping there.
            bool overMenu = OverMenu(at);

            switch (drag)
            {
                case DragKind.None:
                    if (pointerPressed)
                    {
                        if (overMenu)
                        {
                            int tile = TileAt(at);
                            if (tile >= 0) BeginBrushDrag(NewBrush(BlockCatalog.All[tile]));
                        }
                        else
                        {
                            // pressPoint is kept because a drag that starts later still holds the
                            // block by the cell first pressed.
                            PointerTarget(out int handle, out int block, out pressPoint);
                            // A press on an arrow beats a press on the block under it (a
                            // separate collider the block's box can't swallow).
                            if (handle >= HandleTag.Arrow && Selected >= 0)
                                BeginArrowDrag(handle - HandleTag.Arrow);
                            else if (handle >= 0 && Selected >= 0)
                                BeginHandleDrag(handle);
                            else
                            {
                                drag = DragKind.Pending;   // a click or the start of a drag; decided on release
                                pressPosition = at;
                                pressBlock = block;
                            }
                        }
                    }
                    break;

                case DragKind.Pending:
                    if (!pointerDown)
                    {
                        drag = DragKind.None;
                        // Shift-click removes. A plain click with no block under it clears the
                        // selection.
                        if (removeMode && pressBlock >= 0) RemoveBlock(pressBlock);
                        else Select(pressBlock);      // a click, not a drag
                    }
                    else if ((at - pressPosition).magnitude > DragThreshold)
                    {
                        // Held and moved more than 6 screen pixels makes a drag, which only starts
                        // over a block. With Ctrl it carries a copy instead.
                        drag = DragKind.None;
                        if (pressBlock >= 0) BeginMoveDrag(pressBlock, copyMode, pressPoint);
                    }
                    break;

                case DragKind.Brush:
                case DragKind.Move:
                    Aim();
                    ShowBrushGhosts(!overMenu);
                    if (!pointerDown)
                    {
                        EndBrushDrag(overMenu);
                    }
                    else if (pointerSecondary || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame))
                    {
                        CancelDrag();
                        HideGhosts();
                        Status = "Cancelled";
                    }
                    break;

                case DragKind.Handle:
                    if (!pointerDown) EndHandleDrag();
                    else UpdateHandleDrag();
                    break;

                case DragKind.Arrow:
                    if (!pointerDown) EndArrowDrag();
                    else if (pointerSecondary || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame))
                    {
                        CancelDrag();
                        Status = "Cancelled";
                    }
                    else UpdateArrowDrag();
                    break;
            }

            // Ghosts belong only to brush and move drags. Every other state hides them.
            if (drag != DragKind.Brush && drag != DragKind.Move) HideGhosts();
        }

        private void ReadKeys()
        {
            var k = Keyboard.current;
            if (k == null) return;

            bool ctrl = k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed;
            bool shift = k.leftShiftKey.isPressed || k.rightShiftKey.isPressed;

            // Turning and resizing stay live during a drag. They then apply to the brush, which
            // during a move is the block being held.
            if (k.qKey.wasPressedThisFrame) Turn(1, true);     // spin about the car's height
            if (k.eKey.wasPressedThisFrame) Turn(1, false);
            if (k.tKey.wasPressedThisFrame) Turn(0, shift);    // Shift turns the other way
            if (k.gKey.wasPressedThisFrame) Turn(2, shift);
            // Arrow keys and Page Up / Page Down grow or shrink along one axis.
            if (k.leftArrowKey.wasPressedThisFrame) Resize(0, -1);
            if (k.rightArrowKey.wasPressedThisFrame) Resize(0, 1);
            if (k.downArrowKey.wasPressedThisFrame) Resize(2, -1);
            if (k.upArrowKey.wasPressedThisFrame) Resize(2, 1);
            if (k.pageDownKey.wasPressedThisFrame) Resize(1, -1);
            if (k.pageUpKey.wasPressedThisFrame) Resize(1, 1);
            if (k.mKey.wasPressedThisFrame) SetMirror(!Mirror);

            // Esc is that drag's cancel; undo and delete shouldn't be able to change what's being
            // dragged mid-drag, nor shift the block index a held press may still lift.
            if (Dragging || drag == DragKind.Pending) return;

            if (ctrl && k.zKey.wasPressedThisFrame) { if (shift) Redo(); else Undo(); }
            if (ctrl && k.yKey.wasPressedThisFrame) Redo();
            if (ctrl && k.nKey.wasPressedThisFrame) NewDesign();

            if (k.deleteKey.wasPressedThisFrame || k.backspaceKey.wasPressedThisFrame
                || (k.xKey.wasPressedThisFrame && !ctrl)) Remove();
            if (k.escapeKey.wasPressedThisFrame) Select(-1);
        }

        private void ReadXR()
        {
            // The trigger places; the grip removes the block the build ray's over; the primary
            // button swaps out the block; the secondary button spins it.
            if (xrPlace.WasPressedThisFrame() && !VrMenu.ConsumedClick) Place();
            if (xrRemove.WasPressedThisFrame())
            {
                Selected = -1;     // so the block under the ray goes, not the selected one
                Remove();
            }
            if (xrNextBlock.WasPressedThisFrame())
            {
                // A brush type missing from the catalogue gives -1, so the next one is the first
                // block.
                int current = System.Array.IndexOf(BlockCatalog.All, brush.type);
                SelectType(BlockCatalog.All[(current + 1) % BlockCatalog.All.Length]);
            }
            if (xrRotate.WasPressedThisFrame()) Turn(1, false);
        }

        // ---- the block menu ----

        private const int MenuColumns = 3;
        private const int Tile = 66;
        private const int TileGap = 6;
        private const int TileLabel = 16;
        private const int MenuTop = 10;
        private const int MenuLeft = 10;
        /// <summary>
        /// Rounded up: 7 blocks take 3 rows.
        /// </summary>
        private static int MenuRows => (BlockCatalog.All.Length + MenuColumns - 1) / MenuColumns;
        private const int MenuTitle = 22;
        private const int MenuButtons = 58;   // Mirror, Undo, Redo, and a breather

        // Everything on screen scales with the screen height, so the menu keeps its
        // size on high-density screens.
        private float MenuScale => Mathf.Clamp(Screen.height / 1080f, 1f, 2.2f);

        /// <summary>
        /// In menu units the width is 6 + 3 x 72 = 222 and the height 22 + rows x 88 + 58. All are
        /// scaled by MenuScale: 1 up to 1080 pixels high, 2 at 2160, capped at 2.2.
        /// </summary>
        public Rect MenuRect => new Rect(MenuLeft * MenuScale, MenuTop * MenuScale,
            (TileGap + MenuColumns * (Tile + TileGap)) * MenuScale,
            (MenuTitle + MenuRows * (Tile + TileGap + TileLabel) + MenuButtons) * MenuScale);

        private Rect TileRect(int i)
        {
            float x = (MenuLeft + TileGap + (i % MenuColumns) * (Tile + TileGap)) * MenuScale;
            float y = (MenuTop + MenuTitle + (i / MenuColumns) * (Tile + TileGap + TileLabel)) * MenuScale;
            return new Rect(x, y, Tile * MenuScale, Tile * MenuScale);
        }

        /// <summary>The GUI here's laid out from the top of the screen; Unity's input from the bottom.</summary>
        private static Vector2 ToGui(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        // No menu in VR.
        private bool OverMenu(Vector2 screen)
            => !UsingXR && MenuRect.Contains(ToGui(screen));

        private int TileAt(Vector2 screen)
        {
            var g = ToGui(screen);
            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                var r = TileRect(i);
                r.height += TileLabel * MenuScale;   // the name's part of the tile too
                if (r.Contains(g)) return i;
            }
            // Over a gap or the button rows.
            return -1;
        }

        private void OnGUI()
        {
            // Nothing is drawn in VR, matching OverMenu.
            if (!active || UsingXR) return;

            var menu = MenuRect;
            float scale = MenuScale;
            GUI.Box(menu, GUIContent.none);
            var title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(13 * scale) };
            GUI.Label(new Rect(menu.x + 6 * scale, menu.y + 2 * scale, menu.width, 20 * scale), "Blocks: drag onto the car", title);

            var name = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(10 * scale), alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            for (int i = 0; i < BlockCatalog.All.Length; i++)
            {
                var type = BlockCatalog.All[i];
                var r = TileRect(i);

                // Bigger than the tile on every side, so the border shows all the way around.
                if (drag == DragKind.Brush && brush.type == type)
                    GUI.DrawTexture(new Rect(r.x - 2 * scale, r.y - 2 * scale, r.width + 4 * scale, r.height + 4 * scale),
                                    Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, .82f, 0.25f), 0, 0);

                // Drawn over the highlight, so only its 2-unit rim shows.
                if (thumbnails.TryGetValue(type, out var thumb) && thumb)
                    GUI.DrawTexture(r, thumb, ScaleMode.ScaleToFit, false);
                else GUI.Box(r, GUIContent.none);   // no thumbnail (headless server): the flat tile
                GUI.Label(new Rect(r.x - 3 * scale, r.yMax, r.width + 6 * scale, TileLabel * scale), BlockCatalog.DisplayName(type), name);

                // The power core shows +1 and its mass in the corner, engines their points.
                string mark = type == BlockType.PowerCore ? "+1 (" + BlockCatalog.Mass(type, Vector3Int.one).ToString("0") + " kg)"
                    : BlockCatalog.IsEngine(type) ? EngineSpec.For(type).Points.ToString() : null;
                if (mark != null)
                    GUI.Label(new Rect(r.x + 2 * scale, r.y + 1 * scale, r.width - 4 * scale, 16 * scale),
                              "<b><color=#ffd23f>" + mark + "</color></b>",
                              new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12 * scale), richText = true, alignment = TextAnchor.UpperRight });
            }

            // The fixed rows under the columns.
            float bottom = menu.yMax - MenuButtons * scale + 4 * scale;
            // Two buttons side by side, with 6-unit margins and a 6-unit gap between them.
            float half = (menu.width - 18 * scale) / 2;
            var buttons = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12 * scale) };
            bool mirroring = GUI.Toggle(new Rect(menu.x + 6 * scale, bottom, menu.width - 12 * scale, 22 * scale), Mirror, " Mirror (M)",
                                        new GUIStyle(GUI.skin.toggle) { fontSize = Mathf.RoundToInt(12 * scale) });
            if (mirroring != Mirror) SetMirror(mirroring);
            if (GUI.Button(new Rect(menu.x + 6 * scale, bottom + 26 * scale, half, 24 * scale), "Undo", buttons)) Undo();
            if (GUI.Button(new Rect(menu.x + 12 * scale + half, bottom + 26 * scale, half, 24 * scale), "Redo", buttons)) Redo();
        }

        private static string LocalPlayerName => NetProtocol.Clean(PlayerPrefs.GetString("IxraTia.PlayerName", "Player"));
    }
}
