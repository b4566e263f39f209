// Stand-in for Unity's rendering types (UnityEngine): renderers with their materials and world
// bounds, meshes that are only bounds, materials as named property sets, textures that hold their
// pixels in memory, blits with nearest sampling, PNG encoding, and cameras and lights that render
// nothing (a camera's target stays blank).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }
    }

    /// <summary>A material has the properties that were set on it, or copied from its source.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Material source)
        {
            name = source.name;
            foreach (KeyValuePair<string, object> property in source._properties)
            {
                _properties[property.Key] = property.Value;
            }
        }

        public Material(string name)
        {
            this.name = name;
        }

        public bool HasProperty(string name) => _properties.ContainsKey(name);

        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object value) ? value as Texture : null;

        public void SetTexture(string name, Texture value) => _properties[name] = value;

        public float GetFloat(string name) => _properties.TryGetValue(name, out object value) && value is float f ? f : 0f;

        public void SetFloat(string name, float value) => _properties[name] = value;

    }

    /// <summary>Values keyed by property id, as Shader.PropertyToID gives them.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;

        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);

        internal void SetValue(int nameID, object value) => _values[nameID] = value;

        internal void ResetValue(int nameID) => _values.Remove(nameID);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            foreach (KeyValuePair<int, object> pair in other._values)
            {
                _values[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Only the bounds of a mesh are kept: no renderer reads its triangles.</summary>
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField]
        private Material[] m_materials = new Material[0];
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; }
        }

        /// <summary>The world box around the renderer's local bounds.</summary>
        public Bounds bounds => WorldBounds(transform, LocalBounds());

        protected virtual Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);

        internal static Bounds WorldBounds(Transform transform, Bounds local)
        {
            var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                world.Encapsulate(transform.TransformPoint(local.center + corner));
            }
            return world;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        protected override Bounds LocalBounds()
        {
            return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Pixels row by row from the bottom, as Unity stores them.</summary>
        internal Color32[] Pixels = new Color32[0];
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// textureFormat is not stored: pixels are always kept as Color32, so an RGB24 texture here
        /// keeps whatever alpha it is given, where Unity reads such a texture back as opaque.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            mipmapCount = mipChain ? 1 + (int)Math.Log(Math.Max(width, height), 2) : 1;
            Pixels = new Color32[width * height];
        }

        public int mipmapCount { get; }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors) => Pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Does nothing. There is no upload and no mipmaps are built. makeNoLongerReadable is
        /// ignored, so GetPixels32 still works afterwards, unlike in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>Copies from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x;
                    int sy = (int)source.y + y;
                    int dx = destX + x;
                    int dy = destY + y;
                    // Pixels outside either texture are skipped without any error. A null
                    // RenderTexture.active copies nothing, where Unity would read from the screen
                    // instead.
                    if (active != null && sx < active.width && sy < active.height && dx < width && dy < height)
                    {
                        Pixels[dy * width + dx] = active.Pixels[sy * active.width + sx];
                    }
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>
        /// Always makes a new texture, where Unity keeps a pool and may return one released
        /// earlier. ReleaseTemporary and Release here free nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }

        public void Release()
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Samples the nearest source pixel at offset + uv * scale for each target pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x;
                    float v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    int sx = Mathf.Clamp((int)(u * source.width), 0, source.width - 1);
                    int sy = Mathf.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.Pixels[y * dest.width + x] = source.Pixels.Length > 0 ? source.Pixels[sy * source.width + sx] : default;
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Writes an 8-bit RGBA PNG, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.Pixels[y * tex.width + x];
                    raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4);
                }
            }
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                raw.Position = 0;
                raw.CopyTo(zlib);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)tex.width);
            WriteBigEndian(header, 4, (uint)tex.height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            png.Write(length, 0, 4);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes, 0, 4);
            png.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            png.Write(crcBytes, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// pivot is ignored and not stored, unlike Unity's Sprite, which keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    /// <summary>Renders nothing: Render leaves the target texture as it is.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderTexture targetTexture;

        /// <summary>
        /// Copies only these three values. Unity's CopyFrom also copies the other camera's
        /// remaining settings and its transform.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
        }

        public void Render()
        {
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>BladeDebug imports this namespace; a namespace only exists with a type in it.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}
