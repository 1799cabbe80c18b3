// Stand-in for the game itself, as the host side drives it: it starts (its Runner enemy and
// enemy orb prefabs, its directors, then the RunManager whose waking the plugin waits for),
// makes a plain generated level, and adds walls and players to it.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class Game
{
    internal static GameObject OrbPrefab;
    private static GameObject content;

    /// <summary>
    /// Starts the game once, then wakes a RunManager, as each new run does.
    /// </summary>
    public static void Start()
    {
        if (content == null)
        {
            // Prefabs live under an inactive object, so they never wake.
            content = new GameObject("Game Content");
            content.SetActive(false);
            Object.DontDestroyOnLoad(content);
            var runner = MakeRunner(content.transform);
            // Unity's Resources class has no writable table: Resources.Load only finds assets
            // built into a Resources folder. This stub lets the Runner prefab be registered under
            // its path at run time.
            Resources.assets["Enemies/Enemy - Runner"] = runner;
            OrbPrefab = Part("Enemy Valuable", content.transform);
            OrbPrefab.AddComponent<ValuableObject>();
            OrbPrefab.AddComponent<EnemyValuable>();

            var game = new GameObject("Game Director");
            Object.DontDestroyOnLoad(game);
            var director = game.AddComponent<GameDirector>();
            director.CameraShake = game.AddComponent<CameraShake>();
            director.CameraImpact = game.AddComponent<CameraShake>();
            game.AddComponent<EnemyDirector>();
            game.AddComponent<DebugCommandHandler>();
            game.AddComponent<PlayerController>();

            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - Runner";
            setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
            setup.rarityPreset.chance = 100f;
            setup.spawnObjects.Add(new PrefabRef { PrefabName = runner.name, Prefab = runner });
            EnemyDirector.instance.Add(setup, EnemyParent.Difficulty.Difficulty1);
        }

        var run = new GameObject("Run Manager");
        Object.DontDestroyOnLoad(run);
        run.AddComponent<RunManager>();
    }

    /// <summary>
    /// A new generated level in place of the old one: a floor whose top is at y = 0 and the given
    /// level points on it. The players and enemies of the old level are gone.
    /// </summary>
    public static LevelGenerator MakeLevel(float size, params Vector3[] points)
    {
        Engine.ClearScene();
        var level = new GameObject("Level");
        var floor = Part("Floor", level.transform, -0.5f).AddComponent<BoxCollider>();
        floor.size = new Vector3(size, 1f, size);
        // Unity's NavMesh class has no list of floors: its navigation data comes from a baked or
        // built NavMesh. This stub registers the floor box here instead.
        NavMesh.floors.Add(floor);
        var generator = level.AddComponent<LevelGenerator>();
        foreach (var p in points)
        {
            var point = Part("Level Point", level.transform);
            point.transform.position = p;
            generator.LevelPathPoints.Add(point.AddComponent<LevelPoint>());
        }

        generator.Generated = true;
        return generator;
    }

    public static BoxCollider AddWall(Vector3 center, Vector3 size)
    {
        var wall = Part("Wall", LevelGenerator.Instance.transform).AddComponent<BoxCollider>();
        wall.transform.position = center;
        wall.size = size;
        return wall;
    }

    /// <summary>
    /// A player standing at the position, owned in a room by the given Photon player.
    /// </summary>
    public static PlayerAvatar AddPlayer(Vector3 position, Photon.Realtime.Player owner = null)
    {
        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = position;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.Owner = owner;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerTumble>();
        avatar.PlayerVisionTarget = Part("Vision Target", go.transform, 1.6f).AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = avatar.PlayerVisionTarget.transform;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    private static GameObject Part(string name, Transform parent, float height = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, height, 0f);
        return go;
    }

    /// <summary>
    /// The Runner, laid out as the game ships it in Resources/Enemies.
    /// </summary>
    private static GameObject MakeRunner(Transform holder)
    {
        var root = Part("Enemy - Runner", holder);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Runner";
        parent.EnableObject = Part("Enable", root.transform);

        var controller = Part("Enemy Runner", parent.EnableObject.transform);
        var enemy = parent.Enemy = controller.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        var runner = controller.AddComponent<EnemyRunner>();
        controller.AddComponent<EnemyHealth>();
        enemy.Vision = controller.AddComponent<EnemyVision>();
        controller.AddComponent<EnemyOnScreen>();
        controller.AddComponent<EnemyStateInvestigate>();
        controller.AddComponent<EnemyStateSpawn>();
        enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<NavMeshAgent>();
        enemy.Jump = controller.AddComponent<EnemyJump>();
        var view = controller.AddComponent<PhotonView>();

        var body = Part("Rigidbody", parent.EnableObject.transform);
        enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.enemy = enemy;
        Part("Collider", body.transform, 1f).AddComponent<CapsuleCollider>();
        Part("Feet Transform", body.transform);
        enemy.CenterTransform = Part("Center", body.transform, 1f).transform;

        var visual = Part("Runner Visual", parent.EnableObject.transform);
        runner.animator = visual.AddComponent<EnemyRunnerAnim>();
        // Unity's Shader class has no public constructor, and shaders come from Shader.Find or
        // from assets. This stub builds one from a name and a list of property names.
        var shader = new Shader("Hurtable/Hurtable", "_AlbedoTexture", "_AlbedoColor", "_NormalTexture", "_NormalStrength",
            "_EmissionTexture", "_EmissionColor", "_MetallicTexture", "_Metallic", "_SmoothnessTexture", "_Smoothness",
            "_texcoord", "_TilingX", "_TilingY", "_OffsetX", "_OffsetY", "_Cutoff", "_FresnelColor", "_FresnelAmount",
            "_FresnelEmission", "_FresnelScale", "_FresnelBias", "_FresnelPower", "_ColorOverlay", "_ColorOverlayAmount");
        Part("Runner Mesh", visual.transform).AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = "Runner" };
        enemy.Vision.VisionTransform = Part("Vision", visual.transform, 1.6f).transform;
        enemy.KillLookAtTransform = Part("Kill Look At", visual.transform, 1.7f).transform;
        var hurt = Part("Hurt Collider", visual.transform, 1f);
        runner.hurtCollider = hurt.AddComponent<HurtCollider>();
        runner.hurtCollider.enemyHost = enemy;
        hurt.AddComponent<BoxCollider>().isTrigger = true;
        hurt.SetActive(false);
        var voice = Part("Runner Voice", visual.transform, 1.6f);
        voice.AddComponent<AudioSource>();
        voice.AddComponent<AudioLowPassLogic>();
        Part("[AUDIO]", parent.EnableObject.transform).AddComponent<AudioSource>();
        view.ObservedComponents.Add(runner);
        view.ObservedComponents.Add(enemy.Rigidbody);

        var particles = Part("Particles", root.transform);
        foreach (var name in new[] { "Particle Bits", "Particle Hay", "Particle Smoke" })
        {
            Part(name, particles.transform).AddComponent<ParticleSystem>();
        }

        return root;
    }
}
