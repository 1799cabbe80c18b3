/*
 * Kills spawned enemies and follows what the death leaves behind. It checks the hidden body, the
 * camera shake, particles at the centre, a death voice and a posed corpse that sinks and is
 * destroyed. It also checks that the orb dropped one step later is worth RewardValue, and that
 * only a DAYR's orb is changed while a RewardValue of 0 leaves even that orb alone.
 */
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class DeathTests
    {
        /// <summary>
        /// Scans every Transform for the first GameObject with the name. It gives null when none
        /// has it.
        /// </summary>
        private static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        /// <summary>
        /// Spawns from the setup, lets 0.5 s pass, kills with an overwhelming hit, and steps once,
        /// since the orb appears only on the next step. It returns the value of the newest orb.
        /// </summary>
        private static float Kill(EnemySetup setup)
        {
            var enemy = EnemyDirector.instance.Spawn(setup)[0].GetComponentInChildren<Enemy>();
            Engine.Run(0.5f);
            enemy.GetComponent<EnemyHealth>().Hurt(10000, Vector3.forward);
            Engine.Step();
            return ValuableObject.spawned[ValuableObject.spawned.Count - 1].dollarValueCurrent;
        }

        [Fact]
        public void KilledDayrLeavesACorpseIsDespawnedAndDropsAnOrbWorthRewardValue()
        {
            Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f));
            var dayr = Host.Spawn();
            var enemy = dayr.GetComponent<Enemy>();
            int shakes = GameDirector.instance.CameraShake.shakes, orbs = ValuableObject.spawned.Count;
            Engine.Run(0.5f);
            dayr.GetComponent<EnemyHealth>().Hurt(400, Vector3.forward);

            // The body is hidden inside the Hurt call, before any step.
            Assert.False(enemy.EnemyParent.EnableObject.activeSelf);
            Assert.Equal(shakes + 1, GameDirector.instance.CameraShake.shakes);
            var particles = enemy.EnemyParent.transform.Find("Particles").GetComponentsInChildren<ParticleSystem>();
            Assert.All(particles, p => Assert.True(p.isPlaying && p.transform.position == enemy.CenterTransform.position));
            var voice = Find("DAYR Death Voice").GetComponent<AudioSource>();
            Assert.True(voice.isPlaying);
            Assert.Same(DayrAssets.DeathVoice, voice.clip);
            // Compares volume 1 and max distance 55 as one tuple.
            Assert.Equal((1f, 55f), (voice.volume, voice.maxDistance));
            var corpse = Find("DAYR Corpse").transform;
            var head = corpse.Find("DAYR Model/bone_hips/bone_spine1/bone_spine2/bone_chest/bone_head");
            Assert.Equal(0f, corpse.position.y);
            // LookTests reads a head angle of 10 during Idle. The corpse starts there and shows 60
            // after 0.2 s, a value none of the live states give.
            Assert.Equal(10, Host.Angle(head));

            Engine.Step();
            // The orb appears on the first step after death, not within Hurt.
            Assert.Equal(orbs + 1, ValuableObject.spawned.Count);
            // 8000 is the RewardValue default that the second test restores.
            Assert.Equal(8000f, ValuableObject.spawned[orbs].dollarValueCurrent);
            Assert.NotNull(ValuableObject.spawned[orbs].GetComponent<EnemyValuable>());
            Engine.Run(0.2f);
            Assert.Equal(60, Host.Angle(head));

            Engine.Run(2.7f);
            Assert.Null(Find("DAYR Death Voice"));
            Assert.Equal(0f, corpse.position.y);
            Engine.Run(2.5f);
            Assert.InRange(corpse.position.y, -0.2f, -0.1f); // sinking 0.35 m/s since 5 s
            Engine.Run(1.9f);
            // About 7.3 s after death the corpse has sunk 2.3 s × 0.35 m/s ≈ 0.8 m.
            Assert.InRange(corpse.position.y, -0.85f, -0.75f);
            Engine.Run(0.3f);
            // Unity's overloaded == makes a destroyed object equal null, so this shows the corpse
            // was destroyed about 7.6 s after death.
            Assert.True(corpse == null);
        }

        [Fact]
        public void RewardIsSetOnlyForTheOrbOfADayrDespawn()
        {
            Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f));
            // The Runner's orb is worth 1000. With RewardValue 0 a DAYR's orb keeps that same
            // 1000, and with 500 it is set to 500.
            var runner = EnemyDirector.instance.enemiesDifficulty1.Single(s => s.name == "Enemy - Runner");
            Assert.Equal(1000f, Kill(runner));
            try
            {
                Plugin.Cfg.RewardValue.Value = 0;
                Assert.Equal(1000f, Kill(Host.DayrSetup));
                Plugin.Cfg.RewardValue.Value = 500;
                Assert.Equal(500f, Kill(Host.DayrSetup));
            }
            finally
            {
                Plugin.Cfg.RewardValue.Value = 8000;
            }
        }
    }
}
