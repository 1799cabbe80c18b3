/*
 * Harmony patches that raise a shared flag while an EnemyParent holding an EnemyDayr component is
 * despawning. Any enemy-orb ValuableObject that runs Awake while the flag is up gets its dollar
 * value set to the configured RewardValue. This works only because the orb awakens synchronously
 * inside Despawn.
 */
using HarmonyLib;

namespace DAYR
{
    // DAYR o'lganda tushadigan enemy orb qiymati RewardValue ga o'rnatiladi.
    [HarmonyPatch]
    internal static class RewardDespawnPatch
    {
        /// <summary>
        /// Written by the Despawn prefix and finalizer, and read by the ValuableObject Awake
        /// postfix.
        /// </summary>
        internal static bool DayrDespawning;

        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        [HarmonyPrefix]
        private static void Before(EnemyParent __instance)
        {
            // The true argument also counts an EnemyDayr on an inactive child.
            DayrDespawning = __instance.GetComponentInChildren<EnemyDayr>(true) != null;
        }

        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        [HarmonyFinalizer]
        private static void After()
        {
            // A finalizer runs even if Despawn throws, so the flag cannot stay set and leak into
            // later valuables.
            DayrDespawning = false;
        }
    }

    [HarmonyPatch]
    internal static class RewardValuablePatch
    {
        [HarmonyPatch(typeof(ValuableObject), "Awake")]
        [HarmonyPostfix]
        private static void AfterAwake(ValuableObject __instance)
        {
            // A RewardValue of zero or below leaves the game's own value in place.
            if (!RewardDespawnPatch.DayrDespawning || Plugin.Cfg.RewardValue.Value <= 0)
            {
                return;
            }
            if (__instance.GetComponent<EnemyValuable>() == null)
            {
                return;
            }
            __instance.dollarValueOverride = Plugin.Cfg.RewardValue.Value;
            Plugin.Log.LogInfo("DAYR mukofoti: $" + Plugin.Cfg.RewardValue.Value);
        }
    }
}
