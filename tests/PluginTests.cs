/*
 * Loads the plugin through the BepInEx chainloader and checks what loading brings about. A fresh
 * config gets 18 settings. The asset summary and version are logged. Four methods are patched.
 * Edited values are clamped on reload and written back. A failed asset load is logged and leaves
 * no patches. It also checks how animation clips are sampled between frames, at the wrap of a
 * looping clip and past the ends of a one-shot. Every test reloads the plugin from the shared
 * config directory when it ends.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class PluginTests
    {
        private static void LoadPlugin(string configDir)
        {
            // The plugin's own patches are removed first so that a reload does not patch the same
            // methods twice.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Paths.ConfigPath = configDir;
            Chainloader.Load(typeof(Plugin).Assembly);
        }

        [Fact]
        public void LoaderStartsPluginWithSettingsAssetsAndPatches()
        {
            // A directory of its own makes the loader write a new config file with the defaults.
            var dir = Path.Combine(GameHost.ConfigDir, "job1");
            var file = Path.Combine(dir, Plugin.Guid + ".cfg");
            try
            {
                int mark = Host.Mark();
                LoadPlugin(dir);
                // Counts setting lines, those of the form "key = value" that are not commented
                // out.
                Assert.Equal(18, File.ReadAllLines(file).Count(l => l.Contains(" = ") && !l.StartsWith("#")));
                var log = Host.LogSince(mark);
                Assert.Contains("[Info   :DAYR] Assetlar: 8 vertex, 9 suyak, 6 animatsiya, ovoz 1.00s / 2.00s", log);
                Assert.Contains("[Info   :DAYR] DAYR 0.1.4 yuklandi.", log);
                var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
                // Two of the four patched methods are named Awake, so the names are compared
                // sorted.
                Assert.Equal(new[] { "ChatMessageSend", "Despawn", "Awake", "Awake" }.OrderBy(n => n), patched.Select(m => m.Name).OrderBy(n => n));

                // Edited values are read back at the next load, clamped to their ranges.
                var text = File.ReadAllText(file).Replace("Health = 350", "Health = 9000").Replace("Damage = 40", "Damage = 25")
                    .Replace("Difficulty = 1", "Difficulty = 0").Replace("WalkSpeed = 1.6", "WalkSpeed = 2.5");
                File.WriteAllText(file, text);
                LoadPlugin(dir);
                // Health 9000 clamps to 5000 and Difficulty 0 to 1. Damage 25 and WalkSpeed 2.5
                // lie in range and are kept.
                Assert.Equal(5000, Plugin.Cfg.Health.Value);
                Assert.Equal(25, Plugin.Cfg.Damage.Value);
                Assert.Equal(1, Plugin.Cfg.Difficulty.Value);
                Assert.Equal(2.5f, Plugin.Cfg.WalkSpeed.Value);
                Assert.Contains("Health = 5000", File.ReadAllText(file));
            }
            finally
            {
                LoadPlugin(GameHost.ConfigDir);
            }
        }

        /// <summary>
        /// A Harmony prefix that sets __result and returns false skips the original method, so
        /// Resource returns null.
        /// </summary>
        private static bool MissingResource(ref byte[] __result)
        {
            __result = null;
            return false;
        }

        [Fact]
        public void LoadFailureIsLoggedAndNothingIsPatched()
        {
            var failing = new Harmony("dayr.tests.failing");
            failing.Patch(AccessTools.Method(typeof(DayrAssets), "Resource"), new HarmonyMethod(typeof(PluginTests), nameof(MissingResource)));
            try
            {
                int mark = Host.Mark();
                LoadPlugin(Path.Combine(GameHost.ConfigDir, "failing"));
                // The error is logged, and no method is left patched under the plugin's id, so a
                // failed load patches nothing.
                Assert.Contains(Host.LogSince(mark), l => l.StartsWith("[Error  :DAYR] DAYR yuklanmadi: "));
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
            }
            finally
            {
                failing.UnpatchAll("dayr.tests.failing");
                LoadPlugin(GameHost.ConfigDir);
            }
        }

        private static AnimClip Clip(bool loop)
        {
            // One bone; frame k turns it by 30k degrees and puts the hips k metres up.
            var clip = new AnimClip { Name = "test", Fps = 10f, Frames = 3, Loop = loop };
            clip.HipOffset = new[] { Vector3.zero, Vector3.up, Vector3.up * 2f };
            clip.Rotations = new[] { Quaternion.identity, Quaternion.Euler(0f, 30f, 0f), Quaternion.Euler(0f, 60f, 0f) };
            return clip;
        }

        /// <summary>
        /// Samples one bone at the given time and returns the hip height, with the bone's angle
        /// from identity through angle.
        /// </summary>
        private static float Hips(AnimClip clip, float time, out float angle)
        {
            var rotations = new Quaternion[1];
            clip.Sample(time, 1, rotations, out var offset);
            angle = Quaternion.Angle(Quaternion.identity, rotations[0]);
            return offset.y;
        }

        [Fact]
        public void LoopingClipWrapsAndOneShotHoldsItsEnds()
        {
            var loop = Clip(true);
            // A looping clip also spans the step from the last frame back to the first: 3 frames /
            // 10 fps = 0.3 s. A one-shot clip spans only 0.2 s.
            Assert.Equal(0.3f, loop.Length, 4);
            Assert.Equal(1f, Hips(loop, 0.25f, out var angle), 3); // halfway from the last frame back to the first
            Assert.Equal(30f, angle, 1);
            // 0.35 s wraps to 0.05 s, which is frame 0.5, so the hips are at 0.5 m.
            Assert.Equal(0.5f, Hips(loop, 0.35f, out _), 3);

            var once = Clip(false);
            Assert.Equal(0.2f, once.Length, 4);
            // Times past either end hold the end frame: 5 s gives frame 2 (2 m, 60°) and -1 s
            // gives frame 0. 0.15 s is frame 1.5, which gives 1.5 m.
            Assert.Equal(2f, Hips(once, 5f, out angle), 3);
            Assert.Equal(60f, angle, 1);
            Assert.Equal(0f, Hips(once, -1f, out _), 3);
            Assert.Equal(1.5f, Hips(once, 0.15f, out _), 3);
        }
    }
}
