/*
 * Drives a DAYR enemy through scripted levels and checks its state machine from the outside: the
 * order of its states, when and how often a strike hurts, how far it sees, its chase speed, what
 * it does when stuck, giving up a search, and its reactions to hurt and grab. Host.StepUntil steps
 * frames until its condition holds and reports whether that happened within the given seconds. The
 * tests share the Game collection, so xUnit runs them one at a time over the same static game
 * state, which is why changed config values are put back in finally blocks.
 */
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class AiTests
    {
        [Fact]
        public void SpawnedByTheCommandItHitsAPlayerInViewForDamage()
        {
            // The player stands at the first point. The enemy appears at the second, 12 m away.
            var player = Host.Level(Vector3.zero, new Vector3(12f, 0f, 0f));
            player.ChatMessageSend("/spawn enemy dayr", "");
            var dayr = Assert.Single(Host.Spawned());
            // The voice object hangs under the enemy's parent, not under the DAYR component, and
            // may be inactive, hence the true argument.
            var voice = dayr.transform.parent.GetComponentsInChildren<AudioSource>(true).Single(a => a.name == DayrPrefab.VoiceObjectName);
            var states = new List<DayrState>();
            int voices = 0;
            bool playing = false;
            Assert.True(Host.StepUntil(() =>
            {
                // A state is recorded only when it differs from the last one, so the list is the
                // sequence of transitions and not one entry per frame.
                if (states.Count == 0 || states[states.Count - 1] != dayr.State) states.Add(dayr.State);
                // Only a rising edge of isPlaying counts, so one clip playing over many frames
                // counts as one voice.
                if (voice.isPlaying && !playing) voices++;
                playing = voice.isPlaying;
                return player.playerHealth.health < 100;
            }, 10f));
            Assert.Equal(new[] { DayrState.Spawn, DayrState.Idle, DayrState.Notice, DayrState.Chase, DayrState.Attack }, states);
            // 60 is 100 minus one hit at the Damage setting of 40, the default that NetworkTests
            // restores.
            Assert.Equal(60, player.playerHealth.health);
            Assert.Equal(1, voices);
            Assert.Same(DayrAssets.ChaseVoice, voice.clip);
        }

        [Fact]
        public void StrikeHurtsOnlyInsideItsHitWindowAndOncePerStrike()
        {
            var player = Host.Level(Vector3.zero, new Vector3(12f, 0f, 0f));
            var dayr = Host.Spawn();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Attack, 10f));
            float start = Time.time;
            Assert.True(Host.StepUntil(() => player.playerHealth.health < 100, 1f));
            // The first damage must land 0.43 to 0.72 s after Attack begins. Earlier or later
            // would mean the hit window is wrong.
            Assert.InRange(Time.time - start, 0.43f, 0.72f);
            // The result is not asserted. The wait only lets the strike end, so the unchanged 60
            // shows the strike hurt once.
            Host.StepUntil(() => dayr.State != DayrState.Attack, 2f);
            Assert.Equal(60, player.playerHealth.health);
        }

        [Fact]
        public void SightEndsAtVisionDistanceAndAtAWall()
        {
            // At 13 m the player is within sight, so Notice must come within 3 s.
            var near = Host.Level(Vector3.zero, new Vector3(13f, 0f, 0f));
            var dayr = Host.Spawn();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Notice, 3f));

            // At 16 m no Notice comes in 4 s, which puts the vision limit between 13 and 16 m.
            Host.Level(Vector3.zero, new Vector3(16f, 0f, 0f));
            dayr = Host.Spawn();
            Assert.False(Host.StepUntil(() => dayr.State == DayrState.Notice, 4f));

            Host.Level(Vector3.zero, new Vector3(13f, 0f, 0f));
            // The wall stands at x = 6, halfway between player and enemy. It is 0.5 m thick, 4 m
            // wide, and reaches from the floor to 3 m, so it blocks the line of sight.
            Game.AddWall(new Vector3(6f, 1.5f, 0f), new Vector3(0.5f, 3f, 4f));
            dayr = Host.Spawn();
            Assert.False(Host.StepUntil(() => dayr.State == DayrState.Notice, 4f));
        }

        /// <summary>
        /// Waits for Chase, then runs 0.2 s more so the agent is at speed before its velocity is
        /// read.
        /// </summary>
        private static float ChaseSpeed()
        {
            Host.Level(Vector3.zero, new Vector3(13f, 0f, 0f));
            var dayr = Host.Spawn();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Chase, 4f));
            Engine.Run(0.2f);
            return dayr.GetComponent<Enemy>().NavMeshAgent.AgentVelocity.magnitude;
        }

        [Fact]
        public void ChaseSpeedComesFromTheOverrideOrTheSprintMultiplier()
        {
            try
            {
                PlayerController.instance.playerOriginalSprintSpeed = 5f;
                // With no override the speed is 5 × 1.08 = 5.4, compared to two decimals.
                Assert.Equal(5f * 1.08f, ChaseSpeed(), 2);
                Plugin.Cfg.ChaseSpeedOverride.Value = 7f;
                Assert.Equal(7f, ChaseSpeed(), 2);
            }
            finally
            {
                // The override goes back to 0, the value under which the multiplier path was taken
                // above.
                Plugin.Cfg.ChaseSpeedOverride.Value = 0f;
            }
        }

        [Fact]
        public void StuckUnderAPlayerOutOfReachItAttacksAnyway()
        {
            // The player is 3 m up, out of reach, so the enemy chases, stops moving beneath the
            // player, and has to fall back on attacking.
            var player = Host.Level(new Vector3(0f, 3f, 0f), new Vector3(12f, 0f, 0f));
            var dayr = Host.Spawn();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Chase, 4f));
            Assert.True(Host.StepUntil(() => dayr.GetComponent<Enemy>().Rigidbody.notMovingTimer > 0.5f, 4f));
            float stuck = Time.time;
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Attack, 4f));
            // The attack comes 2.3 to 2.7 s after the not-moving timer passes 0.5.
            Assert.InRange(Time.time - stuck, 2.3f, 2.7f);
        }

        [Fact]
        public void SeekGivesUpIntoRoam()
        {
            var player = Host.Level(Vector3.zero, new Vector3(12f, 0f, 0f));
            var dayr = Host.Spawn();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Chase, 4f));
            player.isDisabled = true;
            // One step is enough: disabling the chased player turns Chase into Seek on the next
            // frame.
            Engine.Step();
            Assert.Equal(DayrState.Seek, dayr.State);
            float start = Time.time;
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Roam, 11f));
            // The search lasts at least 3 s and gives up into Roam by about 10 s.
            Assert.InRange(Time.time - start, 3f, 10.1f);
        }

        [Fact]
        public void HurtWhileLeavingStopsTheLeave()
        {
            // The player at -40 m is far enough that the enemy stays Idle instead of noticing
            // anyone.
            Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(40f, 0f, 0f));
            var dayr = Host.Spawn();
            var enemy = dayr.GetComponent<Enemy>();
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Idle, 2f));
            enemy.forceLeave = true;
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Leave, 1f));
            Engine.Run(0.5f);
            // The flag is cleared within 0.5 s once the leave has begun.
            Assert.False(enemy.forceLeave);
            dayr.GetComponent<EnemyHealth>().Hurt(1, Vector3.forward);
            // The hurt cancels the leave within the Hurt call itself, with no frame stepped.
            Assert.Equal(DayrState.Idle, dayr.State);
        }

        [Fact]
        public void GrabTurnsItOnTheGrabberUnlessItIsChasing()
        {
            var player = Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f));
            var dayr = Host.Spawn();
            var body = dayr.GetComponent<Enemy>().Rigidbody;
            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Idle, 2f));
            body.Grab(player);
            // The grab acts at once: the enemy notices the grabber and makes it the target without
            // a step.
            Assert.Equal(DayrState.Notice, dayr.State);
            Assert.Same(player, Host.Target(dayr));

            Assert.True(Host.StepUntil(() => dayr.State == DayrState.Chase, 2f));
            // The second grabber is disabled and far away. During Chase it changes neither the
            // state nor the target.
            var other = Game.AddPlayer(new Vector3(0f, 0f, 50f));
            other.isDisabled = true;
            body.Grab(other);
            Assert.Equal(DayrState.Chase, dayr.State);
            Assert.Same(player, Host.Target(dayr));
        }
    }
}
