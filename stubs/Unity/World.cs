// Stand-in for the Unity engine's assets, physics and screen space (UnityEngine, UnityEngine.Rendering,
// UnityEngine.SceneManagement): meshes hold vertices, textures know their size, a raycast tests box
// colliders and the terrain height, and the screen is a plain 1920x1080 space. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine
{
    public enum KeyCode { None, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Material : Object { }

    public class Mesh : Object
    {
        /// <summary>
        /// The array is shared, so writing into its elements changes the mesh, unlike Unity, whose
        /// vertices getter returns a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public int subMeshCount = 1;
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes, bool useMatrices)
        {
            // Only vertices are merged: triangles and subMeshIndex are ignored, unlike Unity,
            // which also combines the index data of the parts.
            vertices = parts.SelectMany(p => p.mesh.vertices.Select(v => useMatrices ? p.transform.MultiplyPoint(v) : v)).ToArray();
            subMeshCount = mergeSubMeshes ? 1 : parts.Length;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { public Sprite sprite; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public struct LOD { public Renderer[] renderers; }
    public class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => lods;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) { this.width = width; this.height = height; }
        /// <summary>Reads the PNG header's size; the pixels stay blank.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Only PNG is recognized here, unlike Unity, which also accepts JPG and replaces the
            // texture's pixels with the decoded image.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
        /// <summary>
        /// Empty in this stub, unlike Unity, which copies pixels from the active render target into
        /// the texture.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y, bool mipmaps) { }
        /// <summary>
        /// Always a fresh blank array of width × height entries, unlike Unity, which returns the
        /// texture's own pixels.
        /// </summary>
        public Color32[] GetPixels32() => new Color32[width * height];
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture texture) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing here, unlike Unity, which renders source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float scaleFactor = 1f;
    }

    /// <summary>
    /// A UI rectangle: its local position follows the parent's rectangle, anchors, pivot and anchored
    /// position, so world corners of an overlay canvas are screen pixels.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;
        float depth;
        Rect Parent => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var p = Parent;
                var size = sizeDelta + Vector2.Scale(p.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 Anchor
        {
            get
            {
                var p = Parent;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(p.x + p.width * a.x, p.y + p.height * a.y);
            }
        }
        public override Vector3 localPosition
        {
            get { var a = Anchor + anchoredPosition; return new Vector3(a.x, a.y, depth); }
            set { anchoredPosition = new Vector2(value.x, value.y) - Anchor; depth = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var change = value - offsetMin; sizeDelta -= change; anchoredPosition += Vector2.Scale(change, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var change = value - offsetMax; sizeDelta += change; anchoredPosition += Vector2.Scale(change, pivot); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; depth = r.depth; }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases use pixels as world units, so the world point is the screen point.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => new Vector2(world.x, world.y);
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector3 world)
        {
            world = new Vector3(screen.x, screen.y, rect.position.z);
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class CapsuleCollider : Collider { public float radius = .5f; }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>The boxes awake in the scene, which raycasts test.</summary>
        internal static readonly List<BoxCollider> Woken = new List<BoxCollider>();
        void Awake() => Woken.Add(this);
        void OnDestroy() => Woken.Remove(this);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        static readonly List<string> names = new List<string> { "Default" };
        public static int NameToLayer(string name)
        {
            // An unknown name is added and gets the next index, unlike Unity, which returns -1 for
            // a layer that is not defined.
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }
    }

    public static class Physics
    {
        /// <summary>The terrain's ground height at a point, when the game has terrain there.</summary>
        public static Func<Vector3, float?> Ground = p => null;

        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default; float best = maxDistance; bool found = false;
            direction = direction.normalized;
            // Only box colliders are tested, unlike Unity, which tests every collider type, so a
            // CapsuleCollider is never hit here.
            foreach (var box in BoxCollider.Woken)
            {
                if (!box.enabled || !box.gameObject.activeInHierarchy || box.isTrigger && query == QueryTriggerInteraction.Ignore || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                var toLocal = box.transform.worldToLocalMatrix;
                Vector3 o = toLocal.MultiplyPoint(origin) - box.center, d = toLocal.MultiplyVector(direction);
                if (Slab(o, d, box.size * .5f, out float t, out Vector3 n))
                {
                    Vector3 point = box.transform.TransformPoint(o + d * t + box.center);
                    float distance = Vector3.Distance(origin, point);
                    if (distance <= best)
                    {
                        best = distance; found = true;
                        hit = new RaycastHit { point = point, distance = distance, collider = box, normal = (box.transform.rotation * n).normalized };
                    }
                }
            }
            if ((layerMask & 1 << LayerMask.NameToLayer("terrain")) == 0) return found;
            if (direction.y < -.999f)
            {
                var below = Ground(origin);
                if (below.HasValue && origin.y >= below.Value && origin.y - below.Value <= best)
                {
                    // Terrain hits leave collider null, unlike Unity, where the hit reports the
                    // terrain's collider.
                    hit = new RaycastHit { point = new Vector3(origin.x, below.Value, origin.z), normal = Vector3.up, distance = origin.y - below.Value };
                    return true;
                }
                return found;
            }
            // Other rays march over the terrain in 10 cm steps.
            for (float s = 0; s <= best; s += .1f)
            {
                var p = origin + direction * s;
                var ground = Ground(p);
                if (ground.HasValue && p.y <= ground.Value)
                {
                    hit = new RaycastHit { point = new Vector3(p.x, ground.Value, p.z), normal = Vector3.up, distance = s };
                    return true;
                }
            }
            return found;
        }

        static bool Slab(Vector3 o, Vector3 d, Vector3 half, out float t, out Vector3 normal)
        {
            float near = float.MinValue, far = float.MaxValue; normal = Vector3.up; t = 0;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (Math.Abs(os[i]) > hs[i]) return false; continue; }
                float a = (-hs[i] - os[i]) / ds[i], b = (hs[i] - os[i]) / ds[i];
                float sign = -1;
                if (a > b) { (a, b) = (b, a); sign = 1; }
                if (a > near) { near = a; normal = i == 0 ? new Vector3(sign, 0, 0) : i == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign); }
                far = Math.Min(far, b);
            }
            if (near > far || far < 0) return false;
            t = Math.Max(0, near);
            return true;
        }
    }

    public class ParticleSystemForceField : Behaviour { public float endRange; }
}
