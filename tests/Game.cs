using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using PeakChallengeHost;
using PeakChallengeMod.Managers;
using PeakChallengeMod.UI;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in static classes, and Harmony patches the stand-in game once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakChallengeMod.Tests
{
    /// <summary>
    /// The one example host of the test run (the plug-in loaded as the mod loader does), and the
    /// steps that put it back in the airport with the default config.
    /// </summary>
    public static class Game
    {
        static HostSession _host;

        public static HostSession Host => _host ??= new HostSession(Path.Combine(Path.GetTempPath(), "peak-tests-" + Guid.NewGuid().ToString("N")));

        public static Character Local => Host.Local;

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "PeakChallenges.json");

        /// <summary>Runs host commands and returns what they printed.</summary>
        public static string Run(params string[] lines) => string.Join("\n", lines.Select(Host.Execute));

        /// <summary>Back to the airport, solo, default config, healthy, empty-handed, config window closed.</summary>
        public static void Reset()
        {
            var host = Host;
            host.Execute("airport");
            if (ChallengeConfigUI.Instance.IsOpen) host.Execute("key F3");
            // A fresh window, as Plugin.Awake adds it: first tab, no editor or dropdown open.
            var ui = ChallengeConfigUI.Instance.gameObject;
            UnityEngine.Object.DestroyImmediate(ChallengeConfigUI.Instance);
            ui.AddComponent<ChallengeConfigUI>();
            foreach (var other in host.Others.Values) UnityEngine.Object.DestroyImmediate(other.gameObject);
            host.Others.Clear();
            PhotonNetwork.LeaveRoom();
            File.Delete(ConfigFile);
            ChallengeCatalog.Initialize();
            var local = host.Local;
            local.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            foreach (var slot in local.player.itemSlots) slot.EmptyOut();
            local.player.backpackSlot.EmptyOut();
            local.player.tempFullSlot.EmptyOut();
            local.transform.position = Vector3.zero;
            local.data.lookDirection = Vector3.forward;
            local.data.isClimbing = local.data.isRopeClimbing = false;
            local.data.inWater = 0f;
            local.data.dead = local.data.passedOut = local.data.fullyPassedOut = false;
            local.data.currentStamina = 1f;
            local.data.extraStamina = 0f;
            if (local.refs.animations.currentEmote != null) local.refs.animations.RPCA_PlayRemove(local.refs.animations.currentEmote);
            host.Execute("wait 0.3");
            local.refs.afflictions.ClearAllStatus();
        }

        /// <summary>
        /// Default config where only these challenges are enabled and every player draws each of
        /// them (global counts), then the run starts from the airport and the reveal plays out.
        /// </summary>
        public static string StartRunWith(params string[] ids)
        {
            Reset();
            var config = ChallengeCatalog.Config;
            foreach (var c in config.Challenges) c.Enabled = ids.Contains(c.Id);
            config.DrawByCategory = false;
            config.PermanentChallengesPerPlayer = ids.Length;
            config.TemporaryChallengesPerPlayer = ids.Length;
            string output = Run("island", "wait 1");
            Assert.All(ids, id => Assert.True(ActiveChallengeTracker.HasChallenge(id), id + " not drawn"));
            return output;
        }

        public static float Status(CharacterAfflictions.STATUSTYPE type) => Local.refs.afflictions.GetCurrentStatus(type);

        /// <summary>Runs the example program itself (a new process) on this config folder (null: a new one), with these options and commands.</summary>
        public static string RunProgram(string dir, string options, params string[] lines)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "PeakChallengeHost.dll");
            dir ??= Path.Combine(Path.GetTempPath(), "peak-host-" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{dir}\" {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(psi);
            process.StandardInput.Write(string.Join("\n", lines) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
