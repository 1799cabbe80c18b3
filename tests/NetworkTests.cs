/*
 * Runs the DAYR in a simulated room, with the local player as master, and inspects the recorded
 * RPCs. It checks what the host announces, what a late joiner receives, and that replaying the
 * host's broadcasts on a client copy reproduces its state, target and damage. It also checks that
 * a client heeds only the master, clamps difficulty, and warns when versions differ. Setting
 * PhotonNetwork.LocalPlayer to the client turns later spawns into client copies.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class NetworkTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets fresh players.
        /// </summary>
        private readonly Player host = new Player(1, "host");
        private readonly Player client = new Player(2, "client");

        /// <summary>
        /// The first JoinRoom argument is the local player and the second the master, so here the
        /// local player is the host. The avatar is owned by the host.
        /// </summary>
        private PlayerAvatar Room()
        {
            var avatar = Host.Level(Vector3.zero, new Vector3(12f, 0f, 0f));
            PhotonNetwork.JoinRoom(host, host);
            PhotonNetwork.AddPlayer(client);
            avatar.photonView.Owner = host;
            return avatar;
        }

        /// <summary>
        /// Delivers a message straight to one view as if it came from the sender.
        /// </summary>
        private static void Send(PhotonView view, Player sender, string method, params object[] parameters) =>
            new RpcMessage { Method = method, Parameters = parameters, Sender = sender }.Deliver(view);

        [Fact]
        public void HostStateReachesAClientCopyAndIsAppliedThere()
        {
            var player = Room();
            player.ChatMessageSend("/spawn enemy dayr", "");
            var dayr = Assert.Single(Host.Spawned());
            var view = dayr.GetComponent<PhotonView>();
            Assert.Contains(PhotonNetwork.Sent, m => m.Method == "DayrHostRPC" && m.Target == RpcTarget.Others && (string)m.Parameters[0] == "0.1.4");
            Assert.Contains(PhotonNetwork.Sent, m => m.Method == "DayrStateRPC" && m.Target == RpcTarget.Others && (int)m.Parameters[0] == (int)DayrState.Spawn);
            try
            {
                // Damage is 25 only while the host reaches Attack. The copy's hurt collider still
                // shows 25 after the config is back to 40, so the value travels in the messages.
                Plugin.Cfg.Damage.Value = 25;
                Assert.True(Host.StepUntil(() => dayr.State == DayrState.Attack, 10f));
            }
            finally
            {
                Plugin.Cfg.Damage.Value = 40;
            }

            Assert.Contains(PhotonNetwork.Sent, m => m.Method == "DayrTargetRPC" && (int)m.Parameters[0] == player.photonView.ViewID);
            Assert.Contains(PhotonNetwork.Sent, m => m.Method == "DayrVoiceRPC" && m.Target == RpcTarget.All);
            var late = new Player(3, "late");
            PhotonNetwork.AddPlayer(late);
            // A late joiner gets exactly the version and state messages, addressed to it, in this
            // order.
            Assert.Equal(new[] { "DayrHostRPC", "DayrStateRPC" }, PhotonNetwork.Sent.Where(m => m.To == late).Select(m => m.Method));

            PhotonNetwork.LocalPlayer = client;
            var copy = Host.Spawn();
            var copyView = copy.GetComponent<PhotonView>();
            // Only broadcasts are replayed, that is messages with no single recipient that came
            // from the host's view.
            foreach (var message in PhotonNetwork.Sent.Where(m => m.View == view && m.To == null).ToList()) message.Deliver(copyView);
            Assert.Equal(DayrState.Attack, copy.State);
            Assert.Same(player, Host.Target(copy));
            var hurt = copy.transform.parent.GetComponentInChildren<HurtCollider>(true);
            Engine.Run(0.5f);
            Assert.True(hurt.gameObject.activeSelf);
            Assert.Equal(25, hurt.playerDamage);
            Engine.Run(1f);
            // The copy holds the host's Attack state and does not move on by itself.
            Assert.Equal(DayrState.Attack, copy.State);
        }

        [Fact]
        public void ClientHeedsOnlyTheMasterHoldsDifficultyAndWarnsOfAnotherVersion()
        {
            Room();
            PhotonNetwork.LocalPlayer = client;
            var copy = Host.Spawn();
            var view = copy.GetComponent<PhotonView>();
            var parent = copy.GetComponentInParent<EnemyParent>();
            // Messages sent by the client, who is not the master, change neither the state nor the
            // difficulty.
            Send(view, client, "DayrStateRPC", (int)DayrState.Chase, 40);
            Send(view, client, "DayrHostRPC", "0.1.4", 2);
            Assert.Equal(DayrState.Spawn, copy.State);
            Assert.Equal(EnemyParent.Difficulty.Difficulty1, parent.difficulty);

            int mark = Host.Mark();
            // A difficulty of 7 clamps to Difficulty3 and -3 to Difficulty1. A matching version
            // logs nothing.
            Send(view, host, "DayrHostRPC", "0.1.4", 7);
            Assert.Equal(EnemyParent.Difficulty.Difficulty3, parent.difficulty);
            Send(view, host, "DayrHostRPC", "0.1.4", -3);
            Assert.Equal(EnemyParent.Difficulty.Difficulty1, parent.difficulty);
            Assert.Empty(Host.LogSince(mark));
            Send(view, host, "DayrHostRPC", "0.2.0", 0);
            Assert.Equal(new[] { "[Warning:DAYR] DAYR versiyasi mos emas! Host: 0.2.0, sizda: 0.1.4" }, Host.LogSince(mark));
        }

        [Fact]
        public void ChatCommandSpawnsOnlyForTheAvatarThatIsMine()
        {
            Room();
            var other = Game.AddPlayer(new Vector3(0f, 0f, 5f), client);
            other.ChatMessageSend("/spawn enemy dayr", "");
            Assert.Empty(Host.Spawned());
            // The message from an avatar that is not the local player's is neither handled nor
            // kept from the chat.
            Assert.Equal("/spawn enemy dayr", PlayerAvatar.chat[PlayerAvatar.chat.Count - 1]);
        }
    }
}
