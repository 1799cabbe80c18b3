// Stand-in for the game's enemy parts: the enemy and its parent, health, vision, navigation agent,
// rigidbody, hurt collider, states and the Runner's own components. Each does the plain work that
// the plugin relies on; the host side stuns, hurts, grabs and makes noise through them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyState
{
    None,
    Spawn,
    Roaming,
    Investigate,
    Chase,
    Stunned,
    Despawn
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty
    {
        Difficulty1,
        Difficulty2,
        Difficulty3
    }

    public string enemyName;
    public Object enemyNameLocalized;
    public Difficulty difficulty;
    public GameObject EnableObject;
    public Enemy Enemy;

    /// <summary>
    /// The enemy goes away; one that died drops an enemy orb at its center within this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        var center = Enemy.CenterTransform.position;
        bool died = Enemy.GetComponent<EnemyHealth>().dead;
        Enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
        if (died) Instantiate(Game.OrbPrefab, center, Quaternion.identity);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyVision Vision;
    public EnemyParent EnemyParent;
    public EnemyJump Jump;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public EnemyState CurrentState;

    /// <summary>
    /// Host side: a leave the game orders; it is over once the enemy starts leaving.
    /// </summary>
    public bool forceLeave;
    private float stunTimer;

    public bool HasJump => Jump != null;
    public bool IsStunned() => stunTimer > 0f;

    /// <summary>
    /// Host side: stuns the enemy for the given seconds.
    /// </summary>
    public void Stun(float time) => stunTimer = time;

    private void Update()
    {
        stunTimer -= Time.deltaTime;
    }

    /// <summary>
    /// The level point nearest the target that lies at least 3 m from the enemy.
    /// </summary>
    public LevelPoint GetLevelPointAhead(Vector3 target)
    {
        LevelPoint best = null;
        foreach (var p in LevelGenerator.Instance.LevelPathPoints)
        {
            if (Vector3.Distance(p.transform.position, transform.position) < 3f) continue;
            if (best == null || Vector3.Distance(p.transform.position, target) < Vector3.Distance(best.transform.position, target)) best = p;
        }

        return best;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public Color hurtColor = Color.red;
    public Transform meshParent;
    public List<Material> instancedMaterials = new List<Material>();
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    private float flash;

    private void Awake()
    {
        healthCurrent = health;
    }

    /// <summary>
    /// Host side: a hit lowers the health, flashes the materials and tells onHurt; at zero the
    /// enemy dies once.
    /// </summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent -= damage;
        flash = 1f;
        Tint();
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeath.Invoke();
    }

    private void Update()
    {
        if (flash <= 0f) return;
        flash = Mathf.Max(0f, flash - Time.deltaTime * 4f);
        Tint();
    }

    private void Tint()
    {
        foreach (var m in instancedMaterials) m.SetFloat("_ColorOverlayAmount", flash);
    }
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float VisionDistance = 10f;
    public PlayerAvatar onVisionTriggeredPlayer;
    public UnityEvent onVisionTriggered = new UnityEvent();

    /// <summary>
    /// Each frame, each player in range whom no obstructing collider hides triggers vision.
    /// </summary>
    private void Update()
    {
        var from = VisionTransform.position;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player.isDisabled) continue;
            var to = player.PlayerVisionTarget.VisionTransform.position;
            float distance = Vector3.Distance(from, to);
            if (distance > VisionDistance) continue;
            if (Physics.Raycast(from, to - from, out _, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) continue;
            onVisionTriggeredPlayer = player;
            onVisionTriggered.Invoke();
        }
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public Transform[] points;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public bool OnlyEvent;
    public Vector3 onInvestigateTriggeredPosition;
    public UnityEvent onInvestigateTriggered = new UnityEvent();

    /// <summary>
    /// Host side: a noise at the position.
    /// </summary>
    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
    private float timer;

    public void StuckTrigger(Vector3 direction)
    {
        jumping = true;
        timer = 0.5f;
    }

    private void Update()
    {
        timer -= Time.deltaTime;
        if (timer <= 0f) jumping = false;
    }
}

