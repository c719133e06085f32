// Stand-in for the Unity engine's rendering and UI modules (meshes, materials, textures, cameras,
// lights, uGUI buttons): components hold their values; nothing is rasterised, a camera clears its
// target to the background colour, and EncodeToPNG writes a real PNG of a texture's pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        int[] tris = new int[0];
        Vector2[] uvs = new Vector2[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Vector3[] normals => (Vector3[])norms.Clone();
        public Bounds bounds { get; set; }
        public int blendShapeCount => 0; // the used API cannot add blend shapes
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        // Area-weighted face normals summed per vertex, then normalised.
        public void RecalculateNormals()
        {
            norms = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], n = Vector3.Cross(verts[tris[i + 1]] - a, verts[tris[i + 2]] - a);
                for (int k = 0; k < 3; k++) norms[tris[i + k]] += n;
            }
            for (int i = 0; i < norms.Length; i++) norms[i] = norms[i].normalized;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        // Arrays are never written in place, so the copy may share them.
        internal Mesh Copy() { var m = new Mesh { verts = verts, norms = norms, tris = tris, uvs = uvs, bounds = bounds }; m.name = name + " Instance"; return m; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        [NonSerialized] Mesh own;
        // Like Unity, `mesh` hands out a private copy of the shared mesh on first use.
        public Mesh mesh
        {
            get { if (sharedMesh && sharedMesh != own) sharedMesh = own = sharedMesh.Copy(); return sharedMesh; }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] materials = new Material[0];
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { var m = materials.Length == 0 ? new Material[1] : (Material[])materials.Clone(); m[0] = value; materials = m; }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        [NonSerialized] MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Passing null throws here, because CopyFrom reads the other block's colours; in Unity a
        /// null block clears the renderer's overrides.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        float[] weights = new float[0];
        public void SetBlendShapeWeight(int index, float value) { if (index >= weights.Length) Array.Resize(ref weights, index + 1); weights[index] = value; }
        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public class ParticleSystem : Component { }
    public class Animator : Behaviour { }

    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { } // no layout or batching to rebuild here
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal HashSet<string> properties;
        Shader() { }
        // The two shaders the plug-in asks for, with their declared properties; anything else is absent.
        public static Shader Find(string name)
        {
            if (known.TryGetValue(name, out var s) && s) return s;
            string[] props = name == "Standard" ? new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic",
                "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap",
                "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap" }
                : name == "Legacy Shaders/Diffuse" ? new[] { "_Color", "_MainTex" } : null;
            if (props == null) return null;
            s = new Shader { properties = new HashSet<string>(props) }; s.name = name;
            return known[name] = s;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);
        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : Color.black;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    /// <summary>
    /// Only colours are stored and read back in this stub, while Unity's MaterialPropertyBlock also
    /// holds floats, vectors, matrices and textures.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other) { colors.Clear(); foreach (var kv in other.colors) colors[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal readonly bool alpha;
        internal Color[] pixels;
        /// <summary>
        /// mipChain is ignored and no mip levels are ever built, unlike Unity, which allocates a
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; alpha = textureFormat != TextureFormat.RGB24;
            pixels = new Color[width * height];
            if (!alpha) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 1;
        }
        // Rows run bottom-up as in Unity; 8-bit channels clamp, and RGB24 has opaque alpha.
        Color Store(Color c) => new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), alpha ? Mathf.Clamp01(c.a) : 1);
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    if (x + i >= 0 && x + i < width && y + j >= 0 && y + j < height) pixels[(y + j) * width + x + i] = Store(colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        // Mipmaps and GPU upload do not exist here; the pixels stay readable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture this stub returns without copying anything, whereas
            // Unity then reads from the screen. Pixels that fall outside either texture are
            // skipped one at a time, and recalculateMipMaps is ignored.
            var rt = RenderTexture.active; if (!rt) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height; var src = rt.Pixels;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    if (sx + i >= 0 && sx + i < rt.width && sy + j >= 0 && sy + j < rt.height && destX + i >= 0 && destX + i < width && destY + j >= 0 && destY + j < height)
                        pixels[(destY + j) * width + destX + i] = Store(src[(sy + j) * rt.width + sx + i]);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        [NonSerialized] Color[] buffer;
        /// <summary>
        /// depth is ignored, and no Create call is needed: the colour buffer is made when Pixels is
        /// first read.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        internal Color[] Pixels => buffer ?? (buffer = new Color[width * height]); // recreated after Release, like Unity
        public void Release() => buffer = null;
    }

    public static class ImageConversion
    {
        static readonly uint[] crcTable = MakeTable();
        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        // PNG: 8-bit RGB (RGB24) or RGBA, rows written top-first, filter 0, zlib-wrapped deflate.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, bpp = tex.alpha ? 4 : 3, stride = w * bpp + 1;
            var raw = new byte[stride * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = tex.pixels[(h - 1 - y) * w + x]; int o = y * stride + 1 + x * bpp;
                    raw[o] = Byte(c.r); raw[o + 1] = Byte(c.g); raw[o + 2] = Byte(c.b); if (bpp == 4) raw[o + 3] = Byte(c.a);
                }
            uint a = 1, b = 0; // adler32 of the uncompressed stream
            foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length);
            BigEndian(z, (b << 16) | a);
            var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream(); BigEndian(ihdr, (uint)w); BigEndian(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, (byte)(bpp == 4 ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray()); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255);
        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFFu; foreach (var v in body) crc = crcTable[(crc ^ v) & 0xFF] ^ (crc >> 8);
            BigEndian(s, (uint)data.Length); s.Write(body, 0, body.Length); BigEndian(s, ~crc);
        }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(.192f, .302f, .475f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public static Camera main
        {
            get { foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; }
        }
        // Scenes are not rasterised: a render is the clear to the background colour.
        public void Render() { if (targetTexture) Array.Fill(targetTexture.Pixels, backgroundColor); }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10;
        public float intensity { get; set; } = 1;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Selectable : MonoBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        // How a test "clicks": only an active, enabled, interactable button fires.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // eventData is ignored, so any click fires the event. Unity's Button only reacts to
            // the left mouse button, and its interactable check also takes enclosing CanvasGroups
            // into account.
            if (enabled && gameObject.activeInHierarchy && interactable) onClick.Invoke();
        }
    }
}
