/*
 * Checks that starting the game registers the DAYR enemy setup exactly once, with the expected
 * prefab stats, visuals and particles, and that the configured spawn weight and difficulty decide
 * which list holds it and whether it can be picked. The second test mutates shared singletons and
 * config, then restores the defaults.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so they never race on the shared game
    /// singletons.
    /// </summary>
    [Collection("Game")]
    public class RegistrationTests
    {
        [Fact]
        public void RunManagerWakeRegistersDayrOnceWithItsSettings()
        {
            Game.Start();
            var setups = EnemyDirector.instance.enemiesDifficulty1.FindAll(s => s.name == "Enemy - DAYR");
            // Single fails if the setup was added more than once.
            var setup = Assert.Single(setups);
            Assert.Equal(100f, setup.rarityPreset.chance);
            var prefab = Assert.Single(setup.spawnObjects).Prefab;
            Assert.Equal("Enemy - DAYR", prefab.name);
            Assert.Equal(EnemyParent.Difficulty.Difficulty1, prefab.GetComponent<EnemyParent>().difficulty);
            Assert.Equal(350, prefab.GetComponentInChildren<EnemyHealth>(true).health);
            Assert.Equal(14f, prefab.GetComponentInChildren<EnemyVision>(true).VisionDistance);
            Assert.Equal(40, prefab.GetComponentInChildren<HurtCollider>(true).playerDamage);
            Assert.NotNull(prefab.GetComponentInChildren<EnemyDayr>(true));
            Assert.Null(prefab.GetComponentInChildren<EnemyRunner>(true));

            var renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Assert.Equal(new[] { "DAYR Head", "DAYR Body" }, renderers.Select(r => r.sharedMaterial.name));
            // Resolving this full path proves the voice object sits directly under the head bone.
            Assert.Equal("bone_head", prefab.transform.Find("Enable/DAYR Visual/DAYR Model/bone_hips/bone_spine1/bone_spine2/bone_chest/bone_head/DAYR Voice").parent.name);
            var particles = prefab.transform.Find("Particles").GetComponentsInChildren<ParticleSystem>(true);
            Assert.Equal(new[] { "Particle Bits", "Particle Smoke" }, particles.Select(p => p.name));
            Assert.All(particles, p => Assert.Equal(0.28f, p.main.startColor.colorMin.r));
        }

        /// <summary>
        /// Removes the setup from every difficulty list and from the REPOLib registry. It then
        /// clears the static registered flag by reflection, so Game.Start registers again with the
        /// new config values.
        /// </summary>
        private static void Reregister(float weight, int difficulty)
        {
            foreach (var d in new[] { EnemyParent.Difficulty.Difficulty1, EnemyParent.Difficulty.Difficulty2, EnemyParent.Difficulty.Difficulty3 })
                EnemyDirector.instance.List(d).RemoveAll(s => s.name == DayrPrefab.SetupName);
            REPOLib.Modules.Enemies.RegisteredEnemies.RemoveAll(s => s.name == DayrPrefab.SetupName);
            typeof(DayrPrefab).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Plugin.Cfg.SpawnWeight.Value = weight;
            Plugin.Cfg.Difficulty.Value = difficulty;
            Game.Start();
        }

        [Fact]
        public void SpawnWeightZeroNeverSpawnsNaturallyAndDifficultyPicksTheList()
        {
            try
            {
                Reregister(0f, 2);
                var second = EnemyParent.Difficulty.Difficulty2;
                Assert.Contains(Host.DayrSetup, EnemyDirector.instance.List(second));
                Assert.Equal(second, Host.DayrSetup.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty);
                // Steps through levels 0, 7, … 294 (43 levels); a zero weight must never be picked
                // at any of them.
                for (int level = 0; level < 300; level += 7)
                {
                    RunManager.instance.levelsCompleted = level;
                    Assert.NotEqual(Host.DayrSetup, EnemyDirector.instance.PickEnemy(second));
                }

                Reregister(100f, 1);
                // Select is lazy, so Contains draws picks only until DAYR first appears, at most
                // 50.
                var picks = Enumerable.Range(0, 50).Select(_ => EnemyDirector.instance.PickEnemy(EnemyParent.Difficulty.Difficulty1));
                Assert.Contains(Host.DayrSetup, picks);
            }
            finally
            {
                // Restores the default state (level 0, weight 100, difficulty 1), so the other
                // test still sees DAYR in the Difficulty1 list.
                RunManager.instance.levelsCompleted = 0;
                Reregister(100f, 1);
            }
        }
    }
}
