// Plain stand-in for the Unity engine's meshes, materials, textures, renderers and cameras, written from the plug-in's callers; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Holds vertices, colours and triangles per sub-mesh.</summary>
    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = new Vector3[0];
        internal Color[] m_Colors = new Color[0];
        internal List<int[]> m_Triangles = new List<int[]> { new int[0] };

        public Mesh() { }
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here, while in Unity it is false for a mesh imported without
        /// Read/Write enabled.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get => m_Triangles.Count; set { while (m_Triangles.Count < value) m_Triangles.Add(new int[0]); if (value >= 1) m_Triangles.RemoveRange(value, m_Triangles.Count - value); } }
        public Vector3[] vertices => (Vector3[])m_Vertices.Clone();

        public void Clear() { m_Vertices = new Vector3[0]; m_Colors = new Color[0]; m_Triangles = new List<int[]> { new int[0] }; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public int[] GetTriangles(int submesh) => (int[])m_Triangles[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_Triangles[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_Triangles = m_Triangles.ConvertAll(t => (int[])t.Clone());
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>Every name answers a shader of that name.</summary>
        public static Shader Find(string name) => new Shader { m_Name = name };
    }

    /// <summary>Holds a shader and the properties set on it; a property exists once set.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; m_Name = shader?.name ?? ""; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => m_Properties.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => m_Properties["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_Properties.ContainsKey(name);
        public float GetFloat(string name) => m_Properties.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        public void SetInt(string name, int value) => m_Properties[name] = (float)value;
        public Texture GetTexture(string name) => m_Properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        /// <summary>
        /// This always returns true and sets nothing up, while Unity activates the pass for
        /// immediate drawing and can return false.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    /// <summary>Holds its pixels.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, and only a colour array of width × height
        /// is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            m_Pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White is null) { s_White = new Texture2D(4, 4) { m_Name = "UnityWhite" }; s_White.SetPixels(Array.ConvertAll(new Color[16], _ => Color.white)); }
                return s_White;
            }
        }
        public void SetPixel(int x, int y, Color color) => m_Pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();
        /// <summary>
        /// This is empty because GetPixel reads m_Pixels directly, while Unity's Apply uploads the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        internal override Object CloneObject() { var copy = (Texture2D)base.CloneObject(); copy.m_Pixels = (Color[])m_Pixels.Clone(); return copy; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect, m_Name = texture?.name ?? "" };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }

        /// <summary>The world box around the mesh's bounds (the MeshFilter's, or a skinned renderer's own).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh is null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>Copies the shared mesh as it stands (the stand-in does not deform it).</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh is null) return;
            mesh.m_Vertices = sharedMesh.m_Vertices;
            mesh.m_Colors = sharedMesh.m_Colors;
            mesh.m_Triangles = sharedMesh.m_Triangles.ConvertAll(t => (int[])t.Clone());
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// This draws nothing, while Unity renders the mesh at once with the currently set material
        /// pass.
        /// </summary>
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    /// <summary>A perspective camera at its transform's pose over a Screen.width × Screen.height screen.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first live enabled camera tagged "MainCamera", else the first live enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in StandInPlayerLoop.s_Cameras)
                {
                    if (!c.isActiveAndEnabled) continue;
                    // With no camera tagged "MainCamera", this falls back to the first live
                    // enabled camera, while Unity's Camera.main then returns null.
                    if (c.CompareTag("MainCamera")) return c;
                    first ??= c;
                }
                return first;
            }
        }

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);

        /// <summary>Pixels from the bottom-left; z is the distance along the camera's forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = Screen.height * 0.5f, w = Screen.width * 0.5f, scale = local.z * TanHalf;
            return new Vector3(w + local.x / (scale * aspect) * w, h + local.y / scale * h, local.z);
        }

        /// <summary>A ray from the near plane through the pixel.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float h = Screen.height * 0.5f, w = Screen.width * 0.5f;
            var local = new Vector3((position.x - w) / w * TanHalf * aspect, (position.y - h) / h * TanHalf, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction.normalized);
        }
    }
}
