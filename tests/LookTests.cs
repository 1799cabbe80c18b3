/*
 * Drives the DAYR's animation and hurt flinch and reads bone rotations to check what is playing.
 * In the test assets each state's clip gives the head its own angle, so Host.Angle of the head
 * identifies the clip. The checks cover clip choice per state, a flinch whose size and side follow
 * fixed times, the material overlay, and the walk-to-run switch with its hysteresis.
 */
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class LookTests
    {
        /// <summary>
        /// Searches the enemy's whole hierarchy, inactive parts included. Single throws unless
        /// exactly one bone has the name.
        /// </summary>
        private static Transform Bone(EnemyDayr dayr, string name) =>
            dayr.transform.parent.GetComponentsInChildren<Transform>(true).Single(t => t.name == "bone_" + name);

        /// <summary>
        /// Maps 0 to 360 degrees onto -180 to 180, so 352 reads as -8.
        /// </summary>
        private static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

        [Fact]
        public void PlayingClipFollowsWhatDayrDoes()
        {
            var player = Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(15f, 0f, 0f));
            var dayr = Host.Spawn();
            var head = Bone(dayr, "head");
            var feet = dayr.transform.parent.Find("Rigidbody/Feet Transform");
            var seen = new HashSet<(DayrState, int)>();
            // Records each frame's state together with the head angle until the condition holds or
            // time runs out.
            void Watch(Func<bool> until, float seconds) => Host.StepUntil(() =>
            {
                seen.Add((dayr.State, Host.Angle(head)));
                return until();
            }, seconds);

            // Eight seconds with the player 40 m away lets the enemy idle and roam.
            Watch(() => false, 8f);
            // Putting the player 10 m from the enemy brings on Chase and then Attack.
            player.transform.position = dayr.transform.position + new Vector3(10f, 0f, 0f);
            Watch(() => dayr.State == DayrState.Attack, 5f);
            Watch(() => false, 0.5f);
            dayr.GetComponent<Enemy>().Stun(1f);
            Watch(() => false, 0.5f);

            Assert.Contains((DayrState.Idle, 10), seen);
            Assert.Contains((DayrState.Roam, 20), seen);
            Assert.Contains((DayrState.Chase, 30), seen);
            Assert.Contains((DayrState.Attack, 40), seen);
            Assert.Contains((DayrState.Stun, 50), seen);
            // The visual model follows the feet transform, not the rigidbody origin.
            Assert.Equal(feet.position, dayr.transform.parent.Find("DAYR Visual").position);
        }

        [Fact]
        public void HurtFlinchRisesFallsAndFlipsSidesOnlyOnceFaded()
        {
            Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f));
            var dayr = Host.Spawn();
            var health = dayr.GetComponent<EnemyHealth>();
            var spine = Bone(dayr, "spine1");
            var chest = Bone(dayr, "chest");
            Engine.Run(1f);
            Assert.Equal(0, Host.Angle(spine));
            Assert.Equal(2, health.instancedMaterials.Count);
            // Both materials are per-instance copies, so the overlay below never touches the
            // prefab's shared materials.
            Assert.DoesNotContain(health.instancedMaterials, m => DayrPrefab.Materials.Contains(m));

            // Frames of a chosen length put the flinch at chosen times: it peaks at 0.07 s and is
            // gone at 0.45 s.
            health.Hurt(1, Vector3.forward);
            Assert.All(health.instancedMaterials, m => Assert.Equal(1f, m.GetFloat("_ColorOverlayAmount")));
            Engine.Step(0.07f);
            // At the peak, 0.07 s after the hurt, the spine is at 9 and the chest turns to -8.
            Assert.Equal(9, Host.Angle(spine));
            Assert.Equal(-8f, Signed(chest.localRotation.eulerAngles.y), 0);
            // A hurt in the middle of the flinch restarts it but keeps its side, and later times
            // count from this hurt: 0.2 s after it the spine is at 2, and 0.45 s after it the
            // spine is at 0.
            health.Hurt(1, Vector3.forward);
            Engine.Step(0.01f);
            Assert.Equal(-8f, Signed(chest.localRotation.eulerAngles.y), 0);
            Engine.Step(0.19f);
            Assert.Equal(2, Host.Angle(spine));
            Engine.Step(0.25f);
            Assert.Equal(0, Host.Angle(spine));

            health.Hurt(1, Vector3.forward);
            Engine.Step(0.07f);
            // Only once the flinch has faded does a new hurt flip the chest to the other side, +8.
            Assert.Equal(8f, Signed(chest.localRotation.eulerAngles.y), 0);
        }

        [Fact]
        public void RunStartsAbove2Point8AndHoldsDownTo2Point3()
        {
            Host.Level(new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, 0f));
            var dayr = Host.Spawn();
            // With the DAYR component disabled, the body moves only as the test moves it.
            dayr.enabled = false;
            var head = Bone(dayr, "head");
            var body = dayr.GetComponent<Enemy>().transform;
            // Moves the body speed/60 m per step for a second and returns the head angle: 20 for
            // the walk clip, 30 for the run clip.
            int Moving(float speed)
            {
                Host.StepUntil(() =>
                {
                    body.position += new Vector3(speed / 60f, 0f, 0f);
                    return false;
                }, 1f);
                return Host.Angle(head);
            }

            // 2.7 is below the 2.8 threshold, so it walks. 3 runs. 2.5 keeps running because it is
            // above 2.3. 2.2 walks again. 2.5 then stays a walk because it is below 2.8.
            Assert.Equal(20, Moving(2.7f));
            Assert.Equal(30, Moving(3f));
            Assert.Equal(30, Moving(2.5f));
            Assert.Equal(20, Moving(2.2f));
            Assert.Equal(20, Moving(2.5f));
        }
    }
}
