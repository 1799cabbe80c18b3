/*
 * Registers the DAYR prefab after every RunManager.Awake through a Harmony postfix, logging any
 * exception so it does not escape the patched Awake.
 */
using HarmonyLib;

namespace DAYR
{
    // RunManager.Awake'dan keyin DAYR ro'yxatdan o'tkaziladi.
    [HarmonyPatch]
    internal static class RegisterPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RunManager), "Awake")]
        private static void AfterRunManagerAwake()
        {
            try { DayrPrefab.Register(); }
            catch (System.Exception e) { Plugin.Log.LogError("DAYR ro'yxatdan o'tmadi: " + e); }
        }
    }
}
