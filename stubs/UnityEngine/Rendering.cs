// Stand-in for the Unity engine's rendering side: shaders, materials, textures (PNG size read
// from the header), meshes, renderers and particle systems. Nothing is drawn: the renderer is not
// stood in; these hold the data the plugin sets and reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Always true in this stub; Unity reports false for a shader that cannot run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> values;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        private T Get<T>(string name) => values.TryGetValue(name, out var v) ? (T)v : default;
        public float GetFloat(string name) => Get<float>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_Scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_Offset"] = value;
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        DXT5 = 12
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public bool isReadable = true;
        private readonly bool mipChain;
        private Color32[] pixels;

        /// <summary>
        /// The linear argument is ignored in this stub; Unity uses it to decide whether the
        /// texture's data is treated as linear or sRGB colour.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            this.mipChain = mipChain;
        }

        public static Texture2D whiteTexture { get; } = Plain("UnityWhite", 255);
        public static Texture2D blackTexture { get; } = Plain("UnityBlack", 0);

        public int mipmapCount => mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;

        private static Texture2D Plain(string name, byte level)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = new Color32(level, level, level, 255);
            return t;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs " + pixels.Length + " pixels.");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        public void Compress(bool highQuality)
        {
            // Always DXT5 in this stub, whereas Unity on desktop picks DXT1 for a texture without
            // alpha and DXT5 for one with it.
            format = TextureFormat.DXT5;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes the image size from a PNG's IHDR header; anything that is not a PNG is refused.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i]) return false;
            }

            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            tex.format = TextureFormat.RGBA32;
            return true;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain fields, so reading vertices hands out the mesh's own array and writing
        /// its elements changes the mesh at once; Unity's mesh arrays are copied on both get and
        /// set.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public int[] triangles;
        public Matrix4x4[] bindposes;
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }

            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Tangents feed only the renderer, which is not stood in.
        /// </summary>
        public void RecalculateTangents()
        {
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        private bool ownMaterial;

        /// <summary>
        /// The first read gives this renderer its own copy of the shared material, as Unity does.
        /// </summary>
        public Material material
        {
            get
            {
                if (!ownMaterial && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    ownMaterial = true;
                }

                return sharedMaterial;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        public bool isPlaying;

        public MainModule main => new MainModule(this);

        public void Play()
        {
            isPlaying = true;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get { return system.startColor; }
                set { system.startColor = value; }
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }
        }
    }
}
