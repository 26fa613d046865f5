using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NewLabyrinth
{
    public class Portal : MonoBehaviour
    {
        public static readonly Color Blue = new Color(0.15f, 0.55f, 1f);
        public static readonly Color Orange = new Color(1f, 0.5f, 0.08f);
        public Node At { get; private set; }
        public int Wall { get; private set; }
        public bool Placed { get; private set; }
        [System.NonSerialized] public Portal Other;

        Camera view;
        Camera main;
        RenderTexture rt, rt2;
        Material surfaceMat;   // per-gate instance of the surface material
        Material rimMat;       // the ring frame, per gate
        Transform visual;

        public const int SurfaceLayer = 1; // layer of the gate's surface and rim
        const float Width = 1.25f, Height = 1.85f;
        public const int RecursionDepth = 4;

        public static Portal Create(Transform parent, Camera mainCamera, bool orange, bool old)
        {
            var go = new GameObject(orange ? "Orange Portal" : "Blue Portal");
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<Portal>();
            p.main = mainCamera;
            p.Build(orange ? Orange : Blue, old);
            go.SetActive(false);
            return p;
        }

        void Build(Color color, bool old)
        {
            visual = new GameObject("Visual").transform;
            visual.SetParent(transform, false);

            // A material instance per gate, from the portal material or an unlit cutout fallback.
            var shared = Resources.Load<Material>("Materials/Portal");
            surfaceMat = shared != null
                ? new Material(shared)
                : new Material(Resources.Load<Material>("Materials/UnlitCutout"));
            surfaceMat.SetColor("_Color", color);
            surfaceMat.SetColor("_BaseColor", color);
            var surface = MeshFactory.Renderable("Surface", visual, MeshFactory.Quad(Width, Height, 0.5f), surfaceMat, false);
            // The surface and rim share one layer so they can be told apart from the rest of the
            // scene.
            surface.layer = SurfaceLayer;

            // The rim: a ring sprite tinted in the gate's colour, brighter outside old-school mode.
            rimMat = TextureLibrary.TransparentSpriteMaterial(ProcArt.PortalRing(), old, 1f);
            rimMat.SetColor("_BaseColor", old ? color : color * 2.6f);
            var ring = MeshFactory.Renderable("Rim", visual, MeshFactory.Quad(Width * 1.22f, Height * 1.16f, 0.5f), rimMat, false);
            // The rim sits slightly in front of the surface so the two never fight for depth.
            ring.transform.localPosition = new Vector3(0, 0, -0.004f);
            ring.layer = SurfaceLayer;

            var camObj = new GameObject("View Camera");
            // The view camera is parented beside the gate rather than under it, so placing the
            // gate does not move it.
            camObj.transform.SetParent(transform.parent, false);
            view = camObj.AddComponent<Camera>();
            view.enabled = false;   // rendered manually, only when both gates exist
            view.depth = -10;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = Color.black;
            view.cullingMask = ~0;  // everything
            // The linked view renders without post processing, antialiasing or shadows.
            var extra = CameraExtensions.GetUniversalAdditionalCameraData(view);
            extra.renderPostProcessing = false;
            extra.antialiasing = AntialiasingMode.None;
            extra.renderShadows = false;
        }

        // Sets the gate on a wall face of a cell and pops it in.
        public void Place(Node cell, int wall, Vector3 wallFaceCenter)
        {
            At = cell;
            Wall = wall;
            Placed = true;
            Vector3 outward = new Vector3(Maze.Dirs[wall].x, 0, Maze.Dirs[wall].y);
            // The gate sits 0.02 units in front of the wall face to avoid depth fighting with the
            // wall.
            transform.SetPositionAndRotation(wallFaceCenter - outward * 0.02f, Quaternion.LookRotation(outward));
            gameObject.SetActive(true);
            StartCoroutine(Pop());
        }

        IEnumerator Pop()
        {
            for (float t = 0; t < 0.25f; t += Time.deltaTime)
            {
                // Cubic ease-out over a quarter second; the depth scale stays 1 so the quad never
                // flattens.
                float s = 1 - Mathf.Pow(1 - t / 0.25f, 3);
                visual.localScale = new Vector3(s, s, 1);
                yield return null;
            }
            visual.localScale = Vector3.one;
        }

        void LateUpdate()
        {
            bool linked = Placed && Other != null && Other.Placed && main != null;
            // Unlinked gates are flagged every frame so the surface does not show a stale view.
            surfaceMat.SetFloat("_Linked", linked ? 1f : 0f);
            if (!linked) return;

            // Render at the main camera's resolution.
            int w = Mathf.Max(1, main.pixelWidth), h = Mathf.Max(1, main.pixelHeight);
            // Targets are only rebuilt when the screen size changes.
            if (rt == null || rt.width != w || rt.height != h)
            {
                ReleaseTargets();
                rt = NewTarget(w, h, "A");
                rt2 = NewTarget(w, h, "B");
            }

            // The linked camera copies the main camera's lens.
            view.fieldOfView = main.fieldOfView;
            view.aspect = main.aspect;
            view.nearClipPlane = main.nearClipPlane;
            view.farClipPlane = main.farClipPlane;
            view.allowHDR = main.allowHDR;

            // Maps this gate's space onto the other gate's, turned half around about local Y.
            Matrix4x4 flip = Matrix4x4.Rotate(Quaternion.Euler(0, 180, 0));
            // Read right to left: into this gate's local space, half a turn, then out through the
            // other gate.
            Matrix4x4 toOther = Other.transform.localToWorldMatrix * flip * transform.worldToLocalMatrix;

            // Each level moves the viewpoint through the gate once more.
            var frames = new Matrix4x4[RecursionDepth];
            Matrix4x4 frame = main.transform.localToWorldMatrix;
            for (int i = 0; i < RecursionDepth; i++)
            {
                // Each pass maps the previous viewpoint one more time, so frames[0] is one gate
                // deep and frames[3] four deep.
                frame = toOther * frame;
                frames[i] = frame;
            }

            // Deepest first, alternating between the two targets so each level shows the one before.
            RenderTexture lastBack = null;
            for (int i = RecursionDepth - 1; i >= 0; i--)
            {
                // The deepest level draws into rt; each level after that uses the other target, so
                // it never renders into the texture it is showing.
                RenderTexture dest = i == RecursionDepth - 1 ? rt : (ReferenceEquals(lastBack, rt) ? rt2 : rt);
                // The deepest level has nothing behind it and renders the surface as unlinked.
                surfaceMat.SetFloat("_Linked", lastBack != null ? 1f : 0f);
                if (lastBack != null) surfaceMat.SetTexture("_PortalTex", lastBack);

                var pos = frames[i].GetColumn(3);
                view.transform.SetPositionAndRotation(pos, frames[i].rotation);
                SetObliqueClip(); // oblique near clip to the portal plane
                var request = new UniversalRenderPipeline.SingleCameraRequest { destination = dest };
                // The render is skipped when the pipeline does not support this request.
                if (RenderPipeline.SupportsRenderRequest(view, request))
                    RenderPipeline.SubmitRenderRequest(view, request);

                lastBack = dest;
            }

            // The last destination, the one gate deep view, is what the gate shows to the main
            // camera.
            surfaceMat.SetFloat("_Linked", 1f);
            surfaceMat.SetTexture("_PortalTex", lastBack);
        }

        // Oblique view frustum clipping: clip plane at the other portal, so geometry behind the
        // destination portal is culled.
        void SetObliqueClip()
        {
            // The oblique matrix must be built from a fresh projection, otherwise it would
            // compound frame after frame.
            view.ResetProjectionMatrix();
            Transform o = Other.transform;
            // The sign flips the normal to face away from the camera, whichever side of the other
            // gate the camera is on.
            float side = Mathf.Sign(Vector3.Dot(o.forward, o.position - view.transform.position));
            Vector4 plane = view.worldToCameraMatrix.MultiplyPoint(o.position);
            Vector4 normal = view.worldToCameraMatrix.MultiplyVector(o.forward) * side;
            // A small offset on the plane distance.
            float d = -Vector3.Dot(plane, normal) - 0.01f;
            // Skips the oblique matrix when the plane is almost through the camera, where it would
            // be degenerate.
            if (Mathf.Abs(d) > 0.001f)
                view.projectionMatrix = view.CalculateObliqueMatrix(new Vector4(normal.x, normal.y, normal.z, d));
        }

        RenderTexture NewTarget(int w, int h, string suffix)
        {
            var t = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = name + " View " + suffix,
                filterMode = GameSettings.IsOldSchool ? FilterMode.Point : FilterMode.Bilinear
            };
            t.Create();
            return t;
        }

        void ReleaseTargets()
        {
            foreach (var t in new[] { rt, rt2 })
                if (t != null) { t.Release(); Destroy(t); }
            rt = rt2 = null;
        }

        void OnDestroy()
        {
            ReleaseTargets();
            if (surfaceMat != null) Destroy(surfaceMat);
            if (rimMat != null) Destroy(rimMat);
            // The view camera is not a child of this gate, so it has to be destroyed by hand.
            if (view != null) Destroy(view.gameObject);
        }
    }
}
