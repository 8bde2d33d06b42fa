/*
 * Sets up the challenge mod when the plugin loads: it initializes the challenge catalog and
 * network sync manager, applies Harmony patches, then runs the Sakura Sanctuary compatibility step
 * with the same Harmony instance. It then builds one persistent hidden GameObject that hosts the
 * per-frame runner and three UI components. Each frame, the runner re-checks RPC registration and
 * then polls the active challenge tracker.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using PeakChallengeMod.Managers;
using PeakChallengeMod.UI;

namespace PeakChallengeMod
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("mirts.SakuraSanctuary", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.peak.challengemod";
        public const string PluginName = "PEAK Challenge & Malus Mod";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so other classes can log through the plugin; it stays null until Awake assigns
        /// it.
        /// </summary>
        public static new ManualLogSource Log { get; private set; }
        private Harmony _harmony;

        private GameObject _uiRootObject;

        private void Awake()
        {
            Log = base.Logger;
            Log.LogInfo($"Chargement de {PluginName} v{PluginVersion}...");

            // 1. Init Catalog & Config
            ChallengeCatalog.Initialize();

            // 2. Init Network Sync Manager
            NetworkSyncManager.Initialize();

            // 3. Init Harmony Patches
            _harmony = new Harmony(PluginGuid);
            // PatchAll with no arguments applies every Harmony patch class found in this assembly.
            _harmony.PatchAll();

            // 4. Sakura Sanctuary compatibility
            // The compatibility step gets the same Harmony instance, so its patches are applied
            // under this plugin's ID.
            SakuraSanctuaryCompat.Initialize(_harmony);

            // 5. Setup Runner UI GameObject
            _uiRootObject = new GameObject("PeakChallengeMod_Manager");
            // DontDestroyOnLoad keeps the manager and its components alive across scene loads.
            Object.DontDestroyOnLoad(_uiRootObject);
            // HideAndDontSave keeps the object out of the hierarchy and stops it from being saved
            // or unloaded with a scene.
            _uiRootObject.hideFlags = HideFlags.HideAndDontSave;

            // All four components sit on the same object, so they live and die together.
            _uiRootObject.AddComponent<ChallengeModRunner>();
            _uiRootObject.AddComponent<ChallengeConfigUI>();
            _uiRootObject.AddComponent<ChallengeRevealAnimUI>();
            _uiRootObject.AddComponent<ActiveChallengesHudUI>();

            Log.LogInfo($"{PluginName} chargé avec succès ! Appuyez sur F3 en jeu pour ouvrir le menu de configuration.");
        }
    }

    /// <summary>
    /// Per-frame driver. It runs the network registration check before the tracker poll, in that
    /// order, every Update.
    /// </summary>
    public class ChallengeModRunner : MonoBehaviour
    {
        private void Update()
        {
            // Ensure RPC registration
            NetworkSyncManager.EnsureRegistered();

            // Poll active challenge state
            ActiveChallengeTracker.Update();
        }
    }
}
