// The host side for the tests: loads the plugin once, as BepInEx does, starts the game, and makes
// a fresh level for each test.
using BepInEx;
using BepInEx.Bootstrap;
using DAYR;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    public sealed class GameHost
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "dayr-tests-" + Environment.ProcessId);

        public GameHost()
        {
            Paths.ConfigPath = ConfigDir;
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "REPOLib.cfg"), "[General]\nDeveloperMode = true\n");
            Chainloader.Load(typeof(REPOLib.REPOLibPlugin).Assembly, typeof(Plugin).Assembly);
            Game.Start();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameHost>
    {
    }

    internal static class Host
    {
        public static EnemySetup DayrSetup => REPOLib.Modules.Enemies.RegisteredEnemies.First(s => s.name == DayrPrefab.SetupName);

        /// <summary>
        /// A fresh single-player level with a floor, the given level points and one player.
        /// </summary>
        public static PlayerAvatar Level(Vector3 player, params Vector3[] points)
        {
            PhotonNetwork.LeaveRoom();
            UnityEngine.Random.InitState(7);
            Game.MakeLevel(100f, points);
            return Game.AddPlayer(player);
        }

        public static EnemyDayr Spawn()
        {
            return EnemyDirector.instance.Spawn(DayrSetup)[0].GetComponentInChildren<EnemyDayr>();
        }

        /// <summary>
        /// The player DAYR is after, from its private field.
        /// </summary>
        public static PlayerAvatar Target(EnemyDayr dayr) =>
            (PlayerAvatar)typeof(EnemyDayr).GetField("target", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dayr);

        /// <summary>
        /// How far a bone is turned from its rest, in whole degrees.
        /// </summary>
        public static int Angle(Transform bone) => (int)Math.Round(Quaternion.Angle(Quaternion.identity, bone.localRotation));

        public static EnemyDayr[] Spawned() => UnityEngine.Object.FindObjectsOfType<EnemyDayr>();

        /// <summary>
        /// Steps frames until the condition holds; false when the seconds run out first.
        /// </summary>
        public static bool StepUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                if (condition()) return true;
                Engine.Step();
            }

            return condition();
        }

        public static int Mark() => BepInEx.Logging.Logger.Lines.Count;
        public static List<string> LogSince(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark).ToList();
    }
}