/// <summary>
/// Moves its object in a straight line over the floor toward its destination at the speed it was
/// given.
/// </summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    public Vector3 AgentVelocity;
    public Vector3 Destination;
    public bool HasPath;
    private float overrideSpeed, overrideTimer, stopTimer, disableTimer;

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    public void SetDestination(Vector3 destination)
    {
        Destination = destination;
        HasPath = true;
    }

    public void ResetPath() => HasPath = false;
    public void Stop(float time) => stopTimer = time;
    public void Disable(float time) => disableTimer = time;

    public void Warp(Vector3 position, bool keepPath = false)
    {
        transform.position = position;
        HasPath &= keepPath;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        stopTimer -= dt;
        disableTimer -= dt;
        AgentVelocity = Vector3.zero;
        if (!HasPath || stopTimer > 0f || disableTimer > 0f) return;
        // The agent keeps to the floor it stands on.
        var to = Destination - transform.position;
        to.y = 0f;
        float step = (overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * dt;
        var move = to.magnitude <= step ? to : to.normalized * step;
        transform.position += move;
        AgentVelocity = move / dt;
    }
}

/// <summary>
/// The enemy's physical body: it follows the enemy each frame and counts how long it has not moved.
/// </summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public float notMovingTimer;
    public PlayerAvatar onGrabbedPlayerAvatar;
    public UnityEvent onGrabbed = new UnityEvent();

    /// <summary>
    /// The body follows the agent, so a halted agent already holds it still.
    /// </summary>
    public void IdleSet(float time)
    {
    }

    /// <summary>
    /// Host side: a player grabs the body.
    /// </summary>
    public void Grab(PlayerAvatar player)
    {
        onGrabbedPlayerAvatar = player;
        onGrabbed.Invoke();
    }

    private void Update()
    {
        var last = transform.position;
        transform.SetPositionAndRotation(enemy.transform.position, enemy.transform.rotation);
        if (Vector3.Distance(last, transform.position) < 0.1f * Time.deltaTime) notMovingTimer += Time.deltaTime;
        else notMovingTimer = 0f;
    }
}

/// <summary>
/// While its object is active, hurts each player inside its box, at most once per cooldown.
/// </summary>
public class HurtCollider : MonoBehaviour
{
    /// <summary>
    /// Players are hit as a ball of this radius around a point this high above their feet.
    /// </summary>
    private const float PlayerRadius = 0.4f, PlayerHeight = 1f;

    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.25f;
    public Enemy enemyHost;
    private readonly Dictionary<PlayerAvatar, float> lastHit = new Dictionary<PlayerAvatar, float>();

    private void Update()
    {
        var box = GetComponent<BoxCollider>();
        if (!playerLogic || box == null) return;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player.isDisabled || !box.Touches(player.transform.position + Vector3.up * PlayerHeight, PlayerRadius)) continue;
            if (lastHit.TryGetValue(player, out var at) && Time.time - at < playerDamageCooldown) continue;
            lastHit[player] = Time.time;
            player.playerHealth.Hurt(playerKill ? player.playerHealth.health : playerDamage);
        }
    }
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool HasCustomVolume = true;
    public bool HasCustomFalloff = true;
}

public class GameEventObjectSwap : MonoBehaviour
{
}

public class EnemyRunnerAnim : MonoBehaviour
{
}

/// <summary>
/// The Runner's own logic, as far as the plugin meets it: its parts, and its despawn on death.
/// </summary>
public class EnemyRunner : MonoBehaviour
{
    public EnemyRunnerAnim animator;
    public HurtCollider hurtCollider;

    private void Awake()
    {
        var enemy = GetComponent<Enemy>();
        GetComponent<EnemyHealth>().onDeath.AddListener(() => enemy.EnemyParent.Despawn());
    }
}
