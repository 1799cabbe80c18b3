/*
 * BepInEx entry point for the DAYR mod, loaded after REPOLib. On start it stores the logger and
 * config in static fields that the rest of the mod reads, loads DayrAssets and applies four
 * Harmony patch classes. Settings binds each tunable value to the config file with an allowed
 * range.
 */
using BepInEx;
using HarmonyLib;

namespace DAYR
{
    [BepInPlugin(Guid, "DAYR", Version)]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dayr.enemy";
        public const string Version = "0.1.4";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Settings Cfg;

        /// <summary>
        /// Log and Cfg are set before the try block, so later code can use them even if loading
        /// fails. Any exception is logged, and the patches after the failing step are not applied.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Cfg = new Settings(Config);
            try
            {
                DayrAssets.Load();
                var h = new Harmony(Guid);
                // Each patch class is applied separately, in this order.
                h.PatchAll(typeof(RegisterPatch));
                h.PatchAll(typeof(RewardDespawnPatch));
                h.PatchAll(typeof(RewardValuablePatch));
                h.PatchAll(typeof(SpawnChatPatch));
                Log.LogInfo("DAYR " + Version + " yuklandi.");
            }
            catch (System.Exception e)
            {
                Log.LogError("DAYR yuklanmadi: " + e);
            }
        }
    }

    /// <summary>
    /// Fields are read when they are used, for example the spawn weight inside DayrPrefab.Register.
    /// </summary>
    internal class Settings
    {
        public readonly BepInEx.Configuration.ConfigEntry<int> Health;
        public readonly BepInEx.Configuration.ConfigEntry<int> Damage;
        public readonly BepInEx.Configuration.ConfigEntry<int> RewardValue;
        public readonly BepInEx.Configuration.ConfigEntry<int> Difficulty;
        public readonly BepInEx.Configuration.ConfigEntry<float> SpawnWeight;
        public readonly BepInEx.Configuration.ConfigEntry<float> WalkSpeed;
        public readonly BepInEx.Configuration.ConfigEntry<float> ChaseSpeedMultiplier;
        public readonly BepInEx.Configuration.ConfigEntry<float> ChaseSpeedOverride;
        public readonly BepInEx.Configuration.ConfigEntry<float> VisionDistance;
        public readonly BepInEx.Configuration.ConfigEntry<float> AttackRange;
        public readonly BepInEx.Configuration.ConfigEntry<float> ChaseMemory;
        public readonly BepInEx.Configuration.ConfigEntry<float> VoiceIntervalMin;
        public readonly BepInEx.Configuration.ConfigEntry<float> VoiceIntervalMax;
        public readonly BepInEx.Configuration.ConfigEntry<float> ChaseVoiceVolume;
        public readonly BepInEx.Configuration.ConfigEntry<float> DeathVoiceVolume;
        public readonly BepInEx.Configuration.ConfigEntry<float> ChaseVoiceDistance;
        public readonly BepInEx.Configuration.ConfigEntry<float> DeathVoiceDistance;
        public readonly BepInEx.Configuration.ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Each entry is bound with an AcceptableValueRange, which BepInEx uses to clamp
        /// out-of-range values. For example, Difficulty is limited to 1..3, the range that
        /// DayrPrefab turns into an enum index by subtracting 1.
        /// </summary>
        public Settings(BepInEx.Configuration.ConfigFile c)
        {
            Health = c.Bind("Gameplay", "Health", 350, Range(1, 5000, "DAYR HP (host)."));
            Damage = c.Bind("Gameplay", "Damage", 40, Range(0, 500, "Bir zarba zarari (host)."));
            RewardValue = c.Bind("Gameplay", "RewardValue", 8000, Range(0, 100000, "O'lganda tushadigan enemy orb qiymati, $. 0 = o'yinning odatiy qiymati (host)."));
            // Difficulty values 1 to 3 match the enum index 0 to 2 used in DayrPrefab.Convert.
            Difficulty = c.Bind("Spawn", "Difficulty", 1, Range(1, 3, "Qaysi qiyinlik ro'yxatiga qo'shiladi (1-3). 1 = 1-leveldan chiqishi mumkin (host)."));
            // A value of 0 is handled as a special case in DayrPrefab.Register.
            SpawnWeight = c.Bind("Spawn", "SpawnWeight", 100f, Range(0f, 100f, "Tabiiy spawn og'irligi, foiz EMAS. 100 = oddiy dushman bilan teng; pastroq qiymat spawnni keskin kamaytiradi. 0 = faqat buyruq bilan (host)."));
            WalkSpeed = c.Bind("AI", "WalkSpeed", 1.6f, Range(0.5f, 4f, "Patrol tezligi, m/s."));
            ChaseSpeedMultiplier = c.Bind("AI", "ChaseSpeedMultiplier", 1.08f, Range(0.5f, 2f, "Quvish tezligi = o'yinchi sprint tezligi x shu son."));
            ChaseSpeedOverride = c.Bind("AI", "ChaseSpeedOverride", 0f, Range(0f, 15f, "0 dan katta bo'lsa quvish tezligi aniq shu qiymat (m/s)."));
            VisionDistance = c.Bind("AI", "VisionDistance", 14f, Range(4f, 30f, "Ko'rish masofasi, m."));
            AttackRange = c.Bind("AI", "AttackRange", 2.1f, Range(1f, 3.5f, "Zarba boshlash masofasi, m."));
            ChaseMemory = c.Bind("AI", "ChaseMemory", 5f, Range(1f, 20f, "Ko'rmay qolgandan keyin quvish davom etadigan vaqt, s."));
            VoiceIntervalMin = c.Bind("Audio", "VoiceIntervalMin", 5f, Range(2f, 60f, "Quvish ovozi oralig'i (min), s."));
            VoiceIntervalMax = c.Bind("Audio", "VoiceIntervalMax", 10f, Range(2f, 60f, "Quvish ovozi oralig'i (max), s."));
            ChaseVoiceVolume = c.Bind("Audio", "ChaseVoiceVolume", 0.8f, Range(0f, 1f, "Quvish ovozi balandligi (lokal)."));
            DeathVoiceVolume = c.Bind("Audio", "DeathVoiceVolume", 1f, Range(0f, 1f, "O'lim ovozi balandligi (lokal)."));
            ChaseVoiceDistance = c.Bind("Audio", "ChaseVoiceDistance", 32f, Range(5f, 100f, "Quvish ovozi eshitiladigan masofa."));
            DeathVoiceDistance = c.Bind("Audio", "DeathVoiceDistance", 55f, Range(5f, 150f, "O'lim ovozi eshitiladigan masofa."));
            // The only entry with no range, since it is a plain on/off switch.
            DebugLog = c.Bind("Debug", "DebugLog", false, "AI holat va ovoz hodisalarini logga yozish.");
        }

        /// <summary>
        /// The overload is picked by the argument types, so the literals must match the entry's
        /// type: int literals for int entries, and float literals like 100f for float entries.
        /// </summary>
        private static BepInEx.Configuration.ConfigDescription Range(int a, int b, string text)
        {
            return new BepInEx.Configuration.ConfigDescription(text, new BepInEx.Configuration.AcceptableValueRange<int>(a, b));
        }

        private static BepInEx.Configuration.ConfigDescription Range(float a, float b, string text)
        {
            return new BepInEx.Configuration.ConfigDescription(text, new BepInEx.Configuration.AcceptableValueRange<float>(a, b));
        }
    }
}
