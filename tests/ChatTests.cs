/*
 * Checks the chat command that spawns DAYR. The command is matched loosely but in full. A message
 * the command handles is kept out of the chat, and every other message passes through as it was.
 * When the command is not allowed, it is refused with the fail effect and a logged warning that
 * gives the reason.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace DAYR.Tests
{
    [Collection("Game")]
    public class ChatTests
    {
        [Fact]
        public void ChatCommandSpawnsDayrInLevelAndStaysOutOfChat()
        {
            var player = Host.Level(Vector3.zero, new Vector3(20f, 0f, 0f));
            int chat = PlayerAvatar.chat.Count;
            // Zero-width characters, a double space and capitals still match. The enemy appears at
            // the level's second point, and the chat count does not grow.
            player.ChatMessageSend("\u200B/spawn  enemy DAYR\u200D", "");
            var dayr = Assert.Single(Host.Spawned());
            Assert.Equal(new Vector3(20f, 0f, 0f), dayr.transform.position);
            Assert.Equal(chat, PlayerAvatar.chat.Count);
        }

        [Fact]
        public void CommandMatchesOnlyTheWholeCommand()
        {
            // Matching ignores case, extra and zero-width whitespace, and a missing leading slash.
            foreach (var yes in new[] { "/spawn enemy dayr", "/SPAWN  Enemy  Dayr ", "\u200B/spawn enemy dayr\u200D", "spawn enemy dayr" })
                Assert.True(SpawnChatPatch.IsDayrSpawnCommand(yes), yes);
            // An extra word, another enemy, a shorter command, an empty string and null are all
            // rejected, null without throwing.
            foreach (var no in new[] { "/spawn enemy dayr now", "/spawn enemy runner", "/spawn enemy", "", null })
                Assert.False(SpawnChatPatch.IsDayrSpawnCommand(no), no);
        }

        [Fact]
        public void OtherMessagesReachTheChatUnchanged()
        {
            var player = Host.Level(Vector3.zero, new Vector3(20f, 0f, 0f));
            // The third case has a non-empty locale, so even the exact command goes through as
            // plain chat and spawns nothing.
            foreach (var (text, locale) in new[] { ("hello", ""), ("/give x", ""), ("/spawn enemy dayr", "en") })
            {
                player.ChatMessageSend(text, locale);
                Assert.Equal(text, PlayerAvatar.chat[PlayerAvatar.chat.Count - 1]);
            }

            Assert.Empty(Host.Spawned());
        }

        /// <summary>
        /// Sends the command and expects nothing to be spawned and nothing added to chat, one more
        /// fail effect, and a warning log line that begins with the given text.
        /// </summary>
        private static void Refused(PlayerAvatar player, string warning)
        {
            int chat = PlayerAvatar.chat.Count, fails = DebugCommandHandler.instance.failedEffects, mark = Host.Mark();
            player.ChatMessageSend("/spawn enemy dayr", null);
            Assert.Empty(Host.Spawned());
            Assert.Equal(chat, PlayerAvatar.chat.Count);
            Assert.Equal(fails + 1, DebugCommandHandler.instance.failedEffects);
            Assert.Contains(Host.LogSince(mark), l => l.StartsWith("[Warning:DAYR] DAYR: " + warning));
        }

        [Fact]
        public void RefusalsShowTheFailEffectAndAreLogged()
        {
            var player = Host.Level(Vector3.zero, new Vector3(20f, 0f, 0f));
            try
            {
                // Developer mode is restored in finally, because the other tests in the collection
                // rely on it being on.
                REPOLib.REPOLibPlugin.DeveloperMode.Value = false;
                Refused(player, "spawn uchun REPOLib.cfg da DeveloperMode = true");
            }
            finally
            {
                REPOLib.REPOLibPlugin.DeveloperMode.Value = true;
            }

            // The level is marked as not generated for the second refusal, then marked generated
            // again before the third, so each refusal has a single cause.
            LevelGenerator.Instance.Generated = false;
            Refused(player, "spawn faqat level ichida");

            var host = new Player(1, "host");
            var me = new Player(2, "me");
            // The local player is not the master, and owning the avatar is not enough to spawn.
            PhotonNetwork.JoinRoom(me, host);
            player.photonView.Owner = me;
            LevelGenerator.Instance.Generated = true;
            Refused(player, "spawn buyrug'ini faqat host");
            PhotonNetwork.LeaveRoom();
        }
    }
}
