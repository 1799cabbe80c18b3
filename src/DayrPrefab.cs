/*
 * Turns a clone of the game's Runner enemy into the DAYR enemy and registers it through REPOLib,
 * then animates its custom skinned model at runtime. Register loads the base prefab and clones it
 * under a hidden, inactive holder, and Convert rewires the clone: it reuses the Runner's health,
 * vision, rigidbody, hurt collider and low-pass audio, builds the new model from DayrAssets, and
 * removes the Runner's own logic and visuals. DayrVisual then runs on each spawned instance. Each
 * LateUpdate it follows the rigidbody's feet, picks a clip from EnemyDayr's state and the measured
 * speed, and writes bone rotations directly. The static Materials array is set during Convert and
 * then passed to DayrAssets.Build.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Animations;
using Object = UnityEngine.Object;

namespace DAYR
{
    /// <summary>
    /// Static one-time builder for the DAYR prefab and its spawn data; every Convert step depends
    /// on the Runner prefab's layout and fails through Require if a piece is absent.
    /// </summary>
    internal static class DayrPrefab
    {
        public const string SetupName = "Enemy - DAYR";
        public const string BasePrefab = "Enemies/Enemy - Runner";
        public const string VoiceObjectName = "DAYR Voice";

        private const float Height = 2.45f;

        /// <summary>
        /// Head and body materials made by Convert, shared by all spawned models; null until
        /// Register has run.
        /// </summary>
        public static Material[] Materials;

        /// <summary>
        /// Inactive parent that keeps the converted prefab alive across scene loads and stops its
        /// components from waking while it is only a template.
        /// </summary>
        private static GameObject holder;
        private static bool registered;

        /// <summary>
        /// Safe to call repeatedly: registered is set only after REPOLib accepts the enemy, so an
        /// exception during conversion leaves it false.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            var baseObject = Resources.Load<GameObject>(BasePrefab);
            if (baseObject == null)
            {
                throw new InvalidOperationException("Asos prefab topilmadi: " + BasePrefab);
            }

            // The holder is deactivated before the clone is made, so the instantiated copy is
            // inactive in the hierarchy and none of its Awake methods run while Convert edits it.
            holder = new GameObject("DAYR Prefab Holder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;

            var prefab = Object.Instantiate(baseObject, holder.transform);
            prefab.name = SetupName;
            Convert(prefab);

            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = SetupName;
            setup.status = EnemySetup.Status.Enabled;
            setup.spawnObjects = new List<PrefabRef>();
            setup.levelsCompletedCondition = false;
            setup.runsPlayed = 0;
            var rarity = ScriptableObject.CreateInstance<RarityPreset>();
            rarity.name = "DAYR Rarity";
            rarity.chance = Plugin.Cfg.SpawnWeight.Value;
            setup.rarityPreset = rarity;
            setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Settings describes a weight of 0 as command-only spawning; here that case also gets
            // a levels-completed window whose minimum of 100000 lies above its maximum of 0.
            if (Plugin.Cfg.SpawnWeight.Value <= 0f)
            {
                setup.levelsCompletedCondition = true;
                setup.levelsCompletedMin = 100000;
                setup.levelsCompletedMax = 0;
            }

            var enemy = ScriptableObject.CreateInstance<EnemyContent>();
            enemy.name = SetupName;
            enemy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // EnemyContent keeps these fields private, so they are set by reflection; if a field
            // is renamed, AccessTools.Field finds nothing and this line throws.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(enemy, setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(enemy, new List<GameObject> { prefab });

            Enemies.RegisterEnemy(enemy);
            registered = true;
            Plugin.Log.LogInfo("DAYR REPOLib'da ro'yxatdan o'tkazildi: \"" + SetupName + "\"");
        }

        /// <summary>
        /// Fails fast on a missing part of the base prefab. The Equals(null) check also catches
        /// Unity objects that have been destroyed but are still non-null C# references.
        /// </summary>
        private static T Require<T>(T value, string what) where T : class
        {
            if (value == null || value.Equals(null))
            {
                throw new InvalidOperationException("Asos prefabda yo'q: " + what);
            }

            return value;
        }

        /// <summary>
        /// Creates an empty child on the parent's layer. Passing false to SetParent makes
        /// localPosition relative to the parent rather than a world position.
        /// </summary>
        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.layer = parent.gameObject.layer;
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Edits the prefab in place. The Runner's components are read first and destroyed only
        /// near the end, so every field taken from them must be captured before that point.
        /// </summary>
        private static void Convert(GameObject prefab)
        {
            var root = prefab.transform;

            var parent = Require(prefab.GetComponent<EnemyParent>(), "EnemyParent");
            var runner = Require(prefab.GetComponentInChildren<EnemyRunner>(true), "EnemyRunner");
            var anim = Require(runner.animator, "EnemyRunnerAnim");
            var enemyHolder = runner.gameObject;
            var enemyRoot = enemyHolder.transform.parent;

            var enemy = Require(enemyHolder.GetComponent<Enemy>(), "Enemy");
            var health = Require(enemyHolder.GetComponent<EnemyHealth>(), "EnemyHealth");
            var vision = Require(enemyHolder.GetComponent<EnemyVision>(), "EnemyVision");
            var onScreen = Require(enemyHolder.GetComponent<EnemyOnScreen>(), "EnemyOnScreen");
            var rigidbody = Require(prefab.GetComponentInChildren<EnemyRigidbody>(true), "EnemyRigidbody");
            var hurt = Require(runner.hurtCollider, "HurtCollider");
            var animObject = anim.gameObject;

            Material source = null;
            // Takes the Hurtable material from the Runner's meshes as a template and prefers an
            // alpha-clip variant. For example, "Hurtable/Standard" followed by "Hurtable/Alpha
            // Clip" ends on the second and stops there; with no alpha-clip variant, the last
            // matching material wins.
            foreach (var renderer in animObject.GetComponentsInChildren<MeshRenderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (material != null && material.shader != null && material.shader.name.StartsWith("Hurtable")
                    && material.HasProperty("_AlbedoTexture"))
                {
                    source = material;
                    if (material.shader.name.Contains("Alpha Clip"))
                    {
                        break;
                    }
                }
            }

            Require(source, "Hurtable material");
            // Head uses its own smoothness map at full smoothness. Body uses a white map scaled
            // down to 0.08, which gives a nearly matte surface.
            Materials = new[]
            {
                MakeMaterial(source, "DAYR Head", DayrAssets.HeadTexture, DayrAssets.HeadSmoothness, 1f),
                MakeMaterial(source, "DAYR Body", DayrAssets.BodyTexture, Texture2D.whiteTexture, 0.08f)
            };

            foreach (var m in Materials)
            {
                Plugin.Log.LogInfo(DescribeMaterial(m));
            }

            // The first AudioSource that carries AudioLowPassLogic is used as a template for the
            // voice, so the clone keeps the game's occlusion low-pass handling.
            AudioSource lowpass = null;
            foreach (var audioSource in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (audioSource.GetComponent<AudioLowPassLogic>() != null)
                {
                    lowpass = audioSource;
                    break;
                }
            }

            Require(lowpass, "AudioSource + AudioLowPassLogic");

            var visual = Child(enemyRoot, "DAYR Visual", Vector3.zero);
            var model = DayrAssets.Build(visual.transform, Materials, 0);

            var headBone = model.Bones[DayrAssets.Bone("head")];
            // The voice is cloned onto the head bone and its constraints are stripped, so it
            // follows the animated head instead of the transforms the Runner's constraints pointed
            // at.
            var voice = Object.Instantiate(lowpass.gameObject, headBone);
            voice.name = VoiceObjectName;
            voice.transform.localPosition = new Vector3(0f, 0.12f, 0.12f);
            voice.SetActive(true);
            RemoveConstraints(voice);

            var sound = voice.GetComponent<AudioSource>();
            sound.Stop();
            sound.clip = null;
            sound.loop = false;
            sound.playOnAwake = false;
            // Volume and reach come from config. Turning off the custom volume and falloff flags
            // leaves the AudioSource settings made here in effect.
            sound.volume = Plugin.Cfg.ChaseVoiceVolume.Value;
            sound.pitch = 1f;
            sound.spatialBlend = 1f;
            sound.dopplerLevel = 0f;
            sound.rolloffMode = AudioRolloffMode.Logarithmic;
            sound.minDistance = 3f;
            sound.maxDistance = Plugin.Cfg.ChaseVoiceDistance.Value;
            var lowpassLogic = voice.GetComponent<AudioLowPassLogic>();
            lowpassLogic.HasCustomVolume = false;
            lowpassLogic.HasCustomFalloff = false;

            // Anchors for vision, the kill camera and on-screen checks are placed on the new
            // model, because the Runner's own anchors belong to the animator object destroyed
            // below.
            var visionTransform = Child(visual.transform, "Vision Transform", new Vector3(0f, 2.2f, 0.42f)).transform;
            var kill = Child(headBone, "Kill Look At", new Vector3(0f, 0.16f, 0.14f)).transform;
            var onScreenPoints = new[]
            {
                Child(visual.transform, "On Screen Point Top", new Vector3(0f, 2.3f, 0.2f)).transform,
                Child(visual.transform, "On Screen Point Mid", new Vector3(0f, 1.4f, 0.1f)).transform,
                Child(visual.transform, "On Screen Point Bot", new Vector3(0f, 0.4f, 0.1f)).transform
            };

            // The hurt collider is moved under the visual and its transform reset, so its box is
            // sized in the model's space. It is left disabled here.
            RemoveConstraints(hurt.gameObject);
            hurt.transform.SetParent(visual.transform, false);
            hurt.transform.localPosition = Vector3.zero;
            hurt.transform.localRotation = Quaternion.identity;
            hurt.transform.localScale = Vector3.one;
            var hurtBox = Require(hurt.GetComponent<BoxCollider>(), "Hurt BoxCollider");
            hurtBox.center = new Vector3(0f, 1.05f, 1.05f);
            hurtBox.size = new Vector3(1.5f, 2f, 1.7f);
            hurt.playerLogic = true;
            hurt.playerKill = false;
            hurt.playerDamage = Plugin.Cfg.Damage.Value;
            hurt.playerDamageCooldown = 1.2f;
            hurt.enemyHost = enemy;
            hurt.gameObject.SetActive(false);

            vision.VisionTransform = visionTransform;
            vision.VisionDistance = Plugin.Cfg.VisionDistance.Value;
            enemy.KillLookAtTransform = kill;
            onScreen.points = onScreenPoints;
            health.meshParent = model.Root;
            health.health = Plugin.Cfg.Health.Value;

            var investigate = Require(enemyHolder.GetComponent<EnemyStateInvestigate>(), "EnemyStateInvestigate");
            investigate.OnlyEvent = true;

            parent.enemyName = "DAYR";
            parent.enemyNameLocalized = null;
            // Config difficulty 1 to 3 maps to enum index 0 to 2, so config 1 becomes
            // (Difficulty)0.
            parent.difficulty = (EnemyParent.Difficulty)(Plugin.Cfg.Difficulty.Value - 1);

            var enemyCollider = Require(rigidbody.transform.Find("Collider"), "Rigidbody/Collider");
            var capsule = Require(enemyCollider.GetComponent<CapsuleCollider>(), "CapsuleCollider");
            var feet = Require(rigidbody.transform.Find("Feet Transform"), "Feet Transform");
            // Resizes the body capsule to 2.35 m tall and 0.36 m in radius by scaling its
            // transform. For example, a capsule height of 2 gives scale.y 1.175. Its center is
            // then raised half the height above a point 3 cm over the feet.
            float bottom = feet.localPosition.y + 0.03f;
            var scale = enemyCollider.localScale;
            scale.y = 2.35f / capsule.height;
            scale.x = scale.z = 0.36f / capsule.radius;
            enemyCollider.localScale = scale;
            enemyCollider.localPosition = new Vector3(0f, bottom + 2.35f / 2f, enemyCollider.localPosition.z);

            var center = enemy.CenterTransform;
            // Only moved when the center is a direct child of the rigidbody, because the new
            // position is given in rigidbody-local space next to the feet.
            if (center != null && center.parent == rigidbody.transform)
            {
                center.localPosition = new Vector3(0f, feet.localPosition.y + 1.35f, 0f);
            }

            var agent = enemyHolder.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null)
            {
                agent.height = Height;
            }

            var particles = root.Find("Particles");
            if (particles != null)
            {
                // Walks backwards because DestroyImmediate removes a child at once and would shift
                // the indices of later children. Hay effects and children without a ParticleSystem
                // are removed; the rest are tinted dark red.
                for (int i = particles.childCount - 1; i >= 0; i--)
                {
                    var child = particles.GetChild(i);
                    var ps = child.GetComponent<ParticleSystem>();
                    if (child.name.Contains("Hay") || ps == null)
                    {
                        Object.DestroyImmediate(child.gameObject);
                        continue;
                    }

                    var main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(0.28f, 0.02f, 0.02f),
                        new Color(0.12f, 0.01f, 0.01f));
                }
            }

            foreach (var swap in prefab.GetComponentsInChildren<GameEventObjectSwap>(true))
            {
                Object.DestroyImmediate(swap);
            }

            // The Runner's AI, its animated body and its audio block are removed only now, after
            // every reference above has been taken from them.
            Object.DestroyImmediate(runner);
            Object.DestroyImmediate(animObject);

            var audioBlock = enemyRoot.Find("[AUDIO]");
            if (audioBlock != null)
            {
                Object.DestroyImmediate(audioBlock.gameObject);
            }

            // Both components are added while the prefab is inactive, so their Awake runs on each
            // spawned instance rather than on this template.
            enemyHolder.AddComponent<EnemyDayr>();
            visual.AddComponent<DayrVisual>();

            foreach (var view in prefab.GetComponentsInChildren<PhotonView>(true))
            {
                if (view.ObservedComponents != null)
                {
                    // Destroying components leaves null slots in each PhotonView's observed list.
                    // Unity's overloaded == treats destroyed objects as null, so those slots are
                    // dropped here.
                    view.ObservedComponents.RemoveAll(c => c == null);
                }
            }

            ReportMissingReferences(prefab);
        }

        /// <summary>
        /// IConstraint covers the UnityEngine.Animations constraint components, for example
        /// position or parent constraints. Only components on the given object itself are removed.
        /// </summary>
        private static void RemoveConstraints(GameObject go)
        {
            foreach (var behaviour in go.GetComponents<Behaviour>())
            {
                if (behaviour is IConstraint)
                {
                    Object.DestroyImmediate(behaviour);
                }
            }
        }

        /// <summary>
        /// Copies the template's shader and properties, then overrides them to show a plain
        /// textured surface. Missing core properties only log a warning, and each Set helper skips
        /// properties this shader lacks.
        /// </summary>
        private static Material MakeMaterial(Material source, string name,
                                             Texture2D albedo, Texture2D smoothnessMap, float smoothness)
        {
            var m = new Material(source);
            m.name = name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            RequireProperty(m, "_AlbedoTexture");
            RequireProperty(m, "_OffsetX");
            RequireProperty(m, "_OffsetY");

            SetTexture(m, "_AlbedoTexture", albedo);
            SetTexture(m, "_NormalTexture", DayrAssets.FlatNormal);
            SetTexture(m, "_EmissionTexture", Texture2D.blackTexture);
            SetTexture(m, "_MetallicTexture", Texture2D.blackTexture);
            SetTexture(m, "_SmoothnessTexture", smoothnessMap);
            SetTexture(m, "_texcoord", null);
            if (m.HasProperty("_texcoord"))
            {
                m.SetTextureScale("_texcoord", Vector2.one);
                m.SetTextureOffset("_texcoord", Vector2.zero);
            }

            SetFloat(m, "_TilingX", 1f);
            SetFloat(m, "_TilingY", 1f);
            SetFloat(m, "_OffsetX", 0f);
            SetFloat(m, "_OffsetY", 0f);
            SetColor(m, "_AlbedoColor", Color.white);
            SetColor(m, "_Color", Color.white);
            SetColor(m, "_EmissionColor", Color.black);
            SetFloat(m, "_NormalStrength", 0f);
            SetFloat(m, "_Metallic", 0f);
            SetFloat(m, "_Smoothness", smoothness);
            SetFloat(m, "_Cutoff", 0.5f);
            SetColor(m, "_FresnelColor", Color.black);
            SetFloat(m, "_FresnelAmount", 0f);
            SetFloat(m, "_FresnelEmission", 0f);
            SetFloat(m, "_FresnelScale", 0f);
            SetFloat(m, "_FresnelBias", 0f);
            SetFloat(m, "_FresnelPower", 5f);
            SetFloat(m, "_ColorOverlayAmount", 0f);
            return m;
        }

        private static void RequireProperty(Material m, string property)
        {
            if (!m.HasProperty(property))
            {
                Plugin.Log.LogWarning("DAYR: shaderda " + property + " yo'q - o'yin yangilangan bo'lishi mumkin");
            }
        }

        /// <summary>
        /// Also called by DayrVisual for debug logging; returns a one-line description and accepts
        /// null.
        /// </summary>
        public static string DescribeMaterial(Material m)
        {
            if (m == null)
            {
                return "DAYR material: yo'q";
            }

            var albedo = m.HasProperty("_AlbedoTexture") ? m.GetTexture("_AlbedoTexture") as Texture2D : null;
            string albedoText = albedo == null ? "YO'Q" :
                string.Format("{0} {1}x{2} {3} mip={4} {5}",
                    albedo.name, albedo.width, albedo.height, albedo.format, albedo.mipmapCount, albedo.wrapMode);

            return string.Format(
                "DAYR material \"{0}\": shader=\"{1}\" qo'llab-quvvatlanadi={2} albedo=[{3}] tiling=({4},{5}) offset=({6},{7}) normal={8} metallic={9} smoothness={10} cutoff={11} fresnel={12}",
                m.name, m.shader.name, m.shader.isSupported, albedoText,
                F(m, "_TilingX"), F(m, "_TilingY"), F(m, "_OffsetX"), F(m, "_OffsetY"),
                F(m, "_NormalStrength"), F(m, "_Metallic"), F(m, "_Smoothness"), F(m, "_Cutoff"), F(m, "_FresnelAmount"));
        }

        /// <summary>
        /// Prints "-" for an absent property and otherwise uses the invariant culture with up to
        /// three decimals, so 0.08 prints as "0.08" under any locale.
        /// </summary>
        private static string F(Material m, string p)
        {
            if (!m.HasProperty(p))
            {
                return "-";
            }

            return m.GetFloat(p).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void SetTexture(Material m, string p, Texture t)
        {
            if (m.HasProperty(p)) m.SetTexture(p, t);
        }

        private static void SetColor(Material m, string p, Color c)
        {
            if (m.HasProperty(p)) m.SetColor(p, c);
        }

        private static void SetFloat(Material m, string p, float v)
        {
            if (m.HasProperty(p)) m.SetFloat(p, v);
        }

        /// <summary>
        /// Diagnostic only: it changes nothing and logs broken references. A null entry from
        /// GetComponentsInChildren marks a component whose script is missing.
        /// </summary>
        private static void ReportMissingReferences(GameObject prefab)
        {
            int missing = 0;
            foreach (var mono in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mono == null)
                {
                    Plugin.Log.LogWarning("DAYR prefab: skripti yo'q komponent");
                    continue;
                }

                foreach (var field in mono.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!typeof(Object).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    // Roughly follows Unity's serialization rule: public fields, or fields marked
                    // SerializeField.
                    bool serialized = field.IsPublic || field.GetCustomAttributes(typeof(SerializeField), true).Length > 0;
                    if (!serialized)
                    {
                        continue;
                    }

                    var value = field.GetValue(mono);
                    var unity = value as Object;
                    // A C# reference that is not null but that Unity reports as null points to a
                    // destroyed or missing object, such as one removed earlier in Convert.
                    if (!ReferenceEquals(value, null) && unity == null)
                    {
                        missing++;
                        Plugin.Log.LogInfo($"DAYR prefab: bo'sh ishora {mono.GetType().Name}.{field.Name} ({mono.name})");
                    }
                }
            }

            Plugin.Log.LogInfo("DAYR prefab tayyor. Bo'sh ishoralar soni: " + missing);
        }
    }

    /// <summary>
    /// Procedural animator for a spawned DAYR. It blends keyframed clips from DayrAssets, layers a
    /// hit flinch on top, and exposes the blended pose through CopyPose.
    /// </summary>
    internal class DayrVisual : MonoBehaviour
    {
        /// <summary>
        /// Ground speeds in m/s at which the walk and run clips play at rate 1.
        /// </summary>
        private const float WalkClipSpeed = 1.45f;
        private const float RunClipSpeed = 4.6f;
        /// <summary>
        /// A flinch lasts 0.45 s and reaches full weight at 0.07 s. Starting flinchTime at
        /// FlinchLength means no flinch is active.
        /// </summary>
        private const float FlinchLength = 0.45f;
        private const float FlinchPeak = 0.07f;

        private EnemyDayr controller;
        private Transform feet;
        private Transform[] bones;
        private Vector3 hipsRest;
        private Quaternion[] pose;
        private Quaternion[] from;
        private Quaternion[] sample;
        private Vector3 poseOffset;
        private Vector3 fromOffset;
        private AnimClip clip;
        private float clipTime;
        private float blend = 1f;
        private float blendLength = 0.2f;
        private bool restart = true;
        private Vector3 lastPosition;
        private float speed;
        private float flinchTime = FlinchLength;

        private Vector3[] flinch;
        private Vector3[] flinchSway;
        private float flinchSide = 1f;

        /// <summary>
        /// Looks up the model's bones by the name "bone_" plus each entry of DayrAssets.BoneNames;
        /// a bone that is not found stays null and is skipped when rotations are written. Index 0
        /// is treated as the hips.
        /// </summary>
        private void Awake()
        {
            var enemyRoot = transform.parent;
            controller = enemyRoot.GetComponentInChildren<EnemyDayr>(true);
            var rb = enemyRoot.GetComponentInChildren<EnemyRigidbody>(true);

            feet = rb.transform.Find("Feet Transform");
            if (feet == null)
            {
                Plugin.Log.LogError("DAYR: 'Feet Transform' topilmadi");
            }

            var model = transform.Find("DAYR Model");
            var all = model.GetComponentsInChildren<Transform>(true);
            int n = DayrAssets.BoneNames.Length;
            bones = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                string wanted = "bone_" + DayrAssets.BoneNames[i];
                for (int k = 0; k < all.Length; k++)
                {
                    if (all[k].name == wanted)
                    {
                        bones[i] = all[k];
                        break;
                    }
                }
            }

            hipsRest = DayrAssets.BoneRest[0];
            pose = new Quaternion[n];
            from = new Quaternion[n];
            sample = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                pose[i] = from[i] = Quaternion.identity;
            }

            flinch = new Vector3[n];
            flinchSway = new Vector3[n];
            // Flinch pose in Euler degrees: Bend offsets always apply in the same direction, while
            // Sway offsets are multiplied by flinchSide.
            Bend("spine1", -9f, 0f, 0f);
            Bend("spine2", -10f, 0f, 0f);
            Bend("chest", -9f, 0f, 0f);
            Bend("head", -20f, 0f, 0f);
            Bend("upperarm_R", 20f, 0f, 24f);
            Bend("upperarm_L", 20f, 0f, -24f);
            Bend("forearm_R", -14f, 0f, 0f);
            Bend("forearm_L", -14f, 0f, 0f);
            Sway("chest", 0f, 8f, 0f);
            Sway("head", 0f, 0f, 14f);
        }

        private void Bend(string bone, float x, float y, float z)
        {
            int i = DayrAssets.Bone(bone);
            if (i >= 0)
            {
                flinch[i] = new Vector3(x, y, z);
            }
        }

        private void Sway(string bone, float x, float y, float z)
        {
            int i = DayrAssets.Bone(bone);
            if (i >= 0)
            {
                flinchSway[i] = new Vector3(x, y, z);
            }
        }

        /// <summary>
        /// Restarts the flinch without a pop. Setting flinchTime to d times FlinchPeak puts it on
        /// the rising ramp where the weight already equals d. For example, a hit at t=0.3 (weight
        /// about 0.156) sets t to about 0.011, which still gives 0.156 and rises to 1. The side
        /// flips only if the previous flinch had almost faded.
        /// </summary>
        public void Flinch()
        {
            float d = FlinchWeight(flinchTime);
            if (d < 0.05f)
            {
                flinchSide = -flinchSide;
            }

            flinchTime = d * FlinchPeak;
        }

        /// <summary>
        /// Weight rises linearly to 1 over 0 to 0.07 s, then falls off quadratically to 0 at 0.45
        /// s. For example, t=0.26 gives x=0.5 and a weight of 0.25.
        /// </summary>
        private static float FlinchWeight(float t)
        {
            if (t >= FlinchLength) return 0f;
            if (t < FlinchPeak) return t / FlinchPeak;
            float x = 1f - (t - FlinchPeak) / (FlinchLength - FlinchPeak);
            return x * x;
        }

        /// <summary>
        /// On each enable the next frame snaps to a fresh clip instead of blending from stale data,
        /// and any flinch is cleared.
        /// </summary>
        private void OnEnable()
        {
            restart = true;
            flinchTime = FlinchLength;
        }

        /// <summary>
        /// Debug-only check of each skinned mesh's UV range. Because min starts at (1,1) and max at
        /// (0,0), a mesh with no UVs logs the range (1,1)..(0,0).
        /// </summary>
        private void Start()
        {
            if (!Plugin.Cfg.DebugLog.Value)
            {
                return;
            }

            var smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < smrs.Length; i++)
            {
                var uvs = smrs[i].sharedMesh.uv;
                var min = new Vector2(1f, 1f);
                var max = Vector2.zero;
                for (int k = 0; k < uvs.Length; k++)
                {
                    min = Vector2.Min(min, uvs[k]);
                    max = Vector2.Max(max, uvs[k]);
                }

                Plugin.Log.LogInfo($"DAYR sahnada \"{smrs[i].name}\": {uvs.Length} vertex, UV {min.ToString("F3")}..{max.ToString("F3")}");
                Plugin.Log.LogInfo(DayrPrefab.DescribeMaterial(smrs[i].sharedMaterial));
            }
        }

        /// <summary>
        /// Copies the blended pose before the flinch is added, plus the hip offset. The caller's
        /// array must hold at least as many entries as there are bones.
        /// </summary>
        public void CopyPose(Quaternion[] rotations, out Vector3 offset)
        {
            for (int i = 0; i < pose.Length; i++)
            {
                rotations[i] = pose[i];
            }

            offset = poseOffset;
        }

        private void LateUpdate()
        {
            if (feet != null)
            {
                transform.position = feet.position;
                transform.rotation = feet.rotation;
            }

            // A zero delta (for example while paused) returns early, which avoids dividing by zero
            // in the speed estimate below.
            float dt = Time.deltaTime;
            if (dt <= 0f)
            {
                return;
            }

            // After a restart the first measured movement is zero, and clearing clip forces a new
            // clip to be chosen.
            if (restart)
            {
                lastPosition = transform.position;
                speed = 0f;
                clip = null;
            }

            var delta = transform.position - lastPosition;
            lastPosition = transform.position;
            delta.y = 0f;
            float s = delta.magnitude / dt;
            // Jumps faster than 20 m/s, such as teleports, are ignored and the previous smoothed
            // speed is kept.
            if (s > 20f)
            {
                s = speed;
            }

            // Frame-rate independent smoothing: at 60 fps the factor is 1 - e^(-8/60), about 0.125
            // per frame.
            speed = Mathf.Lerp(speed, s, 1f - Mathf.Exp(-8f * dt));

            var state = controller != null ? controller.State : DayrState.Investigate;

            string name;
            float rate = 1f;
            if (state == DayrState.Attack)
            {
                name = "attack";
            }
            else if (state == DayrState.Stun)
            {
                name = "stun";
            }
            else if (speed < 0.2f)
            {
                name = "idle";
            }
            else
            {
                // Hysteresis: running starts above 2.8 m/s but continues down to 2.3 m/s, so
                // speeds between the two do not flicker between clips. Playback rate follows
                // speed, for example 2 m/s while walking gives 2/1.45, about 1.38, clamped to
                // 0.55..1.8.
                bool running = clip != null && clip.Name == "run" ? speed > 2.3f : speed > 2.8f;
                name = running ? "run" : "walk";
                rate = Mathf.Clamp(speed / (running ? RunClipSpeed : WalkClipSpeed), 0.55f, 1.8f);
            }

            // A consumed attack impulse restarts the attack clip even when attack is already
            // playing, so each strike plays from its start.
            bool strike = state == DayrState.Attack && controller != null && controller.ConsumeAttackImpulse();
            // On a clip change the current pose becomes the blend source. The blend starts at 0
            // for a crossfade, or at 1 after a restart so the pose snaps. Attack fades in over 0.1
            // s and other clips over 0.25 s.
            if (clip == null || clip.Name != name || strike)
            {
                for (int i = 0; i < pose.Length; i++)
                {
                    from[i] = pose[i];
                }

                fromOffset = poseOffset;
                clip = DayrAssets.Clip(name);
                clipTime = 0f;
                blend = restart ? 1f : 0f;
                blendLength = name == "attack" ? 0.1f : 0.25f;
                restart = false;
            }

            clipTime += dt * rate;
            blend = Mathf.Min(1f, blend + dt / blendLength);
            clip.Sample(clipTime, pose.Length, sample, out var hipOffset);
            flinchTime = Mathf.Min(FlinchLength, flinchTime + dt);
            float w = FlinchWeight(flinchTime);
            for (int i = 0; i < pose.Length; i++)
            {
                // pose keeps the value without the flinch, so the flinch never builds up from
                // frame to frame or leaks into CopyPose.
                pose[i] = blend < 1f ? Quaternion.Slerp(from[i], sample[i], blend) : sample[i];
                if (bones[i] != null)
                {
                    bones[i].localRotation = w > 0f
                        ? pose[i] * Quaternion.Euler((flinch[i] + flinchSway[i] * flinchSide) * w)
                        : pose[i];
                }
            }

            poseOffset = blend < 1f ? Vector3.Lerp(fromOffset, hipOffset, blend) : hipOffset;
            // The hips also take the clip's translation on top of their rest position, blended the
            // same way as the rotations.
            bones[0].localPosition = hipsRest + poseOffset;
        }
    }
}
