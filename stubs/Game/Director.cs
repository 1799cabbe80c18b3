// Stand-in for the game's run, directors, level, valuables, debug commands and SemiFunc helpers:
// plain versions of what the plugin calls, working on the level that the host side makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public enum Status
    {
        Enabled,
        Disabled
    }

    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public int runsPlayed;
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();

    /// <summary>
    /// Host side: while above zero, enemies wait after spawning.
    /// </summary>
    public float spawnIdlePauseTimer;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        spawnIdlePauseTimer -= Time.deltaTime;
    }

    public List<EnemySetup> List(EnemyParent.Difficulty difficulty)
    {
        return difficulty == EnemyParent.Difficulty.Difficulty1 ? enemiesDifficulty1
            : difficulty == EnemyParent.Difficulty.Difficulty2 ? enemiesDifficulty2 : enemiesDifficulty3;
    }

    internal void Add(EnemySetup setup, EnemyParent.Difficulty difficulty) => List(difficulty).Add(setup);

    /// <summary>
    /// A natural spawn's pick: by rarity chance among the enabled setups of the list, leaving out
    /// a setup whose levels-completed window the run is outside of. Null when none can come.
    /// </summary>
    public EnemySetup PickEnemy(EnemyParent.Difficulty difficulty)
    {
        int done = RunManager.instance.levelsCompleted;
        var open = List(difficulty).Where(s => s.status == EnemySetup.Status.Enabled && s.rarityPreset.chance > 0f
            && (!s.levelsCompletedCondition || (done >= s.levelsCompletedMin && done <= s.levelsCompletedMax))).ToList();
        float roll = Random.Range(0f, open.Sum(s => s.rarityPreset.chance));
        foreach (var setup in open)
        {
            roll -= setup.rarityPreset.chance;
            if (roll <= 0f) return setup;
        }

        return open.LastOrDefault();
    }

    /// <summary>
    /// Each spawn object comes into the level awake and active, and is then spawned.
    /// </summary>
    public List<GameObject> Spawn(EnemySetup setup)
    {
        var spawned = new List<GameObject>();
        foreach (var reference in setup.spawnObjects)
        {
            var enemy = Instantiate(reference.Prefab);
            spawned.Add(enemy);
            enemy.GetComponentInChildren<Enemy>().CurrentState = EnemyState.Spawn;
            enemy.GetComponentInChildren<EnemyStateSpawn>().OnSpawn.Invoke();
        }

        return spawned;
    }
}

public class DebugCommandHandler : MonoBehaviour
{
    public static DebugCommandHandler instance;

    /// <summary>
    /// How often a command's failure was shown.
    /// </summary>
    public int failedEffects;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// "spawn enemy NAME" spawns the registered enemy of that name, in any case, in the current
    /// level. False outside a generated level or for any other command.
    /// </summary>
    public bool Execute(string command, bool fromChat)
    {
        var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 3 || words[0] != "spawn" || words[1] != "enemy") return false;
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
        var director = EnemyDirector.instance;
        var setup = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
            .FirstOrDefault(s => string.Equals(s.name.Replace("Enemy - ", ""), words[2], StringComparison.OrdinalIgnoreCase));
        if (setup == null) return false;
        director.Spawn(setup);
        return true;
    }

    public void CommandFailedEffect()
    {
        failedEffects++;
    }
}

public class CameraShake : MonoBehaviour
{
    public int shakes;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        shakes++;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake()
    {
        instance = this;
    }
}

public class LevelPoint : MonoBehaviour
{
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
    }
}

public class EnemyValuable : MonoBehaviour
{
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>
    /// Every valuable that has woken, newest last.
    /// </summary>
    public static readonly List<ValuableObject> spawned = new List<ValuableObject>();

    public float dollarValueOriginal = 1000f;
    public float dollarValueOverride;
    public float dollarValueCurrent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        spawned.Add(this);
    }

    /// <summary>
    /// The value is set once the valuable is in play: the override when it is not zero.
    /// </summary>
    private void Start()
    {
        dollarValueCurrent = dollarValueOverride != 0f ? dollarValueOverride : dollarValueOriginal;
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;

    /// <summary>
    /// The game's developer check, which REPOLib's DeveloperMode turns on.
    /// </summary>
    public static bool DebugTester() => REPOLib.REPOLibPlugin.DeveloperMode != null && REPOLib.REPOLibPlugin.DeveloperMode.Value;

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    public static List<PlayerAvatar> PlayerGetList()
    {
        var list = GameDirector.instance.PlayerList;
        list.RemoveAll(p => p == null);
        return list;
    }

    private static IEnumerable<LevelPoint> Points() => LevelGenerator.Instance == null ? Enumerable.Empty<LevelPoint>() : LevelGenerator.Instance.LevelPathPoints;

    private static float PlayerDistance(Vector3 position)
    {
        return PlayerGetList().Select(p => Vector3.Distance(p.transform.position, position)).DefaultIfEmpty(float.MaxValue).Min();
    }

    private static LevelPoint Any(IEnumerable<LevelPoint> points)
    {
        var list = points.ToList();
        return list.Count == 0 ? null : list[Random.Range(0, list.Count)];
    }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        return Any(Points().Where(p => Vector3.Distance(p.transform.position, position) is float d && d >= minDistance && d <= maxDistance));
    }

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        return Any(Points().Where(p => PlayerDistance(p.transform.position) is float d && d >= minDistance && d <= maxDistance));
    }

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        return Points().Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();
    }

    /// <summary>
    /// Puts the enemy on the level point furthest from the players, if that is at least 10 m from
    /// them.
    /// </summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        var point = Points().OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();
        if (point == null || PlayerDistance(point.transform.position) < 10f) return false;
        enemy.NavMeshAgent.Warp(point.transform.position);
        enemy.Rigidbody.transform.position = point.transform.position;
        return true;
    }

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance.spawnIdlePauseTimer > 0f;
    public static bool EnemyForceLeave(Enemy enemy) => enemy.forceLeave;
    public static void EnemyLeaveStart(Enemy enemy) => enemy.forceLeave = false;
}
