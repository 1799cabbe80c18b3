// Stand-in for REPOLib, the library through which the plugin registers its enemy: its plugin with
// the DeveloperMode setting (BepInEx/config/REPOLib.cfg), the EnemyContent asset and
// Enemies.RegisterEnemy, which hands the enemy to the game's enemy director.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class REPOLibPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> DeveloperMode;

        private void Awake()
        {
            DeveloperMode = Config.Bind("General", "DeveloperMode", false, "Enables the game's developer commands, such as chat spawning.");
        }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        // Set by the content's author; the plugin sets them by reflection.
#pragma warning disable CS0649
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();
#pragma warning restore CS0649

        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly BepInEx.Logging.ManualLogSource log = new BepInEx.Logging.ManualLogSource("REPOLib");

        public static readonly List<EnemySetup> RegisteredEnemies = new List<EnemySetup>();

        /// <summary>
        /// Points the setup at the content's spawn objects and adds it to the game's enemy list
        /// for the difficulty of its EnemyParent.
        /// </summary>
        public static void RegisterEnemy(Objects.Sdk.EnemyContent enemyContent)
        {
            var setup = enemyContent.Setup;
            if (RegisteredEnemies.Exists(e => e.name == setup.name))
            {
                log.LogWarning("Enemy \"" + setup.name + "\" is already registered");
                return;
            }

            setup.spawnObjects = new List<PrefabRef>();
            foreach (var prefab in enemyContent.SpawnObjects)
            {
                setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, Prefab = prefab });
            }

            var parent = enemyContent.SpawnObjects[0].GetComponent<EnemyParent>();
            EnemyDirector.instance.Add(setup, parent.difficulty);
            RegisteredEnemies.Add(setup);
            log.LogInfo("Registered enemy \"" + setup.name + "\"");
        }
    }
}
