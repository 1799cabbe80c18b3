/*
 * Loads a character's skeleton, skinned meshes, textures, two voice clips and animation clips from
 * resources embedded in the executing assembly into static fields, and builds scene copies from
 * them. Load must run before Build, Bone or Clip, because those read the arrays and clip
 * dictionary that LoadModel fills. LoadModel reads one binary stream in a fixed order: bones,
 * shared vertex blocks, per-mesh index lists, then clips. Build turns the bone parents and rest
 * positions into a Transform hierarchy with one SkinnedMeshRenderer per mesh, and AnimClip.Sample
 * gives per-bone rotations and a hip offset for any time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace DAYR;

/// <summary>Skelet animatsiyasining bitta lavhasi</summary>
class AnimClip
{
    public string Name;
    public float Fps;
    public bool Loop;
    public int Frames;
    public Vector3[] HipOffset;
    public Quaternion[] Rotations;  // [frame * boneCount + bone]
    /// <summary>
    /// A looping clip also spans the step from the last frame back to the first, so 30 frames at 30
    /// fps last 1.0 s looping but about 0.967 s otherwise.
    /// </summary>
    public float Length => (Loop ? Frames : Frames - 1) / Fps;

    /// <summary>Vaqt bo'yicha kadrlar orasini interpolyatsiya qilib chiqaradi</summary>
    public void Sample(float time, int boneCount, Quaternion[] outRot, out Vector3 outOffset)
    {
        // Converts seconds into a fractional frame index, whose integer part picks frame a and
        // whose remainder becomes the blend weight t.
        float f = time * Fps;
        int a, b;
        if (Loop)
        {
            // Repeat wraps into [0, Frames), Min guards against rounding up to Frames, and b wraps
            // to 0 so the last frame blends into the first; with Frames=10 and f=12.5 this gives
            // f=2.5, a=2, b=3, t=0.5.
            f = Mathf.Repeat(f, Frames);
            a = Mathf.Min((int)f, Frames - 1);
            b = (a + 1) % Frames;
        }
        else
        {
            // Past either end the pose holds, since at f=Frames-1 both a and b are the last frame.
            f = Mathf.Clamp(f, 0f, Frames - 1);
            a = (int)f;
            b = Mathf.Min(a + 1, Frames - 1);
        }
        float t = f - a;
        // outRot needs at least boneCount slots, and boneCount must equal the count used when
        // Rotations was filled, because it sets the row stride.
        for (int i = 0; i < boneCount; i++)
            outRot[i] = Quaternion.Slerp(Rotations[a * boneCount + i], Rotations[b * boneCount + i], t);
        outOffset = Vector3.Lerp(HipOffset[a], HipOffset[b], t);
    }
}

/// <summary>Sahnadagi bitta modelning suyaklariga murojaat</summary>
class ModelInstance
{
    public Transform Root;
    /// <summary>
    /// Same index order as BoneNames; Build hands this array to every renderer, so the bone indices
    /// in the vertex weights point into it.
    /// </summary>
    public Transform[] Bones;
}

/// <summary>
/// DAYR.dll ichiga o'rnatilgan resurslardan yuklaydi:
/// suyaklar, teri (skinned) mesh, teksturalar, ovozlar va animatsiya kadrlari.
/// </summary>
static class DayrAssets
{
    /// <summary>
    /// BoneNames, BoneParents and BoneRest are parallel arrays by bone index; a negative parent
    /// marks a root, and rest positions are in model-root space.
    /// </summary>
    public static string[] BoneNames;
    public static int[] BoneParents;
    public static Vector3[] BoneRest;
    public static Mesh[] Meshes;
    public static Texture2D HeadTexture, BodyTexture, HeadSmoothness, FlatNormal;
    public static AudioClip ChaseVoice, DeathVoice;

    /// <summary>
    /// Filled only by LoadModel; a repeated clip name replaces the earlier clip.
    /// </summary>
    static readonly Dictionary<string, AnimClip> Clips = new Dictionary<string, AnimClip>();

    /// <summary>
    /// Throws KeyNotFoundException for a name that was not loaded.
    /// </summary>
    public static AnimClip Clip(string name) => Clips[name];

    public static void Load()
    {
        LoadModel(Resource("DAYR.model.bin"));
        HeadTexture = LoadTexture("DAYR.head.png", "DAYR_head");
        BodyTexture = LoadTexture("DAYR.body.png", "DAYR_body");
        HeadSmoothness = LoadTexture("DAYR.head_s.png", "DAYR_head_smoothness", linear: true);
        FlatNormal = MakeFlatNormal();
        ChaseVoice = LoadWav("DAYR.voice_chase.wav", "DAYR_voice_chase");
        DeathVoice = LoadWav("DAYR.voice_death.wav", "DAYR_voice_death");
        int vertices = 0;
        foreach (var mesh in Meshes) vertices += mesh.vertexCount;
        // Reads Meshes and BoneNames, so it only works after LoadModel has succeeded.
        Plugin.Log.LogInfo($"Assetlar: {vertices} vertex, {BoneNames.Length} suyak, {Clips.Count} animatsiya, " +
            $"ovoz {ChaseVoice.length:0.00}s / {DeathVoice.length:0.00}s");
    }

    static byte[] Resource(string name)
    {
        // GetManifestResourceStream returns null for an unknown name, turned here into
        // FileNotFoundException.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null)
                throw new FileNotFoundException("Ichki resurs topilmadi: " + name);
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }

    static Texture2D MakeFlatNormal()
    {
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(255, 128, 255, 128);
        tex.SetPixels32(pixels);
        // Uploads to the GPU and drops the CPU copy, so the pixels can no longer be read or
        // changed; DontUnloadUnusedAsset keeps the texture through unused-asset cleanup.
        tex.Apply(false, true);
        tex.name = "DAYR_flat_normal";
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    static Texture2D LoadTexture(string resource, string name, bool linear = false)
    {
        // The 2x2 size is only a start, since LoadImage resizes to the decoded image; linear is
        // set for data maps such as the smoothness texture.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        if (!ImageConversion.LoadImage(tex, Resource(resource)))
            throw new InvalidDataException("Tekstura o'qilmadi: " + resource);
        tex.name = name;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 2;
        tex.Compress(true);
        tex.Apply(false, true);
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    /// <summary>PCM WAV (16-bit) ni AudioClip ga aylantiradi</summary>
    static AudioClip LoadWav(string resource, string name)
    {
        var bytes = Resource(resource);
        // Requires at least a 44-byte header and the RIFF tag.
        if (bytes.Length < 44 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF")
            throw new InvalidDataException("WAV emas: " + resource);
        int channels = 0, rate = 0, bits = 0, dataOffset = -1, dataLength = 0;
        // Chunks begin after the 12-byte RIFF id, size and form type.
        int pos = 12;
        while (pos + 8 <= bytes.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            int size = BitConverter.ToInt32(bytes, pos + 4);
            if (id == "fmt ")
            {
                // Offsets are from the chunk start: the chunk header takes 8 bytes, so channels,
                // sample rate and bits per sample sit at 10, 12 and 22.
                channels = BitConverter.ToInt16(bytes, pos + 10);
                rate = BitConverter.ToInt32(bytes, pos + 12);
                bits = BitConverter.ToInt16(bytes, pos + 22);
            }
            else if (id == "data")
            {
                dataOffset = pos + 8;
                // The length is cut to the bytes actually present.
                dataLength = Math.Min(size, bytes.Length - dataOffset);
                break;
            }
            // Chunks are padded to an even size, so a 17-byte chunk advances pos by 8+17+1=26.
            pos += 8 + size + (size & 1);
        }
        if (bits != 16 || channels < 1 || dataOffset < 0)
            throw new InvalidDataException("Faqat PCM 16-bit WAV: " + resource);
        // Two bytes per interleaved sample, an odd trailing byte dropped; dividing by 32768 maps
        // into [-1, 1).
        var samples = new float[dataLength / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(bytes, dataOffset + i * 2) / 32768f;
        // The length is per channel, so 88200 stereo samples make a 44100-sample clip.
        var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
        clip.SetData(samples, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    // ------------------------------------------------------------------ model

    static void LoadModel(byte[] data)
    {
        // BinaryReader reads little-endian values.
        var reader = new BinaryReader(new MemoryStream(data));
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "DAYRMDL1")
            throw new InvalidDataException("Model formati noto'g'ri");
        // Each bone record is a length-prefixed UTF-8 name, an int32 parent index and a rest
        // position.
        int boneCount = reader.ReadInt32();
        BoneNames = new string[boneCount];
        BoneParents = new int[boneCount];
        BoneRest = new Vector3[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            BoneNames[i] = Str(reader);
            BoneParents[i] = reader.ReadInt32();
            BoneRest[i] = V3(reader);
        }
        int vertexCount = reader.ReadInt32();
        var positions = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        // Attributes come in separate blocks: all positions, then all normals, then all UVs, then
        // four bone-index bytes per vertex, then four float weights per vertex.
        for (int i = 0; i < vertexCount; i++) positions[i] = V3(reader);
        for (int i = 0; i < vertexCount; i++) normals[i] = V3(reader);
        for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        var influenceBones = reader.ReadBytes(vertexCount * 4);
        var boneWeights = new BoneWeight[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            boneWeights[i] = new BoneWeight
            {
                boneIndex0 = influenceBones[i * 4], boneIndex1 = influenceBones[i * 4 + 1],
                boneIndex2 = influenceBones[i * 4 + 2], boneIndex3 = influenceBones[i * 4 + 3],
                weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
            };
        var bindPoses = new Matrix4x4[boneCount];
        // Bind poses are pure translations, so the rest pose carries no rotation; one array is
        // shared by every mesh.
        for (int i = 0; i < boneCount; i++)
            bindPoses[i] = Matrix4x4.Translate(-BoneRest[i]); // bind-pose joy koordinatalarida
        int meshCount = reader.ReadInt32();
        Meshes = new Mesh[meshCount];
        for (int m = 0; m < meshCount; m++)
        {
            int indexCount = reader.ReadInt32();
            var indices = new int[indexCount];
            // Vertexni faqat shu mesh ishlatadigan holda nusxalash
            var remap = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++) remap[i] = -1;
            var vPos = new List<Vector3>();
            var vNormal = new List<Vector3>();
            var vUv = new List<Vector2>();
            var vWeights = new List<BoneWeight>();
            for (int i = 0; i < indexCount; i++)
            {
                // Each index must be below vertexCount.
                int src = reader.ReadInt32();
                if (remap[src] < 0)
                {
                    remap[src] = vPos.Count;
                    vPos.Add(positions[src]); vNormal.Add(normals[src]);
                    vUv.Add(uvs[src]); vWeights.Add(boneWeights[src]);
                }
                indices[i] = remap[src];
            }
            var mesh = new Mesh();
            mesh.name = "DAYR_mesh_" + m;
            mesh.vertices = vPos.ToArray();
            mesh.normals = vNormal.ToArray();
            mesh.uv = vUv.ToArray();
            mesh.boneWeights = vWeights.ToArray();
            // Set after the vertices, since triangle indices are checked against the current
            // vertex count.
            mesh.triangles = indices;
            mesh.bindposes = bindPoses;
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs, so those must be set first.
            mesh.RecalculateTangents(); // normal xaritasi uchun
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Meshes[m] = mesh;
        }
        int clipCount = reader.ReadInt32();
        for (int c = 0; c < clipCount; c++)
        {
            var clip = new AnimClip();
            clip.Name = Str(reader);
            clip.Fps = reader.ReadSingle();
            clip.Frames = reader.ReadInt32();
            clip.Loop = reader.ReadByte() != 0;
            clip.HipOffset = new Vector3[clip.Frames];
            // Each frame stores a hip offset followed by boneCount quaternions in x, y, z, w
            // order.
            clip.Rotations = new Quaternion[clip.Frames * boneCount];
            for (int f = 0; f < clip.Frames; f++)
            {
                clip.HipOffset[f] = V3(reader);
                for (int b = 0; b < boneCount; b++)
                    clip.Rotations[f * boneCount + b] = new Quaternion(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            Clips[clip.Name] = clip;
        }
    }

    /// <summary>
    /// Reads an int32 byte count, then that many UTF-8 bytes.
    /// </summary>
    static string Str(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// Returns -1 when the name is absent.
    /// </summary>
    public static int Bone(string name) => Array.IndexOf(BoneNames, name);

    /// <summary>Skelet (suyak objektlari) + teri (skinned mesh) shu yerning ostida yaratiladi</summary>
    public static ModelInstance Build(Transform parent, Material[] materials, int layer)
    {
        var instance = new ModelInstance();
        var rootGo = new GameObject("DAYR Model");
        rootGo.layer = layer;
        rootGo.transform.SetParent(parent, false);
        instance.Root = rootGo.transform;

        instance.Bones = new Transform[BoneNames.Length];
        // Relies on each parent having a lower index than its child, so Bones[parentBone] already
        // exists when the child is parented.
        for (int i = 0; i < BoneNames.Length; i++)
        {
            var go = new GameObject("bone_" + BoneNames[i]);
            go.layer = layer;
            int parentBone = BoneParents[i];
            go.transform.SetParent(parentBone < 0 ? instance.Root : instance.Bones[parentBone], false);
            // A child's local position is its rest position minus its parent's, so with no
            // rotations every bone lands on its rest position in root space.
            go.transform.localPosition = parentBone < 0 ? BoneRest[i] : BoneRest[i] - BoneRest[parentBone];
            instance.Bones[i] = go.transform;
        }
        for (int m = 0; m < Meshes.Length; m++)
        {
            var go = new GameObject("DAYR Mesh " + m);
            go.layer = layer;
            go.transform.SetParent(instance.Root, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = Meshes[m];
            renderer.bones = instance.Bones;
            renderer.rootBone = instance.Bones[0];
            // materials needs at least one entry per mesh, matched by index.
            renderer.sharedMaterial = materials[m];
            // Because updateWhenOffscreen is false, culling uses these fixed bounds: a 4.5-unit
            // cube centred 0.3 along z in the root bone's space.
            renderer.localBounds = new Bounds(new Vector3(0f, 0f, 0.3f), new Vector3(4.5f, 4.5f, 4.5f));
            renderer.updateWhenOffscreen = false;
        }
        return instance;
    }
}
