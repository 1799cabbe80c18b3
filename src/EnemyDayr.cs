/*
 * Runs a networked enemy as a state machine. The logic runs only on the master client or in single
 * player, and every client replays the resulting state. The host's Update calls one handler per
 * state, and handlers change state through SetState. SetState sends DayrStateRPC, and apart from
 * OnSpawn only that RPC writes State, arms the one-shot entry flag and restarts the attack clock.
 * Spawn, vision, investigate, grab, hurt and death events from the Enemy components hooked up in
 * Awake feed the same machine. The damaging collider, chase voice and death effects run locally on
 * each client from the replicated state.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace DAYR
{
    // DAYR AI. Host boshqaradi, klientlar faqat holatni RPC orqali oladi.
    internal class EnemyDayr : MonoBehaviourPunCallbacks
    {
        // Zarba animatsiyasi davomiyligi. 0.44..0.70 oralig'ida zarar beruvchi oyna.
        private const float AttackLength = 1.1f;
        /// <summary>
        /// Seconds into the attack, measured by attackClock, during which the hurt collider is
        /// active. The window is 0.26 s long, about 16 frames at 60 fps.
        /// </summary>
        private const float HitFrom = 0.44f;
        private const float HitTo = 0.7f;
        /// <summary>
        /// Sent to clients in DayrHostRPC and compared there against their own value; a mismatch
        /// only logs a warning.
        /// </summary>
        private const string HostVersion = Plugin.Version;

        private Enemy enemy;
        private PhotonView view;
        /// <summary>
        /// Guards UpdateDespawn so EnemyParent.Despawn is requested once per despawn entry.
        /// </summary>
        private bool despawnSent;
        private Transform parentRoot; // bu DAYR yashaydigan Enemy Parent — o'zini ko'rmaslik uchun
        private DayrVisual visual;
        private HurtCollider hurtCollider;
        private AudioSource voice;
        /// <summary>
        /// Empty array when the parent has no Particles child, so the loop in OnDeath simply does
        /// nothing.
        /// </summary>
        private ParticleSystem[] deathParticles;
        /// <summary>
        /// Last usable heading; it is kept when the wanted direction is near zero, so the body does
        /// not snap back.
        /// </summary>
        private Quaternion facing = Quaternion.identity;

        private bool stateImpulse; // yangi holat boshlandi — timerlarni shu yerda yangilash kerak
        /// <summary>
        /// Countdown in seconds for the current state; DayrStateRPC zeroes it and each handler sets
        /// its own value on entry.
        /// </summary>
        private float stateTimer;
        private float attackClock; // qancha vaqt zarba animatsiyadamiz
        /// <summary>
        /// Set on every client when an Attack state arrives and cleared by ConsumeAttackImpulse.
        /// </summary>
        private bool attackImpulse;
        /// <summary>
        /// Host-side delay before another attack may start; it is set to 0.5 s after each attack
        /// ends.
        /// </summary>
        private float attackCooldown;
        private PlayerAvatar target;
        private Vector3 destination;
        /// <summary>
        /// Chase memory: where the target was and when it was last seen. Chase keeps following
        /// lastKnown after sight is lost.
        /// </summary>
        private Vector3 lastKnown;
        private float lastSeen;
        /// <summary>
        /// Together with sightCache, this limits line-of-sight raycasts to one per 0.15 s.
        /// </summary>
        private float sightTimer;
        private bool sightCache;
        /// <summary>
        /// Time.time before which no new chase voice is sent.
        /// </summary>
        private float nextVoice;
        private bool dead;
        /// <summary>
        /// Damage the hurt collider deals. It starts from local config and is overwritten by the
        /// host's value with every state RPC.
        /// </summary>
        private int attackDamage;

        /// <summary>
        /// Replicated state, written by DayrStateRPC and, on spawn, by OnSpawn on every client.
        /// </summary>
        public DayrState State { get; private set; }

        // === Hammada bir xil ===
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            view = GetComponent<PhotonView>();
            parentRoot = GetComponentInParent<EnemyParent>().transform;
            Transform enemyRoot = transform.parent;
            // The search starts from the parent object and includes inactive children.
            visual = enemyRoot.GetComponentInChildren<DayrVisual>(true);
            hurtCollider = enemyRoot.GetComponentInChildren<HurtCollider>(true);
            // The voice source is found by object name, and the first match wins.
            foreach (Transform child in enemyRoot.GetComponentsInChildren<Transform>(true))
                if (child.name == DayrPrefab.VoiceObjectName) { voice = child.GetComponent<AudioSource>(); break; }
            // EnemyParent ichidagi Particles nuqtasi — o'limda ijro etiladi.
            Transform particles = parentRoot.Find("Particles");
            deathParticles = particles != null ? particles.GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0];
            attackDamage = Plugin.Cfg.Damage.Value;
            // Kept off until UpdateHitWindow opens the damage window.
            if (hurtCollider != null) hurtCollider.gameObject.SetActive(false);

            // Every client registers all handlers; each handler checks IsHost itself wherever only
            // the host may act.
            GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
            EnemyHealth health = GetComponent<EnemyHealth>();
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
            GetComponent<EnemyVision>().onVisionTriggered.AddListener(OnVision);
            GetComponent<EnemyStateInvestigate>().onInvestigateTriggered.AddListener(OnInvestigate);
            // Grab events come from the EnemyRigidbody found under the parent object.
            EnemyRigidbody rb = enemyRoot.GetComponentInChildren<EnemyRigidbody>(true);
            rb.onGrabbed.AddListener(OnGrabbed);

            // A missing voice or collider is only logged; later code null-checks both.
            if (voice == null) Plugin.Log.LogError("DAYR: ovoz manbasi topilmadi");
            if (hurtCollider == null) Plugin.Log.LogError("DAYR: HurtCollider topilmadi");
        }

        // Zarar chaqnashi: material nusxalari EnemyHealth ro'yxatiga qo'shiladi.
        private void Start()
        {
            EnemyHealth health = GetComponent<EnemyHealth>();
            // Without a visual or a health component there is nothing to flash, so the hookup is
            // skipped.
            if (visual == null || health == null) return;
            foreach (SkinnedMeshRenderer r in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material m = r.material; // shuning o'zi ko'chirma yaratadi
                m.hideFlags = HideFlags.None;
                // Each instance gets the health component's hurt colour as its overlay and is
                // registered, so EnemyHealth can flash it on damage.
                m.SetColor("_ColorOverlay", health.hurtColor);
                health.instancedMaterials.Add(m);
            }
            if (Plugin.Cfg.DebugLog.Value)
                Plugin.Log.LogInfo("DAYR zarar chaqnashi ulandi: " + health.instancedMaterials.Count + " material");
        }

        // Yagona o'yinda o'zi boshqaradi; ko'p o'yinda — faqat MasterClient.
        private bool IsHost
        {
            get { return SemiFunc.IsMasterClientOrSingleplayer(); }
        }

        // Zarar oynasi hamma mijozda yangilanadi; holat mantiqi faqat host'da.
        private void Update()
        {
            // Runs before the host check, so every client opens and closes the damage window
            // itself from the replicated state.
            UpdateHitWindow();

            if (!IsHost || dead) return;
            // No AI runs until the level has finished generating.
            if (LevelGenerator.Instance != null && !LevelGenerator.Instance.Generated) return;

            // Mirrors the base Enemy's despawn state unless the enemy is stunned. Once the base
            // enemy leaves despawn, the machine restarts from Idle.
            if (enemy.CurrentState == EnemyState.Despawn && !enemy.IsStunned()) SetState(DayrState.Despawn);
            else if (State == DayrState.Despawn) SetState(DayrState.Idle);

            // Stan — har qanday holatdan ustun.
            if (enemy.IsStunned()) SetState(DayrState.Stun);

            // The cooldown ticks in every state, so time spent seeking counts toward the next
            // attack.
            if (attackCooldown > 0f) attackCooldown -= Time.deltaTime;

            // A handler may call SetState more than once per frame, and the last call wins. This
            // is why the EnemyForceLeave checks come last.
            switch (State)
            {
                case DayrState.Spawn: UpdateSpawn(); break;
                case DayrState.Idle: UpdateIdle(); break;
                case DayrState.Roam: UpdateRoam(); break;
                case DayrState.Investigate: UpdateInvestigate(); break;
                case DayrState.Notice: UpdateNotice(); break;
                case DayrState.Chase: UpdateChase(); break;
                case DayrState.Attack: UpdateAttack(); break;
                case DayrState.Seek: UpdateSeek(); break;
                case DayrState.Stun: UpdateStun(); break;
                case DayrState.Leave: UpdateLeave(); break;
                case DayrState.Despawn: UpdateDespawn(); break;
            }
            // Rotation and voice run after the handler, so they see this frame's state.
            UpdateRotation();
            UpdateVoiceSchedule();
        }

        // === Holat mantiqi (faqat host) ===
        private bool Entering()
        {
            // One-shot flag: it is true only on the first handler call after a state change, which
            // lets handlers initialise timers exactly once.
            if (!stateImpulse) return false;
            stateImpulse = false;
            return true;
        }

        private void UpdateSpawn()
        {
            // One second of settling after spawning before the enemy idles.
            if (Entering()) stateTimer = 1.0f;
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f) SetState(DayrState.Idle);
        }

        private void UpdateIdle()
        {
            // Idle lasts a random 1.5–4 s, and on entry the agent is first pinned to the body.
            if (Entering()) { stateTimer = Random.Range(1.5f, 4f); Halt(); }
            enemy.Rigidbody.IdleSet(0.1f);
            // The timer is frozen while the game holds spawned enemies idle.
            if (SemiFunc.EnemySpawnIdlePause()) return;
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f) SetState(DayrState.Roam);
            // Checked after the timer, so a forced leave overrides the switch to Roam in the same
            // frame.
            if (SemiFunc.EnemyForceLeave(enemy)) SetState(DayrState.Leave);
        }

        private void UpdateRoam()
        {
            // Reads stateImpulse directly instead of calling Entering. The flag stays set until a
            // reachable point is found, so each failed frame retries.
            if (stateImpulse)
            {
                // Prefers a point 10–25 units away and falls back to any point within 999 units.
                LevelPoint point = SemiFunc.LevelPointGet(transform.position, 10f, 25f);
                if (point == null) point = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
                if (!TryNavPoint(point, out destination)) return; // keyingi kadrda qayta urinadi
                stateImpulse = false;
                stateTimer = 5f;
                // Resets the stuck time so a fresh route is not treated as already stuck.
                enemy.Rigidbody.notMovingTimer = 0f;
            }
            Move(destination, Plugin.Cfg.WalkSpeed.Value, 5f);
            TickWhenStuck();
            JumpWhenStuck(destination);
            // Getting within 1.2 flat units of the goal ends the roam.
            if (stateTimer <= 0f || FlatDistance(transform.position, destination) < 1.2f) SetState(DayrState.Idle);
            if (SemiFunc.EnemyForceLeave(enemy)) SetState(DayrState.Leave);
        }

        private void UpdateInvestigate()
        {
            // OnInvestigate sets destination before this state starts; here only the 6 s limit and
            // the stuck timer are armed.
            if (Entering()) { stateTimer = 6f; enemy.Rigidbody.notMovingTimer = 0f; }
            // Investigates at 1.7 times walking speed, with higher acceleration.
            Move(destination, Plugin.Cfg.WalkSpeed.Value * 1.7f, 7f);
            TickWhenStuck();
            JumpWhenStuck(destination);
            if (stateTimer <= 0f || FlatDistance(transform.position, destination) < 1.6f) SetState(DayrState.Idle);
            if (SemiFunc.EnemyForceLeave(enemy)) SetState(DayrState.Leave);
        }

        // Qisqa to'xtash, so'ng quvish.
        private void UpdateNotice()
        {
            // Losing the target during the pause drops back to Idle instead of chasing.
            if (!TargetValid()) { SetState(DayrState.Idle); return; }
            if (Entering())
            {
                // The pause reuses HitTo, so Notice lasts 0.7 s before Chase.
                stateTimer = HitTo;
                Halt();
                // Seeds the chase memory so Chase starts with a fresh sighting.
                lastSeen = Time.time;
                lastKnown = target.transform.position;
            }
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f) SetState(DayrState.Chase);
        }

        private void UpdateChase()
        {
            // A missing or disabled target turns the chase into a search around lastKnown.
            if (!TargetValid()) { SetState(DayrState.Seek); return; }
            if (Entering()) enemy.Rigidbody.notMovingTimer = 0f;
            Vector3 tpos = target.transform.position;
            if (CanSeeTarget()) lastSeen = Time.time;
            // Awareness lasts ChaseMemory seconds after the last sighting. While aware, the enemy
            // follows the live position; afterwards it heads to the last known one. For example,
            // with a memory of 3, a target hidden at t=10 is still tracked until t=13.
            bool aware = Time.time - lastSeen < Plugin.Cfg.ChaseMemory.Value;
            if (aware) lastKnown = tpos;
            Move(lastKnown, ChaseSpeed(), 14f);
            JumpWhenStuck(lastKnown);

            // Distances are measured from the physical body rather than the nav agent.
            Vector3 body = BodyPosition();
            float flat = FlatDistance(body, tpos);
            float height = Mathf.Abs(tpos.y - body.y);
            // Crawling targets add 0.4 to the reach, and within 1.8 flat units they can be hit
            // without line of sight. For example, a range of 1.5 becomes 1.9 against a crawler.
            float reach = Plugin.Cfg.AttackRange.Value + (target.isCrawling ? 0.4f : 0f);
            if (attackCooldown <= 0f && flat <= reach && height < 2.2f && (CanSeeTarget() ||
                (target.isCrawling && flat < 1.8f)))
            { SetState(DayrState.Attack); return; }

            // Tiqilib qolganda ham zarba beradi.
            if (attackCooldown <= 0f && enemy.Rigidbody.notMovingTimer > 3f)
            {
                enemy.Rigidbody.notMovingTimer = 0f;
                SetState(DayrState.Attack);
                return;
            }

            // Xotira tugab, oxirgi ko'ringan joyga yetib kelsa — qidirish.
            if (!aware && FlatDistance(transform.position, lastKnown) < 1.5f) SetState(DayrState.Seek);
        }

        private void UpdateAttack()
        {
            // On entry, Halt stops the agent where the body stands for the 1.1 s swing.
            if (Entering()) { stateTimer = AttackLength; Halt(); }
            // Stopped every frame so the agent does not resume pathing mid-swing.
            enemy.NavMeshAgent.Stop(0.1f);
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                // Half-second gap before Chase may start another attack.
                attackCooldown = 0.5f;
                SetState(TargetValid() ? DayrState.Chase : DayrState.Seek);
            }
        }

        private void UpdateSeek()
        {
            if (Entering())
            {
                stateTimer = 10f;
                // The search starts at the last known target position.
                destination = lastKnown;
                enemy.Rigidbody.notMovingTimer = 0f;
            }
            // Near the goal, the search moves on to the level point that GetLevelPointAhead
            // returns for it. If none is returned, the current goal is kept.
            if (FlatDistance(transform.position, destination) < 1.8f)
            {
                LevelPoint ahead = enemy.GetLevelPointAhead(destination);
                if (ahead != null) destination = ahead.transform.position;
            }
            Move(destination, ChaseSpeed() * 0.6f, 8f);
            JumpWhenStuck(destination);
            stateTimer -= Time.deltaTime;
            // Gives up after 10 s, or after 3 s without moving, and returns to roaming.
            if (stateTimer <= 0f || enemy.Rigidbody.notMovingTimer > 3f) SetState(DayrState.Roam);
            if (SemiFunc.EnemyForceLeave(enemy)) SetState(DayrState.Leave);
        }

        private void UpdateStun()
        {
            // The agent is held disabled while the physics body is stunned.
            enemy.NavMeshAgent.Disable(0.1f);
            // Agentni tananing haqiqiy pozitsiyasiga olib boradi.
            transform.position = enemy.Rigidbody.transform.position;
            if (!enemy.IsStunned()) SetState(DayrState.Idle);
        }

        private void UpdateLeave()
        {
            if (stateImpulse)
            {
                // Prefers a point 30–50 units from players; otherwise it takes the point furthest
                // from players.
                LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 50f, false);
                if (point == null) point = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                if (!TryNavPoint(point, out destination)) return;
                // Called only once a reachable point is found, because stateImpulse is cleared in
                // the same step.
                SemiFunc.EnemyLeaveStart(enemy);
                stateImpulse = false;
                stateTimer = 5f;
                enemy.Rigidbody.notMovingTimer = 0f;
            }
            // Leaves at 70 % of chase speed.
            Move(destination, ChaseSpeed() * 0.7f, 8f);
            TickWhenStuck();
            JumpWhenStuck(destination);
            // Arriving or timing out returns the enemy to Idle.
            if (stateTimer <= 0f || FlatDistance(transform.position, destination) < 1.2f) SetState(DayrState.Idle);
        }

        private void UpdateDespawn()
        {
            // Waits 0.8 s before asking the parent to despawn.
            if (Entering()) { stateTimer = 0.8f; despawnSent = false; Halt(); }
            stateTimer -= Time.deltaTime;
            // despawnSent keeps the request to a single call, even though this handler runs every
            // frame until the state changes.
            if (stateTimer <= 0f && !despawnSent)
            {
                despawnSent = true;
                enemy.EnemyParent.Despawn();
            }
        }

        // === Yordamchilar ===
        private bool TryNavPoint(LevelPoint point, out Vector3 result)
        {
            // On failure, result stays at the current position and the caller keeps its retry
            // pending.
            result = transform.position;
            if (point == null) return false;
            NavMeshHit hit;
            // A random offset of up to 2 units spreads repeated picks of the same point. The
            // offset sample must land within 5 units of the NavMesh.
            Vector3 sample = point.transform.position + Random.insideUnitSphere * 2f;
            if (!NavMesh.SamplePosition(sample, out hit, 5f, NavMesh.AllAreas)) return false;
            // Nuqta ostida pol borligini tepadan nur bilan tasdiqlaymiz
            if (!Physics.Raycast(hit.position + Vector3.up * 0.3f, Vector3.down, 5f, LayerMask.GetMask("Default"))) return false;
            result = hit.position;
            return true;
        }

        // Tana pozitsiyasi, balandligi vizualdan olinadi.
        private Vector3 BodyPosition()
        {
            Vector3 p = enemy.Rigidbody.transform.position;
            p.y = visual != null ? visual.transform.position.y : transform.position.y;
            return p;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Height is ignored, so a target on a ledge directly above counts as close.
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private void Halt()
        {
            // Snaps the agent to where the body actually is and drops its current path.
            enemy.NavMeshAgent.Warp(BodyPosition(), false);
            enemy.NavMeshAgent.ResetPath();
        }

        private void Move(Vector3 to, float speed, float acceleration)
        {
            // Re-applied every frame, so speed and acceleration follow the current state.
            enemy.NavMeshAgent.OverrideAgent(speed, acceleration, 0.2f);
            enemy.NavMeshAgent.SetDestination(to);
        }

        // Tiqilib qolganda holat muddati tezroq kamayadi.
        private void TickWhenStuck()
        {
            if (enemy.Rigidbody.notMovingTimer > 2f) stateTimer -= Time.deltaTime;
        }

        // Tiqilib qolganda maqsad tomon sakraydi.
        private void JumpWhenStuck(Vector3 to)
        {
            // Triggers only when the enemy has a jump, is not already jumping and has not moved
            // for 1.8 s. The jump aims from the body toward the goal.
            if (enemy.HasJump && !enemy.Jump.jumping && enemy.Rigidbody.notMovingTimer > 1.8f)
                enemy.Jump.StuckTrigger(to - BodyPosition());
        }

        private float ChaseSpeed()
        {
            // A positive override wins outright; otherwise the player's sprint speed sets the
            // pace.
            if (Plugin.Cfg.ChaseSpeedOverride.Value > 0f) return Plugin.Cfg.ChaseSpeedOverride.Value;
            // Fallback used when there is no player controller or no valid sprint speed. For
            // example, a sprint speed of 5 with a multiplier of 1.2 gives 6.
            float baseSpeed = 5.0f;
            PlayerController pc = PlayerController.instance;
            if (pc != null)
            {
                float sprint = pc.playerOriginalSprintSpeed;
                // Values at or below 0.5 are treated as unset.
                if (sprint > 0.5f) baseSpeed = sprint;
                else if (pc.SprintSpeed > 0.5f) baseSpeed = pc.SprintSpeed;
            }
            return baseSpeed * Plugin.Cfg.ChaseSpeedMultiplier.Value;
        }

        private bool TargetValid()
        {
            return target != null && !target.isDisabled;
        }

        // Ko'rish natijasi 0.15 soniya keshlanadi.
        private bool CanSeeTarget()
        {
            if (Time.time < sightTimer) return sightCache;
            // The cache expires after 0.15 s, and SetTarget clears sightTimer so a new target is
            // checked at once.
            sightTimer = Time.time + 0.15f;
            sightCache = CanSee(target);
            return sightCache;
        }

        private bool CanSee(PlayerAvatar player)
        {
            if (player == null || player.PlayerVisionTarget == null) return false;
            Vector3 from = enemy.Vision.VisionTransform.position;
            Vector3 to = player.PlayerVisionTarget.VisionTransform.position;
            float dist = Vector3.Distance(from, to);
            // Sight range is 1.25 times the configured vision distance; for example, 20 gives 25
            // units.
            if (dist > Plugin.Cfg.VisionDistance.Value * 1.25f) return false;
            // Every hit along the ray is examined, because the ray may strike this enemy or parts
            // of the player before any obstacle.
            RaycastHit[] hits = Physics.RaycastAll(from, (to - from).normalized, dist, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Transform t = hits[i].transform;
                // Hits on this enemy's own hierarchy or on any player part are skipped; any other
                // hit blocks sight.
                if (!t.IsChildOf(parentRoot) && t.GetComponentInParent<PlayerAvatar>() == null &&
                    t.GetComponentInParent<PlayerController>() == null && t.GetComponentInParent<PlayerTumble>() == null)
                    return false; // to'siq yo'lning o'zida topildi
            }
            return true;
        }

        private void UpdateRotation()
        {
            // Stunned or despawning bodies are left to physics.
            if (State == DayrState.Stun || State == DayrState.Despawn) return;
            Vector3 face = Vector3.zero;
            float speed = 360f;
            // Faces the target while noticing and during the attack wind-up. From HitFrom on, the
            // heading is frozen, so a player who dodges escapes the swing.
            bool faceTarget = State == DayrState.Notice || (State == DayrState.Attack && attackClock < HitFrom);
            if (faceTarget && TargetValid())
            {
                face = target.transform.position - enemy.Rigidbody.transform.position;
            }
            else if (State != DayrState.Attack)
            {
                Vector3 vel = enemy.NavMeshAgent.AgentVelocity;
                if (vel.magnitude > 0.15f) face = vel;
                // Turns more calmly, at 180° per second, while idling or roaming.
                if (State == DayrState.Roam || State == DayrState.Idle) speed = 180f;
            }
            face.y = 0f;
            // Near-zero directions keep the previous heading.
            if (face.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(face);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, speed * Time.deltaTime);
        }

        private void UpdateVoiceSchedule()
        {
            // The chase voice plays only in the Notice, Chase and Attack states.
            bool active = State == DayrState.Notice || State == DayrState.Chase || State == DayrState.Attack;
            if (!active || Time.time < nextVoice) return;
            float min = Plugin.Cfg.VoiceIntervalMin.Value;
            // max is raised to min if it is configured lower. For example, an interval of 4–8 s
            // with a 10 s clip always waits 10.5 s.
            float max = Mathf.Max(min, Plugin.Cfg.VoiceIntervalMax.Value);
            // Ovozlar bir-biriga ustma-ust tushmasligi uchun interval klip uzunligidan kam emas.
            nextVoice = Time.time + Mathf.Max(Random.Range(min, max), DayrAssets.ChaseVoice.length + 0.5f);
            // The host schedules the voice, and every client plays it through DayrVoiceRPC.
            if (SemiFunc.IsMultiplayer()) view.RPC("DayrVoiceRPC", RpcTarget.All);
            else DayrVoiceRPC(default(PhotonMessageInfo));
        }

        // === Tarmoq ===
        private void SetState(DayrState next)
        {
            // Only the host changes state, and repeating the current state is ignored. Callers
            // therefore re-arm timers themselves, as OnInvestigate does.
            if (!IsHost || next == State) return;
            // Every transition restarts the stuck timer, so checks in the new state start from
            // zero.
            if (enemy.Rigidbody != null) enemy.Rigidbody.notMovingTimer = 0f;
            // The host's damage value travels with each state, so all clients deal the same hit
            // damage.
            if (SemiFunc.IsMultiplayer()) view.RPC("DayrStateRPC", RpcTarget.All, (int)next, Plugin.Cfg.Damage.Value);
            else DayrStateRPC((int)next, Plugin.Cfg.Damage.Value, default(PhotonMessageInfo));
        }

        private void SetTarget(PlayerAvatar player)
        {
            if (player == null) return;
            target = player;
            // Forces a fresh line-of-sight check for the new target.
            sightTimer = 0f;
            lastSeen = Time.time;
            lastKnown = player.transform.position;
            // Sent to others only, because the host already holds the target; in single player
            // nothing is sent.
            if (SemiFunc.IsMultiplayer()) view.RPC("DayrTargetRPC", RpcTarget.Others, player.photonView.ViewID);
        }

        // Zarar oynasi — faqat Attack holatida, zarbaning aniq kadrlarida.
        // Oyna tor — o'yinchi chetga sakrab qutulishi mumkin.
        private void UpdateHitWindow()
        {
            bool active = false;
            // attackClock counts from the Attack entry that DayrStateRPC sets, and each client
            // advances it locally.
            if (State == DayrState.Attack && !dead)
            {
                attackClock += Time.deltaTime;
                active = attackClock >= HitFrom && attackClock <= HitTo;
            }
            // The collider is toggled only when the wanted state changes, and damage is assigned
            // just before enabling it.
            if (hurtCollider != null && hurtCollider.gameObject.activeSelf != active)
            {
                if (active) hurtCollider.playerDamage = attackDamage;
                hurtCollider.gameObject.SetActive(active);
                if (active && Plugin.Cfg.DebugLog.Value) Plugin.Log.LogInfo("DAYR zarba oynasi, zarar " + attackDamage);
            }
        }

        // Zarba boshlanganini bir marta qaytaradi.
        public bool ConsumeAttackImpulse()
        {
            bool v = attackImpulse;
            attackImpulse = false;
            return v;
        }

        // === Hodisalar ===
        private void OnSpawn()
        {
            // Runs on every client when the base enemy spawns, and resets local state directly
            // rather than through SetState.
            dead = false;
            attackClock = 0f;
            attackCooldown = 0f;
            target = null;
            nextVoice = 0f;
            State = DayrState.Spawn;
            // Arms the entry timer of the Spawn state.
            stateImpulse = true;
            if (hurtCollider != null) hurtCollider.gameObject.SetActive(false);
            if (Plugin.Cfg.DebugLog.Value) Plugin.Log.LogInfo("DAYR spawn (host=" + IsHost + ")");
            if (!IsHost) return;
            if (SemiFunc.IsMultiplayer())
            {
                // The host sends its version and difficulty to other clients, then the Spawn state
                // with its damage.
                view.RPC("DayrHostRPC", RpcTarget.Others, HostVersion, (int)enemy.EnemyParent.difficulty);
                view.RPC("DayrStateRPC", RpcTarget.Others, (int)DayrState.Spawn, Plugin.Cfg.Damage.Value);
            }
            // A false result is only logged.
            if (!SemiFunc.EnemySpawn(enemy) && Plugin.Cfg.DebugLog.Value)
                Plugin.Log.LogInfo("DAYR: mos spawn nuqtasi yo'q, keyinroq qayta uriniladi");
        }

        private void OnHurt()
        {
            // The flinch plays on every client, but only the host may change state.
            if (visual != null && !dead) visual.Flinch();
            if (Plugin.Cfg.DebugLog.Value) Plugin.Log.LogInfo("DAYR zarar oldi, HP " + GetComponent<EnemyHealth>().healthCurrent);
            // Ketayotganda zarar olsa, ketishni to'xtatadi.
            if (IsHost && !dead && State == DayrState.Leave) SetState(DayrState.Idle);
        }

        private void OnDeath()
        {
            // Repeated death events are ignored.
            if (dead) return;
            dead = true;
            Plugin.Log.LogInfo("DAYR o'ldi (host=" + IsHost + ")");
            if (hurtCollider != null) hurtCollider.gameObject.SetActive(false);
            PlayDeathVoice();
            // The corpse, particles and camera shake run on every client, centred on the body.
            DayrCorpse.Spawn(visual, DayrPrefab.Materials);
            Vector3 center = enemy.CenterTransform.position;
            for (int i = 0; i < deathParticles.Length; i++)
            {
                deathParticles[i].transform.position = center;
                deathParticles[i].Play();
            }
            if (GameDirector.instance != null)
            {
                GameDirector.instance.CameraShake.ShakeDistance(5f, 3f, 10f, center, 0.5f);
                GameDirector.instance.CameraImpact.ShakeDistance(5f, 3f, 10f, center, 0.05f);
            }
            // Only the host despawns the parent.
            if (IsHost) enemy.EnemyParent.Despawn();
        }

        private void OnVision()
        {
            // Sightings are ignored while the base enemy is despawning.
            if (!IsHost || dead || enemy.CurrentState == EnemyState.Despawn) return;
            PlayerAvatar seen = enemy.Vision.onVisionTriggeredPlayer;
            if (seen == null || seen.isDisabled) return;
            switch (State)
            {
                // Calm states pause in Notice first, while Seek goes straight back to Chase.
                case DayrState.Idle:
                case DayrState.Roam:
                case DayrState.Investigate:
                case DayrState.Leave:
                    SetTarget(seen);
                    SetState(DayrState.Notice);
                    break;
                case DayrState.Seek:
                    SetTarget(seen);
                    SetState(DayrState.Chase);
                    break;
                // Switching targets needs the new player to be 2.5 units closer. For example, with
                // the current target at 10 and the new one at 7, 7 + 2.5 = 9.5 < 10, so it
                // switches. Sightings in any state not listed here are ignored.
                case DayrState.Chase:
                    // Joriy maqsad ko'rinsa — xotirani yangilaydi; boshqasi ancha yaqin bo'lsa — unga o'tadi.
                    if (seen == target) { lastSeen = Time.time; lastKnown = seen.transform.position; }
                    else if (!TargetValid() || FlatDistance(transform.position, seen.transform.position) + 2.5f <
                        FlatDistance(transform.position, target.transform.position)) SetTarget(seen);
                    break;
            }
        }

        private void OnInvestigate()
        {
            if (!IsHost || dead) return;
            Vector3 pos = GetComponent<EnemyStateInvestigate>().onInvestigateTriggeredPosition;
            // Calm states head to the noise. A running investigation only gets a new goal and a
            // fresh 6 s, because SetState ignores the same state.
            if (State == DayrState.Idle || State == DayrState.Roam || State == DayrState.Investigate)
            {
                destination = pos;
                enemy.Rigidbody.notMovingTimer = 0f;
                if (State == DayrState.Investigate) stateTimer = 6f;
                else SetState(DayrState.Investigate);
            }
            else if (State == DayrState.Seek)
            {
                // During Seek the noise redirects the search without changing state.
                destination = pos;
            }
        }

        private void OnGrabbed()
        {
            if (!IsHost || dead) return;
            // Grabs are ignored while the enemy is already engaged, leaving, stunned or
            // despawning.
            if (State == DayrState.Leave || State == DayrState.Attack || State == DayrState.Chase ||
                State == DayrState.Stun || State == DayrState.Despawn) return;
            PlayerAvatar grabber = enemy.Rigidbody.onGrabbedPlayerAvatar;
            if (grabber == null) return;
            SetTarget(grabber);
            // The grabbing player becomes the target and is noticed first.
            SetState(DayrState.Notice);
        }

        // O'lim ovozi alohida ob'ektda ijro etiladi — tana yo'qolgandan keyin ham eshitiladi.
        private void PlayDeathVoice()
        {
            if (voice == null) return;
            voice.Stop();
            // The cloned voice object is separate from the enemy, so its sound outlives the body;
            // it is destroyed 0.8 s after the clip ends.
            GameObject go = Instantiate(voice.gameObject, voice.transform.position, Quaternion.identity);
            go.name = "DAYR Death Voice";
            AudioSource a = go.GetComponent<AudioSource>();
            a.clip = DayrAssets.DeathVoice;
            a.volume = Plugin.Cfg.DeathVoiceVolume.Value;
            a.minDistance = 4f;
            a.maxDistance = Plugin.Cfg.DeathVoiceDistance.Value;
            go.SetActive(true);
            a.Play();
            Destroy(go, DayrAssets.DeathVoice.length + 0.8f);
            Plugin.Log.LogInfo("DAYR o'lim ovozi ijro etildi");
        }

        [PunRPC]
        private void DayrStateRPC(int next, int damage, PhotonMessageInfo info)
        {
            // Ignored unless sent by the master client.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            State = (DayrState)next;
            stateImpulse = true;
            // Zeroed so the new state's handler sets its own timer on entry.
            stateTimer = 0f;
            attackDamage = damage;
            // Each Attack entry restarts the hit-window clock and raises the attack impulse on
            // every client.
            if (State == DayrState.Attack) { attackClock = 0f; attackImpulse = true; }
            if (Plugin.Cfg != null && Plugin.Cfg.DebugLog.Value) Plugin.Log.LogInfo("DAYR holat: " + State);
        }

        [PunRPC]
        private void DayrTargetRPC(int viewId, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            // The target is resolved by its Photon view ID; an unknown ID leaves the old target in
            // place.
            for (int i = 0; i < players.Count; i++)
                if (players[i].photonView.ViewID == viewId) { target = players[i]; break; }
        }

        [PunRPC]
        private void DayrVoiceRPC(PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Skipped if the source is missing or inactive, is already playing, or the enemy is
            // dead, so clips never overlap.
            if (voice == null || dead || !voice.isActiveAndEnabled || voice.isPlaying) return;
            voice.clip = DayrAssets.ChaseVoice;
            voice.Play();
            if (Plugin.Cfg.DebugLog.Value) Plugin.Log.LogInfo("DAYR quvish ovozi");
        }

        [PunRPC]
        private void DayrHostRPC(string hostVersion, int difficulty, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (hostVersion != HostVersion)
                Plugin.Log.LogWarning("DAYR versiyasi mos emas! Host: " + hostVersion + ", sizda: " + HostVersion);
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            // Difficulty is clamped to 0–2 before the cast.
            if (parent != null) parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(difficulty, 0, 2);
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // Yangi kirgan o'yinchiga versiya va joriy holat yuboriladi.
            if (!IsHost || view == null || enemy == null) return;
            // A late joiner gets the same version and current state that the spawn sends to
            // others.
            view.RPC("DayrHostRPC", newPlayer, HostVersion, (int)enemy.EnemyParent.difficulty);
            view.RPC("DayrStateRPC", newPlayer, (int)State, Plugin.Cfg.Damage.Value);
        }
    }
}
