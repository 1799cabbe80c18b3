/*
 * Intercepts chat sends and checks whether the text is exactly the DAYR spawn command. Matching
 * text is run through DebugCommandHandler and kept out of chat. Other text, localized messages and
 * avatars this client does not own pass through to the original ChatMessageSend. Run checks in
 * turn that the handler exists, that debug testing is enabled and that this client is host, and
 * plays the failure effect on each refusal.
 */
using HarmonyLib;
using System;

namespace DAYR
{
    // Faqat "/spawn enemy dayr" buyrug'i.
    // Chatning o'zidan bajariladi; chatda ko'rinmaydi, odatiy
    // buyruqlarni buzmaydi.
    [HarmonyPatch]
    internal static class SpawnChatPatch
    {
        private const string Command = "spawn enemy dayr";

        // Xabar buyruqli tizimga tegishlimi - aynan o'sha matn, yon gapi bo'lmasa
        internal static bool IsDayrSpawnCommand(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            // Nol kenglikli belgilar (U+200B/U+200D) olib tashlanadi.
            string clean = message.Replace("\u200B", "").Replace("\u200D", "").Trim().TrimStart('/');
            string[] words = clean.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Equals(string.Join(" ", words), Command,
                StringComparison.OrdinalIgnoreCase);
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSend")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static bool BeforeChat(PlayerAvatar __instance, string _message, string localeCode)
        {
            // Faqat oddiy chat va egasi o'zi; odatiy buyruqlar (/give va boshqalar) o'tadi
            if (!string.IsNullOrEmpty(localeCode))
            {
                return true;
            }
            if (!IsDayrSpawnCommand(_message))
            {
                return true;
            }
            // In singleplayer the ownership check is skipped.
            if (SemiFunc.IsMultiplayer() && !__instance.photonView.IsMine)
            {
                return true;
            }
            // A failing Run is logged but the message is still swallowed.
            try
            {
                Run();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("DAYR spawn buyrug'i: " + e);
            }
            // Returning false skips the original ChatMessageSend, so the command text is never
            // sent as chat.
            return false;
        }

        private static void Run()
        {
            DebugCommandHandler handler = DebugCommandHandler.instance;
            if (handler == null)
            {
                Plugin.Log.LogWarning("DAYR: buyruq tizimi hali tayyor emas.");
                return;
            }
            if (!SemiFunc.DebugTester())
            {
                Plugin.Log.LogWarning("DAYR: spawn uchun REPOLib.cfg da DeveloperMode = true bo'lishi kerak. Xabar yuborilmadi.");
                handler.CommandFailedEffect();
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Log.LogWarning("DAYR: spawn buyrug'ini faqat host bajara oladi. Xabar yuborilmadi.");
                handler.CommandFailedEffect();
                return;
            }
            // A false result from Execute is reported as the command being used outside a level.
            if (!handler.Execute(Command, true))
            {
                Plugin.Log.LogWarning("DAYR: spawn faqat level ichida ishlaydi. Xabar yuborilmadi.");
                handler.CommandFailedEffect();
            }
        }
    }
}
